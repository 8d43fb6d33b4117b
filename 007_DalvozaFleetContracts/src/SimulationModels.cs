namespace Dalvoza.Fleet.Contracts;

public static class SimulationModes
{
    /// <summary>Remediate every device at once. No cohort, no observation.</summary>
    public const string Instant = "Instant";
    /// <summary>Remediate no one. Observe an unchanged group and test the forecast.</summary>
    public const string Observe = "Observe";
    /// <summary>Remediate the canaries, observe, then widen.</summary>
    public const string Canary = "Canary";

    /// <summary>
    /// The comparison is exact and case-sensitive, so "canary" or null is not a valid mode.
    /// </summary>
    public static bool IsValid(string? mode) => mode is Instant or Observe or Canary;
}

public sealed class CreateSimulationRunRequest
{
    public string? Name { get; init; }
    /// <summary>
    /// A request that omits Mode is treated as Instant, which remediates everything with no cohort.
    /// </summary>
    public string Mode { get; init; } = SimulationModes.Instant;
    public IReadOnlyList<string> Changes { get; init; } = [];
    public string? Tag { get; init; }
    /// <summary>Canary mode only: how many devices to remediate first. Omit for the planner's number.</summary>
    public int? CanaryCount { get; init; }
}

public sealed class SimulationEvidenceDimension
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Null marks a dimension that could not be scored, which is not the same as a score of zero.
    /// </summary>
    public int? Score { get; init; }
    public int Weight { get; init; }
    public string Note { get; init; } = string.Empty;
}

public sealed class SimulationEvidenceScore
{
    public int Score { get; init; }
    /// <summary>
    /// Defaults to Insufficient so a score that was never computed never reads as strong.
    /// </summary>
    public string Band { get; init; } = "Insufficient";
    public IReadOnlyList<SimulationEvidenceDimension> Dimensions { get; init; } = [];
    public IReadOnlyList<string> WhyNotHigher { get; init; } = [];
}

