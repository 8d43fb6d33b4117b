/*
 * Holds the outcome of checking a file on this machine: a status with detail text, an optional
 * signer, path and hash, version-resource fields, and a short label derived from the status.
 */
using Dalvoza.Models;

namespace Dalvoza.Services;

public sealed record LocalVerificationResult(
    LocalVerificationStatus Status,
    string Detail,
    AdvancedHuntingSigner? Signer = null,
    string? FilePath = null,
    string? Sha256 = null)
{
    /// <summary>
    /// These are init-only and not constructor parameters, so they stay null unless set in an
    /// object initializer.
    /// </summary>
    public string? OriginalFileName { get; init; }
    public string? FileVersion { get; init; }
    public string? ProductName { get; init; }
    public string? InternalName { get; init; }
    public bool IsVerified => Status == LocalVerificationStatus.Verified;

    /// <summary>
    /// A null or empty publisher name gives plain "Signed"; any status value not listed falls to
    /// "Check failed".
    /// </summary>
    public string Display => Status switch
    {
        LocalVerificationStatus.Verified => Signer?.PublisherName is { Length: > 0 } p ? $"Signed - {p}" : "Signed",
        LocalVerificationStatus.NotFound => "Not on this machine",
        LocalVerificationStatus.HashMismatch => "Different file",
        LocalVerificationStatus.Unsigned => "Unsigned here",
        LocalVerificationStatus.SignatureInvalid => "Invalid signature",
        _ => "Check failed",
    };
}
