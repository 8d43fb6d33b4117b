namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Operator tuning of the shipped suite (disable one, or override its severity).
/// A shipped invariant's text stays pinned; only enabled/severity are tunable.
/// </summary>
public sealed class HorizonInvariantRule
{
    public string InvariantId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a rule that gives only a severity leaves the invariant enabled.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Critical/High/Medium/Low; null keeps the shipped severity.</summary>
    public string? Severity { get; init; }

    /// <summary>
    /// Empty by default.
    /// </summary>
    public string Tag { get; init; } = string.Empty;
}

/// <summary>
/// A custom invariant as persisted: the required and forbidden conditions are
/// stored as policy text.
/// </summary>
public sealed class HorizonCustomInvariant
{
    public string InvariantId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Unlike HorizonInvariantRule.Severity this is not nullable; an unset value means "Medium".
    /// </summary>
    public string Severity { get; init; } = "Medium";
    public bool Enabled { get; init; } = true;

    /// <summary>operator:{tag} condition; must be in KnownTags.</summary>
    public string Tag { get; init; } = string.Empty;

    /// <summary>Textual form of the required condition.</summary>
    public string Required { get; init; } = string.Empty;

    /// <summary>Textual form of the forbidden condition.</summary>
    public string Forbidden { get; init; } = string.Empty;
}

public sealed class FleetHorizonPolicy
{
    /// <summary>
    /// Version of the operator's policy, separate from the string Version on each shipped
    /// invariant.
    /// </summary>
    public int Version { get; init; }
    /// <summary>
    /// UpdatedBy and UpdatedUtc are null when no operator has saved a policy yet.
    /// </summary>
    public string? UpdatedBy { get; init; }
    public DateTimeOffset? UpdatedUtc { get; init; }
    public IReadOnlyList<HorizonInvariantRule> Rules { get; init; } = [];
    public IReadOnlyList<HorizonCustomInvariant> Custom { get; init; } = [];

    /// <summary>Tags the definition page offers.</summary>
    public IReadOnlyList<string> KnownTags { get; init; } = [];

    /// <summary>The shipped suite with the operator's current tuning applied —
    /// the review page renders these as-is.</summary>
    public IReadOnlyList<HorizonInvariantInfo> Shipped { get; init; } = [];
    /// <summary>
    /// Empty unless the policy reports a limit.
    /// </summary>
    public string Limits { get; init; } = string.Empty;
}
