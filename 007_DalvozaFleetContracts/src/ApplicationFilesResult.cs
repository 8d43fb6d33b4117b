namespace Dalvoza.Fleet.Contracts;

/// <summary>What one endpoint has on disk for one selected application.</summary>
public sealed record ApplicationFilesRequest
{
    /// <summary>
    /// A length limit shared with callers. Nothing in this record checks Name, Publisher or the
    /// other fields against it.
    /// </summary>
    public const int MaxTextLength = 256;

    /// <summary>The application's name, as it appears in Programs and Features.</summary>
    public required string Name { get; init; }

    /// <summary>Included only when there is more than one application with the same name.</summary>
    public string? Publisher { get; init; }

    /// <summary>The MSI product code, when the management service knows it.</summary>
    public string? ProductCode { get; init; }

    /// <summary>The Microsoft Store package family name, when the management service knows it.</summary>
    public string? PackageFamilyName { get; init; }
}

/// <summary>The files of an installed application on an endpoint, grouped by the signer.</summary>
public sealed record ApplicationFilesResult
{
    /// <summary>The most files that are read by a single request.</summary>
    public const int MaxFilesRead = 3000;

    /// <summary>Whether the file list was read at all.</summary>
    public bool Available { get; init; }

    /// <summary>Whether a folder for the application was found.</summary>
    public bool Located { get; init; }

    /// <summary>Why the list is missing, when it is.</summary>
    public string? Reason { get; init; }

    /// <summary>The folder found for the application.</summary>
    public string? Folder { get; init; }

    /// <summary>A human-readable account of how the folder was found.</summary>
    public string? FoundBy { get; init; }

    /// <summary>How many files were hashed. At most 3000.</summary>
    public int FilesInspected { get; init; }

    /// <summary>Whether more than 3000 files were found and only the first 3000 are listed.</summary>
    public bool Truncated { get; init; }

    /// <summary>The distinct signers found among the files, with their signing certificate hashes.</summary>
    public IReadOnlyList<ApplicationFileSigner> Signers { get; init; } = [];

    /// <summary>The files that were read, each pointing at its signer.</summary>
    public IReadOnlyList<ApplicationFileEntry> Files { get; init; } = [];

    /// <summary>How many of the files are not signed at all.</summary>
    public int UnsignedFiles { get; init; }
}

/// <summary>
/// Each entry's Signer value is an index into the Signers list. Reordering or removing signers
/// breaks those references unless every entry is renumbered.
/// </summary>
public sealed record ApplicationFileSigner
{
    /// <summary>The common name on the certificate that signed the file.</summary>
    public string Publisher { get; init; }

    /// <summary>The common name on the certificate above it in the chain.</summary>
    public string? Issuer { get; init; }

    /// <summary>
    /// The hash of the signing certificate's to-be-signed part, which a signer rule matches on
    /// instead of the common name.
    /// </summary>
    public string? PublisherTbsHash { get; init; }

    /// <summary>
    /// The same kind of hash for the issuing certificate. It is null when no issuer was read.
    /// </summary>
    public string? IssuerTbsHash { get; init; }

    /// <summary>How many of the application's files are signed by this certificate.</summary>
    public int Files { get; init; }
}

/// <summary>
/// One file of the application. It stays in the list whether or not it is signed.
/// </summary>
public sealed record ApplicationFileEntry
{
    /// <summary>Where the file is.</summary>
    public required string Path { get; init; }

    /// <summary>file, uninstall_exe or service.</summary>
    public required string Kind { get; init; }

    /// <summary>What the FileVersionInfo says the file is called, which is what a FileName rule is made of.</summary>
    public string? OriginalFileName { get; init; }

    /// <summary>
    /// The product name from the file's version information, when it has one.
    /// </summary>
    public string? Product { get; init; }

    /// <summary>
    /// The version from the file's version information. It is kept as text and not parsed.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// The file size in bytes.
    /// </summary>
    public long Size { get; init; }

    /// <summary>
    /// The hash of the file's contents, kept apart from the Authenticode hashes below that rules
    /// use.
    /// </summary>
    public string Sha256 { get; init; }

    /// <summary>SHA256 of the file's flat Authenticode hash; what a Hash rule on an unsigned file uses.</summary>
    public string? AuthenticodeSha256 { get; init; }

    /// <summary>SHA1 of the same hash, for a SHA1 Hash rule.</summary>
    public string? AuthenticodeSha1 { get; init; }

    /// <summary>An index into Signers. Null for an unsigned file.</summary>
    public int? Signer { get; init; }

    /// <summary>True when an account that is not an administrator can write to this file.</summary>
    public bool? UserWritable { get; init; }
}
