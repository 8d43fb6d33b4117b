namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One collapsed software record: one per SHA256 across all devices.
/// </summary>
public sealed class FleetSoftwareBinary
{
    /// <summary>The binary's content hash (SHA256).</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>The binary's file name.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>The signature verdict.</summary>
    public string Signature { get; init; } = "Unknown";

    /// <summary>The source of the signature verdict.</summary>
    public string? SignatureSource { get; init; }

    /// <summary>The file's version.</summary>
    public string? FileVersion { get; init; }

    /// <summary>
    /// The product name from the file's version resource; null when absent.
    /// </summary>
    public string? Product { get; init; }

    public string? Company { get; init; }

    /// <summary>The signer certificate's subject distinguished name.</summary>
    public string? Signer { get; init; }

    /// <summary>The chain root certificate's subject distinguished name.</summary>
    public string? Root { get; init; }

    /// <summary>How many devices have reported this exact file.</summary>
    public int Devices { get; init; }

    /// <summary>When the first device reported it.</summary>
    public DateTimeOffset FirstSeenUtc { get; init; }

    /// <summary>When the most recent device report arrived.</summary>
    public DateTimeOffset LastSeenUtc { get; init; }
}

/// <summary>
/// A bounded page of collapsed software records, plus counts over
/// the records.
/// </summary>
public sealed class FleetSoftwareBinaryList
{
    /// <summary>
    /// At most one page of records; Total, not this count, gives how many match.
    /// </summary>
    public IReadOnlyList<FleetSoftwareBinary> Binaries { get; init; } = Array.Empty<FleetSoftwareBinary>();

    /// <summary>True when more records match than this page returns.</summary>
    public bool HasMore { get; init; }

    /// <summary>This page's slice position.</summary>
    public int Skip { get; init; }

    /// <summary>The number of records that match.</summary>
    public int Total { get; init; }

    /// <summary>
    /// Counts over the matching records, not only this page.
    /// </summary>
    public int Programs { get; init; }

    public int NeedReview { get; init; }

    public int Rare { get; init; }

    public int ValidlySigned { get; init; }
}
