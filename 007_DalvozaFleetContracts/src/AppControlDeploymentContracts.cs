using System.Collections.Immutable;
using System.Text.Json;

namespace Dalvoza.Fleet.Contracts;

// AppControl deployment plans.
//
// A plan stages one package into rings with bake times and a success
// threshold. No execution occurs here; these types surface policy state
// and record deployment progress only.

// AppControlDeploymentChannel/State live in Vocabulary.cs; AppControlRingStatus, AppControlDeploymentStage
// and AppControlDeploymentHistoryEntry in AppControlDeploymentRings.cs (the copies their callers use).

/// <summary>Full plan view for the deployment editor / detail panel.</summary>
public sealed record AppControlDeploymentPlan
{
    public Guid PlanId { get; init; }
    public string Name { get; init; }
    public Guid PackageId { get; init; }
    public AppControlPackageKind Kind { get; init; }
    public string PolicyId { get; init; }
    public string BasePolicyId { get; init; }
    public string VersionEx { get; init; }
    public string Sha256 { get; init; }
    public bool AuditMode { get; init; }
    public AppControlPackageState PackageState { get; init; }
    public Guid? RollbackPackageId { get; init; }
    public string? RollbackVersionEx { get; init; }
    public AppControlDeploymentChannel Channel { get; init; }
    public AppControlDeploymentState State { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two plans with equal ring contents but
    /// different list instances are not equal.
    /// </summary>
    public IReadOnlyList<AppControlRingStatus> Rings { get; init; }
    public IReadOnlyList<AppControlDeploymentStage> Stages { get; init; }
    public IReadOnlyList<AppControlDeploymentHistoryEntry> History { get; init; }
    public IReadOnlyList<string> Instructions { get; init; }
    public string CreatedByName { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string? DecidedByName { get; init; }
    public DateTimeOffset? DecidedAtUtc { get; init; }
    public DateTimeOffset? ClosedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    /// <summary>
    /// Empty until assigned. It is carried as an opaque string and never parsed here.
    /// </summary>
    public string ConcurrencyStamp { get; init; }
    /// <summary>
    /// These flags only describe what the viewer may do, and nothing in this file acts on them.
    /// </summary>
    public bool CanApprove { get; init; }
    public bool CanOperate { get; init; }
    public bool CanValidate { get; init; }
    public bool RingsEnabled { get; init; }

    /// <summary>
    /// Strings and lists start empty so a plan built with an object initializer that skips them
    /// never holds null in a non-nullable member. An empty list means no rings, stages, history or
    /// instructions.
    /// </summary>
    public AppControlDeploymentPlan()
    {
        Name = string.Empty;
        PolicyId = string.Empty;
        BasePolicyId = string.Empty;
        VersionEx = string.Empty;
        Sha256 = string.Empty;
        Rings = [];
        Stages = [];
        History = [];
        Instructions = [];
        ConcurrencyStamp = string.Empty;
    }
}

/// <summary>Plan row for the shell list.</summary>
public sealed record AppControlDeploymentSummary
{
    public Guid PlanId { get; init; }
    public string Name { get; init; }
    public string PolicyId { get; init; }
    public string VersionEx { get; init; }
    public AppControlDeploymentChannel Channel { get; init; }
    public AppControlDeploymentState State { get; init; }
    /// <summary>
    /// RingsPassed is a plain count; nothing here keeps it at or below RingCount.
    /// </summary>
    public int RingsPassed { get; init; }
    public int RingCount { get; init; }
    /// <summary>
    /// Null when no ring is current.
    /// </summary>
    public string? CurrentRing { get; init; }
    public string CreatedByName { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }

    public AppControlDeploymentSummary()
    {
        Name = string.Empty;
        PolicyId = string.Empty;
        VersionEx = string.Empty;
        CreatedByName = string.Empty;
    }
}
