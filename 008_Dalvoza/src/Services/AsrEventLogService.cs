using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// Windows Defender Operational event log reader for ASR events (read-only).
///
/// Microsoft-Windows-Windows-Defender/Operational is an admin-only channel, so <c>LogAccessible</c> is
/// usually false on a non-elevated run. The query is scoped to the ASR Event IDs.
///
/// <b>XML first, message text as fallback.</b> Fields are read from the structured event data when present
/// and extracted from the formatted message text otherwise.
public static class AsrEventLogService
{
    public const string LogName = @"Microsoft-Windows-Windows Defender/Operational";

    /// ASR event IDs: 1121 blocked, 1122 audited, 1125/1129 warn, 1126 user override allowed.
    public static readonly IReadOnlyList<int> AsrEventIds = [1121, 1122, 1125, 1126, 1129];

    /// <summary>
    /// Builds an XPath filter such as *[System[(EventID=1121 or EventID=1122 or ...)]] from
    /// AsrEventIds, so adding an ID there widens both the query and the log scan.
    /// </summary>
    private static readonly string EventIdQuery =
        $"*[System[({string.Join(" or ", AsrEventIds.Select(id => $"EventID={id}"))})]]";

    public static Task<AsrEventLoadResult> LoadAsync(int days, int maxEvents, CancellationToken ct = default,
                                                     string? targetMachine = null) =>
        Task.Run(() => Load(days, maxEvents, ct, targetMachine), ct);

