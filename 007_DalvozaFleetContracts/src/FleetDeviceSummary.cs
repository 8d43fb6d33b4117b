using System;
using System.ComponentModel.DataAnnotations;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One row in the "Devices" list of the Fleet console — compact by design,
/// so paging through a 10k+ estate stays cheap. Rich properties (Entra /
/// AD identities, enrollment token, the approved-operation set, the published
/// capability set (<see cref="FleetDeviceDetail.PublishedCapabilities"/>))
/// live on <see cref="FleetDeviceDetail"/>.
///
/// **Why the split**: list views at 10k+ devices cannot afford to carry the
/// approved-operation + capability tokens per row; a detail view does. The
/// Management API's <c>GET /api/fleet/devices</c> returns summaries; the
/// <c>GET /api/fleet/devices/{agentId}</c> detail view returns the full
/// record.
/// </summary>
public sealed record FleetDeviceSummary
{
    /// <summary>The agent installation identifier. Primary key — every
    /// console row is keyed to this.</summary>
    public required Guid AgentId { get; init; }

    /// <summary>Device hostname as the agent reports it (e.g.
    /// <c>CONTOSO-LAP-042</c>). Human-readable; the Management API does NOT
    /// enforce uniqueness.</summary>
    public required string DeviceName { get; init; }

    /// <summary>
    /// Fully-qualified DNS name (e.g. <c>contoso-lap-042.contoso.corp</c>).
    /// Optional — agents on pure-AAD-join hosts without a DNS suffix skip it.
    /// </summary>
    public string? DeviceFqdn { get; init; }

    /// <summary>Lifecycle state the agent has most recently reported
    /// (Registered / Live / Idle / Offline / Revoked).</summary>
    public required AgentStatus Status { get; init; }

    /// <summary>Heartbeat-derived liveness band (Live / Stale / Offline).</summary>
    public required AgentLiveness Liveness { get; init; }

    /// <summary>Agent-reported posture within <see cref="Liveness"/>
    /// (Sealed / Enrolling / Degraded / Error). Overlay — never
    /// overwrites Liveness or Status.</summary>
    public required AgentHealthStatus Health { get; init; }

    /// <summary>MOTHER-006 / Wave-G — derived device trust-level bucket (Sealed /
    /// Trusted / Standard / Untrusted / Unknown) from the agent-reported join
    /// type (e.g. <c>Hybrid</c>) + the heartbeat/inventory-aware Health.
    /// Never accepted from clients; surfaced as the FE 15th-column "Trust"
    /// pill so operators see Entra-Hybrid joins vs AD-only joins at a glance.</summary>
    public required DeviceTrustLevel TrustLevel { get; init; }

    /// <summary>Derived join-model posture (Unmanaged when unknown).</summary>
    public required DeviceJoinType JoinType { get; init; }

    /// <summary>Agent binary version string (SemVer). <c>null</c> until the
    /// first heartbeat. Used to drive the Update Available picker.</summary>
    public string? AgentVersion { get; init; }

    /// <summary>True iff the agent has completed first-boot self-enrolment
    /// against Heimdall. Pre-enrolled agents cannot create tunnels.</summary>
    public required bool IsEnrolled { get; init; }

    /// <summary>Most recent heartbeat (UTC). <c>null</c> on Registered-only
    /// posture.</summary>
    public DateTimeOffset? LastHeartbeatUtc { get; init; }

    /// <summary>Most recent full inventory snapshot (UTC). Lags heartbeats —
    /// inventory ships on a slower cadence.</summary>
    public DateTimeOffset? LastInventoryUtc { get; init; }

    /// <summary>Last console session username reported by the latest
    /// inventory snapshot. Intentionally empty after all-session logoff;
    /// this is inventory, not agent liveness.</summary>
    public string? LastLoggedOnUser { get; init; }

    /// <summary>Last console session user's display name reported by the
    /// latest inventory snapshot.</summary>
    public string? LastLoggedOnDisplayName { get; init; }

    /// <summary>Row creation timestamp (UTC) — when Heimdall first persisted
    /// this agent.</summary>
    public required DateTimeOffset RegisteredAtUtc { get; init; }

    /// <summary>Timestamp (UTC) of the most recent <c>POST /api/fleet/register</c>
    /// on this agentId. Equals <see cref="RegisteredAtUtc"/> if the agent has
    /// only registered once.</summary>
    public required DateTimeOffset LastRegistrationUtc { get; init; }

    /// <summary>Operator-assigned tag (e.g. <c>pilot-wave-1</c>,
    /// <c>field-sales-ny</c>) carried from the enrolment-token metadata.
    /// Optional; drives the console's "filter by tag" chips.</summary>
    public string? DeviceTag { get; init; }

    /// <summary>Orgainzational-unit path the console groups devices under (e.g. <c>UK/London/
    /// Reception</c>). MOTHER-002 — populated by the collect-inventory PS1 from
    /// the device's live Active Directory DN, falling back to an enrolment-time
    /// label when AD is not yet wired. Nullable so an un-grouped folder-model node works.</summary>
    public string? OrgUnit { get; init; }

    /// <summary>Deployment environment the console filters + badges devices
    /// under (e.g. <c>Production</c>, <c>Staging</c>, <c>Development</c>).
    /// MOTHER-002 — populated from the enrolment-token environment claim.
    /// Nullable so a node that has not been classified yet still works.
    /// Canon names live as FE-side <c>EnvironmentTag.KnownPrefixes</c>; this
    /// field is the wire transport, not the canon list.</summary>
    public string? Environment { get; init; }
}
