namespace Dalvoza.AI;

/// <summary>
/// How trustworthy each piece of evidence is. Nothing below
/// <see cref="Observed"/> may be asserted as fact in an answer.
/// </summary>
public enum EvidenceKind
{
    /// <summary>
    /// Levels run from weakest to strongest. Unknown is zero, so a default value reads as the
    /// weakest level.
    /// </summary>
    Unknown,
    InsufficientEvidence,
    PossibleExplanation,
    LikelyRelated,
    Correlated,
    /// <summary>
    /// Only this level passes MayAssert, which tests equality and not order.
    /// </summary>
    Observed
}

/// <summary>
/// The kinds of record a citation can point at.
/// </summary>
public enum EvidenceTarget
{
    /// <summary>A device.</summary>
    Device,
    /// <summary>A scored finding.</summary>
    Finding,
    /// <summary>A configuration change.</summary>
    Change,
    /// <summary>A timeline event.</summary>
    TimelineEvent,
    /// <summary>A firewall record.</summary>
    FirewallRecord,
    /// <summary>An App Control event or block recommendation.</summary>
    AppControl,
    /// <summary>A baseline or other policy object.</summary>
    Policy,
    /// <summary>A simulation run.</summary>
    Simulation,
    /// <summary>A report definition or run.</summary>
    Report,
    /// <summary>A portal query preset.</summary>
    Query,
    /// <summary>A named portal page.</summary>
    Page,
}
