namespace Dalvoza.Fleet.Agent;

/// <summary>An agent log entry's severity.</summary>
public enum FleetLogLevel
{
    /// <summary>Fine-grained detail, normally suppressed.</summary>
    Verbose,

    /// <summary>General operational information.</summary>
    Info,

    /// <summary>A recoverable problem worth noting.</summary>
    Warning,

    /// <summary>A failure the service could not recover from on its own.</summary>
    Error
}
