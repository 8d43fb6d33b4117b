/*
 * Describes the tunable reporting intervals an Agent uses and the stored values for them. Each
 * catalog item fixes a key, a unit, a default and an inclusive Min to Max range, and can clamp or
 * test a proposed value against that range. The catalog holds sixteen fixed items grouped for
 * display and looked up by exact key. A ReportScheduleSetting records one key's value beside its
 * default, and a FleetReportSchedule gathers those settings with version, author and tag data.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record ReportScheduleItem(
    string Key,
    string Label,
    string Description,
    ReportScheduleUnit Unit,
    int Default,
    int Min,
    int Max,
    string Group)
{
    /// <summary>
    /// Any unit other than Seconds or Minutes reads as "hours", including an enum value outside the
    /// named ones.
    /// </summary>
    public string UnitName => Unit switch
    {
        ReportScheduleUnit.Seconds => "seconds",
        ReportScheduleUnit.Minutes => "minutes",
        _ => "hours"
    };

    /// <summary>
    /// For the heartbeat item this yields "60 to 3600 seconds".
    /// </summary>
    public string RangeText => $"{Min} to {Max} {UnitName}";

    /// <summary>
    /// Math.Clamp throws when Min exceeds Max, but every catalog item keeps Min at or below Max.
    /// For the heartbeat item, 30 becomes 60 and 5000 becomes 3600.
    /// </summary>
    public int Clamp(int value) => Math.Clamp(value, Min, Max);

    /// <summary>
    /// Both ends are inclusive, so 60 and 3600 pass for the heartbeat item while 59 fails.
    /// </summary>
    public bool IsAllowed(int value) => value >= Min && value <= Max;
}

public static class ReportScheduleCatalog
{
    public const string HeartbeatInterval = "HeartbeatInterval";
    public const string PollInterval = "PollInterval";
    public const string ActivePollInterval = "ActivePollInterval";
    public const string PostureRefresh = "PostureRefresh";
    public const string RegistryChanges = "RegistryChanges";
    public const string PolicySettings = "PolicySettings";
    public const string PolicyProvenance = "PolicyProvenance";
    public const string FirewallActivity = "FirewallActivity";
    public const string FirewallInventory = "FirewallInventory";
    public const string AppControlEvents = "AppControlEvents";
    public const string AppControlInventory = "AppControlInventory";
    public const string PersistenceAudit = "PersistenceAudit";
    public const string SoftwareTrust = "SoftwareTrust";
    public const string KernelAssurance = "KernelAssurance";
    public const string AiSecurity = "AiSecurity";
    public const string HealthSignals = "HealthSignals";

    /// <summary>
    /// 168 hours, the upper bound for most hour-based items; the minute items that reach 10080 also
    /// stop at one week, since 7 × 24 × 60 is 10080.
    /// </summary>
    private const int Week = 7 * 24;

    /// <summary>
    /// Entries give key, label, description, unit, default, min, max and group in that order. Every
    /// default lies inside its range, and ActivePollInterval's default of 15 sits exactly at its
    /// minimum. AppControlInventory is the only hour item capped below a week, at 720 hours.
    /// </summary>
    public static IReadOnlyList<ReportScheduleItem> All { get; } =
    [
        new(HeartbeatInterval, "Heartbeat", "How often a device says it is alive. Also sets when a device shows as stale.", ReportScheduleUnit.Seconds, 300, 60, 3600, "Check-in"),
        new(PollInterval, "Work check", "How often a device asks for work.", ReportScheduleUnit.Seconds, 60, 30, 3600, "Check-in"),
        new(ActivePollInterval, "Work check when busy", "How often a device asks again right after it received work.", ReportScheduleUnit.Seconds, 15, 15, 600, "Check-in"),
        new(PostureRefresh, "Posture refresh", "How often the core posture checks run on each device.", ReportScheduleUnit.Minutes, 240, 60, 10080, "Posture"),
        new(RegistryChanges, "Registry changes", "How often registry changes are collected.", ReportScheduleUnit.Minutes, 5, 2, 1440, "Settings"),
        new(PolicySettings, "Policy settings", "How often policy settings are collected.", ReportScheduleUnit.Hours, 6, 1, Week, "Settings"),
        new(PolicyProvenance, "Management sources", "How often management sources are collected.", ReportScheduleUnit.Hours, 24, 1, Week, "Settings"),
        new(FirewallActivity, "Firewall activity", "How often grouped allow and block activity is collected.", ReportScheduleUnit.Minutes, 30, 10, 1440, "Network"),
        new(FirewallInventory, "Firewall rules", "How often firewall profiles and rules are collected.", ReportScheduleUnit.Hours, 12, 1, Week, "Network"),
        new(AppControlEvents, "App Control events", "How often App Control audit and block events are collected.", ReportScheduleUnit.Minutes, 60, 15, 10080, "App Control"),
        new(AppControlInventory, "Installed applications", "How often installed applications are collected.", ReportScheduleUnit.Hours, 24, 1, 720, "App Control"),
        new(PersistenceAudit, "Persistence audit", "How often administrators, tasks and startup entries are collected.", ReportScheduleUnit.Hours, 12, 1, Week, "Security"),
        new(SoftwareTrust, "Software trust", "How often signing evidence is collected.", ReportScheduleUnit.Hours, 24, 1, Week, "Security"),
        new(KernelAssurance, "Kernel protections", "How often kernel protections and drivers are collected.", ReportScheduleUnit.Hours, 24, 1, Week, "Security"),
        new(AiSecurity, "AI security", "How often AI products and MCP configuration are collected.", ReportScheduleUnit.Hours, 24, 1, Week, "Security"),
        new(HealthSignals, "Health signals", "How often health counts are collected.", ReportScheduleUnit.Hours, 24, 1, Week, "Health")
    ];

    /// <summary>
    /// Linear scan with a case-sensitive ordinal match, so "heartbeatinterval", a null key or any
    /// key not in the catalog returns null.
    /// </summary>
    public static ReportScheduleItem? Find(string key) =>
        All.FirstOrDefault(i => i.Key.Equals(key, StringComparison.Ordinal));
}

/// <summary>One stored override.</summary>
public sealed record ReportScheduleSetting
{
    /// <summary>
    /// Key is required, so an object initializer that omits it does not compile; the other values
    /// default to zero and false.
    /// </summary>
    public required string Key { get; init; }

    public int Value { get; init; }

    public int Default { get; init; }

    public bool IsSet { get; init; }

    public int Inherited { get; init; }
}

/// <summary>Effective check-in schedule for one Agent.</summary>
public sealed record FleetReportSchedule
{
    /// <summary>
    /// Starts empty rather than null, as do Tagged and KnownTags below.
    /// </summary>
    public IReadOnlyList<ReportScheduleSetting> Settings { get; init; } = Array.Empty<ReportScheduleSetting>();

    public int Version { get; init; }

    public DateTimeOffset? UpdatedAtUtc { get; init; }

    public string? UpdatedByName { get; init; }

    public string ContractVersion { get; init; } = string.Empty;

    public string? Tag { get; init; }

    public IReadOnlyList<string> Tagged { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> KnownTags { get; init; } = Array.Empty<string>();
}
