namespace Dalvoza.Fleet.Contracts;

/// <summary>
///     The people and groups in the directory that a search found.
/// </summary>
public sealed record FleetDirectorySearch
{
    /// <summary>The principals that matched.</summary>
    public IReadOnlyList<FleetDirectoryPrincipal> Principals { get; init; } = [];

    /// <summary>True when the directory could be asked at all.</summary>
    public bool Available { get; init; } = true;

    /// <summary>What went wrong, when something did.</summary>
    public string? Message { get; init; }
}
