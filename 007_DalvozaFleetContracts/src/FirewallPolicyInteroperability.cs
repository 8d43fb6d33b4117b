namespace Dalvoza.Fleet.Contracts;

/// <summary>One calm step in a firewall investigation.</summary>
public sealed record FirewallTroubleshootStep
{
    /// <summary>Question being answered in practical language.</summary>
    public string Question { get; init; } = string.Empty;
    /// <summary>Simple answer.</summary>
    public string Answer { get; init; } = string.Empty;
    /// <summary>Evidence, Inference, or Assumption.</summary>
    public string Basis { get; init; } = "Evidence";
}

/// <summary>Evidence-backed troubleshooting response.</summary>
public sealed record FirewallTroubleshootResult
{
    /// <summary>Traffic, No evidence, or No traffic.</summary>
    public string Result { get; init; } = "No evidence";
    /// <summary>Plain-English summary.</summary>
    public string Summary { get; init; } = string.Empty;
    /// <summary>Readable questions answered.</summary>
    public string Looked { get; init; } = string.Empty;
    /// <summary>DNS destination resolved to host.</summary>
    public string? ResolvedDestination { get; init; }
    /// <summary>Explicit blocked count.</summary>
    public long Blocks { get; init; }
    /// <summary>Explicit allowed count.</summary>
    public long Allows { get; init; }
    /// <summary>Unique matched devices.</summary>
    public int AffectedDevices { get; init; }
    /// <summary>Start of attempts.</summary>
    public DateTimeOffset? FirstObservedUtc { get; init; }
    /// <summary>End of attempts.</summary>
    public DateTimeOffset? LastObservedUtc { get; init; }
    /// <summary>Outcome everyone sees.</summary>
    public string LikelyCause { get; init; } = "Not attributed";
    /// <summary>Technical evidence label.</summary>
    public string? CauseName { get; init; }
    /// <summary>Confidence.</summary>
    public string Confidence { get; init; } = "Low";
    /// <summary>Why the label was selected.</summary>
    public string Reason { get; init; } = string.Empty;
    /// <summary>Named explicit deny.</summary>
    public string? PrimaryBlock { get; init; }
    /// <summary>Global, Device-specific, or Unknown.</summary>
    public string Scope { get; init; } = "Unknown";
    /// <summary>Scope detail.</summary>
    public string ScopeDetail { get; init; } = string.Empty;
    /// <summary>Destination inference note.</summary>
    public string? DestinationContext { get; init; }
    /// <summary>Compact steps.</summary>
    public IReadOnlyList<FirewallTroubleshootStep> Steps { get; init; } = [];
    /// <summary>Rules involved in this question.</summary>
    public IReadOnlyList<FirewallTroubleshootRule> CandidateRules { get; init; } = [];
    /// <summary>Recent firewall changes.</summary>
    public IReadOnlyList<FirewallChangeInfo> RelatedChanges { get; init; } = [];
    /// <summary>Suggested calm review.</summary>
    public string Recommendation { get; init; } = string.Empty;
}

/// <summary>One source for the device's current baseline.</summary>
public sealed record FirewallBaselineGroup
{
    /// <summary>Selection method.</summary>
    public string By { get; init; } = string.Empty;
    /// <summary>Device value.</summary>
    public string Value { get; init; } = string.Empty;
    /// <summary>Devices in the group.</summary>
    public int Devices { get; init; }
}

/// <summary>Two-part communication path.</summary>
public sealed record FirewallNetworkRelationship
{
    /// <summary>Endpoint.</summary>
    public string From { get; init; } = string.Empty;
    /// <summary>Endpoint.</summary>
    public string To { get; init; } = string.Empty;
    /// <summary>Allowed count.</summary>
    public long Allowed { get; init; }
    /// <summary>Blocked count.</summary>
    public long Blocked { get; init; }
    /// <summary>Devices seen.</summary>
    public int Devices { get; init; }
    /// <summary>Destination ports observed.</summary>
    public string Ports { get; init; } = string.Empty;
    /// <summary>Expected, Inactive, or NotSeen.</summary>
    public string Status { get; init; } = "Expected";
    /// <summary>Why this status was selected.</summary>
    public string Reason { get; init; } = string.Empty;
}
