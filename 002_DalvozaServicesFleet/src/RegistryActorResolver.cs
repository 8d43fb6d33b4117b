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
            var data = FileActorResolver.ReadRecord(xml, out var eventId, out var at);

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
        => FileActorResolver.Newest(
            writes.Where(write => string.Equals(write.Key, key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(write.Name, name, StringComparison.OrdinalIgnoreCase)),
            seenAt,
            selfProcess);

    /// <summary>
    /// Recent registry writes from the Security log, newest first, from <paramref name="since"/>
    /// and capped at <paramref name="cap"/> writes.
    /// </summary>
    internal static List<RegistryAuditWrite> Query(DateTimeOffset since, int cap, IFleetLog log)
        => FileActorResolver.QueryWrites(4657, "Registry", Parse, since, cap, log);

    /// <summary>The same window as the lower bound in Match, so Query fetches everything Match can accept.</summary>
    internal static DateTimeOffset Since(DateTimeOffset seenAt) => FileActorResolver.Since(seenAt);
}
