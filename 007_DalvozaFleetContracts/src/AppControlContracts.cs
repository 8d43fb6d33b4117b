/*
 * Immutable records describe an application-control program summary, with review counts and a task
 * list, and a rule builder request made of three optional policy levels plus per-file level
 * overrides.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlProgramTask(
    string Key,
    string Title,
    string Detail,
    int Count,
    AppControlAlertSeverity Severity,
    string Link,
    string? Who,
    bool CallerCan);

public sealed record AppControlProgramSummary
{
    public DateTimeOffset GeneratedAtUtc { get; init; }

    public int Applications { get; init; }

    public int Approved { get; init; }

    public int Denied { get; init; }

    public int Exceptions { get; init; }

    public int InReview { get; init; }

    public int NotReviewed { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a summary built without tasks reads as zero tasks, not null.
    /// </summary>
    public IReadOnlyList<AppControlProgramTask> Tasks { get; init; } = [];
}

public sealed record AppControlRuleBuilderRequest
{
    /// <summary>
    /// Upper count for Overrides entries, exposed as a constant.
    /// </summary>
    public const int MaxOverrides = 2000;

    public CiPolicyLevel? Main { get; init; }

    public CiPolicyLevel? Fallback { get; init; }

    public CiPolicyLevel? Third { get; init; }

    public IReadOnlyList<AppControlRuleBuilderOverride> Overrides { get; init; } = [];

    public string? ConcurrencyStamp { get; init; }
}

public sealed record AppControlRuleBuilderOverride(
    string FileKey,
    CiPolicyLevel Level);
