using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Xml;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Resolves who wrote a watched file from the Security "object access" audit
/// log (event 4663), and nothing else.
///
/// Every member is a pure function of its inputs except <see cref="Query"/>,
/// which reads the event log; keeping that split is what lets the parsing and
/// the matching be tested without touching the machine.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class FileActorResolver
{
    /// <summary>
    /// A change seen at 12:00:30 accepts writes from 12:00:10. Match also allows up to 12:00:35,
    /// because the audit record can be stamped after the change was noticed.
    /// </summary>
    private static readonly TimeSpan Lookback = TimeSpan.FromSeconds(20);

    // Security 4663 AccessMask bits that change or remove a file.
    private const int WriteLikeMask =
        0x0002              // FILE_WRITE_DATA / ADD_FILE
        | 0x0004            // FILE_APPEND_DATA / ADD_SUBDIRECTORY
        | 0x0040            // DELETE_CHILD
        | 0x10000;          // DELETE

    /// <summary>
    /// Reads one Security 4663 record into a write, or null if it is not one.
    /// Reads the record's own XML rather than relying on property indexes.
    /// </summary>
    internal static FileAuditWrite? Parse(string xml)
    {
        // Blank input is treated as "not a write" instead of being handed to the XML reader.
        if (string.IsNullOrWhiteSpace(xml)) return null;

        try
        {
            var data = ReadRecord(xml, out var eventId, out var at);

            // Only 4663 counts. Any other event ID, or none at all, yields null.
            if (eventId != "4663") return null;
            if (!data.TryGetValue("ObjectName", out var path) || string.IsNullOrWhiteSpace(path)) return null;

            // A record with no ObjectType is still accepted. Only an explicit non-File type is
            // rejected.
            if (data.TryGetValue("ObjectType", out var type)
                && !string.Equals(type, "File", StringComparison.OrdinalIgnoreCase))
                return null;

            // A mask that is missing or cannot be parsed drops the record instead of guessing.
            if (!data.TryGetValue("AccessMask", out var maskText) || !TryMask(maskText, out var mask))
                return null;
            // Read-only access, for example a mask of 0x1, is dropped. A mask of 0x10000 (DELETE)
            // is kept.
            if ((mask & WriteLikeMask) == 0) return null;

            data.TryGetValue("SubjectUserName", out var user);
            data.TryGetValue("SubjectDomainName", out var domain);
            data.TryGetValue("ProcessName", out var process);

            // A write with no named user cannot attribute anything, so it is dropped.
            if (string.IsNullOrWhiteSpace(user)) return null;

            return new FileAuditWrite(
                at.ToUniversalTime(),
                path,
                string.IsNullOrWhiteSpace(domain) ? user : $"{domain}\\{user}",
                process ?? string.Empty);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// One Security record's own XML read into its event id, its time and its named Data values;
    /// every Security record parser of the agent shares it (<see cref="RegistryActorResolver"/>,
    /// <see cref="FirewallActivityHandler"/>, <see cref="DeviceControlEvents"/>). Throws
    /// <see cref="XmlException"/> on XML that does not parse.
    /// </summary>
    internal static Dictionary<string, string> ReadRecord(string xml, out string? eventId, out DateTimeOffset at)
    {
        Dictionary<string, string> data = new(StringComparer.OrdinalIgnoreCase);
        eventId = null;
        at = default;

        using StringReader text = new(xml);
        using XmlReader reader = XmlReader.Create(text, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        });

        // This moves onto the first node. Each branch below either consumes its element or
        // falls through to the single Read at the bottom, so no node is skipped or read twice.
        reader.Read();
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.LocalName == "EventID")
                {
                    // ReadElementContentAsString already moves past the element, so the loop
                    // continues without a second Read.
                    eventId = reader.ReadElementContentAsString();
                    continue;
                }
                if (reader.LocalName == "TimeCreated")
                {
                    // If SystemTime is missing or cannot be parsed, the time stays at default,
                    // which is far outside any Match window.
                    DateTimeOffset.TryParse(
                        reader.GetAttribute("SystemTime"),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal,
                        out at);
                }
                else if (reader.LocalName == "Data")
                {
                    var name = reader.GetAttribute("Name");
                    if (name is { Length: > 0 })
                    {
                        // The key is the Name attribute, compared case-insensitively. If the
                        // same name appears twice, the later value wins.
                        data[name] = reader.ReadElementContentAsString();
                        continue;
                    }
                }
            }
            reader.Read();
        }

        return data;
    }

    /// <summary>
    /// Both "0x10000" and "65536" parse to the same value. A bare hex string without the prefix
    /// fails.
    /// </summary>
    private static bool TryMask(string text, out int mask)
    {
        var trimmed = text.Trim();
        return trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.TryParse(trimmed.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out mask)
            : int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out mask);
    }

    /// <summary>
    /// Picks the write that accounts for a change to one watched path, or null
    /// if there isn't one. A write by the given own process does not count.
    /// </summary>
    internal static FileAuditWrite? Match(
        IReadOnlyList<FileAuditWrite> writes,
        string directory,
        string name,
        DateTimeOffset seenAt,
        string? selfProcess)
    {
        var path = Path.Combine(directory, name);
        return Newest(writes.Where(write => string.Equals(write.Path, path, StringComparison.OrdinalIgnoreCase)), seenAt, selfProcess);
    }

    /// <summary>
    /// Of the writes to one watched place, the newest inside the window around
    /// <paramref name="seenAt"/>, or null; a write by the given own process does not count.
    /// <see cref="RegistryActorResolver"/> matches its writes the same way.
    /// </summary>
    internal static T? Newest<T>(IEnumerable<T> writes, DateTimeOffset seenAt, string? selfProcess)
        where T : class, IAuditWrite
    {
        T? best = null;

        foreach (var write in writes)
        {
            // Allows up to five seconds of clock lag after the change was seen.
            if (write.TimeUtc > seenAt.AddSeconds(5)) continue;
            if (write.TimeUtc < seenAt - Lookback) continue;
            if (!string.IsNullOrEmpty(selfProcess)
                && string.Equals(write.Process, selfProcess, StringComparison.OrdinalIgnoreCase)) continue;

            // When several writes fit the window, the newest one wins. On equal times, the first
            // one seen is kept.
            if (best is null || write.TimeUtc > best.TimeUtc) best = write;
        }

        return best;
    }

    /// <summary>
    /// Recent file writes from the Security log, newest first. Read backwards
    /// from <paramref name="since"/> and capped at <paramref name="cap"/> writes.
    /// </summary>
    internal static List<FileAuditWrite> Query(DateTimeOffset since, int cap, IFleetLog log)
        => QueryWrites(4663, "File", Parse, since, cap, log);

    /// <summary>
    /// The records with one event id from the Security log, newest first, as read by
    /// <paramref name="parse"/>; the file and registry watchers share it.
    /// </summary>
    internal static List<T> QueryWrites<T>(int eventId, string watcher, Func<string, T?> parse,
        DateTimeOffset since, int cap, IFleetLog log)
        where T : class
    {
        var writes = new List<T>();
        // The SystemTime comparison in the XPath filter needs a UTC ISO string with millisecond
        // precision.
        var iso = since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var query = new EventLogQuery(
            "Security",
            PathType.LogName,
            $"*[System[(EventID={eventId}) and TimeCreated[@SystemTime>='{iso}']]]")
        {
            ReverseDirection = true,
        };

        try
        {
            using var reader = new EventLogReader(query);
            // Reads at most four times the cap. For example, with a cap of 50, the loop stops
            // after 200 records even if few of them parse into writes.
            for (var i = 0; i < cap * 4 && writes.Count < cap; i++)
            {
                using var record = reader.ReadEvent();
                // A null record means the log holds no more matching records.
                if (record is null) break;

                var write = parse(record.ToXml());
                if (write is not null) writes.Add(write);
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            // When the log cannot be read, whatever writes were gathered so far are returned
            // instead of throwing.
            log.Write(FleetLogLevel.Warning, $"{watcher} watcher could not read the Security log: {ex.GetType().Name}");
        }

        return writes;
    }

    /// <summary>
    /// The same window as the lower bound in Match, so Query fetches everything Match can accept.
    /// </summary>
    internal static DateTimeOffset Since(DateTimeOffset seenAt) => seenAt - Lookback;
}
