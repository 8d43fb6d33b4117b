using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Xml;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Resolves who wrote a watched registry value from the Security "object access" audit log
/// (event 4657, a registry value was modified), and nothing else.
///
/// Every member is a pure function of its inputs except <see cref="Query"/>, which reads the
/// event log, as in <see cref="FileActorResolver"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class RegistryActorResolver
{
    /// <summary>
    /// A change seen at 12:00:30 accepts writes from 12:00:10, and up to 12:00:35, because the
    /// audit record can be stamped after the change was noticed.
    /// </summary>
    private static readonly TimeSpan Lookback = TimeSpan.FromSeconds(20);

    // How the audit log names HKEY_LOCAL_MACHINE; the watcher's keys are relative to it.
    private const string MachinePrefix = @"\REGISTRY\MACHINE\";

    /// <summary>
    /// Reads one Security 4657 record into a write, or null if it is not one. Reads the record's
    /// own XML rather than relying on property indexes.
    /// </summary>
    internal static RegistryAuditWrite? Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;

        try
        {
            Dictionary<string, string> data = new(StringComparer.OrdinalIgnoreCase);
            string? eventId = null;
            DateTimeOffset at = default;

            using StringReader text = new(xml);
            using XmlReader reader = XmlReader.Create(text, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });

            reader.Read();
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.LocalName == "EventID")
                    {
                        eventId = reader.ReadElementContentAsString();
                        continue;
                    }
                    if (reader.LocalName == "TimeCreated")
                    {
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
                            data[name] = reader.ReadElementContentAsString();
                            continue;
                        }
                    }
                }
                reader.Read();
            }

            if (eventId != "4657") return null;
            // Only writes under HKLM can match a watched root.
            if (!data.TryGetValue("ObjectName", out var objectName)
                || !objectName.StartsWith(MachinePrefix, StringComparison.OrdinalIgnoreCase)) return null;

            data.TryGetValue("ObjectValueName", out var valueName);
            data.TryGetValue("SubjectUserName", out var user);
            data.TryGetValue("SubjectDomainName", out var domain);
            data.TryGetValue("ProcessName", out var process);

            // A write with no named user cannot attribute anything, so it is dropped.
            if (string.IsNullOrWhiteSpace(user)) return null;

            return new RegistryAuditWrite(
                at.ToUniversalTime(),
                objectName[MachinePrefix.Length..].TrimEnd('\\'),
                // The watcher keys the unnamed default value as "(Default)".
                string.IsNullOrEmpty(valueName) ? "(Default)" : valueName,
                string.IsNullOrWhiteSpace(domain) ? user : $"{domain}\\{user}",
                process ?? string.Empty);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Picks the write that accounts for a change to one watched value, or null if there isn't
    /// one. A write by the given own process does not count.
    /// </summary>
    internal static RegistryAuditWrite? Match(
        IReadOnlyList<RegistryAuditWrite> writes,
        string key,
        string name,
        DateTimeOffset seenAt,
        string? selfProcess)
    {
        RegistryAuditWrite? best = null;

        foreach (var write in writes)
        {
            if (!string.Equals(write.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(write.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            if (write.TimeUtc > seenAt.AddSeconds(5)) continue;
            if (write.TimeUtc < seenAt - Lookback) continue;
            if (!string.IsNullOrEmpty(selfProcess)
                && string.Equals(write.Process, selfProcess, StringComparison.OrdinalIgnoreCase)) continue;

            // The newest write that fits wins; on equal times the first one seen is kept.
            if (best is null || write.TimeUtc > best.TimeUtc) best = write;
        }

        return best;
    }

    /// <summary>
    /// Recent registry writes from the Security log, newest first, from <paramref name="since"/>
    /// and capped at <paramref name="cap"/> writes.
    /// </summary>
    internal static List<RegistryAuditWrite> Query(DateTimeOffset since, int cap, IFleetLog log)
    {
        var writes = new List<RegistryAuditWrite>();
        var iso = since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        try
        {
            var query = new EventLogQuery(
                "Security",
                PathType.LogName,
                $"*[System[(EventID=4657) and TimeCreated[@SystemTime>='{iso}']]]")
            {
                ReverseDirection = true,
            };
            using var reader = new EventLogReader(query);
            for (var i = 0; i < cap * 4 && writes.Count < cap; i++)
            {
                using var record = reader.ReadEvent();
                if (record is null) break;

                var write = Parse(record.ToXml());
                if (write is not null) writes.Add(write);
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            log.Write(FleetLogLevel.Warning, $"Registry watcher could not read the Security log: {ex.GetType().Name}");
        }

        return writes;
    }

    /// <summary>The same window as the lower bound in Match, so Query fetches everything Match can accept.</summary>
    internal static DateTimeOffset Since(DateTimeOffset seenAt) => seenAt - Lookback;
}
