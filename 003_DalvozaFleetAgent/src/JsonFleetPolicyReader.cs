using System.Globalization;
using System.Text.Json;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Fleet policy values from a JSON file, one member per policy value name (for example
/// <c>"FleetManagementServiceUri"</c>), read the way the registry policy key is: a device with
/// no policy key (one not managed by Group Policy or Intune, or not Windows) is pointed at its
/// management service this way. A missing or unreadable file reads as no values.
/// </summary>
public sealed class JsonFleetPolicyReader : IFleetPolicyReader
{
    private readonly Dictionary<string, JsonElement> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="path">The policy file.</param>
    /// <param name="log">Where an unreadable file is reported.</param>
    public JsonFleetPolicyReader(string path, IFleetLog log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(log);
        Path = path;
        try
        {
            if (!File.Exists(path))
            {
                log.Write(FleetLogLevel.Info, $"No fleet policy file at '{path}'.");
                return;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var property in document.RootElement.EnumerateObject())
            {
                _values[property.Name] = property.Value.Clone();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            log.Write(FleetLogLevel.Warning, $"The fleet policy file at '{path}' could not be read; no policy applies.", exception);
        }
    }

    /// <summary>The file read.</summary>
    public string Path { get; }

    public string? GetString(string name) =>
        _values.TryGetValue(name, out var value) && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
            : null;

    /// <summary>true/false, or a number (non-zero is true) like a registry DWORD.</summary>
    public bool? GetBoolean(string name) => _values.TryGetValue(name, out var value)
        ? value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when value.TryGetInt32(out var number) => number != 0,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var flag) => flag,
            JsonValueKind.String when int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number != 0,
            _ => null
        }
        : null;

    public int? GetInt32(string name) => _values.TryGetValue(name, out var value)
        ? value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number,
            _ => null
        }
        : null;
}
