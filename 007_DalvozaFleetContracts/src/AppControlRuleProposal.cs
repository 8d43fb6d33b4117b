namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A rule authored against a specific review. The proposal carries the fully formed
/// <c>AppControlRuleDefinition</c>, a ready risk classification, and a one-line evidence summary.
/// Evidence lines are authored by the rule author and carried verbatim; they are not parsed
/// by management to derive any decision-bearing state.
/// </summary>
public sealed record AppControlRuleProposal
{
    /// <summary>
    /// Required, so a proposal cannot be initialized without an identifier; ReviewId is optional
    /// and stays Guid.Empty when not set.
    /// </summary>
    public required Guid ProposalId { get; init; }
    public Guid ReviewId { get; init; }
    public AppControlRuleProposalStatus Status { get; init; }

    /// <summary>1..N, assigned at proposal-write time and stable across re-poll.</summary>
    public int Rank { get; init; }

    /// <summary>Mirrors Priority-1 outcome for UI convenience.</summary>
    public bool Recommended { get; init; }

    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Required so a proposal always carries its rule definition; the other reference members
    /// default to empty values instead of null.
    /// </summary>
    public required AppControlRuleDefinition Rule { get; init; }

    /// <summary>The existing AppControlPolicyConfiguration this proposal targets. Populated on attach.</summary>
    public string TargetPolicyId { get; init; } = string.Empty;
    public string TargetPolicyName { get; init; } = string.Empty;

    /// <summary>One-line target description: policy + verdict the rule writes + effective cohort.</summary>
    public string Target { get; init; } = string.Empty;

    /// <summary>
    /// Initialized to a new instance so Coverage is never null on a fresh proposal.
    /// </summary>
    public AppControlRuleCoverage Coverage { get; init; } = new();

    /// <summary>Risk classification under the rule's broadest plausible scope.</summary>
    public AppControlRuleRisk BroadRisk { get; init; }
    public string BroadRiskReason { get; init; } = string.Empty;

    /// <summary>Risk classification under the rule's narrowest configured scope (rule's as-written).</summary>
    public AppControlRuleRisk NarrowRisk { get; init; }
    public string NarrowRiskReason { get; init; } = string.Empty;

    /// <summary>Existing rules in the targeted policy that overlap this identity. Populated on read for attached proposals.</summary>
    public IReadOnlyList<string> Conflicts { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Known gaps declared by the rule author: inventory-attestation limitations, signer-invalid
    /// constraints, untouched branches. Carried verbatim; rendered as prose, not parsed.
    /// </summary>
    public IReadOnlyList<string> KnownGaps { get; init; } = Array.Empty<string>();

    /// <summary>Author-supplied evidence line ("signature verified, source URL attested by previous build's release CI"). Rendered verbatim.</summary>
    public string Evidence { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
    public AppControlIdentityConfidence Confidence { get; init; }

    /// <summary>True when the rule's broadest plausible scope crosses a trust boundary and the operator must acknowledge that broad blast radius.</summary>
    public bool RequiresRiskAcceptance { get; init; }
    /// <summary>
    /// Operator acknowledgement text; only relevant when RequiresRiskAcceptance is true, otherwise
    /// left empty.
    /// </summary>
    public string RiskAcceptance { get; init; } = string.Empty;

    /// <summary>Populated by SimulateAppControlProposalAsync. Surfaced on the approval card / Accept review stage as a status-only signal; does not gate Accept by itself.</summary>
    public AppControlDenyImpact? DenyImpact { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }
    public string CreatedByName { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, unlike CreatedByName, so a proposal that has not yet been proposed or decided
    /// shows no actor or time rather than an empty value.
    /// </summary>
    public string? ProposedByName { get; init; }
    public DateTimeOffset? ProposedAtUtc { get; init; }
    public string? DecidedByName { get; init; }
    public DateTimeOffset? DecidedAtUtc { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Null until a simulation has run; read together with DenyImpact to tell whether that impact
    /// is current.
    /// </summary>
    public DateTimeOffset? SimulatedAtUtc { get; init; }
    /// <summary>
    /// Defaults to empty until a stamp is assigned; compared on write to detect a concurrent
    /// update.
    /// </summary>
    public string ConcurrencyStamp { get; init; } = string.Empty;
}
