namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The posture baselines, both the default and the ones tagged for a group of
/// devices, carried together so a device takes each in one read.
/// </summary>
/// <remarks>
/// It rides the enrollment receipt, because that is the call a device makes when it
/// learns its tags, and because the old field it sits beside made one device ask
/// every hour whether the baselines had changed. The check holds only if everything
/// the device asks is answered by the call it has just made.
/// Tag order does not matter where two tags carry a setting: the lookup starts with
/// the device's own tag, then its organisational unit, then its environment.
/// </remarks>
public sealed record FleetPostureBaselineSet
{
    /// <summary>The legacy single baseline. Kept until every caller reads the set.</summary>
    public required FleetPostureBaseline Default { get; init; }

    /// <summary>
    /// Empty by default, so a receipt without this field reads as "no tagged baselines". The
    /// selector treats null and empty the same way.
    /// </summary>
    public IReadOnlyList<FleetPostureBaseline> Tagged { get; init; } = Array.Empty<FleetPostureBaseline>();

    /// <summary>
    /// Every tag the fleet has a saved query for. The collector runs all of them
    /// and ships what applies, the same way each device ships every saved query.
    /// </summary>
    public IReadOnlyList<string> KnownTags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to the current constant, so a set built in this process always carries the version
    /// it was written against.
    /// </summary>
    public string ContractVersion { get; init; } = FleetContractVersion.Current;
}
