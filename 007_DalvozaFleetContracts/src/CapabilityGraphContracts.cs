using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A typed node in an AI asset's capability graph.
/// </summary>
public sealed class AiGraphNode
{
    /// <summary>Stable local identifier within the device, for example its agent key.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Node kind: <c>asset</c>, <c>credential</c>, <c>secret</c>,
    /// <c>repository</c>, <c>capability</c> or <c>command</c>.</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>Short human label.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Optional further detail.</summary>
    public string? Detail { get; init; }
}

/// <summary>
/// A typed edge in an AI asset's capability graph.
/// </summary>
public sealed class AiGraphEdge
{
    /// <summary>
    /// Id of the source node; edges match nodes by this string, so it must equal an AiGraphNode.Id
    /// in the same graph.
    /// </summary>
    public string From { get; init; } = string.Empty;

    public string To { get; init; } = string.Empty;

    /// <summary>Edge kind, for example <c>handled_by</c>, <c>permitted_by</c> or
    /// <c>launches</c>.</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>Plain-language statement and the settings behind it, so an operator
    /// can verify any claim against the currently authored state.</summary>
    public string Basis { get; init; } = string.Empty;
}

/// <summary>
/// An ATT&amp;CK-style exposure path found in a capability graph. Every path carries
/// the authored evidence it was derived from, never an enforcement result.
/// </summary>
public sealed class AiGraphPath
{
    /// <summary>
    /// Identifies this path within its graph; Steps and StepLabels are read together, one label per
    /// step token.
    /// </summary>
    public string PathId { get; init; } = string.Empty;

    /// <summary>Rule that fired, for example <c>POWERSHELL-DOWNLOAD-EXECUTE</c>.</summary>
    public string Rule { get; init; } = string.Empty;

    /// <summary>
    /// Any value other than "High" or "Medium" is not counted by the High and Medium tallies in
    /// FleetAiGraphDevice.
    /// </summary>
    public string Severity { get; init; } = "Medium";

    public string Title { get; init; } = string.Empty;

    /// <summary>Internal finding tokens, for example
    /// <c>AI_CHAIN_POWERSHELL_DOWNLOAD_EXECUTE</c>.</summary>
    public IReadOnlyList<string> Steps { get; init; } = Array.Empty<string>();

    /// <summary>Exact authored statements behind each step.</summary>
    public IReadOnlyList<string> StepLabels { get; init; } = Array.Empty<string>();

    /// <summary>Why this path matters.</summary>
    public string Why { get; init; } = string.Empty;

    /// <summary>Suggested remediation.</summary>
    public string Recommendation { get; init; } = string.Empty;

    /// <summary>Severity points used by fleet-level ranking.</summary>
    public int Score { get; init; }
}

/// <summary>
/// An explainable capability graph for one device's AI assets.
/// </summary>
public sealed class FleetAiCapabilityGraph
{
    /// <summary>
    /// Links the graph back to the agent that reported it, matching
    /// AgentRegistrationResponse.AgentId.
    /// </summary>
    public Guid AgentId { get; init; }

    public System.DateTimeOffset ReportedUtc { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    public IReadOnlyList<AiGraphNode> Nodes { get; init; } = Array.Empty<AiGraphNode>();

    public IReadOnlyList<AiGraphEdge> Edges { get; init; } = Array.Empty<AiGraphEdge>();

    /// <summary>
    /// Paths are derived from Nodes and Edges and should refer only to node ids present in this
    /// graph.
    /// </summary>
    public IReadOnlyList<AiGraphPath> Paths { get; init; } = Array.Empty<AiGraphPath>();

    /// <summary>Required unknowns, for example <c>STATE_UNKNOWN_RUNTIME_PROTECTION</c>.</summary>
    public IReadOnlyList<string> Unknowns { get; init; } = Array.Empty<string>();

    /// <summary>Mandatory limits statement.</summary>
    public string Limits { get; init; } = string.Empty;
}

/// <summary>
/// One device's entry in the fleet capability graph summary.
/// </summary>
public sealed class FleetAiGraphDevice
{
    public Guid AgentId { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    /// <summary>
    /// Count of this device's paths at High severity; Medium counts those at Medium, so a device's
    /// ranking comes from these two numbers.
    /// </summary>
    public int High { get; init; }

    public int Medium { get; init; }

    /// <summary>
    /// Title of the device's highest-ranked path, or null when the device has no paths.
    /// </summary>
    public string? TopPath { get; init; }
}

/// <summary>
/// Fleet-wide ranking of AI capability graph exposure paths.
/// </summary>
public sealed class FleetAiGraphSummary
{
    public int Devices { get; init; }

    /// <summary>
    /// Always at most Devices, since each device is counted once however many High paths it has.
    /// </summary>
    public int DevicesWithHigh { get; init; }

    /// <summary>
    /// Truncated list of worst-ranked devices; HasMore is true when more devices qualified than
    /// were returned.
    /// </summary>
    public IReadOnlyList<FleetAiGraphDevice> Worst { get; init; } = Array.Empty<FleetAiGraphDevice>();

    /// <summary>
    /// Number of paths per rule across the fleet, keyed by the Rule string of AiGraphPath.
    /// </summary>
    public IReadOnlyDictionary<string, int> ByRule { get; init; } = new Dictionary<string, int>();

    public bool HasMore { get; init; }

    public string Limits { get; init; } = string.Empty;
}
