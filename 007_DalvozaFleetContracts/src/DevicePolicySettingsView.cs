/*
 * Defines immutable data shapes for one device's collected policy settings: single setting rows,
 * recorded change rows, and a grouped view that bundles both with counts and summary lists. Each
 * string property without an explicit default starts empty, and each list starts as an empty
 * collection, so an unset property yields an empty value rather than null.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>One policy-governed setting the agent collected.</summary>
public sealed record PolicySettingRow
{
    public string Area { get; init; } = string.Empty;
    public string Store { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;
    public string SourceDetail { get; init; } = string.Empty;
    public string Confidence { get; init; } = string.Empty;

    public string Provider { get; init; } = string.Empty;
    /// <summary>
    /// Without a default this is default(DateTimeOffset), which equals DateTimeOffset.MinValue,
    /// when not set.
    /// </summary>
    public DateTimeOffset ChangedUtc { get; init; }

    public string Meaning { get; init; } = string.Empty;
    /// <summary>
    /// Starts at "Low" rather than empty, so a row built without an importance still carries that
    /// level.
    /// </summary>
    public string Importance { get; init; } = "Low";
}

/// <summary>One policy setting change the agent recorded for the device.</summary>
public sealed record PolicySettingChangeRow
{
    public DateTimeOffset AtUtc { get; init; }
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;

    public string Area { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;

    /// <summary>Value before the change.</summary>
    public string Before { get; init; } = string.Empty;

    /// <summary>Value after the change.</summary>
    public string After { get; init; } = string.Empty;

    /// <summary>Provenance of the setting before the change.</summary>
    public string BeforeSource { get; init; } = string.Empty;

    /// <summary>Provenance of the setting after the change.</summary>
    public string AfterSource { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, unlike AtUtc, so "no registry match" stays distinct from a real time; the Registry
    /// strings below still default to empty.
    /// </summary>
    public DateTimeOffset? RegistryMatchUtc { get; init; }
    public string RegistryOrigin { get; init; } = string.Empty;
    public string RegistryActor { get; init; } = string.Empty;
    public string RegistryProcess { get; init; } = string.Empty;
}

/// <summary>The grouped view of one device's collected policy settings.</summary>
public sealed record DevicePolicySettingsView
{
    public bool Reported { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public DateTimeOffset? CollectedUtc { get; init; }
    /// <summary>
    /// Stored separately from Settings, and nothing in this record keeps it equal to
    /// Settings.Count.
    /// </summary>
    public int SettingCount { get; init; }
    public bool Truncated { get; init; }
    public bool GroupPolicyAttribution { get; init; }
    public string Headline { get; init; } = string.Empty;

    /// <summary>
    /// The [] collection expressions give empty lists, so callers can enumerate them without a null
    /// check.
    /// </summary>
    public IReadOnlyList<PolicyNamedCount> Sources { get; init; } = [];
    public IReadOnlyList<PolicyProviderInfo> Providers { get; init; } = [];
    public IReadOnlyList<PolicyGpoInfo> Gpos { get; init; } = [];
    public IReadOnlyList<PolicySettingRow> Settings { get; init; } = [];
    public IReadOnlyList<PolicySettingChangeRow> Changes { get; init; } = [];
}
