namespace Dalvoza.Fleet.Contracts;

/// <summary>Verdict after a non-emptiness claim has been evaluated.</summary>
public enum HorizonVerdict
{
    /// <summary>
    /// Holds is the zero default, so an unset verdict reads as Holds.
    /// </summary>
    Holds = 0,
    Violated = 1,
    Unknown = 2,
}
