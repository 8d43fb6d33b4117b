/*
 * Data contracts for fleet remediation plans, with no behaviour of their own. A create request
 * names a finding, a provider, an action and the agent ids to act on. A plan carries a summary,
 * per-agent targets, an event history, optional approval fields and an optional preview of current
 * against expected values. A list pairs plan summaries with the available change providers. States
 * travel as plain strings, starting at "Draft" for a plan and "Pending" for a target, and each
 * list property starts as an empty array rather than null.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed class FleetRemediationSummary
{
    public Guid PlanId { get; init; }

    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Held as free text rather than an enum, so any state name is accepted and readers must
    /// compare strings; the only built-in value is this default.
    /// </summary>
    public string State { get; init; } = "Draft";

    public string ProviderId { get; init; } = string.Empty;

    public bool HighImpact { get; init; }

    /// <summary>
    /// Both counts are stored values set by the producer; nothing here keeps them in step with the
    /// plan's Targets list.
    /// </summary>
    public int TargetCount { get; init; }

    public int VerifiedCount { get; init; }

    public string? CreatedBy { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }
}

public sealed class FleetRemediationTarget
{
    public Guid AgentId { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    public string State { get; init; } = "Pending";

    /// <summary>
    /// Marks a target in the canary group; the plan's CanaryCount is a separate stored number and
    /// is not checked against these flags.
    /// </summary>
    public bool IsCanary { get; init; }

    public string? Detail { get; init; }

    /// <summary>The state observed before the remediation ran, when the Agent reported one.</summary>
    public string? PreviousValue { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }
}

public sealed class FleetRemediationEvent
{
    public DateTimeOffset AtUtc { get; init; }

    public string Actor { get; init; }

    public string Kind { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;
}

public sealed class FleetRemediationPreviewTarget
{
    public Guid AgentId { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    public string? CurrentValue { get; init; }

    public string? ExpectedValue { get; init; }

    public bool IsCanary { get; init; }

    /// <summary>True when the finding already reports the target is compliant.</summary>
    public bool AlreadyCompliant { get; init; }
}

public sealed class FleetRemediationPreview
{
    public DateTimeOffset ComputedUtc { get; init; }

    public int TargetCount { get; init; }

    public int TenantDeviceCount { get; init; }

    /// <summary>
    /// Stored as a whole number and not computed here from TargetCount and TenantDeviceCount, so a
    /// producer sets all three.
    /// </summary>
    public int ScopePercent { get; init; }

    public IReadOnlyList<FleetRemediationPreviewTarget> Targets { get; init; } = Array.Empty<FleetRemediationPreviewTarget>();

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed class FleetRemediationPlan
{
    /// <summary>
    /// Starts as a new summary so a default plan has a non-null Summary, whose state is then
    /// "Draft".
    /// </summary>
    public FleetRemediationSummary Summary { get; init; } = new();

    public string Rationale { get; init; } = string.Empty;

    public string FindingKind { get; init; } = string.Empty;

    public string FindingKey { get; init; } = string.Empty;

    /// <summary>Audited expectation used for preview and verification when the underlying finding has no current value.</summary>
    public string? ExpectedValue { get; init; }

    public int CanaryCount { get; init; }

    public string ActionKey { get; init; } = string.Empty;

    public IReadOnlyList<FleetRemediationTarget> Targets { get; init; } = Array.Empty<FleetRemediationTarget>();

    public IReadOnlyList<FleetRemediationEvent> History { get; init; } = Array.Empty<FleetRemediationEvent>();

    public IReadOnlyList<string> NextActions { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Blockers { get; init; } = Array.Empty<string>();

    public string? ApprovedBy { get; init; }

    /// <summary>
    /// ApprovedBy and ApprovedUtc are independent nullable values; nothing here ties one being set
    /// to the other.
    /// </summary>
    public DateTimeOffset? ApprovedUtc { get; init; }

    public FleetRemediationPreview? Preview { get; init; }
}

public sealed class FleetRemediationList
{
    public IReadOnlyList<FleetRemediationSummary> Plans { get; init; } = Array.Empty<FleetRemediationSummary>();

    public IReadOnlyList<ChangeProviderInfo> Providers { get; init; } = Array.Empty<ChangeProviderInfo>();
}

public sealed class FleetRemediationCreateRequest
{
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// With these defaults an unfilled request points at a "fact" finding handled by the "manual"
    /// provider, with no agents and no canaries.
    /// </summary>
    public string FindingKind { get; init; } = "fact";

    public string FindingKey { get; init; } = string.Empty;

    public string ProviderId { get; init; } = "manual";

    public string ActionKey { get; init; } = string.Empty;

    public IReadOnlyList<Guid> AgentIds { get; init; } = Array.Empty<Guid>();

    public string? Rationale { get; init; }

    /// <summary>Optional expected value for a readable finding.</summary>
    public string? ExpectedValue { get; init; }

    public int CanaryCount { get; init; }

    public bool HighImpact { get; init; }
}

public sealed class FleetRemediationActionRequest
{
    public string? Note { get; init; }
}
