using System.Text.Json;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>
///     Holds the portal-issued configuration on this device between heartbeats, so enforcement
///     continues with the portal's intent should it become unreachable.
/// </summary>
public sealed class PortalConfigurationStore
{
    private readonly string _path;
    private readonly IFleetLog? _log;

    /// <param name="path">Where to keep the configuration; a machine-scoped path when null.</param>
    /// <param name="log">Where a read or write failure is reported.</param>
    public PortalConfigurationStore(string? path = null, IFleetLog? log = null)
    {
        // A blank or whitespace path counts as no path, so the machine-wide default is used.
        _path = string.IsNullOrWhiteSpace(path) ? DefaultFilePath : path;
        _log = log;
    }

    /// <summary>The machine-scoped location the configuration is kept at.</summary>
    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Dalvoza", "fleet", "portal-configuration.json");

    /// <summary>Reads the last portal-issued configuration; null when none has been recorded.</summary>
    public AgentClientConfiguration? Load()
    {
        try
        {
            if (!File.Exists(_path))
                return null;
            // A file holding the JSON literal null deserializes to null, which counts the same as
            // no file.
            var configuration = JsonSerializer.Deserialize<AgentClientConfiguration>(
                File.ReadAllText(_path), FleetJson.Options);
            if (configuration is null)
                return null;

            // Keeps only signals this build understands and valid watch entries; nothing left
            // means no configuration.
            var settings = configuration.Settings
                .Where(s => ClientSignals.IsKnown(s.Key))
                .ToDictionary(s => s.Key, s => s.Value, StringComparer.Ordinal);
            // Every saved setting is filtered again on load, so one written by a build that knew
            // more signals is reduced to what this build understands.
            var watch = WatchRules.Valid(configuration.WatchEntries);
            // The revision is recomputed from the filtered content, never taken from the file, so
            // it matches exactly what is enforced.
            return settings.Count == 0 && watch.Count == 0
                ? null
                : new AgentClientConfiguration
                {
                    Revision = ClientSignals.Revision(settings, watch),
                    Settings = settings,
                    WatchEntries = watch
                };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt or unreadable file degrades to local policy; only these three exception
            // types are absorbed, and anything else propagates.
            _log?.Write(FleetLogLevel.Warning,
                "The portal configuration file could not be read, so local policy is used.", ex);
            return null;
        }
    }

    /// <summary>Records the given configuration; an empty one clears any held copy.</summary>
    /// <param name="configuration">The configuration to keep, or null to clear it.</param>
    /// <returns>True once the configuration is written or cleared; false on a write failure, which is reported rather than raised.</returns>
    public bool Save(AgentClientConfiguration? configuration)
    {
        try
        {
            // A null configuration and one with no settings and no watch entries are treated
            // alike: the file is removed, and removing an absent file still counts as success.
            if (configuration is null || (configuration.Settings.Count == 0 &&
                                          configuration.WatchEntries.Count == 0))
            {
                if (File.Exists(_path))
                    File.Delete(_path);
                return true;
            }

            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Writing to a side file and moving it over the target means a crash mid-write leaves
            // the previous copy in place, not a truncated file.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(configuration, FleetJson.Options));
            // Overwrite is true, so the move replaces an existing copy; a stale .tmp left by an
            // earlier failed write is overwritten on the next save.
            File.Move(temporary, _path, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Write(FleetLogLevel.Warning,
                "The portal configuration could not be saved on this device.", ex);
            return false;
        }
    }
}

/// <summary>
///     Reads an opt-out from the portal's record in preference to the device's own, so the
///     portal's intent is what is enforced; anything the portal does not mention is read from
///     the device as before.
/// </summary>
public sealed class PortalOverridePolicyReader : IFleetPolicyReader
{
    private readonly IFleetPolicyReader _local;
    private readonly IReadOnlyDictionary<string, bool> _overrides;

    /// <param name="local">The device's own registry-backed reader.</param>
    /// <param name="overrides">The portal's opt-outs, keyed by setting name.</param>
    public PortalOverridePolicyReader(
        IFleetPolicyReader local, IReadOnlyDictionary<string, bool> overrides)
    {
        // Both dependencies are required; with no overrides, pass an empty dictionary.
        _local = local ?? throw new ArgumentNullException(nameof(local));
        _overrides = overrides ?? throw new ArgumentNullException(nameof(overrides));
    }

    /// <summary>Returns the portal's value when it holds one, otherwise the device's own.</summary>
    public string? GetString(string name) =>
        _overrides.TryGetValue(name, out var value) ? value ? "1" : "0" : _local.GetString(name);

    /// <summary>Returns the portal's value when it holds one, otherwise the device's own.</summary>
    public bool? GetBoolean(string name) =>
        _overrides.TryGetValue(name, out var value) ? value : _local.GetBoolean(name);

    /// <summary>Returns the portal's value when it holds one, otherwise the device's own.</summary>
    public int? GetInt32(string name) =>
        _overrides.TryGetValue(name, out var value) ? value ? 1 : 0 : _local.GetInt32(name);
}
