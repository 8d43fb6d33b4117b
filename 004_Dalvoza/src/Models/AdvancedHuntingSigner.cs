namespace Dalvoza.Models;

/// <summary>
/// One element of the Signers[] array in an AdvancedHunting event.
/// </summary>
public sealed class AdvancedHuntingSigner
{
    public string? PublisherName { get; set; }
    public string? PublisherTBSHash { get; set; }
    public string? IssuerName { get; set; }
    public string? IssuerTBSHash { get; set; }

    /// <summary>
    /// Where the signer data came from.
    /// </summary>
    public SignerSource Source { get; set; }

    /// <summary>When the signer was verified on this machine (UTC).</summary>
    public DateTime? VerifiedAtUtc { get; set; }

    /// <summary>Device the signer was verified on.</summary>
    public string? VerifiedOnDevice { get; set; }

    /// <summary>A signer is only usable if it has concrete certificate
    /// material to pin - not just a display name, which can't be ruled on.</summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(IssuerTBSHash);

    /// <summary>
    /// Any source other than EmbeddedSignature or DeviceFileCertificate is labelled as verified on a device. The
    /// device name is included when known.
    /// </summary>
    public string SourceLabel => Source switch
    {
        SignerSource.EmbeddedSignature         => "observed at launch",
        SignerSource.DeviceFileCertificate => "Defender certificate data",
        _                             => VerifiedOnDevice is null
                                            ? "verified on device"
                                            : $"verified on {VerifiedOnDevice}",
    };
    /// <summary>
    /// Shows the publisher with its issuer in parentheses. With no publisher it falls back to the
    /// issuer name, then to "Unknown signer".
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(PublisherName)
        ? $"{PublisherName}  ({IssuerName ?? "unknown issuer"})"
        : IssuerName ?? "Unknown signer";
}
