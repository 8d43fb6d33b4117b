namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What, in a watch, is noise rather than something that changed. This exists to make an
/// evaluation readable, not for hardening: every watch reads as a change it detected, so most
/// of what it lists is the device connecting and getting configured.
///
/// Only the watch that produced something is shown and only its own noise is removed, so the
/// same entry still appears on the watch that is actually about it. The matching is the same,
/// in the service and the UI.
/// </summary>
public static class NoiseScopes
{
    /// <summary>
    /// These values are stored in rules, so renaming one orphans every rule saved with the old
    /// value.
    /// </summary>
    public const string Registry = "registry";
    public const string Setting = "setting";
    public const string File = "file";

    /// <summary>
    /// An unknown scope is shown as its raw value rather than hidden.
    /// </summary>
    public static string Label(string scope) => scope switch
    {
        Setting => "Settings",
        File => "Files",
        Registry => "Registry",
        _ => scope,
    };

    /// <summary>Unknown scopes never match a rule, so a policy created later is kept rather than hidden.</summary>
    public static bool IsKnown(string scope) => All.Contains(scope ?? string.Empty, StringComparer.Ordinal);

    /// <summary>A key that starts with a drive letter and a colon is a file path; anything else is
    /// a registry key.</summary>
    public static string ForWatcherKey(string key) =>
        key.Length > 2 && key[1] == ':' && char.IsLetter(key[0]) ? File : Registry;

    /// <summary>
    /// Order here sets the order the scopes are offered in.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Setting, File, Registry];
}

/// <summary>
/// One rule for one fleet. The defaults below are seeds: they land in a fleet's own list once,
/// to read and to change there, and never after that. Two places deciding what is noise would
/// always drift apart.
/// </summary>
public sealed record NoiseRule
{
    /// <summary>Parameterless on purpose: the service reads this record back out of the rows it
    /// wrote, with the standard serializer, and every field is settable there.</summary>
    public NoiseRule() { }

    /// <summary>Stable across a new rule set and never shown, so whether a default is switched
    /// off survives a change: the UI's own row keys would shift names and wrongly restore it.</summary>
    public string Id { get; init; } = string.Empty;
    /// <summary><c>registry</c>, <c>setting</c> or <c>file</c>.</summary>
    public string Scope { get; init; } = NoiseScopes.Registry;
    /// <summary>Matched as a case-insensitive substring somewhere in the KEY. Containment on
    /// purpose: matching the start of the key would miss about every registry path an attacker
    /// writes under a Microsoft-owned root, and a policy here is the easiest thing they would use.</summary>
    public string Key { get; init; } = string.Empty;
    /// <summary>Matched against the whole name, case-insensitively, with <c>*</c> as a wildcard.</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary><c>hide</c> or <c>show</c>. <c>show</c> undoes a <c>hide</c> that matched before it,
    /// which is how one thing in a noisy folder stays visible.</summary>
    public string Action { get; init; } = "hide";
    /// <summary>
    /// Shown beside the rule to say why it exists; at most 200 characters.
    /// </summary>
    public string Note { get; init; } = string.Empty;
    /// <summary>
    /// Set only on rules built from NoiseDefaults; a fleet's custom rules leave it false.
    /// </summary>
    public bool IsDefault { get; init; }
}

/// <summary>
/// What a fleet stores: two numbers and a few lines per rule instead of one row per rule per
/// fleet for all defaults and all editors. Off rather than deleted on purpose, so what a
/// default hid is still there and can be brought back.
/// </summary>
public sealed class FleetNoiseConfig
{
    /// <summary>
    /// Kept by the service on each save; the contract here only carries it.
    /// </summary>
    public int Version { get; set; }
    /// <summary>Default ids switched off for this fleet.</summary>
    public List<string> DisabledDefaults { get; set; } = [];
    /// <summary>
    /// A fleet's own rules; hide rules join the defaults and show rules override them.
    /// </summary>
    public List<NoiseRule> Custom { get; set; } = [];
    /// <summary>
    /// Who last changed the config, when known; null if never edited.
    /// </summary>
    public string? UpdatedBy { get; set; }
    /// <summary>
    /// Null until the config is first saved.
    /// </summary>
    public DateTimeOffset? UpdatedUtc { get; set; }
}
