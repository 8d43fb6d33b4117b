/*
 * Turns a question plus the tool calls already run into a ready-to-paste Markdown answer, either
 * fixed advisory guidance or a deliverable such as a change request, email, ticket table or
 * plain-language summary. BuildAudienceAnswer normalises the question, gathers short findings from
 * the calls, builds cross-source insights, and asks AdvisoryIntent to classify the question.
 * Advisory kinds are checked first and each returns its own text; after them, keyword matches on
 * the question pick a deliverable format. The small static helpers shape the text: machine name,
 * markdown stripping, table escaping, title shortening, and the PowerShell mapping for the
 * collection script. An empty string means none of the routes applied.
 */
using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

public sealed partial class LocalReasoner : IAgentReasoner
{
    /// <summary>
    /// Builds deliverables out of what the tools have already established, instead of
    /// reprinting the machine report with a new heading at the top of it.
    ///
    /// Checked before the machine-report branches deliberately: when someone asks for an
    /// email or a change request, "tell me about the machine" would otherwise win the
    /// intent match and they would get the weekly summary again.
    ///
    /// Every draft is built from the same cross-source insights the report uses, so a
    /// drafted email cannot quietly disagree with the diagnosis right above it.
    /// </summary>
    private string BuildAudienceAnswer(AgentContext context, List<AgentToolCall> calls)
    {
        // Every keyword test below runs against this normalised form, so the phrases in the
        // branches are written in the form Normalise produces.
        var q = Normalise(ResolvedQuestion(context));

        // Declared here but assigned only at the try below; the Headline and Points local
        // functions capture it, so neither may be called before that assignment.
        List<CrossSourceInsights.Insight> insights;
        // First choice of findings: the Answer text of each successful call, passed through
        // BoldLine and trimmed; failed calls and blank answers are dropped.
        var answers = calls.Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Answer))
            .Select(c => BoldLine(c.Answer.Trim())).ToList();
        // Only when no call produced an Answer does the code fall back to the raw Result text.
        // Results that FirstSentence leaves blank, or that IsNoData flags, are discarded, so this
        // list can still end up empty.
        if (answers.Count == 0)
        {
            // Text results are summaries, not structured output, so pull the first
            // sentence of each rather than trying to clean a whole message.
            answers = calls.Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Result))
                .Select(c => FirstSentence(c.Result))
                .Where(s => !string.IsNullOrWhiteSpace(s) && !IsNoData(s)).ToList();
        }

        // Picks the single lead finding: the first insight's title if any insights exist,
        // otherwise the first answer with markdown removed, otherwise a generic phrase. The result
        // is never empty, so titles built from it always have some text.
        string Headline() =>
            insights.Count > 0 ? insights[0].Title
            : answers.Count > 0 ? Strip(answers[0])
            : "a security finding on this machine";

        // Returns up to max bullet texts. Insights win when present, each as "Title - first
        // sentence of Detail"; otherwise stripped answers are used. For example, with five
        // insights Points(3) yields the first three, and with no insights and two answers it
        // yields just those two.
        List<string> Points(int max) =>
            (insights.Count > 0
                ? insights.Take(max).Select(i => i.Title + " - " + FirstSentence(i.Detail))
                : answers.Take(max).Select(Strip)).ToList();

        // Any exception from building insights is swallowed and treated as no insights, so a
        // failing source degrades the answer to the call-derived findings instead of failing the
        // whole reply.
        try
        {
            // Either factory may be unset; the null-conditional call then passes null for that
            // source rather than skipping the build.
            insights = CrossSourceInsights.Build(SnapshotFactory?.Invoke(), LocalReportFactory?.Invoke(), calls).ToList();
        }
        catch { insights = new(); }

        // A question about something that is not a machine state is answered here, rather
        // than being forced through as though it were one.
        var advisory = AdvisoryIntent.Of(q);
        // Only a question with no advisory kind and nothing known gets this early empty result.
        // Advisory branches run even with no findings, because most of their text is fixed
        // guidance that does not depend on them.
        if (advisory == AdvisoryKind.None && answers.Count == 0 && insights.Count == 0) return string.Empty;

        var sb = new StringBuilder();

        // The collection script is assembled from the tools actually called, so its sections match
        // the sources this conversation read.
        if (advisory == AdvisoryKind.CollectionScript)
        {
            // Returns one (key, command) pair per distinct tool, falling back to two Defender
            // commands when none match, so the loop below always emits at least one assignment.
            var fetched = CollectionCommands(calls);
            sb.AppendLine($"**Here is the collection script, built from the sources actually read for this answer on {Machine(context).ToLowerInvariant()}.**");
            sb.AppendLine();
            sb.AppendLine("Run it in an elevated PowerShell session - most of these read machine-scope state and return nothing useful unelevated.");
            sb.AppendLine();
            sb.AppendLine("```powershell");
            sb.AppendLine("$out = [ordered]@{}");
            // Each pair becomes a commented assignment into an ordered hashtable, so the JSON
            // written at the end keeps the same section order as the list.
            foreach (var (key, cmd) in fetched)
            {
                sb.AppendLine();
                sb.AppendLine($"# {key}");
                sb.AppendLine($"$out['{key}'] = {cmd}");
            }
            sb.AppendLine();
            // ConvertTo-Json truncates nested objects past its depth limit; depth 6 is what this
            // script allows for the CIM and hashtable values some commands return.
            sb.AppendLine("$out | ConvertTo-Json -Depth 6 | Set-Content \"$env:TEMP\\dalvoza-collection.json\"");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("**What this does not give you.** These commands return the same *state* Dalvoza read, not the assessment built on top of it. The judgements in this conversation - which findings correlate, which audit-mode policy is inert, which allow rule is not matching - are in the tooling, not in the cmdlets. Expect raw values and no verdicts.");
            sb.AppendLine();

            // Being honest about the cost of doing this wrong, because it is real.
            if (fetched.Any(c => c.Cmd.Contains("Get-WinEvent")))
            {
                sb.AppendLine("Event queries are the slow part. On a busy machine bound them with `-MaxEvents` before you run this anywhere you care about.");
            }
            sb.AppendLine();
            return sb.ToString();
        }

        // Fleet automation, fleet inventory and teaching answers are fixed text: apart from the
        // two worked-example lines in the teaching branch, none of them reads the calls or
        // insights.
        if (advisory == AdvisoryKind.FleetAutomation)
        {
            sb.AppendLine("**Most of what is in this answer is already fleet-wide data - do not fan this collection out, query it centrally instead.**");
            sb.AppendLine();
            sb.AppendLine("Split by where the data actually lives, because the three halves have very different answers:");
            sb.AppendLine();

            sb.AppendLine("**1. Already central - query, do not collect.** Defender status, ASR rule hits, threat detections, network protection and SmartScreen blocks all arrive in Advanced Hunting from every onboarded device. Write the check once as KQL against `DeviceTvmSecureConfigurationAssessment`, `DeviceEvents` and `DeviceInfo`, schedule it as a custom detection, and you have the whole estate with no agent and no scheduled task.");
            sb.AppendLine();
            sb.AppendLine("**2. Configuration - assert it, do not audit it.** Firewall defaults, ASR mode, exclusions and App Control policy are things you *set*. Checking 500 machines for a setting you could be enforcing is measuring a problem instead of removing it. Move them into Intune or Group Policy and the check becomes a compliance report you get for free.");
            sb.AppendLine();
            sb.AppendLine("**3. Genuinely local - this is the only part worth scripting.** Locally-set ASR rules, the App Control `.cip` files on disk, device control policy XML and the local event channels are not in Advanced Hunting. Collect those with a proactive remediation script (Intune) or a scheduled task writing to a share, and aggregate centrally.");
            sb.AppendLine();

            sb.AppendLine("**The trap.** Running this per-machine and eyeballing 500 reports produces 500 copies of the same three findings. Aggregate first, then look at the distribution: a setting wrong on all 500 is a policy problem and one fix, while a setting wrong on 4 is a drift problem and a different investigation entirely.");
            sb.AppendLine();
            sb.AppendLine("**Starting query.** This is the shape - one row per device, so the result is a distribution rather than 500 reports:");
            sb.AppendLine();
            sb.AppendLine("```kusto");
            sb.AppendLine("DeviceTvmSecureConfigurationAssessment");
            sb.AppendLine("| where ConfigurationId in (\"scid-2000\", \"scid-2010\", \"scid-91\")");
            // The first arg_max keeps only the latest assessment per device and configuration
            // before counting, which the explanatory line after the query depends on.
            sb.AppendLine("| summarize arg_max(Timestamp, IsCompliant) by DeviceName, ConfigurationId");
            sb.AppendLine("| summarize Compliant = countif(IsCompliant), NotCompliant = countif(not(IsCompliant)) by ConfigurationId");
            // Share is the non-compliant percentage per configuration. For example, 30
            // non-compliant out of 500 rows gives round(100.0 * 30 / 500, 1) = 6.0.
            sb.AppendLine("| extend Share = round(100.0 * NotCompliant / (Compliant + NotCompliant), 1)");
            sb.AppendLine("| sort by Share desc");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("`arg_max` matters: without it a device that reported twenty times is counted twenty times and the percentages are meaningless. The KQL library below has ready-made queries for ASR blocks, signature age and configuration gaps that follow the same pattern.");
            sb.AppendLine();
            return sb.ToString();
        }

        if (advisory == AdvisoryKind.FleetInventory)
        {
            sb.AppendLine("**I read one endpoint - this one - so I cannot give you a fleet number. That number does exist, and it is two minutes away in Advanced Hunting.**");
            sb.AppendLine();
            sb.AppendLine("This is a scope limit, not a gap in the data. Every onboarded device already reports its configuration assessment centrally; nothing needs to be collected or deployed to answer this.");
            sb.AppendLine();
            sb.AppendLine("**Where the count lives.** Microsoft Defender portal → **Hunting** → **Advanced hunting**, or Vulnerability management → **Security baselines** if you want it as a report rather than a query.");
            sb.AppendLine();
            sb.AppendLine("**The query.** One row per device, so the result is a count rather than a pile of duplicate rows:");
            sb.AppendLine();
            sb.AppendLine("```kusto");
            sb.AppendLine("DeviceTvmSecureConfigurationAssessment");
            sb.AppendLine("| summarize arg_max(Timestamp, IsCompliant) by DeviceId, ConfigurationId");
            sb.AppendLine("| summarize NotCompliant = countif(not(IsCompliant)) by DeviceId");
            // dcount gives the number of distinct devices, and dcountif counts only those with at
            // least one non-compliant configuration from the previous step.
            sb.AppendLine("| summarize Devices = dcount(DeviceId), WithFindings = dcountif(DeviceId, NotCompliant > 0)");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("`arg_max` is load-bearing. Devices report repeatedly, so without it a machine that checked in twenty times is counted twenty times and the total is meaningless - this is the single most common way this number comes out wrong.");
            sb.AppendLine();
            sb.AppendLine("**One caveat on the number you get back.** It counts devices that are *reporting*. A machine that is broken enough to have stopped sending telemetry is not in the non-compliant column - it is missing from both columns, which is worse. Compare the device total against your expected estate size before trusting the compliance percentage.");
            sb.AppendLine();
            sb.AppendLine("If you want per-device triage rather than a count, Machine Investigator in this app runs Advanced Hunting against a list of devices and summarises each one.");
            sb.AppendLine();
            return sb.ToString();
        }

        if (advisory == AdvisoryKind.Teaching)
        {
            sb.AppendLine("**Three things, in this order - and this machine happens to demonstrate all of them.**");
            sb.AppendLine();

            sb.AppendLine("**1. The difference between configured, running and effective.** It is the distinction almost every wrong conclusion comes from. A policy can be marked enforced while the engine it governs is in audit, so it blocks nothing. A rule can be set locally rather than by policy, so it disappears on reimage. A control can be configured and not running. Learn to ask \"is it in effect\" rather than \"is it on\".");
            sb.AppendLine();

            sb.AppendLine("**2. That absence of evidence is not evidence of absence.** Blocks observed prove a control is working. *No* blocks observed prove nothing at all - a correctly configured control on a quiet machine is silent, and so is one that was switched off this morning. Always go and check the state separately from the activity.");
            sb.AppendLine();

            sb.AppendLine("**3. That the log level is not the severity.** Windows records a wireless adapter picking up a network profile as an Error, and an ASR rule blocking a live process as a Warning. Sorting a security log by level reliably puts the least important thing first. Rank by what the event *means*, then by how recent, then by volume - and remember that a thousand audit events are one condition seen a thousand times, not a thousand problems.");
            sb.AppendLine();

            // The only data-driven part of the teaching answer; when there are no insights and no
            // answers the worked-example heading is left out entirely.
            var worked = Points(2);
            if (worked.Count > 0)
            {
                sb.AppendLine("Worked example, from this machine right now:");
                sb.AppendLine();
                foreach (var w in worked) sb.AppendLine($"- {w}");
                sb.AppendLine();
            }

            sb.AppendLine("Skills to go with it: enough KQL to group and count, enough PowerShell to read state (`Get-MpPreference`, `Get-NetFirewallProfile`, `Get-WinEvent`), and the habit of writing down what you could *not* read. An analyst who reports their gaps is worth more than one who does not have any.");
            sb.AppendLine();
            return sb.ToString();
        }

        if (advisory == AdvisoryKind.DisableControl)
        {
            // The snapshot is read through the exception-swallowing wrapper, so snap may be null
            // and every access to it is null-conditional.
            var snap = SafeSnapshot();
            // Merges the numeric signals of all calls into one case-insensitive map; when two
            // calls report the same key, the later call's value overwrites the earlier one.
            var sig = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in calls) if (c.Signals is not null) foreach (var kv in c.Signals) sig[kv.Key] = kv.Value;
            // A signal counts as on only if it is present and strictly positive; a missing key, 0
            // or a negative value all read as off.
            bool On(string key) => sig.TryGetValue(key, out var v) && v > 0;

            // Being honest about what this actually stops is the whole point of the question.
            if (Normalise(ResolvedQuestion(context)).Contains("tamper", StringComparison.OrdinalIgnoreCase))
            {
                // The tamper-protection variant returns before the general answer, so a question
                // mentioning tamper never gets the list of what disabling Defender stops.
                sb.AppendLine("**Nothing stops protecting you the moment you turn it off - that is what makes this one easy to underestimate.** Tamper protection does not scan, block or detect anything. It is the lock on everything else, so turning it off changes nothing you can see and everything about what can be changed next.");
                sb.AppendLine();
                sb.AppendLine("What actually changes here:");
                sb.AppendLine();
                var v = new List<string>();
                v.Add("**Defender's settings become writable by anything with local administrator rights** - registry, `Set-MpPreference`, WMI. That includes real-time protection, cloud-delivered protection, behaviour monitoring and the exclusion list. Malware running as admin gets the same access you do.");
                // The only bullet here that depends on machine state; the other three are always
                // shown.
                if (On("av:realtime")) v.Add("**Real-time protection is currently on, and becomes one command away from being off.** Today `Set-MpPreference -DisableRealtimeMonitoring $true` is reverted; afterwards it sticks.");
                v.Add("**Adding an exclusion stops being an audited, protected operation.** Excluding a directory then dropping a payload into it is a standard technique precisely because it needs no exploit - only this control being off first.");
                v.Add("**You lose a high-signal alarm.** Tamper protection being switched off is itself reported, and is one of the more reliable early indicators of hands-on-keyboard activity. Turn it off deliberately and that signal is spent.");
                foreach (var x in v) sb.AppendLine($"- {x}");
                sb.AppendLine();
                sb.AppendLine("**The legitimate reason people want this**, and it is a real one, is that tamper protection also blocks *your* configuration changes. A setting applied by script or registry that silently does not take effect is usually this, not a broken script. The answer is to push the setting through Intune or Group Policy, which tamper protection honours, rather than to unlock the machine so local writes work.");
                sb.AppendLine();
                return sb.ToString();
            }

            // The general disable answer lists effects driven partly by signals and the snapshot,
            // followed by fixed bullets and closing paragraphs.
            sb.AppendLine("**Far more than antivirus stops - on this machine Defender is also the delivery mechanism for several controls that are not obviously part of it.**");
            sb.AppendLine();
            sb.AppendLine("Things that would stop with it, based on what is actually configured here:");
            sb.AppendLine();

            var effects = new List<string>();
            // Adds the real-time protection bullet only when the av:realtime signal is on.
            if (On("av:realtime"))
                effects.Add("**Real-time protection and cloud-delivered protection.** On-access scanning stops, and so does the cloud lookup that catches what the local signatures do not.");
            {
                // Device control is read from the snapshot rather than a signal, and counts as
                // enforced when its state text contains "Enabled" in any case.
                var dcState = snap?.DeviceControl?.State;
                if (!string.IsNullOrWhiteSpace(dcState) && dcState.Contains("Enabled", StringComparison.OrdinalIgnoreCase))
                    effects.Add("**Device control.** Removable storage policy is enforced by the Defender platform. Disable Defender and every USB rule on this machine stops applying - the rules stay on disk and do nothing.");
                if (On("av:tamper"))
                    effects.Add("**Tamper protection is on, so you largely cannot do this anyway.** `Set-MpPreference -DisableRealtimeMonitoring` will be reverted. Turning it off properly means turning tamper protection off first, which is itself the step worth being suspicious of when you see it during an incident.");
                // The ASR and EDR bullets are added without any check, so this list is never empty
                // by the time it is printed.
                effects.Add("**ASR rules, network protection and controlled folder access.** These are Defender features, not separate products. They go with it.");
                effects.Add("**EDR signal quality.** The Sense sensor keeps reporting, but a large part of what it reports is Defender's own detections. The device stays onboarded and gets substantially quieter, which reads in the portal as a healthy machine with nothing happening.");

                foreach (var b in effects) sb.AppendLine($"- {b}");
                sb.AppendLine();
                sb.AppendLine("**What would not change.** App Control and Windows Firewall are independent of Defender AV and would keep enforcing. So would BitLocker, Secure Boot and VBS.");
                sb.AppendLine();
                sb.AppendLine("**The one case where this is legitimate** is installing a third-party AV, which puts Defender into passive mode on its own - you do not need to disable anything, and disabling it manually loses the EDR block capability you would otherwise keep. If the reason is a performance or false-positive problem, a targeted exclusion is the answer, and it is worth asking about that instead.");
                sb.AppendLine();
                return sb.ToString();
            }
        }

        // "Would my advice change on a server".
        if (advisory == AdvisoryKind.DifferentMachineType)
        {
            // Fixed text contrasting workstation and server priorities; it reads neither the calls
            // nor the insights.
            sb.AppendLine("**The findings would not change, but the priority order and the remediation risk would change a lot.**");
            sb.AppendLine();

            // Direction 1: getting MORE urgent.
            sb.AppendLine("**What gets more urgent.** The default inbound action mattering on a workstation is a theoretical exposure; on a server it is the actual attack surface, because a server exists to have listening services. Anything about exclusions also gets more serious - a broad path exclusion on a workstation covers one user's files, and on a domain controller it can cover SYSVOL.");
            sb.AppendLine();

            // Direction 2: getting LESS urgent or irrelevant.
            sb.AppendLine("**What gets less urgent, or stops applying.** Device control and removable storage policy are near-irrelevant on a machine nobody sits at. Network profile churn stops being a finding at all - a server does not move between networks, and if its profile is changing that is a different and more alarming question.");
            sb.AppendLine();

            // Direction 3: the category is the wrong axis.
            sb.AppendLine("**What changes structurally.** Domain controllers get automatic exclusions from Defender, so `DisableAutoExclusions` stops being a hardening setting and becomes a stability one. App Control in enforce mode is far riskier: on a workstation a bad policy blocks an application, on a DC it can prevent the machine servicing authentication for everyone. And full scans cannot be scheduled the same way - the I/O cost lands on every user of the service, not on one person's laptop.");
            sb.AppendLine();

            // Honesty about what was not collected.
            sb.AppendLine("**What I would want that I do not have.** I read this machine as a workstation. Role-specific baselines, the services it is actually publishing, and who authenticates against it would all change the ranking again, and none of that is in what I collected.");
            sb.AppendLine();
            return sb.ToString();
        }

        // ---- Deliverables built from what is already known -------------------
        // Necessarily after the narrow machine routes: this would otherwise answer
        // "are there any remediation steps" by pasting the whole status report.

        // A one-liner is answered as one line and nothing else.
        //
        // Checked before the other deliverables, because a request with a format in
        // it is still a request for that format.
        if (q.Contains("one line") || q.Contains("one-line") || q.Contains("stand up")
            || q.Contains("standup") || q.Contains("stand-up") || q.Contains("one sentence")
            || q.Contains("in a sentence") || q.Contains("short version") || q.Contains("tldr")
            || q.Contains("keep it brief") || q.Contains("bottom line"))
        {
            // Format requests such as a one-liner are matched by substring on the question, and
            // because this branch comes first, a question that asks for a one-line change request
            // gets the one-liner. Points(3) caps the tail count: with three or more findings it
            // reports "(2 other finding(s) open.)", with one finding there is no tail, and with
            // none the headline falls back to the generic phrase.
            var points = Points(3);
            sb.AppendLine($"**{Machine(context)}: {Strip(Headline())}**" +
                (points.Count > 1 ? $" ({points.Count - 1} other finding(s) open.)" : ""));
            sb.AppendLine();
            sb.AppendLine("_That is the whole thing. The detail is below if anyone asks._");
            sb.AppendLine();
            return sb.ToString();
        }

        // A change request uses the headline for its title, up to four points for the current
        // state, and the first insight's Detail as the justification when one exists.
        if (q.Contains("change request") || q.Contains("change ticket") || q.Contains("rfc")
            || q.Contains("justify") || q.Contains("justifying") || q.Contains("business case")
            || q.Contains("change advisory"))
        {
            sb.AppendLine("### Change request");
            sb.AppendLine();
            // Shorten keeps the title readable when the headline is a long sentence, and the
            // machine name is lowercased to fit mid-sentence, which turns the fallback into "this
            // machine".
            sb.AppendLine($"**Title:** Remediate {Shorten(Strip(Headline()))} on {Machine(context).ToLowerInvariant()}");
            sb.AppendLine();
            sb.AppendLine("**Current state**");
            sb.AppendLine();
            // With no insights and no answers this prints no bullets, leaving the Current state
            // heading empty.
            foreach (var p in Points(4)) sb.AppendLine($"- {p}");
            sb.AppendLine();
            sb.AppendLine("**Justification**");
            sb.AppendLine();
            sb.AppendLine(insights.Count > 0 ? insights[0].Detail : "This is the current configuration as read from the device, not a projection or a scan result.");
            sb.AppendLine();
            sb.AppendLine("**Risk of not doing it.** The finding is present and in effect now. It is not a latent condition waiting on a trigger, so the exposure is continuous rather than conditional.");
            sb.AppendLine();
            sb.AppendLine("**Risk of doing it.** Any change that moves a control from permissive to enforcing can break something that was relying on the permissive state. Where the product has an audit mode, run it there first and review what it records before enforcing - that converts an unknown risk into a measured one.");
            sb.AppendLine();
            sb.AppendLine("**Backout.** Every change of this kind is reversible by setting the value back. Capture the current value before changing it - the exact commands are in the detail below, and the reverse of each one is the backout step.");
            sb.AppendLine();
            sb.AppendLine("**Verification.** Re-run this assessment after the change. The finding should no longer appear; if it does, the change did not take effect, which on a managed device usually means policy is setting it back.");
            sb.AppendLine();
            return sb.ToString();
        }

        // The email body is fixed text: it uses only the machine name and includes no findings,
        // matching the note at its foot.
        if (q.Contains("draft an email") || q.Contains("write an email") || q.Contains("email to the")
            || q.Contains("email the user") || q.Contains("message to the user") || q.Contains("notify the user")
            || q.Contains("tell the user"))
        {
            sb.AppendLine("### Draft email");
            sb.AppendLine();
            sb.AppendLine($"**Subject:** Quick security update needed on your device ({Machine(context)})");
            sb.AppendLine();
            sb.AppendLine("Hello,");
            sb.AppendLine();
            sb.AppendLine("We run regular security checks on company devices, and yours has come back with a couple of settings that need attention. Nothing here suggests your device has been compromised - these are configuration items rather than signs of a problem.");
            sb.AppendLine();
            sb.AppendLine("**What we need from you:**");
            sb.AppendLine();
            sb.AppendLine("- Please leave your device switched on and connected to the network so the updated settings can apply.");
            sb.AppendLine("- If you are prompted to restart, please do so at your earliest convenience. Some security updates do not take effect until the device restarts.");
            sb.AppendLine("- If anything stops working normally afterwards, let us know straight away rather than working around it.");
            sb.AppendLine();
            sb.AppendLine("We will make the changes ourselves - you do not need to do anything technical.");
            sb.AppendLine();
            sb.AppendLine("Thanks,  ");
            sb.AppendLine("IT Security");
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("_Deliberately written without naming the specific weaknesses. An email describing exactly how a device is under-protected is a useful document to anyone who should not have it, and the recipient cannot act on the detail anyway. The technical detail is below, for the ticket._");
            sb.AppendLine();
            return sb.ToString();
        }

        if (q.Contains("ticket list") || q.Contains("into tickets") || q.Contains("list of tickets")
            || q.Contains("work items") || q.Contains("backlog") || q.Contains("jira")
            || q.Contains("paste into a ticket") || q.Contains("paste in a ticket") || q.Contains("for a ticket")
            || q.Contains("raise a ticket"))
        {
            // At most six rows; priority comes from position alone, since the points arrive
            // already ordered by insights or by call order.
            var tickets = Points(6);
            sb.AppendLine("### Suggested tickets");
            sb.AppendLine();
            sb.AppendLine("| # | Title | Priority | Why this priority |");
            sb.AppendLine("|---|---|---|---|");
            var n = 1;
            foreach (var t in tickets)
            {
                // Row 1 is High, rows 2 and 3 are Medium, and rows 4 to 6 are Low, whatever the
                // text of each finding.
                var priority = n == 1 ? "High" : n <= 3 ? "Medium" : "Low";
                var why = n == 1 ? "Top of the list because it is in effect now and needs no attacker action to matter"
                    : n <= 3 ? "Real and current, but needs something else to go wrong first"
                    : "Worth fixing, no urgency";
                // Strip removes newlines and bold markers and Escape protects pipes, since either
                // would break a row of the markdown table.
                sb.AppendLine($"| {n} | {Escape(Strip(t))} | {priority} | {why} |");
                n++;
            }
            sb.AppendLine();
            sb.AppendLine("Ordered by exposure rather than by severity label. The distinction matters when these become sprint items: a high-severity finding that needs physical access is genuinely less urgent than a medium one reachable from the network.");
            sb.AppendLine();
            return sb.ToString();
        }

        // The plain-language summary opens with a fixed claim about the gap between configuration
        // and effect, then lists up to three points.
        if (q.Contains("for my manager") || q.Contains("to my manager") || q.Contains("for management")
            || q.Contains("non technical") || q.Contains("nontechnical") || q.Contains("someone non technical")
            || q.Contains("like i have never heard") || q.Contains("explain it simply") || q.Contains("in plain english")
            || q.Contains("for a non technical"))
        {
            var points = Points(3);
            sb.AppendLine("### The short version, without the jargon");
            sb.AppendLine();
            sb.AppendLine($"**{Machine(context)} is protected, but not as well as it is configured to be.** That gap is the whole story, and it is worth stating plainly: the security tools are installed and running, and a few of them are not actually stopping anything.");
            sb.AppendLine();
            sb.AppendLine("**What that means in practice:**");
            sb.AppendLine();
            foreach (var p in points) sb.AppendLine($"- {p}");
            sb.AppendLine();

            sb.AppendLine("**Is this an emergency?** No. Nothing here says the device has been attacked. These are open doors rather than evidence that anyone walked through one.");
            sb.AppendLine();
            sb.AppendLine("**What it would take to fix.** Configuration changes, not purchases or projects. The main cost is the care needed to avoid breaking something that currently depends on the permissive setting - which is why these are worth scheduling rather than doing at five o'clock on a Friday.");
            sb.AppendLine();
            return sb.ToString();
        }

        // Reached when no advisory branch returned and no deliverable phrase matched the question.
        return string.Empty;
    }

    /// <summary>
    /// Falls back to "This machine" when no target is set; callers lowercase it where it appears
    /// mid-sentence.
    /// </summary>
    private static string Machine(AgentContext context) =>
        !string.IsNullOrWhiteSpace(context.TargetMachine) ? context.TargetMachine! : "This machine";

    /// <summary>
    /// Removes bold markers and turns newlines into spaces; for example "**Firewall off**\nnow"
    /// becomes "Firewall off now".
    /// </summary>
    private static string Strip(string s) => s.Replace("**", string.Empty).Replace("\n", " ").Trim();

    /// <summary>
    /// PowerShell that would reproduce what the tools just read, keyed by the tool names.
    ///
    /// This is deliberately NOT a script reproducing Dalvoza's analysis: a generated
    /// script people run elevated should read state and never write it.
    ///
    /// It is restricted to the collection entry points for that reason. That is not a
    /// hedge, it is the honest description of what the product can offer - collection,
    /// never enforcement.
    /// </summary>
    private static List<(string Key, string Cmd)> CollectionCommands(List<AgentToolCall> calls)
    {
        // Maps a tool name, matched case-insensitively, to the JSON key and read-only command that
        // gather the same state. Every entry has a distinct key, so the de-duplication below
        // collapses repeated calls to the same tool into one section.
        var cmds = new Dictionary<string, (string Key, string Cmd)>(StringComparer.OrdinalIgnoreCase)
        {
            ["get_defender_status"] = ("DefenderStatus", "Get-MpComputerStatus"),
            ["get_defender_preferences"] = ("DefenderPreferences", "Get-MpPreference"),
            ["get_threats"] = ("ThreatHistory", "Get-MpThreatDetection"),
            ["get_asr_rules"] = ("AsrRules", "(Get-MpPreference | Select-Object AttackSurfaceReductionRules_Ids, AttackSurfaceReductionRules_Actions)"),
            ["get_exclusions"] = ("Exclusions", "(Get-MpPreference | Select-Object Exclusion*)"),
            ["get_firewall"] = ("FirewallProfiles", "Get-NetFirewallProfile | Select-Object Name, Enabled, DefaultInboundAction, DefaultOutboundAction"),
            ["get_app_control"] = ("AppControl", "@{ DeviceGuard = Get-CimInstance -Namespace root\\Microsoft\\Windows\\DeviceGuard -ClassName Win32_DeviceGuard; Policies = (& \"$env:SystemRoot\\System32\\CiTool.exe\" --list-policies --json | ConvertFrom-Json) }"),
            ["get_device_control"] = ("DeviceControl", "Get-ChildItem -Recurse \"HKLM:\\SOFTWARE\\Microsoft\\Windows Defender\\Device Control\" -ErrorAction SilentlyContinue"),
            ["analyze_event_logs"] = ("SecurityEvents", "Get-WinEvent -FilterHashtable @{ LogName = 'Microsoft-Windows-Windows Defender/Operational', 'Microsoft-Windows-CodeIntegrity/Operational', 'Microsoft-Windows-SENSE/Operational'; StartTime = (Get-Date).AddDays(-14) } -MaxEvents 3000 -ErrorAction SilentlyContinue"),
            ["get_mde_onboarding"] = ("MdeOnboarding", "@{ Onboarded = (Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows Advanced Threat Protection\\Status' -ErrorAction SilentlyContinue).OnboardingState; Sense = Get-Service Sense -ErrorAction SilentlyContinue }"),
            ["get_pending_reboot"] = ("PendingReboot", "(Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending')"),
            ["get_windows_basics"] = ("Platform", "@{ OS = Get-CimInstance Win32_OperatingSystem; SecureBoot = Confirm-SecureBootUEFI; BitLocker = Get-BitLockerVolume }"),
        };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<(string Key, string Cmd)>();

        // Successful calls only, in the order the conversation ran them.
        foreach (var c in calls)
        {
            // Failed calls, calls with no tool name, and tools outside the mapping add nothing to
            // the script.
            if (!c.Succeeded || string.IsNullOrEmpty(c.ToolName)) continue;
            if (!cmds.TryGetValue(c.ToolName, out var fw)) continue;
            // HashSet.Add returns false for a key already seen, so each section appears once, at
            // the position of the first call that produced it.
            if (seen.Add(fw.Key)) output.Add(fw);
        }

        // A script for an answer that fetched nothing is worse than no script at all,
        // so fall back to the standard ones rather than emitting an empty collection.
        if (output.Count == 0)
        {
            // These two standard commands are the fallback when no successful call matched a
            // mapped tool.
            output.Add(("DefenderStatus", "Get-MpComputerStatus"));
            output.Add(("DefenderPreferences", "Get-MpPreference"));
        }
        return output;
    }

    /// <summary>
    /// Returns null both when no factory is set and when the factory throws, so callers only need a
    /// null check.
    /// </summary>
    private AgentMachineSnapshot? SafeSnapshot()
    {
        try { return SnapshotFactory?.Invoke(); } catch { return null; }
    }

    /// <summary>
    /// Escapes each pipe with a backslash so a finding containing one stays inside a single
    /// markdown table cell.
    /// </summary>
    private static string Escape(string s) => s.Replace("|", "\\|");

    /// <summary>
    /// Strips trailing periods and spaces, then cuts anything over 70 characters at the last space
    /// at or before index 70 and appends "...". If that space falls at index 20 or earlier, or
    /// there is none, it cuts hard at 70 characters. For example, a 100-character title with its
    /// last qualifying space at index 64 becomes its first 64 characters plus "...".
    /// </summary>
    private static string Shorten(string s)
    {
        s = s.TrimEnd('.', ' ');
        if (s.Length <= 70) return s;
        var cut = s.LastIndexOf(' ', Math.Min(70, s.Length - 1));
        return (cut > 20 ? s[..cut] : s[..70]).TrimEnd(',', ' ') + "...";
    }
}
