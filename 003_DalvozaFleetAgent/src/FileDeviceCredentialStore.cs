/*
 * Loads and saves the device credential record as a camelCase JSON file with string enums, and one
 * lock covers both operations within this instance. Loading returns null with a warning for files
 * over 256 KiB, records with no agent id or an empty certificate, schema versions above 1, and
 * files that cannot be parsed or read. Saving creates and hardens the directory, writes a temp
 * file and then moves it over the target. Save errors propagate to the caller.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Fleet.Agent;

[SupportedOSPlatform("windows")]
public sealed class FileDeviceCredentialStore : IDeviceCredentialStore
{
    // A certificate chain is a few KB; anything approaching this bound is not one of ours.
    private const long MaxFileBytes = 256 * 1024;

    /// <summary>
    /// MaxDepth 8 rejects deeper nesting with a JsonException, which TryLoad turns into null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 8,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly IFleetLog _log;
    /// <summary>
    /// A synchronous System.Threading.Lock, so a caller of either method blocks while the other
    /// runs.
    /// </summary>
    private readonly Lock _gate = new();

    public FileDeviceCredentialStore(string filePath, IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        _log = log;
    }

    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "fleet", "device-credential.json");

    public string FilePath => _filePath;

    public StoredDeviceCredential? TryLoad()
    {
        lock (_gate)
        {
            try
            {
                var info = new FileInfo(_filePath);
                if (!info.Exists)
                {
                    return null;
                }

                if (info.Length > MaxFileBytes)
                {
                    _log.Write(FleetLogLevel.Warning, "The stored fleet device certificate file is implausibly large; ignoring it.");
                    return null;
                }

                var stored = JsonSerializer.Deserialize<StoredDeviceCredential>(File.ReadAllBytes(_filePath), SerializerOptions);
                // The pattern fails for a null certificate as well as an empty one.
                if (stored is null || stored.AgentId == Guid.Empty || stored.Certificate is not { Length: > 0 })
                {
                    _log.Write(FleetLogLevel.Warning, "The stored fleet device certificate is incomplete; ignoring it.");
                    return null;
                }

                // Unlike the agent identity file, a newer schema here is skipped with a warning
                // instead of throwing.
                if (stored.SchemaVersion > 1)
                {
                    _log.Write(FleetLogLevel.Warning, "The stored fleet device certificate was written by a newer Dalvoza build; ignoring it.");
                    return null;
                }

                return stored;
            }
            catch (JsonException exception)
            {
                _log.Write(FleetLogLevel.Warning, $"The stored fleet device certificate at '{LogSanitizer.Sanitize(_filePath)}' could not be parsed; ignoring it.", exception);
                return null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _log.Write(FleetLogLevel.Warning, $"The stored fleet device certificate at '{LogSanitizer.Sanitize(_filePath)}' could not be read.", exception);
                return null;
            }
        }
    }

    public void Save(StoredDeviceCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);

        lock (_gate)
        {
            var directory = Path.GetDirectoryName(_filePath)
                ?? throw new InvalidOperationException("Fleet device credential path has no directory component.");
            Directory.CreateDirectory(directory);
            FleetDirectoryAcl.TryHarden(directory, _log);

            var tempPath = _filePath + ".tmp";
            File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(credential, SerializerOptions));
            // If the move fails, the .tmp file stays behind and the exception propagates.
            File.Move(tempPath, _filePath, overwrite: true);
        }
    }
}
