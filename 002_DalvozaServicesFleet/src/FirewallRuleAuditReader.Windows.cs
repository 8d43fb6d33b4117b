using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Security.Principal;
using System.Xml.Linq;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Reads Windows Firewall with Advanced Security events 2004/2005/2006
/// (a rule was added, modified or deleted) from its operational channel and turns
/// the ones after a cursor into <see cref="FirewallRuleChangeAudit"/> records.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class FirewallRuleAuditReader
{
    private const string Channel = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall";

    /// <summary>
    /// When more than this many events follow the cursor, the newest are kept and the oldest are
    /// not returned by this read.
    /// </summary>
    private const int MaxRows = 40;

    internal static IReadOnlyList<FirewallRuleChangeAudit> Read(DateTimeOffset since, CancellationToken cancellationToken)
    {
        // Declared outside the try, so a read that fails partway still returns the rows gathered
        // before the failure.
        var rows = new List<FirewallRuleChangeAudit>();
        try
        {
            // Newest first; the cap keeps one beacon small however long the machine
            // has been untouched since the cursor.
            var when = since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // The filter uses >=, so an event stamped exactly at the cursor is returned again. The
            // cursor is written as UTC to the millisecond to match SystemTime.
            var query = new EventLogQuery(
                Channel, PathType.LogName,
                $"*[System[(EventID=2004 or EventID=2005 or EventID=2006) and TimeCreated[@SystemTime>='{when}']]]")
            {
                ReverseDirection = true,
            };

            using var reader = new EventLogReader(query);
            while (rows.Count < MaxRows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var record = reader.ReadEvent();
                if (record is null)
                {
                    break;
                }

                // An event with no creation time is kept, stamped with the default value rather
                // than dropped.
                var time = record.TimeCreated is { } t
                    ? new DateTimeOffset(t.ToUniversalTime(), TimeSpan.Zero)
                    : default;
                if (ParseXml(record.Id, time, record.ToXml(), ResolveSid) is { } row)
                {
                    rows.Add(row);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the catch-all below does not turn cancellation into an empty
            // result.
            throw;
        }
        catch (Exception)
        {
            // Log absent or inaccessible is "no evidence", not an error to surface
            // into the inventory each cycle.
            return rows;
        }

        return rows;
    }

    /// <summary>
    /// Parses one event's rendered XML. Rule properties live in named EventData
    /// elements; this is namespace-agnostic and matches on local names.
    /// </summary>
    internal static FirewallRuleChangeAudit? ParseXml(int eventId, DateTimeOffset time, string xml, Func<string, string?> resolveSid)
    {
        // Name lookups ignore case. A repeated Data name keeps its last value.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var node in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "Data"))
            {
                var name = node.Attribute("Name")?.Value;
                if (name is { Length: > 0 })
                {
                    data[name] = node.Value;
                }
            }
        }
        catch (System.Xml.XmlException)
        {
            // Malformed XML drops just this event, the same as an unknown event ID.
            return null;
        }

        return Parse(eventId, time, data, resolveSid);
    }

    internal static FirewallRuleChangeAudit? Parse(
        int eventId, DateTimeOffset time,
        IReadOnlyDictionary<string, string> data, Func<string, string?> resolveSid)
    {
        string? kind = eventId switch
        {
            2004 => "Added",
            2005 => "Modified",
            2006 => "Deleted",
            _ => null,
        };
        // Only the three rule-change IDs with a non-blank rule name yield a row.
        if (kind is null || !data.TryGetValue("RuleName", out var ruleName) || string.IsNullOrWhiteSpace(ruleName))
        {
            return null;
        }

        data.TryGetValue("ModifyingUser", out var user);
        data.TryGetValue("ModifyingApplication", out var application);
        // A blank user is treated as absent, so no SID lookup happens for it.
        user = string.IsNullOrWhiteSpace(user) ? null : user.Trim();

        // A user given as a SID is resolved to an account name. A SID nothing maps
        // is left as it is.
        if (user is not null && user.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            user = resolveSid(user) ?? user;
        }

        return new FirewallRuleChangeAudit
        {
            TimeUtc = time,
            Kind = kind,
            RuleName = ruleName.Trim(),
            User = Clip(user, 200),
            Application = Clip(string.IsNullOrWhiteSpace(application) ? null : application.Trim(), 260),
        };
    }

    /// <summary>
    /// Null, empty and short values pass through unchanged. For example, a 300-character path with
    /// max 260 keeps its first 260 characters.
    /// </summary>
    private static string? Clip(string? value, int max) => value is { Length: > 0 } s && s.Length > max ? s[..max] : value;

    private static string? ResolveSid(string sid)
    {
        try
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
        }
        catch (Exception)
        {
            // An SID nothing resolves - a removed account, or a role group no local
            // lookup sees - is recorded as rendered.
            return null;
        }
    }
}
