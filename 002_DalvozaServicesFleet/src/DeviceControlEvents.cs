using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Xml;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The device events behind device control, from the Security log: external devices the system
/// recognized (6416) and device installations policy refused (6423), over the last day. Both need
/// the Plug and Play audit subcategory; without it the counts are zero, which is reported as such.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class DeviceControlEvents
{
    private const int Recognized = 6416;
    private const int Forbidden = 6423;
    private const int MaxRead = 500;
    private const int MaxRecent = 20;
    private static readonly TimeSpan Window = TimeSpan.FromHours(24);

    internal static object Collect(DateTimeOffset now)
    {
        var since = now - Window;
        var iso = since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var recognized = 0;
        var forbidden = 0;
        var recent = new List<object>();
        var truncated = false;
        try
        {
            var query = new EventLogQuery("Security", PathType.LogName,
                $"*[System[(EventID={Recognized} or EventID={Forbidden}) and TimeCreated[@SystemTime>='{iso}']]]")
            {
                ReverseDirection = true
            };
            using var reader = new EventLogReader(query);
            for (var read = 0; ; read++)
            {
                using var record = reader.ReadEvent();
                if (record is null) break;
                // Reading stops at the cap; the counts are then lower bounds and say so.
                if (read >= MaxRead)
                {
                    truncated = true;
                    break;
                }

                if (record.Id == Recognized) recognized++;
                else forbidden++;

                // Newest first, so the first ones read are the ones kept.
                if (recent.Count < MaxRecent && Parse(record.ToXml()) is { } device)
                    recent.Add(new
                    {
                        timeUtc = record.TimeCreated?.ToUniversalTime(),
                        blocked = record.Id == Forbidden,
                        device.Description,
                        device.ClassName
                    });
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            return new { available = false, reason = ex.GetType().Name };
        }

        return new
        {
            available = true,
            windowHours = (int)Window.TotalHours,
            recognized,
            blocked = forbidden,
            truncated,
            recent
        };
    }

    /// <summary>The device's description and class from one record's XML; null when it names neither.</summary>
    internal static (string? Description, string? ClassName)? Parse(string xml)
    {
        try
        {
            var data = FileActorResolver.ReadRecord(xml, out _, out _);
            var description = data.TryGetValue("DeviceDescription", out var text) ? Clip(text) : null;
            var className = data.TryGetValue("ClassName", out text) ? Clip(text) : null;
            return description is null && className is null ? null : (description, className);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static string? Clip(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed.Length <= 128 ? trimmed : trimmed[..128];
    }
}
