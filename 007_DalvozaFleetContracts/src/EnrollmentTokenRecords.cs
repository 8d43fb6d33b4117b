/*
 * Three records describe enrollment tokens: a request to issue one, the issue response that alone
 * carries the raw secret, and a metadata summary that tracks uses, revocation and redeemability.
 * Nothing here validates or computes values; the records only hold what callers set.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>Request to issue a one-time device enrollment token for a tenant.</summary>
public sealed record EnrollmentTokenIssueRequest
{
    /// <summary>
    /// Bounds for Justification length, shared as constants; the record itself applies neither
    /// bound.
    /// </summary>
    public const int MinJustificationLength = 10;
    public const int MaxJustificationLength = 500;
    public required string DisplayName { get; init; }
    /// <summary>
    /// Has no initializer, so an omitted value is 0, unlike MaximumUses.
    /// </summary>
    public int TimeToLiveSeconds { get; init; }
    /// <summary>
    /// An omitted value gives a single-use token.
    /// </summary>
    public int MaximumUses { get; init; } = 1;
    public string? Justification { get; init; }
    public bool AllowUnmanagedDevices { get; init; }
    public Guid CorrelationId { get; init; }
}

/// <summary>Response to token issuance, returns the raw secret exactly once.</summary>
public sealed record EnrollmentTokenIssueResponse
{
    public required Guid EnrollmentTokenId { get; init; }
    /// <summary>
    /// The summary record has no matching field, so this is the only shape here holding the secret.
    /// </summary>
    public required string EnrollmentSecret { get; init; }
    public required Guid TenantId { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public required int MaximumUses { get; init; }
    public Guid CorrelationId { get; init; }
}

/// <summary>Metadata-only view of an enrollment token. Never includes the raw secret.</summary>
public sealed record EnrollmentTokenSummary
{
    public required Guid EnrollmentTokenId { get; init; }
    public required string DisplayName { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public required int MaximumUses { get; init; }
    public required int CurrentUses { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; init; }
    /// <summary>
    /// A required stored flag, not derived from expiry, uses or revocation, so builders must set it
    /// consistently.
    /// </summary>
    public required bool IsRedeemable { get; init; }
    public string? CreatedBy { get; init; }
    public string? Justification { get; init; }
    public bool AllowUnmanagedDevices { get; init; }
}
