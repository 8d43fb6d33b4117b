using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlDeviceDetail
{
    /// <summary>
    /// Required: a detail is never built without its device row.
    /// </summary>
    public required AppControlDeviceRow Device { get; init; }

    /// <summary>
    /// Every list on this record defaults to empty, so callers can enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<AppControlDevicePolicy> Policies { get; init; } = Array.Empty<AppControlDevicePolicy>();

    /// <summary>Findings against the declared expected set.</summary>
    public IReadOnlyList<AppControlExpectationResult> Expectations { get; init; } = Array.Empty<AppControlExpectationResult>();

    /// <summary>
    /// Policies the device's peers apply but that this device lacks. Display-only.
    /// See AppControlPeerGap.
    /// </summary>
    public IReadOnlyList<AppControlPeerGap> PeerGaps { get; init; } = Array.Empty<AppControlPeerGap>();

    /// <summary>Which side of the expected set is the complete one.</summary>
    public AppControlStrategy Strategy { get; init; }

    /// <summary>When the current expected set was declared. Null whenever no set is.</summary>
    public DateTimeOffset? ExpectedChangedAtUtc { get; init; }

    /// <summary>What changed between successive reports.</summary>
    public IReadOnlyList<AppControlDifference> Differences { get; init; } = Array.Empty<AppControlDifference>();

    /// <summary>
    /// Effective policy sets this device reported, so a regression is visible rather than only
    /// the latest state.
    /// </summary>
    public IReadOnlyList<AppControlFingerprintChange> History { get; init; } = Array.Empty<AppControlFingerprintChange>();

    /// <summary>
    /// Required, as on the page record, so the detail and list responses each state their contract
    /// version.
    /// </summary>
    public required string ContractVersion { get; init; }
}
