using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

// Wire shapes for the AI Visibility features. The agent inventories what it finds on an asset; the
// control-plane shows it and layers its own judgements on top.

/// <summary>What an agent found on one asset — what the tile and the dialog are drawn from.</summary>
public sealed record AiSecurityResult
{
    // -------- QUOTAS --------
    // What a posture result is ALLOWED to carry. An agent is not trusted to keep its own payloads sane:
    // one gone wrong could shove an enormous report at the control-plane.
    // The control-plane takes each list it's given, keeps the first N, and sets Truncated so the deck can
    // say — in words — that the inventory on that asset is larger than what's shown.
    public const int MaxAssets = 60;
    /// <summary>
    /// Caps for McpServers and Models; no cap is declared for Listeners or Resources.
    /// </summary>
    public const int MaxServers = 100;
    public const int MaxModels = 100;

    // Was the AI discoverer able to run at all? False on a fresh agent that hasn't swept, or when the
    // agent's config doesn't enable AI discovery.
    public bool Available { get; init; }

    // One entry per AI-using thing found on the asset.
    public IReadOnlyList<AiAsset> Assets { get; init; } = Array.Empty<AiAsset>();

    // The subset that are MCP SERVERS, kept as their own list because both the dialog and the deck want
    // to count and iterate these separately.
    public IReadOnlyList<AiMcpServer> McpServers { get; init; } = Array.Empty<AiMcpServer>();

    // Model FILES found on disk.
    public IReadOnlyList<AiModelFile> Models { get; init; } = Array.Empty<AiModelFile>();

    // Processes listening on this asset, with the AI runtime behind them, when we could tell. Empty when
    // the agent can't see a port table for that OS.
    public IReadOnlyList<AiListener> Listeners { get; init; } = Array.Empty<AiListener>();

    // Sensitive data a local AI tool can already reach.
    public IReadOnlyList<AiSensitiveResource> Resources { get; init; } = Array.Empty<AiSensitiveResource>();

    // True when one of the lists above was cut to fit the quotas. A deck needs this so an "Assets"
    // line can read "shown, more not fetched" instead of looking like there's nothing more there.
    public bool Truncated { get; init; }
}

/// <summary>
/// One MCP server as the control-plane tracks it on one agent, with the review decision layered
/// over what the agent reported.
/// </summary>
public sealed record FleetMcpServer
{
    public System.Guid ServerId { get; init; }
    public AiMcpServer Server { get; init; } = new();
    public System.Guid AgentId { get; init; }
    /// <summary>
    /// Review state is free text; anything not set starts as "Unreviewed", so a new server is never
    /// treated as reviewed by default.
    /// </summary>
    public string ApprovedState { get; init; } = "Unreviewed";
    /// <summary>
    /// DecisionBy, DecisionNote and DecisionAtUtc stay null until a decision is recorded.
    /// </summary>
    public string? DecisionBy { get; init; }
    public string? DecisionNote { get; init; }
    public System.DateTimeOffset? DecisionAtUtc { get; init; }
    public System.DateTimeOffset FirstSeenUtc { get; init; }
    public System.DateTimeOffset LastSeenUtc { get; init; }
    /// <summary>
    /// Present can be false while the record is kept, so LastSeenUtc still shows when the server
    /// was last reported.
    /// </summary>
    public bool Present { get; init; }
}

/// <summary>
/// Per-asset rollup for one AI tool: its servers, what it can reach, and a risk label backed by the
/// deductions in Reasons.
/// </summary>
public sealed record FleetAiPassport
{
    public AiAsset Asset { get; init; } = new();
    public IReadOnlyList<FleetMcpServer> McpServers { get; init; } = Array.Empty<FleetMcpServer>();
    public int AllowedToolCount { get; init; }
    public IReadOnlyList<string> SensitiveResources { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Risk defaults to "Low", the same as a passport with no Reasons.
    /// </summary>
    public string Risk { get; init; } = "Low";
    public IReadOnlyList<AiDeduction> Reasons { get; init; } = Array.Empty<AiDeduction>();
}

/// <summary>
/// One line of the score breakdown: how many points a finding cost and why.
/// </summary>
public sealed record AiDeduction
{
    public int Points { get; init; }
    public string Finding { get; init; } = string.Empty;
    public string Evidence { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string Recommendation { get; init; } = string.Empty;
    /// <summary>
    /// Severity is free text and defaults to "Medium" when not set.
    /// </summary>
    public string Severity { get; init; } = "Medium";
    public string Subject { get; init; } = string.Empty;
    public string AssetKey { get; init; } = string.Empty;
}
