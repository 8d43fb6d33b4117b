using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>One Group Policy Object behind a policy setting, keyed by its '{GUID}' so values are neutral where names vary.</summary>
public sealed record PolicyGpoInfo
{
    /// <summary>GPO GUID including the braces.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>GPO display name.</summary>
    public string Name { get; init; } = string.Empty;
}

/// <summary>
/// A device's effective policies, read from the CSP surface (Area/Setting) plus the Group Policy tree,
/// which also carries the winning-GPO attribution.
/// </summary>
public sealed record PolicySettingsResult
{
    /// <summary>Setting budget; enumeration stops here and the result is marked truncated.</summary>
    public const int MaxSettings = 6000;

    /// <summary>True when the CSP surface read; false when the area could not be read at all.</summary>
    public bool Available { get; init; }

    /// <summary>True when the agent read as SYSTEM and HKLM was reachable.</summary>
    public bool Elevated { get; init; }

    /// <summary>True when enumeration hit its setting budget and stopped early.</summary>
    public bool Truncated { get; init; }

    /// <summary>True when the HKLM\Software\Policies tree was readable, so each setting could be attributed to the GPO that won it.</summary>
    public bool GroupPolicyAttribution { get; init; }

    /// <summary>Tenant and MDM management info.</summary>
    public IReadOnlyList<PolicyProviderInfo> Providers { get; init; } = Array.Empty<PolicyProviderInfo>();

    /// <summary>Distinct policy-winning GPOs, so settings carry a neutral GPO id rather than repeating a display name.</summary>
    public IReadOnlyList<PolicyGpoInfo> Gpos { get; init; } = Array.Empty<PolicyGpoInfo>();

    /// <summary>Every effective value with its scope, provider, and winning GPO where attributable.</summary>
    public IReadOnlyList<PolicySettingEntry> Settings { get; init; } = Array.Empty<PolicySettingEntry>();
}

/// <summary>
/// The hub payload: the policy snapshot, gzip-compressed then base64'd.
/// </summary>
public sealed record PolicySettingsEnvelope
{
    /// <summary>Ceiling on the uncompressed JSON.</summary>
    public const int MaxUncompressedBytes = 8 * 1024 * 1024;

    /// <summary>Envelope encoding; "gzip-base64" by default.</summary>
    public string Encoding { get; init; } = "gzip-base64";

    /// <summary>Base64 of the gzipped JSON of a <see cref="PolicySettingsResult"/>.</summary>
    public string Data { get; init; } = string.Empty;

    /// <summary>Setting count, readable without decompressing.</summary>
    public int Count { get; init; }
}

/// <summary>A named count for top-N summaries.</summary>
public sealed record PolicyNamedCount
{
    /// <summary>Bucket name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Devices in the bucket.</summary>
    public int Count { get; init; }
}

/// <summary>Importance levels for the policy catalog.</summary>
public static class PolicyImportance
{
    /// <summary>
    /// Each level's value is its own identifier text, so Critical is stored and compared as the
    /// string "Critical". Rank matches these strings exactly and is case-sensitive. A row holding
    /// "critical" or " High" therefore ranks 3, beside Low. Null and empty strings also rank 3.
    /// Renaming a constant changes the value held in stored catalog rows, so old rows would drop to
    /// the bottom.
    /// </summary>
    public const string Critical = nameof(Critical);
    /// <summary>
    /// High ranks 1. Only Critical, at 0, sorts above it.
    /// </summary>
    public const string High = nameof(High);
    public const string Medium = nameof(Medium);
    /// <summary>
    /// Low has no arm of its own in Rank. It falls through to the default 3, so it ties with every
    /// unrecognised level. A sort keyed only on Rank cannot put Low ahead of a misspelled level, so
    /// any order among them must come from a second key. Catalog rows default to Low, so an unset
    /// Importance ranks 3 as well.
    /// </summary>
    public const string Low = nameof(Low);

    /// <summary>Sort rank with Critical highest; unknown levels drop to the bottom.</summary>
    public static int Rank(string importance) => importance switch
    {
        Critical => 0,
        High => 1,
        Medium => 2,
        _ => 3,
    };
}

/// <summary>
/// One distinct effective policy value across the fleet. A setting may apply to many devices
/// with differing values, so the catalog keeps the observed values with their fleet count.
/// </summary>
public sealed record PolicySettingCatalogRow
{
    /// <summary>MDM area (the group the setting is managed under).</summary>
    public string Area { get; init; } = string.Empty;

    /// <summary>Provider-scoped key within the area.</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>Policy CSP friendly name, or just the key where no CSP definition is known.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Critical / High / Medium / Low; Low by default.</summary>
    public string Importance { get; init; } = PolicyImportance.Low;

    /// <summary>Top section folder.</summary>
    public string Section { get; init; } = string.Empty;

    /// <summary>Sub-folder within the section.</summary>
    public string Group { get; init; } = string.Empty;

    /// <summary>What the setting controls.</summary>
    public string Meaning { get; init; } = string.Empty;

    /// <summary>Devices currently reporting this setting.</summary>
    public int Devices { get; init; }

    /// <summary>Enforced value.</summary>
    public string Value { get; init; } = string.Empty;

    /// <summary>Distinct values observed across devices.</summary>
    public int ValueCount { get; init; } = 1;

    /// <summary>Most recent inventory report among contributing devices.</summary>
    public DateTimeOffset LastReportedUtc { get; init; }

    /// <summary>Provider origins observed.</summary>
    public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();
}
