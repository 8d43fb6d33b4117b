namespace Dalvoza.Fleet.Contracts;

/// <summary>The only operating-system vitals kinds exposed by the read-only investigation tools.</summary>
public static class InvestigationVitalKinds
{
    /// <summary>
    /// Display phrases with spaces; matching needs the exact text, including case.
    /// </summary>
    public const string LowMemory = "Low memory";
    public const string RestartPending = "Restart pending";
    public const string LongUptime = "Long uptime";
}
