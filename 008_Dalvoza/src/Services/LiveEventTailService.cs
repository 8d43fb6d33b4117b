using System.Diagnostics.Eventing.Reader;

namespace Dalvoza.Services;

/// <summary>
/// One row delivered by <see cref="LiveEventTailService"/>. A small POCO the UI can bind directly
/// without pulling in <see cref="EventLogRecord"/> (which keeps an open reader/handle alive).
/// </summary>
public sealed class LiveEventRecord
{
    public DateTime TimeCreated { get; init; }
    public string LogName { get; init; } = "";
    public string ProviderName { get; init; } = "";
    public int EventId { get; init; }
    /// <summary>
    /// Matches the fallback label MapLevel gives to unknown levels.
    /// </summary>
    public string Level { get; init; } = "Info";
    public string Message { get; init; } = "";

    /// <summary><see cref="TimeCreated"/> formatted as "HH:mm:ss.fff".</summary>
    public string TimeDisplay => TimeCreated.ToString("HH:mm:ss.fff");

    /// <summary>"Security", "System", "Application" — the first segment of the channel name.
    /// Folds the long "Microsoft-Windows-…/…" identifiers down to something that fits in a
    /// narrow column.</summary>
    public string ShortLog =>
        LogName.Split('/').FirstOrDefault()?.Replace("Microsoft-Windows-", "") ?? LogName;
}

/// <summary>
/// Subscribes to real Windows event logs via <see cref="EventLogWatcher"/> and raises events as
/// records arrive.
///
/// Watchers run on the threadpool; consumers MUST marshal to the UI dispatcher themselves. Disposing
/// the service disposes every watcher.
/// </summary>
public sealed class LiveEventTailService : IDisposable
{
    private readonly List<EventLogWatcher> _watchers = new();
    private bool _disposed;
    private EventLogSession? _session;

    /// <summary>Fires on a watcher thread (not the UI thread) when a new record lands.</summary>
    public event Action<LiveEventRecord>? EventArrived;

    /// <summary>Fires when a log cannot be subscribed to or a watcher hits an error mid-stream.
    /// The arg is the channel name plus the exception's own message.</summary>
    public event Action<string>? SubscriptionError;

    public bool IsRunning => _watchers.Count > 0;

    /// <summary>Subscribes to each named log via the "*" XPath query. Reentrant calls are no-ops
    /// while a subscription is already running — dispose first to swap subscriptions.</summary>
    public void Start(IEnumerable<string> logNames)
    {
        // Checked before anything is opened, so no session or watcher is created once the service
        // is disposed.
        if (_disposed) throw new ObjectDisposedException(nameof(LiveEventTailService));
        // IsRunning counts only watchers that actually started, so after a Start that opened none,
        // a later Start tries again.
        if (IsRunning) return;

        // Tail the channels on the machine being investigated — otherwise the live view is the same
        // local event log the report banner warned about. The session is shared by every watcher
        // below and opened once for the whole service.
        try { _session?.Dispose(); } catch { }
        _session = null;
        // The host is read once per Start. A change of target takes effect only after Stop and a
        // new Start.
        var host = RemoteTargetContext.Host;
        if (IsRemoteHost(host))
        {
            try { _session = new EventLogSession(host); }
            catch (Exception ex)
            {
                SubscriptionError?.Invoke($"Could not open the event log service on '{host}': {ex.Message}");
                // Nothing is subscribed in this case, not even the local logs, so IsRunning stays
                // false.
                return;
            }
        }

        // De-dup channel names — duplicates would just open the same log twice in the same subscription.
        foreach (var log in logNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // The XPath query "*" matches every record; readExistingEvents: false tails only new ones.
                var query = new EventLogQuery(log, PathType.LogName, "*");
                // Without a session the query targets the local machine.
                if (_session != null) query.Session = _session;
                var watcher = new EventLogWatcher(query, bookmark: null, readExistingEvents: false);
                // Each handler captures its own copy of the foreach variable, so errors and rows
                // carry the channel they came from.
                watcher.EventRecordWritten += (_, ev) =>
                {
                    try
                    {
                        if (ev.EventException != null)
                        {
                            SubscriptionError?.Invoke($"{log}: {ev.EventException.Message}");
                            return;
                        }
                        var rec = ev.EventRecord;
                        if (rec == null) return;
                        // Subscribers receive the converted copy, never rec, so disposing rec
                        // afterwards cannot invalidate what they hold.
                        EventArrived?.Invoke(ToLive(log, rec));

                        // Release the record once it has been converted, so a long tail doesn't
                        // hold a handle per event it delivered.
                        rec.Dispose();
                    }
                    catch (Exception ex)
                    {
                        SubscriptionError?.Invoke($"{log}: {ex.Message}");
                    }
                };
                // Added only after enabling succeeds, so a log whose subscription throws never
                // counts towards IsRunning.
                watcher.Enabled = true;
                _watchers.Add(watcher);
            }
            catch (UnauthorizedAccessException)
            {
                SubscriptionError?.Invoke($"{log}: access denied. Try restarting elevated.");
            }
            catch (EventLogNotFoundException)
            {
                SubscriptionError?.Invoke($"{log}: log does not exist on this machine.");
            }
            catch (Exception ex)
            {
                SubscriptionError?.Invoke($"{log}: {ex.Message}");
            }
        }

