namespace Dalvoza.Fleet.Contracts;

/// <summary>Built-in App Control / WDAC policy from the server catalog.</summary>
public sealed record AppControlPolicyView
{
    /// <summary>Maximum number of rule lines shipped in a bounded XML document.</summary>
    public const int MaxRules = 2000;

    public string PolicyId { get; init; } = string.Empty;

    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// Content state of the policy blob; when it is not available, Reason and a null Xml are what
    /// the console gets.
    /// </summary>
    public AppControlPolicyContentState Content { get; init; }

    public string? Reason { get; init; }

    public string? Name { get; init; }

    public string? Version { get; init; }

    public string? PolicyType { get; init; }

    public string? BasePolicyId { get; init; }

    public string? Mode { get; init; }

    public bool Signed { get; init; }

    public long SizeBytes { get; init; }

    public int Devices { get; init; }

    public DateTimeOffset? CollectedAtUtc { get; init; }

    public string? CollectedFrom { get; init; }

    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();

    public IReadOnlyList<AppControlPolicySignerView> Signers { get; init; }
        = Array.Empty<AppControlPolicySignerView>();

    /// <summary>
    /// Holds at most MaxRules entries, so it can be shorter than TotalRules; compare the two to
    /// detect a cut list.
    /// </summary>
    public IReadOnlyList<AppControlPolicyRuleView> Rules { get; init; }
        = Array.Empty<AppControlPolicyRuleView>();

    /// <summary>Total rule count before the server applies its document ceiling.</summary>
    public int TotalRules { get; init; }

    /// <summary>
    /// Counts keyed by rule kind. A new instance is used because an empty dictionary has no shared
    /// static like Array.Empty.
    /// </summary>
    public IReadOnlyDictionary<string, int> RuleCounts { get; init; }
        = new Dictionary<string, int>();

    /// <summary>Policy id of the comparison target when the browser asks to diff.</summary>
    public string? ComparedWith { get; init; }

    /// <summary>Plain-language categories, not an XML diff.</summary>
    public IReadOnlyList<string> Differences { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Null when the content is unavailable; otherwise the bounded document limited by MaxRules.
    /// </summary>
    public string? Xml { get; init; }

    /// <summary>
    /// Defaults to "1.0" so a record built without setting it still declares a contract version.
    /// </summary>
    public string ContractVersion { get; init; } = "1.0";
}

/// <summary>A policy build running on a profile's devices.</summary>
public sealed record AppControlPolicyBuild
{
    public string Sha256 { get; init; } = string.Empty;

    public string? Version { get; init; }

    public int Devices { get; init; }

    /// <summary>
    /// Counts devices with this build active, as a separate figure from Devices.
    /// </summary>
    public int Active { get; init; }

    public bool MostCommon { get; init; }

    public string Comparison { get; init; } = string.Empty;

    public AppControlPolicyContentState Content { get; init; }

    /// <summary>
    /// Percentage, expected between 0 and 100; nothing here clamps it.
    /// </summary>
    public int ProgressPercent { get; init; }

    public string? Reason { get; init; }

    /// <summary>Known XML byte length the server reported for a missing blob.</summary>
    public long? SizeBytes { get; init; }
}

/// <summary>One device that is also running the selected profile's target policy build.</summary>
public sealed record AppControlPolicyDeviceBuild
{
    public Guid AgentId { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    public string Group { get; init; } = string.Empty;

    public string? Version { get; init; }

    /// <summary>
    /// Nullable, unlike the build's Sha256, so a device whose hash is unknown can still be listed.
    /// </summary>
    public string? Sha256 { get; init; }

    public bool Active { get; init; }

    public string Why { get; init; } = string.Empty;
}
