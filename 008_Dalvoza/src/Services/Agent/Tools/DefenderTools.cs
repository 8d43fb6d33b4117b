/*
 * Provides read-only Defender tools that each report a name, a description, trigger phrases and a
 * synchronous Execute method, which the shared base runs on the thread pool and wraps so that any
 * failure except cancellation becomes a failed result. The status tool reads one Defender status
 * snapshot and turns it into a text report, a summary, numeric metrics and an optional direct
 * answer to the question. For controls the snapshot does not cover, it reads Defender preferences
 * through a catalog or counts recent Defender event-log entries. The coexistence and
 * pending-restart tools also read Defender status first, then pass its running mode or
 * device-control state to another service and format what comes back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

#region Base

/// <summary>Shared plumbing for the read-only Defender tools.</summary>
public abstract class DefenderToolBase : IAgentTool
{
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract IReadOnlyList<string> Triggers { get; }

    /// <summary>
    /// The synchronous worker that each tool implements. ExecuteAsync runs it on a pool thread and
    /// passes it the same cancellation token.
    /// </summary>
    protected abstract AgentToolResult Execute(AgentToolRequest request, CancellationToken ct);

    /// <summary>
    /// The ten-second limit that every tool in this file passes to its status, coexistence and
    /// restart service calls.
    /// </summary>
    protected static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Moves the blocking Execute call onto the thread pool so the caller can await it.
    /// Cancellation is rethrown so the caller sees it as cancellation rather than as a failed tool
    /// result.
    /// </summary>
    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        try
        {
            // Passing ct to Task.Run only stops the work from starting if the token is already
            // cancelled. Once Execute is running, only Execute itself can react to the token.
            return await Task.Run(() => Execute(request, ct), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // Any other exception becomes a failed result prefixed with the tool name, for example
            // "get_defender_status failed: " followed by the exception message.
            return AgentToolResult.Fail($"{Name} failed: {e.Message}");
        }
    }

    /// <summary>
    /// Builds one citation for a result. Detail stays null when the caller leaves it out.
    /// </summary>
    protected static AgentCitation Cite(string label, string source, string? detail = null) =>
        new() { Label = label, Source = source, Detail = detail };
}

#endregion

#region DefenderStatusTool

/// <summary>
/// Status of the local Defender engine and definitions.
/// </summary>
public sealed class DefenderStatusTool : DefenderToolBase
{
    public override string Name => "get_defender_status";
    public override string Description =>
        "Current Microsoft Defender Antivirus state: real-time protection, running mode, engine and " +
        "platform versions, signature ages, tamper protection, cloud protection, scan ages.";

    /// <summary>
    /// A new array is built each time this property is read. The phrases are all lowercase, and
    /// several also appear in the coexistence tool's list, such as "running mode" and "edr block".
    /// </summary>
    public override IReadOnlyList<string> Triggers => new[] {
        "defender", "antivirus", "real-time", "realtime", "rtp", "tamper", "signature",
        "engine version", "platform version", "cloud protection", "sample submission",
        "ioav", "on-access", "smart app control", "scan age", "last scan", "quick scan",
        "full scan", "defender status", "cloud delivered", "cloud based protection", "maps",
        "block at first sight", "pua", "potentially unwanted", "network protection",
        "controlled folder", "folder access", "ransomware protection", "scan schedule",
        "scheduled scan", "device control", "removable", "usb", "peripheral", "printer",
        "portable device"
    };

    protected override AgentToolResult Execute(AgentToolRequest request, CancellationToken ct)
    {
        // A new status service is created on every call and reads the requested target with the
        // shared ten-second limit.
        var status = new DefenderStatusService().GetStatus(request.TargetMachine, DefaultTimeout);
        // The status counts as unreadable only when both the platform version and real-time
        // protection are blank. Any other missing field is still reported, shown as "unknown"
        // through Or.
        if (string.IsNullOrWhiteSpace(status.AMProductVersion) && string.IsNullOrWhiteSpace(status.RealTimeProtection))
            return AgentToolResult.Unavailable(
                "Defender status could not be read on this target. The machine may be unreachable, or WMI " +
                "and the remote registry may be unavailable.", null);

        var sb = new StringBuilder();
        sb.AppendLine("Defender status:");
        sb.AppendLine($"- Real-time protection: {Or(status.RealTimeProtection)}");
        sb.AppendLine($"- Running mode: {Or(status.AMRunningMode)}");
        sb.AppendLine($"- Platform version: {Or(status.AMProductVersion)}");
        sb.AppendLine($"- Engine version: {Or(status.AMEngineVersion)}");
        sb.AppendLine($"- Antivirus signature age: {Or(status.AntivirusSignatureAge)}");
        sb.AppendLine($"- Antispyware signature age: {Or(status.AntispywareSignatureAge)}");
        // Tamper protection is a nullable flag with three states: true prints Enabled, false
        // prints Disabled and null prints Unknown.
        sb.AppendLine($"- Tamper protection: {(status.IsTamperProtected == true ? "Enabled" : status.IsTamperProtected == false ? "Disabled" : "Unknown")}");
        sb.AppendLine($"- Cloud protection: {Or(status.CloudProtection)}");
        sb.AppendLine($"- Sample submission: {Or(status.SampleSubmission)}");
        sb.AppendLine($"- IOAV protection: {Or(status.IoavProtection)}");
        sb.AppendLine($"- On-access protection: {Or(status.OnAccessProtection)}");
        sb.AppendLine($"- Smart App Control: {Or(status.SmartAppControl)}");
        sb.AppendLine($"- Device Control: {Or(status.DeviceControlState)} ({Or(status.DeviceControlDefaultEnforcement)})");
        // The age prints as "N days" only when a value is present. A null age prints "unknown"
        // rather than zero.
        sb.AppendLine($"- Quick scan age: {(status.QuickScanAgeDays is int q ? $"{q} days" : "unknown")}");
        sb.AppendLine($"- Full scan age: {(status.FullScanAgeDays is int f ? $"{f} days" : "unknown")}");

        // In this one-line summary, tamper protection shows "off" both when it is false and when
        // it is unknown.
        var summary = $"RTP {Or(status.RealTimeProtection)}, mode {Or(status.AMRunningMode)}, " +
                      $"tamper {(status.IsTamperProtected == true ? "on" : "off")}";

        // Metric keys ignore case. Each metric is added only when its source value is known, so a
        // missing key means unknown rather than zero.
        var metrics = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (status.FullScanAgeDays is int fd) metrics["av:fullscanage"] = fd;
        if (status.IsTamperProtected is not null) metrics["av:tamper"] = status.IsTamperProtected == true ? 1 : 0;
        // The real-time metric uses a substring test. "Enabled" gives 1 and "Off" gives 0, and a
        // longer text that contains "On" also gives 1.
        if (!string.IsNullOrWhiteSpace(status.RealTimeProtection))
            metrics["av:rtp"] = status.RealTimeProtection.Contains("On", StringComparison.OrdinalIgnoreCase) ||
                                status.RealTimeProtection.Contains("Enabled", StringComparison.OrdinalIgnoreCase)
                ? 1 : 0;

        // The report, summary, one citation and the metrics always go back together. The direct
        // answer from BuildAnswer may be null.
        return AgentToolResult.Ok(sb.ToString(), summary,
            new[] { Cite("Defender status", "MSFT_MpComputerStatus / registry", $"Running mode {Or(status.AMRunningMode)}") },
            metrics, BuildAnswer(status, request.Question));
    }

    /// <summary>
    /// Direct, human answers for the common Q&amp;A asks.
    /// Returns null for anything we can't answer honestly, so the caller falls back to the generic
    /// status dump rather than a confident guess.
    /// </summary>
    private static string? BuildAnswer(DefenderStatus status, string? question)
    {
        // The branches below run in order, and the first one whose phrases match decides the whole
        // answer. A question about both tamper protection and signatures is therefore answered
        // only about tamper protection.
        var q = QuestionShape.Of(question);

        // An exact match of "On" or "Enabled", ignoring case. This is stricter than the substring
        // test used for the av:rtp metric: "On (cloud)" fails here but counts as 1 there.
        bool On(string? v) => string.Equals(v, "On", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(v, "Enabled", StringComparison.OrdinalIgnoreCase);

        // An unknown tamper state returns null from the whole method. Later branches are not
        // tried.
        if (q.Mentions("tamper protection", "tamper"))
            return status.IsTamperProtected switch
            {
                true  => "Yes - tamper protection is enabled, so Defender's settings cannot be changed by local admin, registry edits or PowerShell.",
                false => "No - tamper protection is **off**, which means Defender's own settings can be disabled by anything running as local admin.",
                _     => null
            };

        // An age starting with "0", or with "1" followed by a space, counts as current. "0 days"
        // and "1 day" pass; "12 days" does not, because the space is required. A blank age returns
        // null.
        if (q.Mentions("signature", "signatures", "definitions", "up to date", "out of date"))
        {
            var age = status.AntivirusSignatureAge;
            if (string.IsNullOrWhiteSpace(age)) return null;
            return age.StartsWith("0", StringComparison.Ordinal) || age.StartsWith("1 ", StringComparison.Ordinal)
                ? $"Yes - antivirus signatures are {age} old, which is current. Update failures are logged as Defender AV event 2001; ask about event logs to see whether any have occurred."
                : $"Signatures are {age} old. Anything beyond about two days means updates are not landing - run `MpCmdRun.exe -SignatureUpdate` and check connectivity to the update endpoints.";
        }

        if (q.Mentions("full scan", "last scan", "quick scan", "scanned"))
        {
            // A missing full-scan age returns null. Otherwise 30 days is the cut-off: 30 gives the
            // short reply and 31 gives the longer advice.
            if (status.FullScanAgeDays is not int age) return null;
            return age <= 30
                ? $"The last full scan was {age} days ago, which is recent enough. Real-time protection " +
                  "covers everything touched since."
                : $"The last full scan was **{age} days ago**. It matters less than it sounds - real-time " +
                  "protection inspects everything as it is touched - but archives and files nobody has opened " +
                  "since are only examined by a full scan. Schedule one in a maintenance window; full scans are I/O heavy.";
        }

        // Or turns a blank mode into "unknown", and that sentinel value means there is no honest
        // answer to give.
        if (q.Mentions("running mode", "passive", "normal mode", "edr block"))
        {
            var mode = Or(status.AMRunningMode);
            if (mode.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return null;
            return $"Defender is in **{mode}** mode. Running mode is decided by what else is registered as antivirus: " +
                   "Defender stands down to passive when a third-party product takes the active role, and reports " +
                   "Normal when it is the only one.";
        }

        // Cloud protection decides between yes and no. The extra sentence about sample submission
        // is added only when sample submission is not exactly On or Enabled.
        if (q.Mentions("cloud", "cloud protection", "cloud-delivered", "cloud delivered", "maps", "sample submission", "block at first sight"))
        {
            var cloud = Or(status.CloudProtection);
            if (cloud.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return null;
            var sample = Or(status.SampleSubmission);
            return On(status.CloudProtection)
                ? $"Yes - cloud-delivered protection is **{cloud}** and sample submission is {sample}. " +
                  "Both are needed for block-at-first-sight: cloud protection asks the service about an unknown " +
                  "file, and sample submission is how the file gets there to be judged." +
                  (On(status.SampleSubmission) ? "" : " With sample submission off, unknown files can be queried but not analysed, which weakens first-sight blocking.")
                : $"No - cloud-delivered protection is **{cloud}**. Without it Defender falls back to locally held " +
                  "signatures, which is the difference between catching a brand-new file and waiting for the next " +
                  "definition update.";
        }

        // The preference-only controls defer to MpPreferenceProvider's own answers BEFORE the generic
        // DescribeByEffect below, because its "block versus audit" answer is strictly better than the
        // coarse yes / cannot-tell that DescribeByEffect can produce from events alone.
        var preferenceBacked = DescribeCatalogProtection(q);
        // A non-null result here covers matched protections and also the case where preferences
        // could not be read. Null means no catalog entry matched, so the search continues below.
        if (preferenceBacked is not null) return preferenceBacked;

        // This fixed reply is reached only when no catalog entry matched the question. It does not
        // depend on the status snapshot.
        if (q.Mentions("pua", "potentially unwanted", "puaprotection"))
            return "I cannot tell you - PUA protection is not part of the Defender status I read here. Check it " +
                   "with `Get-MpPreference | Select-Object PUAProtection`; 1 is block, 2 is audit, 0 is off.";

        // Network protection has no field in the snapshot, so its state is inferred from how often
        // event 1126 appeared recently.
        if (q.Mentions("network protection", "networkprotection", "web protection"))
            return DescribeByEffect("Network protection", eventId: 1126,
                preference: "EnableNetworkProtection", codes: " (1 block, 2 audit, 0 off)");

        // Controlled folder access uses event 1127. It passes an empty codes suffix, so its
        // command text lists no value meanings.
        if (q.Mentions("controlled folder", "controlled folder access", "cfa", "ransomware protection"))
            return DescribeByEffect("Controlled folder access", eventId: 1127,
                preference: "EnableControlledFolderAccess", codes: "");

        // The snapshot holds only how long ago each scan last ran, so this reply reports those
        // ages and points to the preferences for the schedule itself.
        if (q.Mentions("scan schedule", "scheduled scan", "schedule", "how often"))
        {
            var quick = status.QuickScanAgeDays is int qa ? $"{qa} days" : "unknown";
            var full  = status.FullScanAgeDays is int fa ? $"{fa} days" : "unknown";
            return "I cannot read the scan schedule itself - what I have is how long ago each scan type " +
                   $"last ran: quick scan {quick}, full scan {full}. That is the outcome of the schedule " +
                   "rather than the schedule. Use `Get-MpPreference | Select-Object ScanScheduleDay, " +
                   "ScanScheduleQuickScanTime, ScanParameters` to see what is configured.";
        }

        // This broad catch-all comes last so that every specific branch wins first. Real-time and
        // cloud protection count as gaps unless they are exactly On or Enabled, while tamper
        // protection counts only when it is explicitly false. For example, RTP "On", tamper
        // unknown and cloud "Off" give "Not fully - cloud protection is not on."
        if (q.Mentions("protected", "protection", "secure", "safe", "healthy"))
        {
            var gaps = new List<string>();
            if (!On(status.RealTimeProtection)) gaps.Add("real-time protection is not on");
            if (status.IsTamperProtected == false) gaps.Add("tamper protection is off");
            if (!On(status.CloudProtection)) gaps.Add("cloud protection is not on");
            return gaps.Count > 0
                ? "Not fully - " + string.Join(", ", gaps) + ". Each of those is a core control rather than a nicety."
                : $"Yes - real-time protection, cloud protection and tamper protection are all on, and Defender is " +
                  $"running in {Or(status.AMRunningMode)} mode. " +
                  (status.FullScanAgeDays is int age && age > 90
                      ? $"The one thing outstanding is a full scan, last run {status.FullScanAgeDays} days ago."
                      : "Nothing in the core antivirus configuration is outstanding.");
        }

        // Null tells the caller that no branch matched, so it shows the status report without a
        // direct answer.
        return null;
    }

    /// <summary>
    /// Blank or null values become "unknown". Several branches compare against this exact string to
    /// decide that no answer is possible.
    /// </summary>
    private static string Or(string? v) => string.IsNullOrWhiteSpace(v) ? "unknown" : v;

    #region Protections read from MpPreference

    /// <summary>
    /// Answers for the protections Defender exposes ONLY as preferences, which the WMI status query
    /// this tool normally uses cannot see at all.
    ///
    /// Driven from <see cref="DefenderProtectionCatalog"/> rather than hand-written queries, so
    /// another protection is a catalog entry rather than another branch.
    /// </summary>
    private static string? DescribeCatalogProtection(QuestionShape q)
    {
        // An entry matches when the question mentions any of its keywords, its lowercased name or
        // its lowercased preference name. One question can match several entries.
        var matches = DefenderProtectionCatalog.Load()
            .Where(d => q.Mentions(d.Keywords.Concat(new[] { d.Name.ToLowerInvariant(), d.Preference.ToLowerInvariant() }).ToArray()))
            .ToList();

        // Null lets BuildAnswer go on to its hand-written branches.
        if (matches.Count == 0) return null;

        // One Get-MpPreference call for every protection the question touched, not one each.
        var prefs = MpPreferenceProvider.Read(null, TimeSpan.FromSeconds(10), matches.Select(m => m.Preference).ToArray());

        // When preferences are unreadable, the reply gives one Get-MpPreference command per
        // matched preference, joined with ", ". It includes the error in parentheses only when an
        // error text exists.
        if (!prefs.Available)
            return "I cannot tell you - I could not read the Defender preferences" +
                   (string.IsNullOrEmpty(prefs.Error) ? "." : $" ({prefs.Error}).") +
                   " Run `" + string.Join(", ", matches.Select(m => "Get-MpPreference | Select-Object " + m.Preference)) +
                   "` for the actual setting.";

        var sb = new StringBuilder();
        foreach (var def in matches)
        {
            // A preference that is absent from the read values is passed to Evaluate as null, and
            // the catalog turns that into a status.
            var value = prefs.Ints.TryGetValue(def.Preference, out var v) ? (int?)v : null;
            var control = DefenderProtectionCatalog.Evaluate(def, value);

            // A NotApplicable result leaves out the description and the remediation. The
            // remediation command appears only when the control is not fully implemented, and the
            // link only when the entry has one.
            sb.Append("**").Append(def.Name).Append(":** ")
              .Append(control.StatusReason).Append(". ")
              .Append(control.Status == SecurityControlStatus.NotApplicable ? "" : def.Description + ". ")
              .Append(control.IsFullyImplemented || control.Status == SecurityControlStatus.NotApplicable
                  ? ""
                  : "To change it: `" + def.Remediation + "`. ")
              .Append(string.IsNullOrEmpty(def.LearnMoreUrl) ? "" : def.LearnMoreUrl)
              .AppendLine();
        }

        sb.Append("Dalvoza reports whether the protection is switched on. Detection and blocking are done by Defender itself, and its alerts appear in the Microsoft Defender portal as Suspicious AI prompt injection.");
        return sb.ToString();
    }

    /// <summary>
    /// Honest answer for a control whose current state Dalvoza cannot read directly: instead of
    /// guessing on/off, show how long it has actually been acting on this machine. Recent block
    /// activity is concrete evidence either way - a control that has been blocking something is
    /// on - and zero blocks in a generous window is said to be inconclusive rather than "off",
    /// because never blocking is the normal case for these.
    /// </summary>
    private static string? DescribeByEffect(string control, int eventId, string preference, string codes)
    {
        // The 14-day window is also written into every message below. Changing the days here means
        // changing that text as well.
        var activity = DefenderStatusTool.CountRecent("Microsoft-Windows-Windows Defender/Operational", eventId, days: 14);
        // Builds the PowerShell command text, followed by the optional explanation of value codes.
        var command = $"`Get-MpPreference | Select-Object {preference}`{codes}";

        // Any matching event in the window counts as proof that the control is on. The count is
        // capped at 500 by CountRecent, so a busier log still reports 500.
        if (activity.QuerySucceeded && activity.Count > 0)
        {
            // The last-seen time is added only when at least one record had a creation time.
            var last = activity.LastSeenUtc is { } d ? $", most recently {d:yyyy-MM-dd HH:mm}" : "";
            return $"**Yes - {control.ToLowerInvariant()} is on and enforcing.** I cannot read its " +
                   $"configured value here, but it has blocked something {activity.Count} time(s) in the last " +
                   $"14 days{last} (Defender AV event {eventId}), which a disabled control cannot do. " +
                   $"For the configured mode - block versus audit - run {command}.";
        }

        // The query worked but found no events. The reply says "cannot tell" rather than "off",
        // because a control that never fires is normal.
        if (activity.QuerySucceeded)
        {
            return $"I cannot tell you. {control} state is not part of the Defender status I read, and " +
                   $"it has logged no activity (event {eventId}) in the last 14 days - but that is not " +
                   $"evidence it is off, only that nothing triggered it. Run {command} for the actual setting.";
        }

        // The log could not be queried at all, so there is no evidence either way. The reply still
        // names the event ID to look for.
        return $"I cannot tell you - {control.ToLowerInvariant()} state is not part of the Defender " +
               $"status I read, and I could not read the Defender event log to see whether it has been " +
               $"acting. Run {command}; its blocks are logged as Defender AV event {eventId}.";
    }
    #endregion
    #region CountRecent
    /// <summary>
    /// Counts events of one ID in a channel over the last <paramref name="days"/>, capped at 500
    /// records so a noisy machine cannot stall the tool.
    ///
    /// <b>The window is applied in the query itself</b>, not after reading, so a recent event is
    /// never hidden behind older records.
    ///
    /// Returns <c>QuerySucceeded = false</c> where Defender's log isn't present or is unreadable,
    /// so the caller can say "cannot tell" rather than "off".
    /// </summary>
    internal static (int Count, DateTime? LastSeenUtc, bool QuerySucceeded) CountRecent(string channel, int id, int days)
    {
        // Any exception, such as a missing channel or denied access, ends in the catch below as
        // zero events with QuerySucceeded set to false.
        try
        {
            // The "s" format has no zone suffix, so "Z" is added to mark the UTC instant for the
            // XPath comparison with SystemTime.
            var since = (DateTime.UtcNow.AddDays(-days)).ToString("s") + "Z";

            // Filter by ID AND time in the backend rather than reading rows and filtering afterwards.
            var query = new EventLogQuery(channel, PathType.LogName, $"*[System[EventID={id} and TimeCreated[@SystemTime>='{since}']]]");
            // The reader is disposed when the method returns, whether it returns after the loop or
            // through the catch.
            using var reader = new EventLogReader(query);

            int n = 0;
            DateTime? last = null;
            // Reading stops at the first null record or after 500 records. When more records
            // match, the count stays at exactly 500.
            for (var rec = reader.ReadEvent(); rec is not null && n < 500; rec = reader.ReadEvent())
            {
                // Each record is disposed straight after it is used, so only one is held at a
                // time.
                using (rec)
                {
                    n++;
                    // Keeps the latest creation time seen so far, so the result does not depend on
                    // the order the reader returns records in.
                    if (rec.TimeCreated is { } t && (last is null || t > last)) last = t;
                }
            }

            // Success with a count of zero is a valid result, meaning the query ran and found
            // nothing.
            return (n, last, true);
        }
        catch
        {
            return (0, null, false);
        }
    }
    #endregion
}
#endregion

#region AvCoexistenceTool

/// <summary>
/// Who else is doing antivirus on this machine, via SecurityCenter2, and whether Defender has
/// gone passive as a result.
/// </summary>
public sealed class AvCoexistenceTool : DefenderToolBase
{
    public override string Name => "get_av_coexistence";
    public override string Description =>
        "Third-party antivirus products registered with the Windows Security Center, and whether " +
        "Defender has stood down to passive mode as a result.";

    public override IReadOnlyList<string> Triggers => new[] {
        "third-party", "third party", "passive", "coexist", "coexistence", "other antivirus",
        "another antivirus", "crowdstrike", "sentinelone", "mcafee", "symantec", "sophos",
        "trend micro", "carbon black", "not scanning", "security center", "stood down",
        "running mode", "edr block"
    };

    protected override AgentToolResult Execute(AgentToolRequest request, CancellationToken ct)
    {
        // Defender status is read only to supply its running mode to the Security Center query
        // below.
        var status = new DefenderStatusService().GetStatus(request.TargetMachine, DefaultTimeout);
        var result = SecurityProductService.GetCoexistence(request.TargetMachine, status.AMRunningMode, DefaultTimeout);

        // A failed query returns Unavailable and makes clear that "unknown" is not the same as "no
        // third-party product".
        if (result.QuerySucceeded == false)
            return AgentToolResult.Unavailable(
                $"Security Center could not be queried ({result.Error}). Whether a third-party antivirus is " +
                "present is therefore unknown - this is not the same as none being installed.", null);

        var sb = new StringBuilder();
        sb.AppendLine($"Antivirus coexistence: {result.Summary}");
        sb.AppendLine($"- Defender running mode: {result.DefenderRunningMode}");
        sb.AppendLine($"- Defender stood down: {result.DefenderStoodDown}");
        sb.AppendLine($"- Protection gap: {result.HasProtectionGap}");
        // One line per registered product, showing its productState in hex, its health and whether
        // it is Defender or a third-party product.
        foreach (var p in result.Products)
            sb.AppendLine($"- {p.DisplayName} (productState {p.ProductStateHex}): {p.HealthDisplay}" +
                          (p.IsDefender ? " [Microsoft Defender]" : " [third-party]"));

        string? answer = null;
        var q = QuestionShape.Of(request.Question);
        // A direct answer is built only when the question matches one of these phrases. Otherwise
        // the answer stays null and only the report is returned.
        if (q.Mentions("antivirus", "av", "another", "third party", "coexistence", "alongside", "other product", "passive", "conflict"))
        {
            // The answer lists every non-Defender product and picks the verb from their count: one
            // gives "is", two or more give "are". Sentences about standing down and about a
            // protection gap are added from the result's flags.
            answer = result.Products.Any(p => !p.IsDefender)
                ? $"Yes - {string.Join(", ", result.Products.Where(p => !p.IsDefender).Select(p => p.DisplayName))} " +
                  $"{(result.Products.Count(p => !p.IsDefender) == 1 ? "is" : "are")} registered alongside Defender. " +
                  (result.DefenderStoodDown
                      ? "Defender has stood down to passive as a result, so that product is doing the blocking."
                      : "Defender is still the active product.") +
                  (result.HasProtectionGap ? " **There is a protection gap** - neither product is fully active." : "")
                : $"No - Microsoft Defender is the only antivirus registered on this machine, and it is " +
                  $"running in {result.DefenderRunningMode} mode. Nothing is competing with it for the active role.";
        }

        // This tool returns no metrics, so null is passed in that position.
        return AgentToolResult.Ok(sb.ToString(), result.Summary,
            new[] { Cite("AV coexistence", "root\\SecurityCenter2 AntiVirusProduct", result.Summary) }, null, answer);
    }
}
#endregion

#region PendingRebootTool

/// <summary>
/// Whether the machine is waiting on a restart, and what is asking for one.
/// </summary>
public sealed class PendingRebootTool : DefenderToolBase
{
    public override string Name => "get_pending_reboot";
    public override string Description =>
        "Whether the machine is waiting on a restart, which component is asking, and whether a " +
        "security control is degraded until then.";

    public override IReadOnlyList<string> Triggers => new[] {
        "reboot", "restart", "pending", "needs a restart", "why restart", "outstanding"
    };

    protected override AgentToolResult Execute(AgentToolRequest request, CancellationToken ct)
    {
        // Defender's device-control state is passed to the restart service along with the target
        // and the timeout.
        var status = new DefenderStatusService().GetStatus(request.TargetMachine, DefaultTimeout);
        var result = PendingRebootService.GetStatus(request.TargetMachine, status.DeviceControlState, DefaultTimeout);

        // When the restart state cannot be determined, the tool returns Unavailable with the
        // service's error text.
        if (result.QuerySucceeded == false)
            return AgentToolResult.Unavailable($"Reboot state could not be determined ({result.Error}).", null);

        var sb = new StringBuilder();
        sb.AppendLine($"Pending restart: {result.Summary}");
        // A partial result still lists the reasons it found, with a note that the list may be
        // incomplete.
        if (result.PartialResult)
            sb.AppendLine("- Note: WMI checks were unavailable, so this list may be incomplete.");
        // Each reason prints its severity, component, detail and evidence. An empty list prints
        // one line saying no component is asking for a restart.
        if (result.Reasons.Count == 0)
            sb.AppendLine("- No component is requesting a restart.");
        else
            foreach (var r in result.Reasons)
                sb.AppendLine($"- [{r.Severity}] {r.Component}: {r.Detail} (evidence: {r.Evidence})");

        // The reasons that are not just "Windows finished updating" - the ones that degrade a control.
        var blocking = result.Reasons
            .Where(r => r.Severity != RebootSeverity.Informational)
            .ToList();

        string? answer = null;
        var q = QuestionShape.Of(request.Question);
        if (q.Mentions("reboot", "restart", "pending", "outstanding", "waiting"))
        {
            // There are three outcomes. No reasons gives "No". Only Informational reasons give a
            // pending-but-harmless reply using the lowercased summary. Any other severity lists
            // each such reason as "Component - Detail", joined with "; ".
            answer = result.Reasons.Count == 0
                ? "No - nothing on this machine is requesting a restart."
                : blocking.Count == 0
                    ? $"A restart is pending, but nothing security-related is waiting on it - {result.Summary.ToLowerInvariant()}. " +
                      "No protection is degraded until you reboot."
                    : $"Yes, and it matters: {string.Join("; ", blocking.Select(r => r.Component + " - " + r.Detail))}. " +
                      "That control is degraded until the machine restarts.";
        }

        // The report, summary, one citation and the optional answer are returned together, with no
        // metrics.
        return AgentToolResult.Ok(sb.ToString(), result.Summary,
            new[] { Cite("Pending restart", "Registry + MSFT_MpComputerStatus", result.Summary) }, null, answer);
    }
}
#endregion
