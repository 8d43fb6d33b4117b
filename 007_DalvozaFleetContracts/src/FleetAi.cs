namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One device's AI security telemetry as carried in a heartbeat:
/// the agent's full timestamped, scored assessment of every AI tool
/// it found on that device since install.
/// </summary>
public sealed record FleetDeviceAiSecurity
{
    /// <summary>
    /// Key that ties this report to one agent; DeviceName is display text only.
    /// </summary>
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>When the agent built this snapshot.</summary>
    public DateTimeOffset ReportedUtc { get; init; }

    /// <summary>0 to 100, a device's AI safety at a glance.</summary>
    public int Score { get; init; }

    /// <summary>
    /// Lists default to empty arrays, so a heartbeat that omits any of them deserializes to empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<AiDeduction> Deductions { get; init; } = Array.Empty<AiDeduction>();
    public IReadOnlyList<FleetAiPassport> Passports { get; init; } = Array.Empty<FleetAiPassport>();

    /// <summary>
    /// Tool servers seen removed from this device since install.
    /// </summary>
    public IReadOnlyList<FleetMcpServer> RemovedServers { get; init; } = Array.Empty<FleetMcpServer>();

    public IReadOnlyList<AiModelFile> Models { get; init; } = Array.Empty<AiModelFile>();
    public IReadOnlyList<AiListener> Listeners { get; init; } = Array.Empty<AiListener>();
}

/// <summary>
/// A device's AI security posture, last report, for the fleet
/// list: score, asset count, unreviewed tool servers, the worst
/// finding. The proof of a sudden change: one device's row goes red
/// while the rest stay green.
/// </summary>
public sealed record FleetAiSummary
{
    /// <summary>
    /// Same agent key as FleetDeviceAiSecurity, so a summary row can be matched to its full report.
    /// </summary>
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>0 to 100, a device's AI safety at a glance.</summary>
    public int Score { get; init; }

    /// <summary>
    /// AI tools on this device: assistants, agents, and tools,
    /// AiTypes.CountsAsAsset.
    /// </summary>
    public int AssetCount { get; init; }

    public int McpServerCount { get; init; }

    /// <summary>Tool servers plus passports awaiting a human decision.</summary>
    public int UnreviewedCount { get; init; }

    /// <summary>Highest AI finding on the device.</summary>
    public string TopFinding { get; init; }

    /// <summary>
    /// Time of the report this row was built from, not when the list was assembled.
    /// </summary>
    public DateTimeOffset ReportedUtc { get; init; }
}

/// <summary>
/// The whole fleet's AI security posture: one row per device that
/// reported AI telemetry, weakest device first, plus today's totals,
/// which are the answer to "which of my machines just went red."
/// </summary>
public sealed record FleetAiList
{
    /// <summary>
    /// One page of rows; Skip and HasMore say where it sits among Total matching devices.
    /// </summary>
    public IReadOnlyList<FleetAiSummary> Devices { get; init; } = Array.Empty<FleetAiSummary>();

    /// <summary>True when more devices match than this page holds.</summary>
    public bool HasMore { get; init; }

    /// <summary>Devices skipped, the page this is.</summary>
    public int Skip { get; init; }

    /// <summary>
    /// Devices that reported AI telemetry and match the filter, across
    /// every page.
    /// </summary>
    public int Total { get; init; }

    /// <summary>Devices that reported AI telemetry at all, the fleet's same as the filter narrows.</summary>
    public int Reported { get; init; }

    /// <summary>Devices below 70.</summary>
    public int Weak { get; init; }

    /// <summary>
    /// Counts of devices, narrowed by the filter like Weak, unlike Assets and McpServers below.
    /// </summary>
    public int WithUnapproved { get; init; }
    public int WithMcp { get; init; }

    /// <summary>
    /// AI tools across the fleet: assistants, agents, and tools,
    /// AiTypes.CountsAsAsset. This and the two tool server counts
    /// are fleet-wide, not narrowed by the filter.
    /// </summary>
    public int Assets { get; init; }

    /// <summary>Tool servers across the fleet.</summary>
    public int McpServers { get; init; }
}

/// <summary>
/// A portal user's call on a tool server: Approve or Block,
/// with an optional note.
/// </summary>
public sealed class FleetMcpDecisionRequest
{
    /// <summary>
    /// Optional, so null is allowed here.
    /// </summary>
    public string Note { get; set; }
    /// <summary>
    /// Free text; nothing in this type restricts it to Approve or Block, so the receiver must check
    /// the value.
    /// </summary>
    public string Decision { get; set; } = string.Empty;
}