        // No watcher could be opened — release the session rather than keep it open for nothing.
        if (_watchers.Count == 0)
        {
            try { _session?.Dispose(); } catch { }
            _session = null;
        }
    }

    /// <summary>
    /// Reads the most-recent <paramref name="countPerLog"/> events across the listed channels. Each
    /// row is a snapshot, not a bookmark — so the user doesn't miss events that happened before they
    /// opened the view. Best-effort: any log that can't be opened (permission, missing) contributes
    /// zero rows and the next is attempted.
    /// </summary>
    public static async Task<List<LiveEventRecord>> ReadRecentAsync(
        IEnumerable<string> logNames,
        int countPerLog,
        CancellationToken ct,
        string? targetMachine = null)
    {
        // The capacity is only a first guess. With countPerLog = 200 it reserves 800 slots. A
        // negative count throws here before any read.
        var results = new List<LiveEventRecord>(countPerLog * 4);
        // If ct is already cancelled, the task never starts and the await throws. Once it is
        // running, cancellation returns the rows gathered so far.
        await Task.Run(() =>
        {
            // One session for the whole batch — opening one per channel adds a service round-trip
            // each, and per-log session choice would let the batch straddle two machines.
            EventLogSession? session = null;
            try
            {
                // A failure to open the remote session is not caught per log, so it fails the
                // whole call rather than yielding an empty batch.
                if (IsRemoteHost(targetMachine)) session = new EventLogSession(targetMachine!);

                foreach (var log in logNames.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Returning here keeps the rows already read from earlier channels.
                    if (ct.IsCancellationRequested) return;
                    try
                    {
                        var query = new EventLogQuery(log, PathType.LogName, "*")
                        {
                            ReverseDirection = true
                        };
                        if (session != null) query.Session = session;
                        using var reader = new EventLogReader(query);
                        var pulled = 0;
                        EventRecord? rec;
                        // With ReverseDirection the reader yields newest first, so the first
                        // countPerLog rows are the latest ones.
                        while ((rec = reader.ReadEvent()) is not null && pulled < countPerLog)
                        {
                            // ToLive copies every field, so the record can be released as soon as
                            // it is converted — even if the conversion throws.
                            try { results.Add(ToLive(log, rec)); }
                            finally { rec.Dispose(); }
                            pulled++;
                            // This ends only the current channel. The check at the top of the
                            // outer loop then stops the batch.
                            if (ct.IsCancellationRequested) break;
                        }
                    }
                    catch
                    {
                        // Skip this log — never fail the whole batch because one channel was inaccessible.
                    }
                }
            }
            finally
            {
                // Runs on every exit, including cancellation and a thrown session error.
                session?.Dispose();
            }
        }, ct).ConfigureAwait(false);

        // Each channel was read newest-first; reverse so its rows run oldest-first.
        results.Reverse();
        // The whole list is reversed, not each channel separately. With logs [Security, System],
        // System's rows come first and Security's follow, each oldest-first. Rows are not merged
        // by time across channels.
        return results;
    }

    /// <summary>
    /// A populated string that is not "localhost", "." or this machine's name. Only then is a
    /// remote session opened; the local default needs none.
    /// </summary>
    private static bool IsRemoteHost(string? host) =>
        !string.IsNullOrWhiteSpace(host) &&
        !host.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
        !host.Equals(".", StringComparison.OrdinalIgnoreCase) &&
        !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Stops new records from arriving. Safe to call multiple times.</summary>
    public void Stop()
    {
        foreach (var w in _watchers)
        {
            // Disabling before disposing stops further callbacks. Errors are swallowed so one
            // failing watcher cannot keep the rest open.
            try { w.Enabled = false; w.Dispose(); } catch { }
        }
        // Clearing makes IsRunning false, so Start can subscribe again unless the service was
        // disposed.
        _watchers.Clear();
        // The session goes last because the watchers above were using it.
        try { _session?.Dispose(); } catch { }
        _session = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before Stop, so any later Start throws ObjectDisposedException.
        _disposed = true;
        Stop();
    }

    /// <summary>Converts an <see cref="EventRecord"/> to a <see cref="LiveEventRecord"/>. The
    /// description is read defensively — some providers throw on a malformed message template,
    /// and the rest of the row is still worth showing.</summary>
    private static LiveEventRecord ToLive(string logName, EventRecord rec)
    {
        string desc;
        try { desc = rec.FormatDescription() ?? "(no description)"; }
        catch { desc = "(unable to format description)"; }

        return new LiveEventRecord
        {
            LogName = logName,
            EventId = rec.Id,
            Level = MapLevel(rec.Level),
            TimeCreated = rec.TimeCreated ?? DateTime.Now,
            ProviderName = rec.ProviderName ?? "",
            Message = desc
        };
    }

    /// <summary>EventLevel byte → human-friendly label. 0, null and any unknown value read as "Info".</summary>
    private static string MapLevel(byte? l) => l switch
    {
        1 => "Critical",
        2 => "Error",
        3 => "Warning",
        4 => "Info",
        5 => "Verbose",
        _ => "Info"
    };
}
