using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Full console view of one device — the "click through to see everything"
/// response for <c>GET /api/fleet/devices/{agentId}</c>. Includes every
/// field the summary carries, plus identity (Entra / Active Directory),
/// the approved-operation set, the published capability set, enrolment
/// bookkeeping, and state-transition timestamps.
///
/// <para>The console's Capabilities tab renders <see cref="PublishedCapabilities"/>
/// (agent-reported raw caps) and the Permissions tab renders <see cref="ApprovedOperations"/>
/// (Heimdall-approved ops — NOT agent-claimed; the two sets are
/// different). Both are <c>IReadOnlyList</c> here because they are never
/// mutated after hydration.
/// </para>
/// </summary>
public sealed record FleetDeviceDetail
{
    /// <summary>Every field from <see cref="FleetDeviceSummary"/>, carried as a
    /// nested object so the console's header card can reuse the list-row shape.</summary>
    public required FleetDeviceSummary Summary { get; init; }

    /// <summary>The <c>x-opendefender-device-id</c> header the agent stamps on
    /// every request — a hash of machine-identity fields. Distinct from
    /// <see cref="FleetDeviceSummary.AgentId"/>: a single device rotates
    /// installs (and therefore agentIds) without changing deviceId.</summary>
    public required string DeviceId { get; init; }

    /// <summary>Entra ID (Azure AD) device object identifier. Optional —
    /// populated by the agent's enrolment flow when the host is domain-
    /// or hybrid-joined. Used by the console's "link this device to Graph"
    /// bridge to track the device through conditional-access events.</summary>
    public string? EntraDeviceId { get; init; }

    /// <summary>
    /// Microsoft Defender for Endpoint sensor identifier (MICROSOFT_DEFENDER_ATP
    /// deviceID) — an operator-set, primary Defender Machine ID for a
    /// console-registered placeholder whose linked agent has not yet reported
    /// <c>defenderMachineId</c> in an inventory. Distinct from
    /// <see cref="EntraDeviceId"/>; never fabricated. Nullable.
    /// </summary>
    public string? MdeSenseId { get; init; }

    /// <summary>Active Directory domain the host is joined to (e.g.
    /// <c>CONTOSO.LOCAL</c>). Empty for Entra-joined hosts; Heimdall does
    /// not enforce a canonical domain shape, the agent reports whatever
    /// Windows returns.</summary>
    public string? ActiveDirectoryDomain { get; init; }

    /// <summary>MOTHER-108 (W2-E-new / ADR-022) — the bare DNS domain of the host
    /// (e.g. <c>contoso.corp</c>), distinct from the NetBIOS
    /// <see cref="ActiveDirectoryDomain"/>. Drives the AD/ADDS tenancy kicker tile
    /// (see <see cref="FleetDomainTenancySummary"/>). Nullable.</summary>
    public string? DnsDomain { get; init; }

    /// <summary>MOTHER-108 (W2-E-new / ADR-022) — the AD forest root, if AD-joined.
    /// Same framing as <see cref="DnsDomain"/> — additive detail, nullable.</summary>
    public string? ForestName { get; init; }

    /// <summary>Opaque agent-reported contract version marker. Not required for
    /// legacy agents. Nullable.</summary>
    public string? ContractVersion { get; init; }

    /// <summary>Id of the <see cref="EnrollmentToken"/> the agent presented
    /// during first-boot enrolment. <c>null</c> until enrolment completes.
    /// The console can reverse-join to the token to show which wave + tag
    /// the agent was marked with.</summary>
    public Guid? EnrollmentTokenId { get; init; }

    /// <summary>UTC timestamp of the successful enrolment. <c>null</c> on
    /// pre-enrolled rows.</summary>
    public DateTimeOffset? EnrolledAtUtc { get; init; }

    /// <summary>UTC timestamp of the last <c>PATCH /api/fleet/devices/{id}
    /// { status: "Disabled" }</c>. <c>null</c> if never disabled.</summary>
    public DateTimeOffset? DisabledAtUtc { get; init; }

    /// <summary>UTC timestamp of the last <c>PATCH /api/fleet/devices/{id}
    /// { status: "Revoked" }</c>. <c>null</c> if never revoked.</summary>
    public DateTimeOffset? RevokedAtUtc { get; init; }

    /// <summary>Heimdall-approved agent operations for this device (never
    /// agent-reported). Renders the console's Permissions tab — a different
    /// set than <see cref="PublishedCapabilities"/>. Empty by default.
    /// </summary>
    public IReadOnlyList<string> ApprovedOperations { get; init; } = System.Array.Empty<string>();

    /// <summary>The agent's advertised capability set. Empty until the agent
    /// publishes one.</summary>
    public IReadOnlyList<string> PublishedCapabilities { get; init; } = System.Array.Empty<string>();
}
