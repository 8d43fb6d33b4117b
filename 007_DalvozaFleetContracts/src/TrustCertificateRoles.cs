namespace Dalvoza.Fleet.Contracts;

/// <summary>The chain-stored certificate roles rendered as their UI labels.</summary>
public static class TrustCertificateRoles
{
    /// <summary>
    /// Values double as UI labels, so renaming changes displayed text.
    /// </summary>
    public const string Signer = "Signer";
    public const string Intermediate = "Intermediate";
    public const string Root = "Root";
}
