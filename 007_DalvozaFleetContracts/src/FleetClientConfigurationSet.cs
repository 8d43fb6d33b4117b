using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The default set and every tagged set, for one console. <see cref="KnownTags"/> has
/// every tag the console knows, not only the ones that differ from the default, so the
/// agent can print which settings each tag changes.
/// </summary>
public sealed record FleetClientConfigurationSet
{
    /// <summary>The set every device gets unless one asks for a tag.</summary>
    public required FleetClientConfiguration Default { get; init; }

    /// <summary>
    /// Each entry holds only the switches its tag changes; merge it over Default to get what a
    /// device applies.
    /// </summary>
    public IReadOnlyList<FleetClientConfiguration> Tagged { get; init; } = Array.Empty<FleetClientConfiguration>();

    /// <summary>Tags declared in fleet-config.json, whether or not anyone has saved a set for them.</summary>
    public IReadOnlyList<string> KnownTags { get; init; } = Array.Empty<string>();

    /// <summary>What the console stores these sets in, recorded so a migration can be refused rather than guessed at.</summary>
    public string ContractVersion { get; init; } = FleetContractVersion.Current;
}