    /// Non-positive arguments fall back to the defaults.
    ///
    /// When <paramref name="targetMachine"/> is a remote host, the <c>EventLogReader</c> is opened against
    /// it over an <c>EventLogSession</c>. The query and the parse are identical to the local case.
    private static AsrEventLoadResult Load(int days, int maxEvents, CancellationToken ct, string? targetMachine)
    {
        // Zero or negative days means the last 7 days.
        if (days <= 0) days = 7;
        // Zero or negative maxEvents means a cap of 5000 kept entries.
        if (maxEvents <= 0) maxEvents = 5000;

        var entries = new List<AsrEventEntry>();
        var cutoffUtc = DateTime.UtcNow.AddDays(-days);
        var truncated = false;
        var scanned = 0;
        var xmlParsed = 0;
        var fallback = 0;
        EventLogSession? session = null;

        try
        {
            // The session is only created for a remote host; a null session keeps the reader on
            // the local log.
            if (AsrRuleStateService.IsRemoteHost(targetMachine))
                session = new EventLogSession(targetMachine!);

            var query = new EventLogQuery(LogName, PathType.LogName, EventIdQuery)
            {
                ReverseDirection = true
            };
            if (session != null) query.Session = session;

            using var reader = new EventLogReader(query);
            for (var rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
            {
                // Checked once per record, so cancellation lands between records and discards
                // everything read so far.
                ct.ThrowIfCancellationRequested();
                using (rec)
                {
                    // Records without a creation time get DateTime.MinValue, which skips the
                    // cutoff test below and keeps them.
                    var time = rec.TimeCreated?.ToLocalTime() ?? DateTime.MinValue;
                    // Reverse order is newest-first, so once past the cutoff nothing later qualifies.
                    if (time != DateTime.MinValue && time.ToUniversalTime() < cutoffUtc) break;
                    // The cap is tested before parsing, so Truncated only becomes true when a
                    // further qualifying record exists past the limit.
                    if (entries.Count >= maxEvents) { truncated = true; break; }

                    // Counts records handed to Parse, not records read; the record that stops the
                    // loop is not counted.
                    scanned++;
                    var entry = Parse(rec, time, ref xmlParsed, ref fallback);
                    if (entry != null) entries.Add(entry);
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (UnauthorizedAccessException ex)
        {
            // Expected on a non-elevated run: this channel is admin-only.
            return new AsrEventLoadResult
            {
                Events = entries,
                LogAccessible = false,
                Error = "Access denied reading the Windows Defender Operational log. Run the toolkit elevated to view ASR events.",
                Diagnostics = ex.Message
            };
        }
        catch (EventLogNotFoundException ex)
        {
            // These early returns skip the summary note, so Diagnostics holds only the exception
            // text.
            return new AsrEventLoadResult
            {
                Events = entries,
                LogAccessible = false,
                Error = "The Windows Defender Operational log was not found on this device.",
                Diagnostics = ex.Message
            };
        }
        catch (Exception ex)
        {
            // Partial results are still useful; keep what was read.
            return new AsrEventLoadResult
            {
                Events = entries,
                LogAccessible = entries.Count > 0,
                Error = "Failed to read ASR events: " + ex.Message,
                Diagnostics = ex.ToString()
            };
        }
        finally
        {
            // Disposed after the reader, whose using scope ends when the try block exits.
            session?.Dispose();
        }

        var note = $"Scanned {scanned} record(s) over {days} day(s); kept {entries.Count}. " +
                   $"Structured XML parse: {xmlParsed}; message-text fallback: {fallback}.";
        if (truncated) note += $" Result capped at {maxEvents}.";

        return new AsrEventLoadResult
        {
            Events = entries,
            LogAccessible = true,
            Truncated = truncated,
            Diagnostics = note
        };
    }

    /// Structured XML first, message-text extraction only when a field is absent or empty.
    private static AsrEventEntry? Parse(EventRecord rec, DateTime time, ref int namedXml, ref int fallbackText)
    {
        string message;
        // FormatDescription can throw when the provider's message resources are unavailable, for
        // example on a remote read; an empty message simply makes every text fallback return "".
        try { message = rec.FormatDescription() ?? ""; }
        catch { message = ""; }

        var data = TryReadEventData(rec);

        // Fields are resolved one at a time: a present but blank XML value still falls back to the
        // message text.
        string Field(string xmlName, string messageLabel)
        {
            if (data != null && data.TryGetValue(xmlName, out var v) && !string.IsNullOrWhiteSpace(v))
                return v.Trim();
            return ExtractMessageField(message, messageLabel);
        }

        // Count which path supplied fields.
        if (data != null && data.Count > 0) namedXml++; else fallbackText++;

        var rawGuid = Field("ID", "ID:");
        // An unparsable ID becomes "", which gives category "Unknown" and the raw ID, or "ASR
        // Rule", as the name.
        var guid = NormalizeGuid(rawGuid);
        var name = DefenderPolicyService.GetAsrRuleName(guid);
        if (string.IsNullOrEmpty(name)) name = string.IsNullOrEmpty(rawGuid) ? "ASR Rule" : rawGuid;

        var process = Field("Process Name", "Process Name:");
        var path = Field("Path", "Path:");

        return new AsrEventEntry
        {
            Timestamp = time,
            EventId = rec.Id,
            Action = MapAction(rec.Id),
            RuleGuid = guid,
            RuleName = name,
            RuleCategory = string.IsNullOrEmpty(guid) ? "Unknown"
                : DefenderPolicyService.GetAsrCategory(guid),
            ProcessPath = process,
            ProcessName = SafeFileName(process),
            TargetPath = path,
            User = Field("User", "User:"),
            SecurityIntelligenceVersion = Field("Security intelligence Version", "Security intelligence Version:"),
            ProductVersion = Field("Product Version", "Product Version:"),
            RawMessage = message
        };
    }

    private static string MapAction(int eventId) => eventId switch
    {
        1121 => "Block",
        1122 => "Audit",
        1125 => "Warn",
        1126 => "Bypassed",   // user elected to allow past a Warn
        1129 => "Warn",
        _    => "Unknown"
    };

    /// Returns the EventData/Data values as a name->value map, or null when there is no EventData
    /// (FormatDescription() then stays the only source for this record).
    private static Dictionary<string, string>? TryReadEventData(EventRecord rec)
    {
        try
        {
            // Any failure reading or parsing the XML gives null, sending every field to the
            // message-text path.
            var xml = rec.ToXml();
            if (string.IsNullOrWhiteSpace(xml)) return null;

            var doc = XDocument.Parse(xml);
            // Match on the root's namespace, falling back to "no namespace".
            var ns = doc.Root?.Name.Namespace ?? XNamespace.None;
            var eventData = doc.Root?.Element(ns + "EventData");
            if (eventData == null) return null;

            // Names are matched case-insensitively; a repeated Name keeps the last value.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in eventData.Elements(ns + "Data"))
            {
                var name = d.Attribute("Name")?.Value;
                if (!string.IsNullOrWhiteSpace(name)) map[name] = d.Value ?? "";
            }
            return map.Count > 0 ? map : null;
        }
        catch { return null; }
    }

    /// Bare upper-case GUID form, e.g. D1E49AAC-8F56-4280-B9BA-993A6D77406C; braces are stripped.
    private static string NormalizeGuid(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var trimmed = raw.Trim().Trim('{', '}').Trim();
        // Example: "{d1e49aac-8f56-4280-b9ba-993a6d77406c}" becomes
        // "D1E49AAC-8F56-4280-B9BA-993A6D77406C".
        return Guid.TryParse(trimmed, out var g) ? g.ToString("D").ToUpperInvariant() : "";
    }

    private static string SafeFileName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // Path.GetFileName can throw on invalid path characters; the whole string is then used as
        // the name.
        try { return Path.GetFileName(path); } catch { return path; }
    }

    /// Extracts the value after a "Label:" prefix, stopping at the next newline.
    private static string ExtractMessageField(string message, string fieldLabel)
    {
        if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(fieldLabel)) return "";
        // The first match anywhere wins, so a label that also appears inside earlier text returns
        // the wrong value.
        var idx = message.IndexOf(fieldLabel, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        var start = idx + fieldLabel.Length;
        var end = message.IndexOfAny(new[] { '\r', '\n' }, start);
        if (end < 0) end = message.Length;
        // Example: "Path: C:\a.exe\r\nUser: x" with label "Path:" gives "C:\a.exe".
        return message.Substring(start, end - start).Trim();
    }

    /// Groups events by their group key, most frequent and most recent first.
    public static List<AsrEventGroup> BuildGroups(IEnumerable<AsrEventEntry> events)
    {
        var groups = new List<AsrEventGroup>();
        foreach (var g in events.GroupBy(e => e.GroupKey))
        {
            // Group-level fields come from the first event in input order, not from the newest.
            var first = g.First();
            var grp = new AsrEventGroup
            {
                Key = g.Key,
                RuleGuid = first.RuleGuid,
                RuleName = first.RuleName,
                RuleCategory = first.RuleCategory,
                Action = first.Action,
                ProcessName = first.ProcessName,
                ProcessPath = first.ProcessPath,
                TargetPath = first.TargetPath
            };
            foreach (var ev in g.OrderByDescending(e => e.Timestamp))
                grp.Events.Add(ev);
            groups.Add(grp);
        }

        // Ties on count are broken by the most recent event.
        return groups.OrderByDescending(g => g.Count).ThenByDescending(g => g.LastSeen).ToList();
    }
}
