/*
 * Defines the string vocabularies for firewall readiness and attribution, and two records: one for
 * a firewall profile's settings and one for a summary of firewall changes. Each vocabulary has an
 * All list and a Label method that turns a stored value into display text. Values are plain
 * strings matched exactly, so a difference in case makes a value unknown.
 */
namespace Dalvoza.Fleet.Contracts;

public static class FirewallReadiness
{
    public const string Ready = "Ready";
    public const string Partial = "Partial";
    public const string NotEnabled = "NotEnabled";
    public const string Unsupported = "Unsupported";
    public const string Error = "Error";
    /// <summary>
    /// Holds the five constants in declaration order, so a caller listing choices gets Ready first
    /// and Error last.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Ready, Partial, NotEnabled, Unsupported, Error];

    /// <summary>
    /// Matching is exact and case-sensitive, and any other string, including null, yields
    /// "Unknown"; for example "ready" maps to "Unknown".
    /// </summary>
    public static string Label(string value) => value switch
    {
        Ready => "Ready",
        Partial => "Partly on",
        NotEnabled => "Not turned on",
        Unsupported => "Not supported",
        Error => "Error",
        _ => "Unknown",
    };
}

public static class FirewallAttribution
{
    public const string ExactRule = "ExactRule";
    public const string ExactProvider = "ExactProvider";
    public const string LikelyRule = "LikelyRule";
    public const string LikelyProvider = "LikelyProvider";
    public const string DefaultBehavior = "DefaultBehavior";
    public const string Unattributed = "Unattributed";
    public const string InsufficientEvidence = "InsufficientEvidence";
    public static IReadOnlyList<string> All { get; } = [ExactRule, ExactProvider, LikelyRule, LikelyProvider, DefaultBehavior, Unattributed, InsufficientEvidence];

    public static string Label(string value) => value switch
    {
        ExactRule => "Exact rule",
        ExactProvider => "Exact provider",
        LikelyRule => "Likely rule",
        LikelyProvider => "Likely provider",
        DefaultBehavior => "Default firewall behaviour",
        Unattributed => "Not attributed",
        InsufficientEvidence => "Not enough evidence",
        _ => "Unknown",
    };
    /// <summary>
    /// Null returns false before the lookup; otherwise the value must equal one of the seven
    /// constants under ordinal comparison.
    /// </summary>
    public static bool IsKnown(string? value) => value is not null && All.Contains(value, StringComparer.Ordinal);
}

/// <summary>
/// The nullable flags keep null distinct from false, so a setting with no value is not read as
/// switched off.
/// </summary>
public sealed record FirewallProfileInfo
{
    public required string Name { get; init; }
    public bool? Enabled { get; init; }
    public bool? Active { get; init; }
    public string? DefaultInbound { get; init; }
    public string? DefaultOutbound { get; init; }
    public bool? AllowLocalFirewallRules { get; init; }
    public bool? AllowLocalIpsecRules { get; init; }
    public bool? LogAllowed { get; init; }
    public bool? LogBlocked { get; init; }
    public string? LogFileName { get; init; }
    public int? LogMaxSizeKb { get; init; }
    public bool? NotifyOnListen { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an initializer that omits it still yields a non-null
    /// collection.
    /// </summary>
    public IReadOnlyList<string> DisabledInterfaces { get; init; } = [];
}

public sealed record FirewallChangesView
{
    public int Hours { get; init; }
    public int RulesAdded { get; init; }
    public int RulesModified { get; init; }
    public int RulesRemoved { get; init; }
    public int ProfilesChanged { get; init; }
    public int FirewallsDisabled { get; init; }
    public int Devices { get; init; }
    /// <summary>
    /// The counts above are set on their own, and nothing here ties them to the lengths of Changes
    /// or Impacts, which default to empty arrays.
    /// </summary>
    public IReadOnlyList<FirewallChangeInfo> Changes { get; init; } = Array.Empty<FirewallChangeInfo>();
    public IReadOnlyList<FirewallChangeImpact> Impacts { get; init; } = Array.Empty<FirewallChangeImpact>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
