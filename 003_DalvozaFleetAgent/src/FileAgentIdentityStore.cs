/*
 * Keeps one agent identity (id, creation time, creating version and schema version) in a camelCase
 * JSON file and caches it in memory once it has been loaded or created. TryLoadAsync only reads.
 * GetOrCreateAsync also generates and writes a new identity when the file is missing, unparseable
 * or has an empty id. Both methods share one semaphore, so file reads and creation run one at a
 * time, and both skip the semaphore once the cache is set. A file whose schema version is newer
 * than this build supports throws instead of being replaced.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Fleet.Agent;

[SupportedOSPlatform("windows")]
public sealed class FileAgentIdentityStore : IAgentIdentityStore
{
    /// <summary>
    /// Version stamped on new files; ReadAsync accepts stored versions at or below this value and
    /// throws above it.
    /// </summary>
    private const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Never-ignore writes all four fields, including a null CreatedByVersion; case-insensitive
    /// reading accepts other casings of the property names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _filePath;
    private readonly string _agentVersion;
    private readonly TimeProvider _timeProvider;
    private readonly IFleetLog _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Null until a successful read or create and never cleared afterwards, so later edits to the
    /// file are not seen by this instance.
    /// </summary>
    private AgentIdentity? _cached;

    public FileAgentIdentityStore(string filePath, string agentVersion, TimeProvider timeProvider, IFleetLog log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(log);

        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        _agentVersion = agentVersion;
        _timeProvider = timeProvider;
        _log = log;
    }

    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "fleet", "agent-identity.json");

    public string FilePath => _filePath;

    public async Task<AgentIdentity?> TryLoadAsync(CancellationToken cancellationToken)
    {
        // Lock-free fast path; once assigned, the reference does not change.
        if (_cached is not null)
        {
            return _cached;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate, so concurrent first callers read the file once; a null
            // result is not cached, so the next call reads again.
            return _cached ??= await ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AgentIdentity> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        if (_cached is not null)
        {
            return _cached;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _cached ??= await ReadAsync(cancellationToken).ConfigureAwait(false);
            if (_cached is not null)
            {
                return _cached;
            }

            // The version-7 GUID is time-ordered, and the creation time comes from the injected
            // TimeProvider.
            var identity = new AgentIdentity(Guid.CreateVersion7(), _timeProvider.GetUtcNow(), _agentVersion, SupportedSchemaVersion);
            // The cache is set only after the write succeeds; a failed write throws and leaves the
            // cache null, so the next call retries.
            await WriteAsync(identity, cancellationToken).ConfigureAwait(false);
            _cached = identity;
            return identity;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<AgentIdentity?> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            await using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, useAsync: true);
            var stored = await JsonSerializer.DeserializeAsync<StoredIdentity>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false);
            // An empty id is treated like a missing file, so GetOrCreateAsync goes on to generate
            // a fresh identity.
            if (stored is null || stored.AgentId == Guid.Empty)
            {
                _log.Write(FleetLogLevel.Warning, "Fleet identity file held no usable agent id; re-enrolling.");
                return null;
            }

            // Throwing instead of returning null keeps GetOrCreateAsync from overwriting a newer
            // file with a new id.
            if (stored.SchemaVersion > SupportedSchemaVersion)
            {
                throw new InvalidOperationException(
                    $"Fleet identity file at '{_filePath}' uses schema version {stored.SchemaVersion}, " +
                    $"which is newer than this build supports ({SupportedSchemaVersion}). " +
                    $"Upgrade Dalvoza or remove the file to re-enroll.");
            }

            // A blank creating version becomes "unknown"; the stored schema version is kept even
            // when it is lower than the supported one.
            return new AgentIdentity(stored.AgentId, stored.CreatedAtUtc, string.IsNullOrWhiteSpace(stored.CreatedByVersion) ? "unknown" : stored.CreatedByVersion, stored.SchemaVersion);
        }
        catch (JsonException exception)
        {
            // Only parse errors are absorbed here; I/O and access errors propagate to the caller.
            _log.Write(FleetLogLevel.Warning, $"Fleet identity file at '{LogSanitizer.Sanitize(_filePath)}' could not be parsed; re-enrolling.", exception);
            return null;
        }
    }

    private async Task WriteAsync(AgentIdentity identity, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_filePath);
        // GetDirectoryName returns null for a root path, which leaves nowhere to create the file.
        if (directory is null)
        {
            throw new InvalidOperationException("Fleet identity path has no directory component.");
        }

        Directory.CreateDirectory(directory);
        // Runs on every create, whether or not the directory already existed.
        FleetDirectoryAcl.TryHarden(directory, _log);

        var stored = new StoredIdentity
        {
            AgentId = identity.AgentId,
            CreatedAtUtc = identity.CreatedAtUtc,
            CreatedByVersion = identity.CreatedByVersion,
            SchemaVersion = identity.SchemaVersion,
        };

        // The JSON is written to a sibling temp file and then moved over the target, so a
        // half-written file exists only under the .tmp name.
        var tempPath = _filePath + ".tmp";
        await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, stored, SerializerOptions, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        File.Move(tempPath, _filePath, overwrite: true);
        _log.Write(FleetLogLevel.Info, "Fleet agent identity created.");
    }

    private sealed class StoredIdentity
    {
        public Guid AgentId { get; set; }
        public DateTimeOffset CreatedAtUtc { get; set; }
        public string? CreatedByVersion { get; set; }
        public int SchemaVersion { get; set; }
    }
}
