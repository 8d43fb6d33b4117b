/*
 * Reports whether the target machine is enrolled in Defender for Endpoint and whether its Sense
 * sensor appears to be working, by combining the status snapshot from MdeOnboardingService with
 * counts of selected Sense operational-log events over the last 14 days. Execute reads the
 * snapshot first and stops with an Unavailable result when it has no data. Otherwise it counts
 * start, authentication and connectivity events and builds a markdown report, a set of named
 * numeric values and one registry citation. It then passes the same counts to BuildAnswer, which
 * picks a direct reply from the question's wording, with SensorClause appending a one-sentence
 * status of this machine to some of those replies.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text;
using Dalvoza.Models;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Whether this machine is onboarded to Microsoft Defender for Endpoint and whether the
/// sensor is still talking to the cloud. A device onboarded to MDE while its sensor is dead
/// looks healthy in every other check — the preferences are sound. The only place it shows
/// is here.
/// </summary>
/// <remarks>
/// Read-only: the SENSE operational event log, the Sense service, and the
/// OnboardingState registry value. No connectivity test — that spawns
/// MSSense.exe _connectivityTest and attaches an ETW session, which is not a thing to do
/// from a chat turn.
/// </remarks>
public sealed class MdeOnboardingTool : DefenderToolBase
{
    /// <summary>
    /// Log name queried by every CountRecent call in this tool.
    /// </summary>
    private const string SenseChannel = "Microsoft-Windows-SENSE/Operational";

    public override string Name => "get_mde_onboarding";

    public override string Description =>
        "Microsoft Defender for Endpoint onboarding state, tenant OrgId, the Sense (EDR) " +
        "service, and whether the sensor is actually reporting to the MDE cloud.";

    public override IReadOnlyList<string> Triggers { get; } = new[]
    {
        "onboard", "onboarded", "onboarding", "offboard", "offboarded", "mde", "defender for endpoint",
        "sense", "sensor", "edr", "edr in block mode", "block mode", "orgid", "org id", "tenant", "telemetry",
        "reporting", "checking in", "check in", "heartbeat", "connectivity", "connected to the cloud",
        "cloud connection", "portal", "not showing", "last seen",
    };

    protected override AgentToolResult Execute(AgentToolRequest request, CancellationToken ct)
    {
        // TargetMachine is passed to the service and to CountRecent, so both read the same machine.
        var info = new MdeOnboardingService().Get(request.TargetMachine);

        // HasData false means the snapshot itself could not be read, so the tool returns before
        // querying any event log and reports "could not tell" rather than "not onboarded".
        if (!info.HasData)
            return AgentToolResult.Unavailable(
                "I could not read the MDE onboarding state. The registry key " +
                "HKLM\\SOFTWARE\\Microsoft\\Windows Advanced Threat Protection\\Status is absent or " +
                "unreadable. That is not the same as the machine being un-onboarded - it is that I " +
                "could not tell.");

        // Each count is capped at 500 by CountRecent and falls back to 0 when the channel cannot
        // be read, so a zero here means "none found or unreadable", not a proven clean sensor.
        var startFailures = CountRecent(SenseChannel, 101, 14, request.TargetMachine) +
                            CountRecent(SenseChannel, 126, 14, request.TargetMachine);
        var authFailures = CountRecent(SenseChannel, 405, 14, request.TargetMachine);
        // The connectivity count only appears in the markdown; it feeds none of the values, the
        // label or the answer.
        var connectivity = CountRecent(SenseChannel, 67, 14, request.TargetMachine);
        // A null service state compares unequal to "Running", so an unknown state counts as not
        // running here.
        var senseRunning = string.Equals(info.SenseServiceState, "Running", StringComparison.OrdinalIgnoreCase);
        // Only failure events mark the sensor degraded: a stopped service with no 101/126/405
        // events is not flagged by this value or the label.
        var eventsDegraded = startFailures > 0 || authFailures > 0;

        var md = new StringBuilder();
        md.AppendLine("Microsoft Defender for Endpoint onboarding");
        md.AppendLine($"- Onboarding state: {info.OnboardingDisplay}");
        md.AppendLine($"- Tenant OrgId: {info.OrgIdDisplay}");
        md.AppendLine($"- Sense (EDR) service: {info.SenseServiceDisplay}");
        md.AppendLine();
        md.AppendLine("Sensor health, last 14 days");
        md.AppendLine($"- Component start failures (events 101/126): {startFailures}");
        md.AppendLine($"- Authentication failures to the service (event 405): {authFailures}");
        md.AppendLine($"- Cloud connectivity summaries logged (event 67): {connectivity}");
        md.AppendLine();

        // Both warnings are checked independently, so a stopped service that is also set to
        // Disabled produces both paragraphs.
        if (info.IsOnboardedButNotRunning)
        {
            md.AppendLine("The sensor is onboarded but the Sense service is not running. The device " +
                          "will still appear onboarded in the portal while sending nothing.");
            md.AppendLine();
        }
        // 4 is the Windows service start type for Disabled, which is what the message reports.
        if (info.SenseStartType == 4)
        {
            md.AppendLine("The Sense service start type is Disabled. Even if it is running now, it " +
                          "will not start after a reboot.");
            md.AppendLine();
        }

        // A degraded sensor gets its own flag rather than being left as one value among four.
        var values = new Dictionary<string, double>
        {
            ["mde:onboarded"] = info.IsOnboarded ? 1 : 0,
            ["mde:senserunning"] = senseRunning ? 1 : 0,
            ["mde:startfailures"] = startFailures,
            ["mde:authfailures"] = authFailures,
        };
        // The key is added only when degraded, so a healthy sensor leaves it absent rather than
        // set to 0.
        if (eventsDegraded) values["edr:degraded"] = 1;

        // Onboarded machines get a fixed label; otherwise the lowercased onboarding display text
        // becomes the label as-is.
        var label = info.IsOnboarded
            ? (eventsDegraded ? "onboarded, sensor degraded" : "onboarded")
            : info.OnboardingDisplay.ToLowerInvariant();

        // The answer may be null, in which case the result carries only the report, label,
        // citation and values.
        return AgentToolResult.Ok(md.ToString(), label,
            new[]
            {
                Cite("MDE onboarding", @"HKLM\SOFTWARE\Microsoft\Windows Advanced Threat Protection\Status",
                    info.OnboardingDisplay),
            },
            values, BuildAnswer(request.Question, info, senseRunning, startFailures, authFailures));
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so wording decides the branch. For "is
    /// the EDR sensor connected to the cloud", the gate passes on "edr", no block-mode term
    /// matches, and the connectivity branch answers before the general status branch is reached.
    /// Returns null when no gate term appears, leaving no canned answer.
    /// </summary>
    private static string? BuildAnswer(string question, MdeOnboardingInfo info, bool running,
        int startFailures, int authFailures)
    {
        var q = QuestionShape.Of(question);
        if (!q.Mentions("onboard", "onboarded", "onboarding", "mde", "defender for endpoint", "sense",
                "sensor", "edr", "telemetry", "reporting", "connectivity", "cloud", "portal",
                "block mode", "tenant", "orgid", "org id"))
            return null;

        // Block mode is a PORTAL setting and this tool cannot read it. Saying "I can't
        // tell" beats the model inventing one.
        if (q.Mentions("block mode", "edr in block mode"))
            return "**EDR in block mode is configured in the Microsoft Defender portal, not on the " +
                   "device, so I cannot read whether it is on from here.** What it does: when Defender " +
                   "Antivirus is in passive mode because another AV owns real-time protection, EDR in " +
                   "block mode lets Defender still remediate what its EDR sensor detects, rather than " +
                   "only reporting it. It changes nothing when Defender is the active antivirus. Check " +
                   "it under Settings > Endpoints > Advanced features in the portal. " +
                   SensorClause(info, running, startFailures, authFailures);

        // Authentication failures take priority over start failures: with authFailures = 3 and
        // startFailures = 2 only the authentication reply is returned and the start failures go
        // unmentioned.
        if (q.Mentions("connectivity", "connection", "connected", "reaching", "reach the cloud", "talking to",
            "checking in", "check in", "heartbeat"))
        {
            if (authFailures > 0)
                return $"**Yes - the sensor has failed to authenticate to the MDE service " +
                       $"{authFailures} time(s) in the last 14 days** (Sense event 405). That is a " +
                       "connectivity or token failure, not a configuration one: the device is onboarded " +
                       "and trying. Usual causes are a proxy that does not pass the MDE endpoints, or " +
                       "TLS inspection breaking certificate pinning. Confirm with `MDEClientAnalyzer.cmd` " +
                       "or the connectivity test in `C:\\Program Files\\Windows Defender Advanced Threat Protection`.";

            if (startFailures > 0)
                return $"**No authentication failures, but the sensor is not intact** - " +
                       $"{startFailures} component start failure(s) in the last 14 days (Sense " +
                       "events 101/126). A component that never starts cannot report, and it does not " +
                       "log a connectivity error to say so. Fix the sensor before concluding anything " +
                       "about the network.";

            // Reached only with both counts at 0, so the appended SensorClause can only say not
            // onboarded, service stopped, or healthy.
            return "**No connectivity failures in the last 14 days** - the sensor has logged no " +
                   "authentication failures (event 405) and no component start failures. " +
                   SensorClause(info, running, startFailures, authFailures);
        }

        // Asking WHY something is the case gets the causes, not the status read back.
        if (q.Mentions("why would", "why does", "why might", "how can", "what would cause", "reasons") &&
            q.Mentions("no telemetry", "send no", "not reporting", "not sending", "onboarded but",
                "but send", "no data", "not showing"))
        {
            return "**Onboarded is a registry flag, not a heartbeat** - it records that the device was " +
                   "enrolled, and nothing about whether it is reporting now. The usual causes, in the " +
                   "order they are worth checking: the **Sense service is stopped or set to Disabled**; " +
                   "**sensor components fail to start** (Sense events 101/126), which is silent because a " +
                   "component that never starts logs no connectivity error; **authentication to the " +
                   "service fails** (event 405), typically a proxy that does not pass the MDE endpoints " +
                   "or TLS inspection breaking certificate pinning; the device was **imaged from a machine " +
                   "that was already onboarded**, so several devices share one sensor identity and only " +
                   "one of them appears; or the machine has simply **been offline** longer than the " +
                   "portal's last-seen window. " + SensorClause(info, running, startFailures, authFailures);
        }

        // This term list is narrower than the gate: a question mentioning only "tenant" or "cloud"
        // passes the gate, matches no branch, and ends with null.
        if (q.Mentions("onboard", "onboarded", "onboarding", "mde", "defender for endpoint", "portal",
            "telemetry", "reporting", "sensor", "sense"))
        {
            // A missing OnboardingState is kept apart from a negative one so an absent value is
            // never reported as "not onboarded".
            if (info.OnboardingState == null)
                return "**I cannot tell you** - the onboarding value is absent from " +
                       "`HKLM\\SOFTWARE\\Microsoft\\Windows Advanced Threat Protection\\Status`. " +
                       "An absent key usually means never onboarded, but I am not willing to state " +
                       "that from a missing value.";

            if (!info.IsOnboarded)
                return "**No - this machine is not onboarded to Defender for Endpoint** " +
                       $"(OnboardingState reports {info.OnboardingDisplay}). Nothing from this device " +
                       "reaches the MDE portal, so any portal-side control - EDR in block mode, live " +
                       "response, automated investigation - does not apply to it.";

            // Requires a known service state, so an unreadable state is not reported as stopped
            // and falls through to the failure counts.
            if (!running && info.SenseServiceState != null)
                return "**Onboarded, but not reporting.** The onboarding flag is set and the tenant " +
                       $"OrgId is {info.OrgIdDisplay}, but the Sense service is " +
                       $"{info.SenseServiceState}. The device will show as onboarded in the portal " +
                       "while sending no telemetry - which is the worst of both, because the portal " +
                       "reads as covered.";

            if (startFailures > 0 || authFailures > 0)
                return $"**Yes, onboarded - but the sensor is degraded, so treat its telemetry as " +
                       $"incomplete.** OrgId {info.OrgIdDisplay}, Sense service " +
                       $"{info.SenseServiceDisplay}. In the last 14 days it logged {startFailures} " +
                       $"component start failure(s) and {authFailures} authentication failure(s). " +
                       $"Onboarding state is a registry flag; it says the device was enrolled, not " +
                       $"that it is currently reporting.";

            return $"**Yes - onboarded and reporting.** OrgId {info.OrgIdDisplay}, Sense service " +
                   $"{info.SenseServiceDisplay}, and no sensor start or authentication failures in " +
                   $"the last 14 days.";
        }

        return null;
    }

    /// <summary>
    /// Mirrors the status branch order in one sentence: not onboarded, then stopped service, then
    /// failure events, then healthy.
    /// </summary>
    private static string SensorClause(MdeOnboardingInfo info, bool running, int startFailures, int authFailures)
    {
        if (!info.IsOnboarded)
            return "This machine is not onboarded, so it does not apply here.";
        if (!running && info.SenseServiceState != null)
            return $"Note that the Sense service on this machine is {info.SenseServiceState}, so the " +
                   "EDR sensor is not reporting regardless.";
        if (startFailures > 0 || authFailures > 0)
            return "Note that this machine's sensor is logging start and authentication failures, " +
                   "so its EDR telemetry is incomplete.";
        return $"This machine is onboarded (OrgId {info.OrgIdDisplay}) with a healthy sensor.";
    }

    /// <summary>
    /// Counts events with the given ID logged in the last &lt;days&gt; days, reading either the
    /// local log or a remote one through an EventLogSession. The cutoff uses the sortable "s"
    /// format plus "Z" (yyyy-MM-ddTHH:mm:ssZ in UTC), which the XPath SystemTime comparison
    /// expects. Any exception, such as a missing channel, access denied or an unreachable remote
    /// machine, returns 0.
    /// </summary>
    private static int CountRecent(string channel, int id, int days, string? machine)
    {
        try
        {
            var since = DateTime.UtcNow.AddDays(-days).ToString("s") + "Z";
            // using var accepts null, so the local case disposes nothing and borrows the global
            // session instead.
            using var session = WmiConnection.IsLocal(machine) ? null : new EventLogSession(machine);
            using var reader = new EventLogReader(new EventLogQuery(channel, PathType.LogName,
                $"*[System[EventID={id} and TimeCreated[@SystemTime>='{since}']]]")
                { Session = session ?? EventLogSession.GlobalSession });
            int n = 0;
            // Each record is disposed as soon as it is counted, and reading stops at 500, so a
            // busy log reports 500 rather than its real total.
            for (var r = reader.ReadEvent(); r != null && n < 500; r = reader.ReadEvent()) { r.Dispose(); n++; }
            return n;
        }
        catch { return 0; }
    }
}
