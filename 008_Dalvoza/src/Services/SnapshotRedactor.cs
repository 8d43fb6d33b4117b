/*
 * Produces a redacted copy of a PDF export snapshot from a flags value. Redact shallow-copies the
 * snapshot, then, for each selected flag, replaces identifying fields with a fixed marker or
 * pattern-scrubs free-text fields, and finally rewrites the AI summary prose. Nested objects that
 * get changed, such as SystemInfo, the firewall event list and the summary, are rebuilt as new
 * instances before editing, so the caller's snapshot is not mutated. Everything else stays shared
 * by reference. Pattern scrubbing uses three compiled regexes for IPv4, IPv6 and UPN-shaped text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Dalvoza.Models;

namespace Dalvoza.Services;
internal static class SnapshotRedactor
{
    static readonly Regex Ipv4Regex = new(@"(?<![\w.])(?:25[0-5]|2[0-4]\d|[01]?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|[01]?\d?\d)){3}(?![\w.])", RegexOptions.Compiled);
    /// <summary>
    /// Matches three to eight colon-separated groups of one to four hex digits, e.g. fe80:0:0:0:1;
    /// every group must be non-empty, and a neighbouring word character or colon blocks the match.
    /// </summary>
    static readonly Regex Ipv6Regex = new(@"(?<![\w:])(?:[A-Fa-f0-9]{1,4}:){2,7}[A-Fa-f0-9]{1,4}(?![\w:])", RegexOptions.Compiled);
    static readonly Regex UpnRegex = new(@"\b[\w.+\-]+@[\w.\-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled);
    /// <summary>
    /// Replacement text used for every redacted field and every regex match in this class.
    /// </summary>
    const string RedactedMarker = "[redacted]";
    /// <summary>
    /// Returns the source instance itself when no flags are set, otherwise a new snapshot; empty or
    /// null fields keep their value, so the report still shows which values were absent rather than
    /// a marker.
    /// </summary>
    public static PdfExportService.Snapshot Redact(PdfExportService.Snapshot source, RedactionOptions options)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (options == RedactionOptions.None) return source;
        // The steps below only reassign properties on this copy; nested objects are cloned before
        // they are changed.
        var redacted = ShallowCopy(source);
        var machine = options.HasFlag(RedactionOptions.MachineName);
        var upn = options.HasFlag(RedactionOptions.Upn);
        var sn = options.HasFlag(RedactionOptions.SerialNumber);
        var ips = options.HasFlag(RedactionOptions.IpAddresses);
        if (machine)
        {
            redacted.TargetMachine = string.IsNullOrEmpty(redacted.TargetMachine)
                ? redacted.TargetMachine
                : RedactedMarker;
            if (redacted.SystemInfo is not null)
            {
                // Cloned before editing because ShallowCopy left the caller's SystemInfo instance
                // in place; CurrentUser is redacted under the machine flag, not the UPN flag.
                redacted.SystemInfo = CloneSystemInfo(redacted.SystemInfo);
                if (!string.IsNullOrEmpty(redacted.SystemInfo.MachineName)) redacted.SystemInfo.MachineName = RedactedMarker;
                if (!string.IsNullOrEmpty(redacted.SystemInfo.CurrentUser)) redacted.SystemInfo.CurrentUser = RedactedMarker;
            }
        }
        if (upn)
        {
            // The enrollment UPN is replaced outright, while the text fields below are changed
            // only where the UPN pattern matches, keeping the rest of their wording.
            redacted.IntuneEnrollmentUpn = string.IsNullOrEmpty(redacted.IntuneEnrollmentUpn) ? redacted.IntuneEnrollmentUpn : RedactedMarker;
            redacted.FirewallLoggingStatus = ScrubUpns(redacted.FirewallLoggingStatus);
            redacted.FirewallProfilesMultiline = ScrubUpns(redacted.FirewallProfilesMultiline);
            redacted.WfpModeDiagnostics = ScrubUpns(redacted.WfpModeDiagnostics);
            redacted.RemoteCapabilityStatus = ScrubUpns(redacted.RemoteCapabilityStatus);
            redacted.WfpDiagnostics = ScrubUpns(redacted.WfpDiagnostics);
        }
        if (ips)
        {
            if (redacted.SystemInfo is not null)
            {
                // Cloning again when the machine branch already did just copies the copy; the
                // caller's instance stays untouched either way.
                redacted.SystemInfo = CloneSystemInfo(redacted.SystemInfo);
                if (!string.IsNullOrEmpty(redacted.SystemInfo.IPAddress)) redacted.SystemInfo.IPAddress = RedactedMarker;
            }
            redacted.FirewallProfilesMultiline = ScrubIps(redacted.FirewallProfilesMultiline);
            redacted.FirewallLoggingStatus = ScrubIps(redacted.FirewallLoggingStatus);
            redacted.WfpModeDiagnostics = ScrubIps(redacted.WfpModeDiagnostics);
            redacted.WfpDiagnostics = ScrubIps(redacted.WfpDiagnostics);
            // Select builds a new list of new entries, leaving the caller's list and entries
            // unchanged; an empty list is kept as it is.
            if (redacted.FirewallEvents is not null && redacted.FirewallEvents.Count > 0)
                redacted.FirewallEvents = redacted.FirewallEvents.Select(RedactFirewallEvent).ToList();
        }
        // Receives source, not redacted, because the copy's identifiers are already the marker and
        // could no longer be found in the summary prose.
        if (redacted.AiSummary is { } ai && (machine || upn || ips))
            redacted.AiSummary = RedactSummary(ai, source, machine, upn, ips);
        return redacted;
    }

    static AiExecutiveSummary RedactSummary(AiExecutiveSummary s, PdfExportService.Snapshot original, bool machine, bool upn, bool ips)
    {
        // Host name shapes are unbounded and card prose may gloss one ("hunt this one machine first"),
        // so scrub this report's own captured identifiers to the bare marker rather than guessing text patterns.
        var names = new List<string>();
        if (machine)
        {
            // Names come from the unredacted snapshot; whitespace-only values are skipped.
            if (!string.IsNullOrWhiteSpace(original.SystemInfo?.MachineName)) names.Add(original.SystemInfo!.MachineName);
            if (!string.IsNullOrWhiteSpace(original.TargetMachine)) names.Add(original.TargetMachine);
            if (!string.IsNullOrWhiteSpace(original.SystemInfo?.CurrentUser)) names.Add(original.SystemInfo!.CurrentUser);
        }

        // Shared scrubber for every prose field: null becomes empty, each captured name is
        // replaced as a whole token, then the UPN and IP patterns are applied.
        string text(string? t)
        {
            var v = t ?? string.Empty;
            if (v.Length == 0) return v;
            foreach (var raw in names)
            {
                var n = raw.Trim();
                // A very short capture would match inside ordinary words.
                if (n.Length < 3) continue;
                // Boundaries exclude letters, digits, dots and hyphens before the name and
                // letters, digits and hyphens after it, so for a captured WS01 the text "check
                // WS01." becomes "check [redacted]." while "WS01-B" and "xWS01" stay as written;
                // case is ignored.
                v = Regex.Replace(v, @"(?<![\w.-])" + Regex.Escape(n) + @"(?![\w-])", RedactedMarker, RegexOptions.IgnoreCase);
            }
            if (upn) v = ScrubUpns(v);
            if (ips) v = ScrubIps(v);
            return v;
        }

        // Headline, Themes and each concern's Title and Detail are scrubbed, while Focus, Question
        // and SharedFindingsNote are copied unchanged.
        AiSummaryPerspective person(AiSummaryPerspective p) => new()
        {
            Focus = p.Focus,
            Question = p.Question,
            Headline = text(p.Headline),
            Themes = text(p.Themes),
            SharedFindingsNote = p.SharedFindingsNote,
            Concerns = p.Concerns.Select(c => new AiSummaryConcern { Title = text(c.Title), Detail = text(c.Detail), IsAside = c.IsAside }).ToList()
        };

        // Only Limits and the perspectives are scrubbed; Engine, GeneratedUtc and Warning are
        // copied unchanged.
        return new AiExecutiveSummary
        {
            Limits = text(s.Limits),
            Engine = s.Engine,
            GeneratedUtc = s.GeneratedUtc,
            Warning = s.Warning,
            Perspectives = s.Perspectives.Select(person).ToList()
        };
    }
    /// <summary>
    /// IPv4 matches are replaced first and the IPv6 pattern then runs over that result; null input
    /// comes back as an empty string, so a scrubbed field is never null.
    /// </summary>
    static string ScrubIps(string? text) =>
        string.IsNullOrEmpty(text) ? text ?? string.Empty
        : Ipv6Regex.Replace(Ipv4Regex.Replace(text, RedactedMarker), RedactedMarker);

    static string ScrubUpns(string? text) =>
        string.IsNullOrEmpty(text) ? text ?? string.Empty : UpnRegex.Replace(text, RedactedMarker);

    /// <summary>
    /// Both IP fields are replaced whole instead of pattern-scrubbed; Info and Path are copied
    /// unchanged.
    /// </summary>
    static FirewallLogEntry RedactFirewallEvent(FirewallLogEntry e) => new()
    {
        Timestamp = e.Timestamp,
        Action = e.Action,
        Protocol = e.Protocol,
        SourceIp = string.IsNullOrEmpty(e.SourceIp) ? e.SourceIp : RedactedMarker,
        DestinationIp = string.IsNullOrEmpty(e.DestinationIp) ? e.DestinationIp : RedactedMarker,
        SourcePort = e.SourcePort,
        DestinationPort = e.DestinationPort,
        Size = e.Size,
        Info = e.Info,
        Path = e.Path,
        Pid = e.Pid,
    };

    /// <summary>
    /// Copies the four listed properties into a fresh instance that Redact can edit.
    /// </summary>
    static SystemInfo CloneSystemInfo(SystemInfo s) => new()
    {
        CurrentUser = s.CurrentUser,
        MachineName = s.MachineName,
        IPAddress = s.IPAddress,
        JoinType = s.JoinType,
    };

    /// <summary>
    /// Copies each listed property by reference, so collections and nested objects remain shared
    /// with the source until Redact replaces them.
    /// </summary>
    static PdfExportService.Snapshot ShallowCopy(PdfExportService.Snapshot s) => new()
    {
        GeneratedUtc = s.GeneratedUtc,
        Defender = s.Defender,
        LatestVersions = s.LatestVersions,
        PlatformStatusText = s.PlatformStatusText,
        EngineStatusText = s.EngineStatusText,
        PlatformUpToDate = s.PlatformUpToDate,
        EngineUpToDate = s.EngineUpToDate,
        LatestFetchState = s.LatestFetchState,
        LatestFetchError = s.LatestFetchError,
        FirewallEvents = s.FirewallEvents,
        DeviceControlEvents = s.DeviceControlEvents,
        Policies = s.Policies,
        Logs = s.Logs,
        AppControlEvents = s.AppControlEvents,
        AppControlStatus = s.AppControlStatus,
        DeviceGuardStatus = s.DeviceGuardStatus,
        SystemInfo = s.SystemInfo,
        IntuneLastSyncUtc = s.IntuneLastSyncUtc,
        IntuneEnrollmentStatus = s.IntuneEnrollmentStatus,
        IntuneEnrollmentUpn = s.IntuneEnrollmentUpn,
        IntuneEnrollmentState = s.IntuneEnrollmentState,
        FirewallLoggingStatus = s.FirewallLoggingStatus,
        FirewallProfilesMultiline = s.FirewallProfilesMultiline,
        DeviceControlPolicyStatus = s.DeviceControlPolicyStatus,
        DeviceControlPolicyGroupsCount = s.DeviceControlPolicyGroupsCount,
        DeviceControlPolicyRulesCount = s.DeviceControlPolicyRulesCount,
        WfpFilterCount = s.WfpFilterCount,
        WfpRuleCounts = s.WfpRuleCounts,
        WfpModeDiagnostics = s.WfpModeDiagnostics,
        WfpRemoteStatusNote = s.WfpRemoteStatusNote,
        IsRemote = s.IsRemote,
        TargetMachine = s.TargetMachine,
        RemoteCapabilityStatus = s.RemoteCapabilityStatus,
        WfpDiagnostics = s.WfpDiagnostics,
        TamperProtectionDisplay = s.TamperProtectionDisplay,
        WdacPolicies = s.WdacPolicies,
        AdvancedHunting = s.AdvancedHunting,
        FleetImpact = s.FleetImpact,
        ImpactScanner = s.ImpactScanner,
        Includes = s.Includes,
        AiSummary = s.AiSummary,
        // Shared as-is: redaction does not touch the caller's StorageHealth.
        Storage = s.Storage,
    };
}
