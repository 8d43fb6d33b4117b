using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One finished rule-designer rule. <c>Kind</c> and <c>Action</c> are
/// typed as <see cref="AppControlRuleKind"/> /
/// <see cref="AppControlRuleAction"/> so they can only ever hold a real
/// value of those enums.
/// </summary>
public sealed record AppControlRuleDefinition
{
    public AppControlRuleAction Action { get; init; }

    public AppControlRuleKind Kind { get; init; }

    public string PackageFamilyName { get; init; }

    public string Signer { get; init; }

    public string Issuer { get; init; }

    public string Product { get; init; }

    public IReadOnlyList<string> FileNames { get; init; }

    public string MinimumVersion { get; init; }

    public string MaximumVersion { get; init; }

    public string Path { get; init; }

    public IReadOnlyList<string> Hashes { get; init; }

    public IReadOnlyList<string> Paths { get; init; }

    /// <summary>
    /// Null means no level was picked, as on the builder file record.
    /// </summary>
    public CiPolicyLevel? Level { get; init; }

    public IReadOnlyList<CiPolicyLevel> Fallbacks { get; init; }

    /// <summary>The rule's separately built parts; otherwise empty.</summary>
    public IReadOnlyList<AppControlRuleDefinition> Parts { get; init; }

    public IReadOnlyList<AppControlRulePlanStep> Plan { get; init; }

    /// <summary>
    /// Defaults to zero when no count is assigned.
    /// </summary>
    public int PlanNotCovered { get; init; }

    /// <summary>
    /// Empty collections so an instance can be created and filled by
    /// member assignment.
    /// </summary>
    public AppControlRuleDefinition()
    {
        // Only collections get defaults; the string members such as Signer, Issuer and Path stay
        // null unless assigned.
        FileNames = System.Array.Empty<string>();
        Hashes = System.Array.Empty<string>();
        Paths = System.Array.Empty<string>();
        Fallbacks = System.Array.Empty<CiPolicyLevel>();
        // Parts holds records of this same type, so a part may carry its own Parts and Plan.
        Parts = System.Array.Empty<AppControlRuleDefinition>();
        Plan = System.Array.Empty<AppControlRulePlanStep>();
    }
}

/// <summary>
/// One step of a rule's plan — how many files or folders it covers, the
/// rules they build, and a sample of what it names.
/// </summary>
public sealed record AppControlRulePlanStep
{
    /// <summary>
    /// Largest number of examples a step is meant to carry.
    /// </summary>
    public const int MaxExamples = 60;

    /// <summary>
    /// Stays at the enum's default value when unset, since nothing assigns it here.
    /// </summary>
    public AppControlRuleKind Kind { get; init; }

    public int Files { get; init; }

    /// <summary>
    /// Files and Rules are separate counts, so one step can cover many files with a different
    /// number of rules.
    /// </summary>
    public int Rules { get; init; }

    /// <summary>At most <see cref="MaxExamples"/> — a hash group can run to thousands.</summary>
    public IReadOnlyList<string> Examples { get; init; }

    /// <summary>
    /// Empty collection so an instance can be created and filled by
    /// member assignment.
    /// </summary>
    public AppControlRulePlanStep()
    {
        // MaxExamples is not enforced here; whoever fills Examples must cap it at that size.
        Examples = System.Array.Empty<string>();
    }
}
