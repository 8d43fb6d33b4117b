namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One certificate found in the chain of a binary's embedded signature.
/// </summary>
public sealed record TrustCertificate
{
    /// <summary>The position the certificate held in the chain.</summary>
    public string Role { get; init; } = string.Empty;

    /// <summary>The certificate's subject distinguished name.</summary>
    public string Subject { get; init; } = string.Empty;

    /// <summary>The subject of the certificate that signed this one.</summary>
    public string Issuer { get; init; } = string.Empty;

    /// <summary>The certificate's thumbprint.</summary>
    public string Thumbprint { get; init; } = string.Empty;
    /// <summary>
    /// The hash of the certificate's to-be-signed portion; null when it was not computed.
    /// </summary>
    public string? TbsHash { get; init; }
    /// <summary>
    /// The validity window bounds; either is null when the certificate did not yield it.
    /// </summary>
    public DateTimeOffset? NotBeforeUtc { get; init; }
    public DateTimeOffset? NotAfterUtc { get; init; }

    /// <summary>Whether the certificate is in the root store; null when
    /// this cannot be said.</summary>
    public bool? InRootStore { get; init; }

    /// <summary>When the store snapshot was taken; null when there is none.</summary>
    public DateTimeOffset? StoredUtc { get; init; }
}

/// <summary>
/// The binaries found with their signature and trust detail.
/// </summary>
public sealed record SoftwareTrustResult
{
    /// <summary>
    /// The cap on Items; when more binaries are found than this, Truncated is set and Found keeps
    /// the full count.
    /// </summary>
    public const int MaxItems = 400;

    /// <summary>
    /// False when trust detail could not be gathered at all, in which case the other members keep
    /// their defaults.
    /// </summary>
    public bool Available { get; init; }

    /// <summary>
    /// How many binaries matched before the cap, so it can exceed the length of Items.
    /// </summary>
    public int Found { get; init; }

    /// <summary>
    /// True when Found is greater than the number of Items returned.
    /// </summary>
    public bool Truncated { get; init; }

    public IReadOnlyList<SoftwareTrustItem> Items { get; init; } = [];
}

/// <summary>
/// One binary with its signature verdict and certificate chain.
/// </summary>
public sealed record SoftwareTrustItem
{
    /// <summary>
    /// The path as reported; the same file may be seen under other paths elsewhere.
    /// </summary>
    public string Path { get; init; } = string.Empty;
    public string? Sha256 { get; init; }
    public string? FileVersion { get; init; }
    public string? Product { get; init; }
    public string? Company { get; init; }
    /// <summary>
    /// Defaults to "Unknown" so a missing verdict never reads as signed or unsigned.
    /// </summary>
    public string Signature { get; init; } = "Unknown";
    public string? SignatureSource { get; init; }
    /// <summary>
    /// The signing time claimed by the signature; null when it carries none.
    /// </summary>
    public DateTimeOffset? SigningTimeUtc { get; init; }
    public IReadOnlyList<TrustCertificate> Chain { get; init; } = [];
    /// <summary>
    /// How many processes this binary appeared in.
    /// </summary>
    public int Processes { get; init; }
}

/// <summary>
/// One binary within a <see cref="FleetSoftwareBinaryDetail.SameSigner"/>
/// or <see cref="FleetSoftwareBinaryDetail.OtherVersions"/> list —
/// the grid's fields, not the full detail.
/// </summary>
public sealed class FleetSoftwareRelated
{
    /// <summary>The binary's content hash (SHA256).</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>The binary's file name.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>The file's version, or null when unknown.</summary>
    public string? FileVersion { get; init; }

    /// <summary>
    /// When the first device reported this related binary.
    /// </summary>
    public DateTimeOffset FirstSeenUtc { get; init; }
    /// <summary>
    /// The related binary's verdict, "Unknown" when none was reached.
    /// </summary>
    public string Signature { get; init; } = "Unknown";
}

/// <summary>
/// One binary's detail: the record itself, where it was seen,
/// where else this signer appears, and where else other versions appear.
/// </summary>
public sealed class FleetSoftwareBinaryDetail
{
    /// <summary>The detailed binary record.</summary>
    public FleetSoftwareBinary Binary { get; init; } = new();

    /// <summary>This signer's certificate chain; empty when unavailable.</summary>
    public IReadOnlyList<TrustCertificate> Chain { get; init; } = [];

    /// <summary>
    /// The signing time of this binary's signature; null when it carries none.
    /// </summary>
    public DateTimeOffset? SigningTimeUtc { get; init; }

    /// <summary>
    /// Reasons shown for the verdict; empty when there are none to give.
    /// </summary>
    public IReadOnlyList<string> Why { get; init; } = [];

    /// <summary>Whether the chain's root appears in a device's root store;
    /// null when this cannot be said.</summary>
    public bool? RootInStore { get; init; }

    /// <summary>When the matching root's store snapshot was taken.</summary>
    public DateTimeOffset? RootStoredUtc { get; init; }

    /// <summary>
    /// Whether the matching root is one expected in device root stores.
    /// </summary>
    public bool RootExpected { get; init; }

    /// <summary>How many devices hold the matching root in the store.</summary>
    public int RootDevices { get; init; }

    /// <summary>How many other binaries share this signer.</summary>
    public int SameSignerCount { get; init; }

    /// <summary>Observations of this binary.</summary>
    public IReadOnlyList<FleetSoftwareObservation> Observations { get; init; } = [];

    /// <summary>
    /// Other binaries sharing this signer.
    /// </summary>
    public IReadOnlyList<FleetSoftwareRelated> SameSigner { get; init; } = [];

    /// <summary>
    /// Other versions of this binary.
    /// </summary>
    public IReadOnlyList<FleetSoftwareRelated> OtherVersions { get; init; } = [];
}
