/*
 * Defines two separate sets of string constants: the states a simulation can be in and the
 * recommendations it can give. Each value equals its member name, so stored text maps straight
 * back.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Every state is plain text, and this class enforces no order or transition between them.
/// </summary>
public static class SimulationStates
{
    public const string Draft = "Draft";
    public const string Predicted = "Predicted";
    public const string BaselineActive = "BaselineActive";
    public const string BaselineComplete = "BaselineComplete";
    public const string AwaitingApproval = "AwaitingApproval";
    public const string CanaryDeploying = "CanaryDeploying";
    public const string CanaryActive = "CanaryActive";
    public const string Paused = "Paused";
    public const string ObservationExtended = "ObservationExtended";
    public const string ExpansionRequested = "ExpansionRequested";
    public const string Expanded = "Expanded";
    public const string RollbackRequested = "RollbackRequested";
    public const string RollingBack = "RollingBack";
    public const string RolledBack = "RolledBack";
    public const string Verified = "Verified";
    public const string Inconclusive = "Inconclusive";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";
}

/// <summary>
/// RollBack here is capitalised differently from the Rollback states, so exact string comparisons
/// must use these constants.
/// </summary>
public static class SimulationRecommendations
{
    public const string Proceed = "Proceed";
    public const string ExpandCanary = "ExpandCanary";
    public const string ExtendObservation = "ExtendObservation";
    public const string Pause = "Pause";
    public const string RollBack = "RollBack";
    public const string InsufficientEvidence = "InsufficientEvidence";
}
