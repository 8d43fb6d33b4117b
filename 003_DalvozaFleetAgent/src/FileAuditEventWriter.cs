/*
 * Appends audit events to a file as single-line JSON records, using web defaults, string enums and
 * omitted nulls, with a semaphore serializing the writes. Before each append, a file at or above
 * the byte cap is moved to a single ".1" backup that replaces any earlier backup. I/O, access and
 * not-supported failures are logged instead of thrown, while cancellation still propagates.
 * Dispose marks the writer disposed and releases the gate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Fleet.Agent;

public sealed class FileAuditEventWriter : IAuditEventWriter, IDisposable
{
    private static readonly JsonSerializerOptions WriterOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly long _maxBytes;
    private readonly IFleetLog _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private bool _disposed;

    /// <summary>
    /// The default cap of 32 × 1024 × 1024 is 33,554,432 bytes; zero or negative values are
    /// rejected.
    /// </summary>
    public FileAuditEventWriter(string? filePath = null, IFleetLog? log = null, long maxBytes = 32L * 1024 * 1024)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maxBytes, 0L);

        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        _maxBytes = maxBytes;
        _log = log ?? NullFleetLog.Instance;
    }

    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "fleet", "audit.jsonl");

    public string FilePath => _filePath;

    public async Task WriteAsync(AuditEvent auditEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                // Recreated on every write, so a deleted folder comes back on the next record.
                Directory.CreateDirectory(directory);
            }

            // The roll runs before the append, so the file can pass the cap by one record: with a
            // cap of 100 and a 99-byte file, a 50-byte line gives 149 bytes, rolled on the next
            // write.
            RollIfOversized();

            var line = JsonSerializer.Serialize(auditEvent, WriterOptions);

            // Strip any raw line breaks so each record stays on a single JSON-L line.
            line = line.Replace("\r", string.Empty, StringComparison.Ordinal)
                       .Replace("\n", string.Empty, StringComparison.Ordinal);

            await File.AppendAllTextAsync(_filePath, line + Environment.NewLine, System.Text.Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Audit sink failure must never take down the caller.
            _log.Write(FleetLogLevel.Error, "Failed to write the fleet audit record.", exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void RollIfOversized()
    {
        try
        {
            var info = new FileInfo(_filePath);
            // The check is greater than or equal, so with a cap of 100 a file of exactly 100 bytes
            // is rolled.
            if (!info.Exists || info.Length < _maxBytes)
            {
                return;
            }

            // Only one generation is kept, and deleting the old backup makes room for the move.
            var rotatedPath = _filePath + ".1";
            if (File.Exists(rotatedPath))
            {
                File.Delete(rotatedPath);
            }

            File.Move(_filePath, rotatedPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed roll still lets the append go ahead, and the current file keeps growing.
            _log.Write(FleetLogLevel.Warning, "Failed to roll the fleet audit file.", exception);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // From here on, WriteAsync throws ObjectDisposedException.
        _disposed = true;
        _gate.Dispose();
    }
}
