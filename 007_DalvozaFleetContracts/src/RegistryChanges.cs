using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One change the agent's watcher saw to a watched registry value or file, with what most likely
/// made it.
/// </summary>
public sealed record RegistryChangeEvent
{
    /// <summary>What was watched: one of <see cref="RegistryChangeSources"/>, Registry unless set.</summary>
    public string Source { get; init; } = RegistryChangeSources.Registry;

    /// <summary>When the change was noticed.</summary>
    public DateTimeOffset AtUtc { get; init; }

    /// <summary>The key path under HKLM, or the directory of a watched file.</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>The value name, or the file name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>One of <see cref="RegistryChangeOrigins.Kinds"/>.</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>The value before the change; empty when it was added.</summary>
    public string Before { get; init; } = string.Empty;

    /// <summary>The value after the change; empty when it was removed.</summary>
    public string After { get; init; } = string.Empty;

    /// <summary>One of <see cref="RegistryChangeOrigins"/>.</summary>
    public string Origin { get; init; } = RegistryChangeOrigins.Unknown;

    /// <summary>Why the origin was given, in words; null when there is nothing to add.</summary>
    public string? OriginDetail { get; init; }

    /// <summary>The account the audit log names as the writer; empty when none was named.</summary>
    public string Actor { get; init; } = string.Empty;

    /// <summary>The process the audit log names as the writer; empty when none was named.</summary>
    public string ActorProcess { get; init; } = string.Empty;
}

/// <summary>
/// The GetRegistryChanges answer: whether the watcher runs, what it watches, and the newest
/// changes it holds.
/// </summary>
public sealed record RegistryChangesResult
{
    /// <summary>False when no watcher runs, so no watcher never reads as no changes.</summary>
    public bool Available { get; init; }

    /// <summary>Whether auditing is on, so changes can carry the writer.</summary>
    public bool Auditing { get; init; }

    /// <summary>Whether the agent runs elevated.</summary>
    public bool Elevated { get; init; }

    /// <summary>When the running watcher started; null when none runs.</summary>
    public DateTimeOffset? WatchingSinceUtc { get; init; }

    /// <summary>How many registry roots are armed.</summary>
    public int WatchedKeys { get; init; }

    /// <summary>How many file targets are armed.</summary>
    public int WatchedFiles { get; init; }

    /// <summary>Whether older changes were left out to fit.</summary>
    public bool Truncated { get; init; }

    /// <summary>The changes, oldest first.</summary>
    public IReadOnlyList<RegistryChangeEvent> Events { get; init; } = Array.Empty<RegistryChangeEvent>();
}
