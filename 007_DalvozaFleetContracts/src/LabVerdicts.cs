namespace Dalvoza.Fleet.Contracts;

/// <summary>The three verdicts a lab test can reach.</summary>
public static class LabVerdicts
{
    public const string Passed = "Passed";
    public const string NeedsAttention = "NeedsAttention";
    /// <summary>
    /// NotEnoughEvidence is its own verdict, distinct from NeedsAttention.
    /// </summary>
    public const string NotEnoughEvidence = "NotEnoughEvidence";
}
