#pragma warning disable IDE0130
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Evaluation of a ring's Microsoft AppLocker / App Control audit gate.
/// </summary>
public sealed record AppControlRingGate
{
    /// <summary>Operational Windows devices with store scope for this policy.</summary>
    public int Devices { get; init; }
    /// <summary>Devices that have reported inventory, whatever the state.</summary>
    public int Reporting { get; init; }
    /// <summary>Devices applying first-attempt verdicts and verified at the target hash.</summary>
    public int Converged { get; init; }
    /// <summary>Converged as a percentage of <see cref="Devices"/>, floored.</summary>
    public int ConvergedPercent { get; init; }
    /// <summary>First-attempt blocks since the audit policy was assigned.</summary>
    public int NewBlocks { get; init; }
    /// <summary>Distinct devices behind those new blocks.</summary>
    public int AffectedDevices { get; init; }
    /// <summary>Critical components currently blocked.</summary>
    public IReadOnlyList<string> CriticalBlocked { get; init; } = Array.Empty<string>();
    /// <summary>Ring age in hours, rounded to one place.</summary>
    public double HoursObserved { get; init; }
    /// <summary>The observation window has elapsed.</summary>
    public bool WindowElapsed { get; init; }
    /// <summary>Every audit criterion holds.</summary>
    public bool Met { get; init; }
    /// <summary>The rule's stop condition holds: the rule freezes or rolls back.</summary>
    public bool Stop { get; init; }
    /// <summary>Why the gate is not met, one sentence per failed criterion.</summary>
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
    /// <summary>When this evaluation ran.</summary>
    public DateTimeOffset EvaluatedAtUtc { get; init; }
}
/// <summary>A ring's record plus its audit gate, for the admin page.</summary>
public sealed record AppControlRingStatus
{
    /// <summary>Zero-based position in the published ring order.</summary>
    public int Index { get; init; }
    /// <summary>The ring definition at the ladder position this record sits on.</summary>
    public required AppControlRingDefinition Definition { get; init; }
    /// <summary>Whether the ring is current, already passed, or not yet reached.</summary>
    public AppControlRingState State { get; init; }
    /// <summary>Approvals recorded against this ring, oldest first.</summary>
    public IReadOnlyList<AppControlRingApproval> Approvals { get; init; } = Array.Empty<AppControlRingApproval>();
    /// <summary>When the ring entered service, if ever.</summary>
    public DateTimeOffset? DeployedAtUtc { get; init; }
    /// <summary>Who moved the ladder onto this ring, if ever.</summary>
    public string? DeployedByName { get; init; }
    /// <summary>The ticket or change reference supplied at rule creation.</summary>
    public string? Reference { get; init; }
    /// <summary>When the ring was deliberately passed, if it was.</summary>
    public DateTimeOffset? PassedAtUtc { get; init; }
    /// <summary>Who passed the ring, if it was.</summary>
    public string? PassedByName { get; init; }
    /// <summary>The audit gate evaluated for this ring at render time.</summary>
    public AppControlRingGate? Gate { get; init; }
}

/// <summary>One recorded step of a deployment's progress, shown on the detail page.</summary>
/// <param name="Number">Stage number.</param>
/// <param name="Name">The stage's activity, for example "Pilot rule assigned".</param>
/// <param name="Status">The stage's status.</param>
/// <param name="Detail">What the target is and how its outcome is measured.</param>
/// <param name="AtUtc">When the stage started or completed, when it has.</param>
public sealed record AppControlDeploymentStage(
    int Number,
    string Name,
    AppControlStageStatus Status,
    string Detail,
    DateTimeOffset? AtUtc);

/// <summary>One entry of a deployment's change history, shown on the detail page.</summary>
/// <param name="AtUtc">When the change was recorded.</param>
/// <param name="ActorName">Who made it.</param>
/// <param name="Action">The action, naming what was set, pinned or assigned.</param>
/// <param name="Note">The recorded detail, with any failure message.</param>
public sealed record AppControlDeploymentHistoryEntry(
    DateTimeOffset AtUtc,
    string ActorName,
    string Action,
    string Note);
