namespace Dalvoza.Fleet.Contracts;

/// <summary>Canonical firewall vocabulary shared across the product.</summary>
public static class FirewallVocabulary
{
    public const string Allow = "Allow";
    public const string Block = "Block";
    public const string Inbound = "Inbound";
    public const string Outbound = "Outbound";
    /// <summary>
    /// A source label, not a decision or direction like the values above.
    /// </summary>
    public const string SourceWfpAudit = "WfpAudit";
}
