using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

// License-status display contract.

public sealed record FleetLicenseStatus
{
    /// <summary>
    /// Defaults to Missing with Usable false, so a status built without setting these fields reads
    /// as no usable licence rather than a valid one.
    /// </summary>
    public FleetLicenseState State { get; init; } = FleetLicenseState.Missing;

    public bool Usable { get; init; }

    public bool ReadOnly { get; init; }

    // None | Info | Warning | Critical (the host's wire string).
    public string Severity { get; init; } = "Critical";

    public string Message { get; init; } = string.Empty;

    public string? LicenseId { get; init; }

    public string? CustomerName { get; init; }

    public string? CustomerReference { get; init; }

    public string? LicenseType { get; init; }

    public string? SupportLevel { get; init; }

    public DateTimeOffset? IssuedAtUtc { get; init; }

    public DateTimeOffset? NotBeforeUtc { get; init; }

    public DateTimeOffset? ExpiresAtUtc { get; init; }

    // Whole days until ExpiresAtUtc; null when unbounded.
    public int? DaysRemaining { get; init; }

    public bool AllFeatures { get; init; }

    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> UnknownFeatures { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Never null by default: an empty view is created so consumers need no null check on Limits or
    /// Binding.
    /// </summary>
    public FleetLicenseLimitsView Limits { get; init; } = new();

    public FleetLicenseBindingView Binding { get; init; } = new();

    public Guid InstallationId { get; init; }

    public string? KeyId { get; init; }

    public string? Algorithm { get; init; }

    public DateTimeOffset? LastValidatedAtUtc { get; init; }

    public DateTimeOffset? InstalledAtUtc { get; init; }

    public string? InstalledBy { get; init; }

    public string? FileSha256 { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public string Renewal { get; init; } = string.Empty;

    /// <summary>
    /// Only "1.0" is set here; callers setting no value get that version on the wire.
    /// </summary>
    public string ContractVersion { get; init; } = "1.0";
}

// A signed-license upload. `FileName` is informational only and never used
// as a path.

public sealed record FleetLicenseFileRequest
{
    // Upper bound for the uploaded license file (32 KiB).
    public const int MaxFileBytes = 32 * 1024;

    public string FileName { get; init; } = string.Empty;

    /// <summary>
    /// The decoded bytes of this base64 text are the file that MaxFileBytes bounds; 32 KiB of bytes
    /// is about 43,692 base64 characters.
    /// </summary>
    public string ContentBase64 { get; init; } = string.Empty;

    // Operator's companion checksum for the license they uploaded.
    public string? ConfirmSha256 { get; init; }
}

public sealed record FleetLicensePreview
{
    /// <summary>
    /// When false, Proposed may be null and ErrorCode names the reason.
    /// </summary>
    public bool CanImport { get; init; }

    // Reason when CanImport is false; null on success.
    public string? ErrorCode { get; init; }

    public string Message { get; init; } = string.Empty;

    // The license as it would be after import.
    public FleetLicenseStatus? Proposed { get; init; }

    // The currently installed license id, if any.
    public string? ReplacesLicenseId { get; init; }

    /// <summary>
    /// Checksum of the previewed upload, which ConfirmSha256 on the request can be compared with.
    /// </summary>
    public string? FileSha256 { get; init; }
}