/// <summary>One cell of the cohort plan, as the contract sees it.</summary>
public sealed class DeviceArchetypeInfo
{
    public string Key { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int Devices { get; init; }
    public int Canaries { get; init; }
    public int Controls { get; init; }
}

public sealed class SimulationCohortDevice
{
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string Archetype { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Canary; control devices must set Role themselves.
    /// </summary>
    public string Role { get; init; } = "Canary";
    /// <summary>
    /// The control device this device is paired with, if any; null when unmatched.
    /// </summary>
    public Guid? MatchedTo { get; init; }
    public string Reason { get; init; } = string.Empty;
}

public sealed class SimulationCohortPlan
{
    public int RecommendedCanaries { get; init; }
    public IReadOnlyList<SimulationCohortDevice> Canaries { get; init; } = [];
    public IReadOnlyList<SimulationCohortDevice> Controls { get; init; } = [];
    public IReadOnlyList<DeviceArchetypeInfo> Archetypes { get; init; } = [];
    public int ArchetypesCovered { get; init; }
    /// <summary>
    /// A whole-number percentage of devices whose archetype has a canary.
    /// </summary>
    public int DevicesRepresentedPercent { get; init; }
    public IReadOnlyList<string> Uncovered { get; init; } = [];
    public int MatchedControlPercent { get; init; }
    public IReadOnlyList<string> NotCollected { get; init; } = [];
}

public sealed class SimulationObservationPlan
{
    public int Devices { get; init; }
    public int Hours { get; init; }
    public IReadOnlyList<string> TelemetryFamilies { get; init; } = [];
    public IReadOnlyList<string> HealthChecks { get; init; } = [];
    public bool CollectionAvailable { get; init; }
    /// <summary>
    /// No default is given, unlike Reason, so this stays null unless it is set.
    /// </summary>
    public string Availability { get; init; }
    public string Reason { get; init; } = string.Empty;
}

public sealed class ImpactPackInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Version { get; init; }
    public IReadOnlyList<string> TelemetryFamilies { get; init; } = [];
    public IReadOnlyList<string> FailurePatterns { get; init; } = [];
    public IReadOnlyList<string> HealthChecks { get; init; } = [];
    public IReadOnlyList<string> StopConditions { get; init; } = [];
    /// <summary>Generic packs are never authoritative for a real-world breakage anywhere.</summary>
    public bool IsGeneric { get; init; }
}

public sealed class SimulationDecision
{
    /// <summary>
    /// Defaults to InsufficientEvidence so an undecided run never looks approved.
    /// </summary>
    public string Recommendation { get; init; } = "InsufficientEvidence";
    public string Reason { get; init; } = string.Empty;
}

public sealed class FleetSimulationRun
{
    public Guid RunId { get; init; }
    public string? RequestedBy { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public string Name { get; init; } = string.Empty;
    public string Mode { get; init; } = SimulationModes.Instant;
    /// <summary>
    /// State, Cohort, Decision and the later stages are settable because a run moves through them
    /// after it is created; the identity and plan fields are init-only.
    /// </summary>
    public string State { get; set; } = "Draft";
    public string? Tag { get; init; }
    public FleetHorizonFleetSimulation Prediction { get; init; }
    /// <summary>Which bounded aspect of behavior is being tested — choose one, change one.</summary>
    public ImpactPackInfo Pack { get; init; }
    public SimulationEvidenceScore ModelEvidence { get; init; }
    public IReadOnlyList<HorizonProposedChange> Changes { get; init; } = [];
    public SimulationCohortPlan? Cohort { get; set; }
    public SimulationObservationPlan? Observation { get; init; }
    public SimulationDecision? Decision { get; set; }
    public string RecommendedMode { get; init; } = SimulationModes.Instant;
    public string RecommendedModeReason { get; init; } = string.Empty;
    public SimulationApproval? Approval { get; set; }
    public SimulationApplication? Application { get; set; }
    public SimulationEvidenceScore? CanaryEvidence { get; set; }
    public SimulationEvidenceScore FleetEvidence { get; init; }
    public LabValidation? Lab { get; set; }
    /// <summary>
    /// Waves and Assessments are replaced as whole lists rather than edited in place, since the
    /// list types are read-only.
    /// </summary>
    public IReadOnlyList<SimulationWave> Waves { get; set; } = [];
    public IReadOnlyList<CausalAssessment> Assessments { get; set; } = [];
    public IReadOnlyList<CausalObservation> Observations { get; set; } = [];
    public DateTimeOffset? ObservationsRecordedUtc { get; set; }
    public string? ObservationsRecordedBy { get; set; }
    public string? ObservationsSource { get; set; }
}

public sealed class RecordSimulationObservationsRequest
{
    public IReadOnlyList<CausalObservation> Observations { get; init; } = [];
    public string? Source { get; init; }
}

public sealed class FleetSimulationRunSummary
{
    public Guid RunId { get; init; }
    public string? RequestedBy { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Mode { get; init; } = SimulationModes.Instant;
    public string State { get; init; } = "Draft";
    /// <summary>Which bounded aspect of behavior was tested. Empty on a run saved before impact packs; never guessed back.</summary>
    public string PackId { get; init; } = string.Empty;
    public int ModelScore { get; init; }
    public string ModelBand { get; init; } = "Insufficient";
    /// <summary>
    /// No default is given, unlike the other strings here, so a run without a decision carries
    /// null.
    /// </summary>
    public string Recommendation { get; init; }
}

public sealed class SimulationRunEvent
{
    public DateTimeOffset AtUtc { get; init; }
    public string? Actor { get; init; }
    public string? From { get; init; }
    public string To { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}

public sealed class SimulationEvidenceReport
{
    /// <summary>
    /// Defaults to an empty run so readers never see a null Run.
    /// </summary>
    public FleetSimulationRun Run { get; init; } = new();
    public SimulationWatchInfo Watch { get; init; }
    public SimulationBaseline Baseline { get; init; }
    public SimulationRecentActivity Recent { get; init; }
    public IReadOnlyList<string> Unknowns { get; init; } = [];
    public string HowToRead { get; init; } = string.Empty;
    public IReadOnlyList<SimulationRunEvent> History { get; init; } = [];
    /// <summary>What the tenant's own past runs say about this kind of change.</summary>
    public TenantTrackRecord TrackRecord { get; init; }
    /// <summary>The integrated readiness picture across scope, model, validation history, and evidence.</summary>
    public FleetEvidenceSummary FleetEvidence { get; init; }
}

/// <summary>
/// How ready this change is to go to the whole fleet.
///
/// This is the integrated picture. Scope is in it. The forecast is in it for what it is worth.
/// But so are the other kinds of proof Dalvoza holds for this tenant: runs on the
/// devices groups will be applied to, devices that validated change of this kind, and devices
/// that report the same failures afterwards. Those second three are not a replacement for the
/// first, and this says so rather than letting one number stand alone.
/// </summary>
public sealed class FleetEvidenceSummary
{
    public int Score { get; init; }
    public string Band { get; init; } = "Insufficient";
    public IReadOnlyList<SimulationEvidenceDimension> Dimensions { get; init; } = [];
    public IReadOnlyList<string> WhyNotHigher { get; init; } = [];
    public int DevicesInScope { get; init; }
    public int GroupsInScope { get; init; }
    public int GroupsValidated { get; init; }
    public int DevicesValidated { get; init; }
    public int DevicesWithObservedChange { get; init; }
    public int DevicesWithHealthHistory { get; init; }
    public int EarlierJudgedRuns { get; init; }
    /// <summary>What Dalvoza should do next: set Horizon up, validate in the lab, or go.</summary>
    public string Recommendation { get; init; } = "ValidateInLab";
    public string Headline { get; init; } = string.Empty;
    /// <summary>
    /// What Dalvoza has not yet seen applied anywhere. Every non-empty value is a way
    /// this exact change could still surprise the tenant, and the score says so.
    /// </summary>
    public IReadOnlyList<string> NotYetValidated { get; init; } = [];
}

/// <summary>
/// What this tenant's own past runs say about this kind of change.
///
/// Same-kind evidence, not same-change evidence. A run that restarted a service says
/// something about the next run that restarts a service, because both are exposed to the
/// same kind of breakage. That is all it says, and it is exposed with its own dimensions
/// and its own band rather than folded into the fleet evidence score, because counting it
/// there would let a run validate its own kind of change.
/// </summary>
public sealed class TenantTrackRecord
{
    public string PackId { get; init; } = string.Empty;
    public int Runs { get; init; }
    public int JudgedRuns { get; init; }
    /// <summary>Sum of recency weights across judged runs.</summary>
    public double EffectiveRuns { get; init; }
    public IReadOnlyList<TrackSignal> Signals { get; init; } = [];
    /// <summary>
    /// None, Thin, Supporting, or WellSupported. Never Validated: a run only ever shows
    /// what this tenant's fleet did, and that is this tenant's evidence, not proof for
    /// anyone else's fleet.
    /// </summary>
    public string Band { get; init; } = "None";
    public int ConcernPercent { get; init; }
    /// <summary>
    /// The age at which a run's recency weight is halved.
    /// </summary>
    public int HalfLifeDays { get; init; }
    public string Statement { get; init; } = string.Empty;
}

/// <summary>One metric, aggregated across this tenant's judged runs of a pack.</summary>
public sealed class TrackSignal
{
    public string Metric { get; init; } = string.Empty;
    public int Runs { get; init; }
    public double Weight { get; init; }
}

public sealed class CausalObservation
{
    public string Metric { get; init; } = string.Empty;
    public int CanaryDevices { get; init; }
    /// <summary>
    /// The before and after counts are devices affected out of CanaryDevices; the control counts
    /// likewise use ControlDevices.
    /// </summary>
    public int CanaryAffectedBefore { get; init; }
    public int CanaryAffectedAfter { get; init; }
    public int ControlDevices { get; init; }
    public int ControlAffectedBefore { get; init; }
    public int ControlAffectedAfter { get; init; }
    /// <summary>
    /// What fraction of the planned change this observation was taken at, 0 to 100.
    ///
    /// A partially applied change proves nothing about the full change.
    /// </summary>
    public int AppliedPercent { get; init; } = 100;
    public bool Critical { get; init; }
    /// <summary>
    /// Whether the failure, where anything failed at all, began after the change
    /// reached the canary rather than before it.
    ///
    /// Null when nothing failed and there is no onset to align.
    /// </summary>
    public bool? TemporalAlignment { get; init; }
    /// <summary>
    /// Whether the change is the kind of thing that could plausibly cause what was
    /// observed, or whether it is unrelated to it.
    ///
    /// Null when there is no onset to align to, like TemporalAlignment: a metric
    /// that never changed carries no information either way.
    /// </summary>
    public bool? MechanismConsistent { get; init; }
    /// <summary>
    /// Whether a second, independent occurrence of the failure appeared, whether this
    /// run's own canary devices repeating it or a later run reproducing it. A single
    /// observation leaves this null.
    /// </summary>
    public bool? Reproduced { get; init; }
    /// <summary>
    /// Whether the failure itself stops once the change goes away, observed rather
    /// than assumed.
    /// </summary>
    public bool? ReversalObserved { get; init; }
}

public sealed class CausalAssessment
{
    public string Metric { get; init; } = string.Empty;
    public double CanaryBeforePercent { get; init; }
    public double CanaryAfterPercent { get; init; }
    public double ControlBeforePercent { get; init; }
    public double ControlAfterPercent { get; init; }
    /// <summary>
    /// The rise in the canary percentage beyond the rise in the control percentage: canary 2 to 10
    /// and control 2 to 4 give 8 minus 2, so 6 points.
    /// </summary>
    public double ExcessPoints { get; init; }
    public double Z { get; init; }
    /// <summary>
    /// Defaults to InsufficientEvidence until an analysis sets it.
    /// </summary>
    public string Classification { get; init; } = "InsufficientEvidence";
    public string Explanation { get; init; } = string.Empty;
    /// <summary>Non-empty when Classification is InconclusiveByTimeOrFunction.</summary>
    public IReadOnlyList<string> Dimensions { get; init; } = [];
    /// <summary>Whether the evidence says to halt now.</summary>
    public bool StopNow { get; init; }
}

public sealed class StartSimulationObservationRequest
{
    /// <summary>How long the observation window stays open, in hours. Omit for 24.</summary>
    public int? Hours { get; init; }
}

/// <summary>
/// One remediation step of a canary or fleet rollout: the devices a change is
/// requested for, whether Dalvoza has actually seen it succeed yet, and what the
/// fleet looked like afterwards.
///
/// Requested work is not validated work, so RequestedUtc and AppliedUtc are never
/// the same thing.
/// </summary>
public sealed class SimulationWave
{
    public int Number { get; init; }
    public IReadOnlyList<SimulationCohortDevice> Devices { get; init; } = [];
    public string RequestedBy { get; init; } = string.Empty;
    public DateTimeOffset RequestedUtc { get; init; }
    public int CumulativeCanaries { get; init; }
    public int CumulativePercent { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Null until the tenant reports the wave ran; only then does the wave count as applied.
    /// </summary>
    public DateTimeOffset? AppliedUtc { get; init; }
}

public sealed class ExpandSimulationRequest
{
    public string? Note { get; init; }
}

public sealed class WaveAppliedRequest
{
    /// <summary>When the tenant says the change actually ran. Now, if omitted.</summary>
    public DateTimeOffset? AppliedUtc { get; init; }
    public string? Note { get; init; }
}

public sealed class SimulationApproval
{
    public string ApprovedBy { get; init; } = string.Empty;
    public DateTimeOffset ApprovedUtc { get; init; }
    public string? Note { get; init; }
    public int Changes { get; init; }
    public int Canaries { get; init; }
    public int Controls { get; init; }
    public int ObservationHours { get; init; }
    public IReadOnlyList<string> StopConditions { get; init; } = [];
}

/// <summary>Proof that the change ran, whoever ran it and whatever the tool was.</summary>
public sealed class SimulationApplication
{
    public DateTimeOffset AppliedUtc { get; init; }
    public DateTimeOffset RecordedUtc { get; init; }
    public string RecordedBy { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Manual when no change tool recorded the application.
    /// </summary>
    public string Provider { get; init; } = "Manual";
    public string? Note { get; init; }
    /// <summary>
    /// Kept apart from RecordedBy so a tenant's own report is never read as a delivery Dalvoza
    /// confirmed.
    /// </summary>
    public bool VerifiedByDalvoza { get; init; }
}

public sealed class ApproveSimulationRequest
{
    public string? Note { get; init; }
}

public sealed class MarkSimulationAppliedRequest
{
    public DateTimeOffset? AppliedUtc { get; init; }
    public string? Provider { get; init; }
    public string? Note { get; init; }
}

public sealed class ChangeProviderInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool Connected { get; init; }
    public bool CanApply { get; init; }
    public bool CanVerifyDelivery { get; init; }
    public bool CanPause { get; init; }
    public bool CanRollback { get; init; }
    public string Note { get; init; } = string.Empty;
}

public sealed class AnalyzeSimulationRequest
{
    public DateTimeOffset ChangeAppliedUtc { get; init; }
    /// <summary>
    /// Null lets the analysis pick its own window on either side of ChangeAppliedUtc.
    /// </summary>
    public int? BeforeHours { get; init; }
    public int? AfterHours { get; init; }
}

/// <summary>Whether a live observation window is open on this run, if ever opened.</summary>
public sealed class SimulationWatchInfo
{
    public int Devices { get; init; }
    public int DevicesReporting { get; init; }
    public int Canaries { get; init; }
    public int Controls { get; init; }
    public DateTimeOffset? StartUtc { get; init; }
    public DateTimeOffset? UntilUtc { get; init; }
    public bool Active { get; init; }
    public int ReportEveryMinutes { get; init; }
}

/// <summary>What those same devices reported over a recent period, before any change is applied here.</summary>
public sealed class SimulationRecentActivity
{
    public int Hours { get; init; }
    public int DevicesReporting { get; init; }
    public IReadOnlyList<SimulationBaselineSignal> Signals { get; init; } = [];
}

public sealed class SimulationBaselineSignal
{
    public string Name { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int DevicesReporting { get; init; }
    public int DevicesWithEvents { get; init; }
    /// <summary>Average events per device per day across this tenant's own recorded history.</summary>
    public double PerDeviceDay { get; init; }
    public long Events { get; init; }
    /// <summary>
    /// How steady this signal's rate is across its own days inside this tenant's
    /// own history, not which fleet beats which. "Noisy" means the rate varies
    /// enough that a change applied in this environment may be hard to
    /// distinguish from the variation already present, not that the fleet
    /// itself is bad. "Sparse" means Dalvoza has too little history here to
    /// say either way. Dalvoza does not publish cross-tenant baselines.
    /// </summary>
    public string Stability { get; init; } = "Sparse";
}

/// <summary>
/// What the tenant's own devices have reported, kept before any change is applied.
///
/// Signals Dalvoza recognizes, counts for the same devices across the same time
/// window, per-device-per-day rates, and how long the history has been kept.
/// Dalvoza does not publish cross-tenant baselines.
/// </summary>
public sealed class SimulationBaseline
{
    public bool HasData { get; init; }
    public int DevicesWatched { get; init; }
    public int DevicesWithData { get; init; }
    public DateTimeOffset? CoveredFromUtc { get; init; }
    public DateTimeOffset? LastCollectedUtc { get; init; }
    public double DaysCovered { get; init; }
    public IReadOnlyList<SimulationBaselineSignal> Signals { get; init; } = [];
    public IReadOnlyList<string> Limits { get; init; } = [];
}

public sealed class DeleteSimulationRunsRequest
{
    public IReadOnlyList<Guid> RunIds { get; init; } = [];
}

public sealed class DeleteSimulationRunsResult
{
    public int Deleted { get; init; }
    /// <summary>
    /// Runs that were asked for but not deleted; Deleted plus Skipped accounts for every requested
    /// id.
    /// </summary>
    public int Skipped { get; init; }
}
