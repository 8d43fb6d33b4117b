/*
 * Immutable records with value equality that carry inventory data about AI tooling: server
 * entries, model files, listening ports and sensitive resource locations. Strings with an
 * initializer default to empty or a fixed label, and lists to empty collections; members without
 * one stay null unless set.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AiMcpServer
{
    public string Name { get; init; } = string.Empty;
    public string Client { get; init; } = string.Empty;
    public string User { get; init; } = string.Empty;
    public string Scope { get; init; } = "User";
    public string Transport { get; init; } = "stdio";
    public string Origin { get; init; } = string.Empty;
    public string Command { get; init; }
    public string Arguments { get; init; }
    public bool ArgumentsHaveSecret { get; init; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? Pinned { get; init; }
    public string Executable { get; init; }
    public string Sha256 { get; init; }
    public string Signer { get; init; }
    public string Url { get; init; }
    public string Host { get; init; }
    /// <summary>
    /// Null when no port is set, unlike AiListener.Port, which falls back to 0.
    /// </summary>
    public int? Port { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> EnvironmentNames { get; init; } = [];
    public bool LiteralCredentials { get; init; }
    public IReadOnlyList<string> FilesystemPaths { get; init; } = [];
    public string FilesystemAccess { get; init; } = "Unknown";
    public IReadOnlyList<string> AllowedTools { get; init; } = [];
    public bool Disabled { get; init; }
}

public sealed record AiModelFile
{
    public string Name { get; init; } = string.Empty;
    public string Runtime { get; init; } = string.Empty;
    public string User { get; init; } = string.Empty;
    /// <summary>
    /// A long, so sizes beyond int's roughly 2 GB limit still fit.
    /// </summary>
    public long SizeBytes { get; init; }
    public string Sha256 { get; init; }
}

public sealed record AiListener
{
    public int Port { get; init; }
    public string Runtime { get; init; } = string.Empty;
    public bool Exposed { get; init; }
}

public sealed record AiSensitiveResource
{
    public string User { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
}
