using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>The latest evaluation window of every agent-side simulation set in a scope.</summary>
public sealed record AppControlConvergence
{
    /// <summary>
    /// Empty rather than null when no set has reported, so callers can enumerate without a null
    /// check.
    /// </summary>
    public IReadOnlyList<AppControlSetConvergence> Sets { get; init; } = Array.Empty<AppControlSetConvergence>();

    public int WindowHours { get; init; }

    public required string ContractVersion { get; init; }
}
