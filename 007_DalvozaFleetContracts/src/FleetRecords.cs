namespace Dalvoza.Fleet.Contracts;

/// <summary>Filtered, cursor-paginated device page.</summary>
public sealed record FleetDevicePage
{
    public required Guid TenantId { get; init; }
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty list instead of null, so a page built without setting Devices yields
    /// zero entries rather than a null reference.
    /// </summary>
    public IReadOnlyList<FleetDeviceSummary> Devices { get; init; } = Array.Empty<FleetDeviceSummary>();
    /// <summary>
    /// Counts every matching device, not just this page, so it can exceed Devices.Count.
    /// </summary>
    public required int TotalMatching { get; init; }
    public required int Skip { get; init; }
    public required int Take { get; init; }
    /// <summary>
    /// Null when no cursor is supplied.
    /// </summary>
    public string? NextCursor { get; init; }
    public required int PendingApprovalCount { get; init; }
}

/// <summary>Operator-initiated lifecycle transition.</summary>
public sealed record FleetDeviceLifecycleRequest
{
    public string? Reason { get; init; }
    /// <summary>
    /// Not marked required, so when it is omitted it stays Guid.Empty.
    /// </summary>
    public Guid CorrelationId { get; init; }
}

/// <summary>Issued nonce for the certificate proof-of-possession renewal path.</summary>
public sealed record DeviceChallengeResponse
{
    public required string Challenge { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
}

/// <summary>Control-plane attestation: a signed statement together with the current
/// device certificate and a fresh signing request.</summary>
public sealed record DeviceAttestationRequest
{
    public required string Statement { get; init; }
    public required string Signature { get; init; }
    public required string DeviceCertificate { get; init; }
    public required string SigningRequest { get; init; }
    /// <summary>
    /// Required alongside the certificate.
    /// </summary>
    public required DeviceIdentity Device { get; init; }
    public required string AgentVersion { get; init; }
    public required string ContractVersion { get; init; }
    public Guid CorrelationId { get; init; }
}

/// <summary>Control-plane enrollment by pre-shared secret.</summary>
public sealed record DeviceSecretEnrollmentRequest
{
    public required string EnrollmentSecret { get; init; }
    public required Guid TenantId { get; init; }
    public required string SigningRequest { get; init; }
    /// <summary>
    /// Optional; omitting it leaves null.
    /// </summary>
    public string? KeyProtection { get; init; }
    public required DeviceIdentity Device { get; init; }
    public required string AgentVersion { get; init; }
    public required string ContractVersion { get; init; }
    public Guid CorrelationId { get; init; }
}

/// <summary>Certificate-authenticated renewal request. Identity comes from the TLS
/// client certificate, never from this body.</summary>
public sealed record DeviceCertificateRenewalRequest
{
    public required string SigningRequest { get; init; }
    /// <summary>
    /// Carries no device or tenant field; only the signing request travels in the body.
    /// </summary>
    public Guid CorrelationId { get; init; }
}
