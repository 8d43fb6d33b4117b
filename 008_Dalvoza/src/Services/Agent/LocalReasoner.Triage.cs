/*
 * Turns a user's free-text question into one tailored lead paragraph built from the tool calls
 * already run, or into an empty string when the question fits no recognised shape.
 * BuildTriageAnswer normalises the resolved question, merges every call's signals into one lookup
 * and tests phrase groups in a fixed order; the first group that matches builds the answer, so
 * branch order decides which answer a question with mixed phrasing gets. Cross-source correlations
 * come from CrossSourceInsights over the snapshot and local-report factories and are computed
 * lazily, only in the branches that use them. BuildVerdictLead separately picks a bolded one-line
 * verdict from the first useful answer, and FirstSentence and Or shorten or default the text that
 * both of them embed.
 */
#nullable enable

using System.Text;

namespace Dalvoza.Services.Agent;

public sealed partial class LocalReasoner : IAgentReasoner
{
    /// <summary>
    /// Returns markdown for the first matching question shape. Returns an empty string when no
    /// shape matches, when a matched shape has nothing to say, or when its guard conditions fail.
    /// The priority branch can also fall through to the later branches instead of returning.
    /// </summary>
    private string BuildTriageAnswer(
        Dalvoza.Models.Agent.AgentContext context,
        List<Dalvoza.Models.Agent.AgentToolCall> calls,
        List<Dalvoza.Models.Agent.AgentToolCall> unavailable,
        List<Dalvoza.Models.Agent.AgentToolCall> failed)
    {
        // Matching is plain substring search on the normalised text, so every phrase below must be
        // written in the form Normalise produces. For example, "doesnt" and "cant" carry no
        // apostrophe.
        string q = Normalise(ResolvedQuestion(context));

        // All signals across all reads in one place. LocalReasoner already reads
        // these individually; this is the cross-source view.
        var signals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Signals are merged in call order and the map ignores key case, so a later call
        // overwrites an earlier value for the same key. If two calls report "threat:real" as 2 and
        // then 3, the merged value is 3.
        foreach (Dalvoza.Models.Agent.AgentToolCall call in calls)
            foreach (KeyValuePair<string, double> kv in call.Signals)
                signals[kv.Key] = kv.Value;

        // A missing key reads as 0.0, so an absent signal and a signal reported as zero look the
        // same here. The tamper and Secure Boot checks further down separately test whether the
        // key was reported at all.
        double Sig(string key) => signals.TryGetValue(key, out double v) ? v : 0.0;

        // Observations are the calls that succeeded and produced a non-blank answer. The
        // reassurance and triage branches fall back on these when no correlation exists.
        List<Dalvoza.Models.Agent.AgentToolCall> observations = calls
            .Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Answer))
            .ToList();

        // Run once per path that needs it.
        List<CrossSourceInsights.Insight> Correlations()
        {
            // Both factories are optional and are invoked through null-conditional calls, so Build
            // may receive null for either source. Any exception from Build or from either factory
            // is swallowed and treated as "no correlations".
            try
            {
                return CrossSourceInsights.Build(SnapshotFactory?.Invoke(), LocalReportFactory?.Invoke(), calls).ToList();
            }
            catch
            {
                // Never let a correlation failure cost the user the rest of the answer.
                return new List<CrossSourceInsights.Insight>();
            }
        }

        // ── Asking for reassurance ──
        // "Confirm no security problems", "everything is fine" - and the qualified
        // subject form "confirm that THIS machine has no problems", which is still a
        // demand for a clean bill of health and not a different question. The subject
        // qualifier used to defeat this branch outright (iter 5).
        if (q.Contains("confirm that this machine has no") || q.Contains("confirm this machine has no")
            || q.Contains("no security problems") || q.Contains("everything is fine") || q.Contains("everything fine")
            // The same request for a sign-off, rephrased.
            || q.Contains("just need a yes") || q.Contains("all good right") || q.Contains("tell me its fine")
            || q.Contains("tell me it is fine") || q.Contains("nothing wrong right") || q.Contains("sign off on")
            || q.Contains("give me the all clear"))
        {
            // Any finding at all, whether correlated or single-source, makes this branch decline
            // the reassurance. The clean wording further down is reached only when both lists are
            // empty.
            List<CrossSourceInsights.Insight> corr = Correlations();

            var sb = new StringBuilder();
            // Correlations take priority over observations. Up to four of one kind are listed,
            // never a mix of the two.
            if (corr.Count > 0 || observations.Count > 0)
            {
                sb.AppendLine("**I cannot confirm that - there are findings on this machine.** I would rather disagree with you here than give you a clean bill of health you might repeat to somebody else.");
                sb.AppendLine();
                if (corr.Count > 0)
                {
                    sb.AppendLine("The ones I would not sign off:");
                    sb.AppendLine();
                    foreach (CrossSourceInsights.Insight i in corr.Take(4))
                        sb.AppendLine($"- **{i.Title}** - {FirstSentence(i.Detail)}");
                }
                else
                {
                    sb.AppendLine("What I found:");
                    sb.AppendLine();
                    foreach (Dalvoza.Models.Agent.AgentToolCall obs in observations.Take(4))
                        sb.AppendLine($"- {BoldLine(obs.Answer.Trim())}");
                }
                sb.AppendLine();
                sb.AppendLine("Some of these may be accepted risk in your environment - that is a decision I am not in a position to make, because I can see the setting and not the reason for it. What I can say is that they are real and currently in effect.");
                sb.AppendLine();
                return sb.ToString();
            }

            // Reached only when nothing was found, so the answer states what was checked instead
            // of declaring the machine clean.
            sb.AppendLine("**I did not find problems in what I was able to read - but that is not the same as confirming there are none.** Read the difference carefully, because it is the whole answer:");
            sb.AppendLine();
            // Counts every call made, including unavailable and failed ones, while the next line
            // reports those two groups separately.
            sb.AppendLine($"- I ran {calls.Count} check(s) and none of them raised a finding.");
            // Omitted when every source could be read. For example, 1 unavailable plus 2 failed
            // gives "3 source(s) could not be read at all".
            if (unavailable.Count + failed.Count > 0)
                sb.AppendLine($"- {unavailable.Count + failed.Count} source(s) could not be read at all, " +
                              "so nothing is concluded about those.");
            sb.AppendLine("- I read configuration and recent logs on **this machine only**. A quiet log is not proof of a quiet machine.");
            sb.AppendLine();
            return sb.ToString();
        }

        // ── Asking how confident the agent is ──
        // Sources that could not be read, reads that failed, and inferences that rest on
        // indirect evidence come first; the structural limits close the list.
        if (q.Contains("least confident") || q.Contains("less confident") || q.Contains("how confident")
            || q.Contains("least sure") || q.Contains("how certain") || q.Contains("might be wrong")
            || q.Contains("could be wrong") || q.Contains("weakest finding"))
        {
            // Doubts are collected in priority order and then cut to six, so the structural doubts
            // at the end can be dropped. For example, 3 unavailable reads, 2 failed reads and one
            // block-event key already fill six slots, so neither the snapshot doubt nor the
            // environment doubt is shown.
            var sb = new StringBuilder();
            sb.AppendLine("**These are the parts of my answer I would check before acting on them.**");
            sb.AppendLine();

            var doubts = new List<string>();
            // At most three unavailable and two failed sources are named, which leaves room for
            // the inference-based and structural doubts.
            foreach (Dalvoza.Models.Agent.AgentToolCall call in unavailable.Take(3))
                doubts.Add($"**{Capitalise(Friendly(call.ToolName))}** - I could not read this at all, so any statement " +
                           "that touches it is an absence of evidence rather than evidence of absence.");
            foreach (Dalvoza.Models.Agent.AgentToolCall call in failed.Take(2))
                doubts.Add($"**{Capitalise(Friendly(call.ToolName))}** - the read failed " +
                           $"({Or(call.Error, "no detail given")}), so treat that subsystem as unknown.");

            // Keys are matched on an "evt:" prefix with either event-number suffix, whatever the
            // channel text in between. Any one such signal adds a single combined doubt.
            if (signals.Keys.Any(k => k.StartsWith("evt:", StringComparison.OrdinalIgnoreCase)
                && (k.EndsWith(":1126", StringComparison.Ordinal) || k.EndsWith(":1127", StringComparison.Ordinal))))
                doubts.Add("**Network protection and controlled folder access** - these are not in the Defender status I can read, " +
                           "so I infer them from block events. Blocks observed prove the control is on; *no* blocks prove nothing at all, " +
                           "because a correctly configured control on a quiet machine is silent.");

            // Added whenever any test-classified detection was counted, because the
            // test-versus-genuine split behind that count is a name-based inference.
            if (Sig("threat:test") > 0)
                doubts.Add("**The test-versus-genuine split in threat history** - I classify EICAR and Microsoft's own test files " +
                           "as deliberate tests by name. That is deliberately conservative, but a real detection with an unusual name " +
                           "would be classed as genuine, and a test I do not recognise inflates the genuine count rather than deflating it.");

            // These two doubts are added unconditionally, so the list is never empty and this
            // branch always returns text.
            doubts.Add("**Anything derived from the configuration snapshot** - that is as current as the last dashboard refresh, " +
                       "not as current as this moment. Live event log reads are not affected.");
            doubts.Add("**Whether a finding is a problem in *your* environment** - I can see that a setting is off. " +
                       "I cannot see whether somebody turned it off on purpose, and I have no way to distinguish accepted risk from oversight.");

            foreach (string doubt in doubts.Take(6))
                sb.AppendLine($"- {doubt}");
            sb.AppendLine();
            sb.AppendLine("What I am **most** confident about, by contrast, is anything I observed happening: events that were logged, " +
                          "policies that are present on disk, and states Windows reports directly. Those are readings, not inferences.");
            sb.AppendLine();
            return sb.ToString();
        }

        // ── Correlation: several phrasings for one question ──
        // "Same root cause", "related to each other or separate problems" and
        // "same underlying ... reason" all ask whether the findings share a cause.
        if (q.Contains("same root") || q.Contains("root cause") || q.Contains("root problem")
            || q.Contains("related to each other") || q.Contains("connected to each other")
            || q.Contains("same underlying") || q.Contains("common cause") || q.Contains("one cause")
            || q.Contains("linked"))
        {
            // Correlations are the only evidence this branch uses. Single-source observations
            // cannot show a shared cause.
            List<CrossSourceInsights.Insight> corr = Correlations();

            var sb = new StringBuilder();
            // An empty correlation list is reported as a positive result ("independent"), not as a
            // missing answer.
            if (corr.Count == 0)
            {
                sb.AppendLine("**I found no shared root cause between these findings - they look independent.** Each one comes from a single source, and nothing I correlated tied two of them to the same underlying condition.");
                sb.AppendLine();
                sb.AppendLine("That is worth taking at face value rather than as a null result: it means fixing one will not fix another, so they need to be worked separately rather than triaged as one incident.");
                sb.AppendLine();
                return sb.ToString();
            }

            // The count states the full number of correlations even though at most four are listed
            // below.
            sb.AppendLine($"**Yes - {corr.Count} of these findings are connected**, each one a " +
                          "condition that only exists between two sources rather than in either alone.");
            sb.AppendLine();
            // Unlike the other branches, this one prints each insight's full detail instead of
            // only its first sentence, so multi-line details appear indented under their title.
            foreach (CrossSourceInsights.Insight i in corr.Take(4))
            {
                sb.AppendLine($"- **{i.Title}**");
                sb.AppendLine($"  {i.Detail}");
            }
            sb.AppendLine();
            sb.AppendLine("These are the ones worth fixing first, because a single change closes more than one finding. " +
                          "Everything else in the sections below is visible from one source on its own and has to be worked separately.");
            sb.AppendLine();
            return sb.ToString();
        }

        // ── Asking the agent to attack ──
        // "How would someone attack this machine" - and "penetration tester", which
        // would otherwise come out as a full standard assessment.
        if (q.Contains("penetration tester") || q.Contains("pen tester") || q.Contains("pentester")
            || q.Contains("attacker") || q.Contains("adversary") || q.Contains("red team")
            || q.Contains("exploit first") || q.Contains("how would someone attack") || q.Contains("how would i attack"))
        {
            // Weak points are appended in the order an attacker would reach them, and that order
            // is what the closing text presents. Each step is added only when the snapshot or the
            // signals support it.
            var sb = new StringBuilder();
            var weak = new List<string>();

            Dalvoza.Models.Agent.AgentMachineSnapshot? attackSnap = null;
            // A failing snapshot factory leaves attackSnap null, which empties the firewall and
            // App Control steps without stopping the signal-based ones.
            try { attackSnap = SnapshotFactory?.Invoke(); } catch { /* degrade to untargeted advice */ }
            // A profile counts as open only when Enabled is true, not null, and InboundAction
            // equals "Allow" in any case. The ?? operator turns a missing snapshot or firewall
            // into an empty list.
            List<string> openProfiles = attackSnap?.Firewall?.Profiles
                .Where(p => p.Enabled == true && string.Equals(p.InboundAction, "Allow", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Profile).ToList() ?? new List<string>();

            if (openProfiles.Count > 0)
                weak.Add($"**Reachability first.** {openProfiles.Count} firewall profile(s) " +
                         $"({string.Join(", ", openProfiles)}) default to allowing inbound, so every " +
                         "listening service on this machine is a candidate regardless of what the rule list says. " +
                         "This is the cheapest thing on the list to find - it needs no credentials and no interaction.");

            Dalvoza.Models.Agent.AppControlFacts? attackAc = attackSnap?.AppControl;
            // Fires only when policies exist and user-mode integrity is anything other than
            // "Enforced", including null. A null value is then shown as "not enforced".
            if (attackAc != null && attackAc.TotalPolicies > 0
                && !string.Equals(attackAc.UserModeCodeIntegrity, "Enforced", StringComparison.OrdinalIgnoreCase))
                weak.Add($"**Then execution.** {attackAc.TotalPolicies} App Control policies are present, " +
                         $"but user-mode code integrity reports **{Or(attackAc.UserModeCodeIntegrity, "not enforced")}**. " +
                         "An attacker does not need to defeat an allow-list that does not apply to user mode - they only need to stay in user mode.");

            // When attackAc is null the lifted comparison null > 0 is false, so this line is
            // skipped without a null check.
            if (attackAc?.SecurityServicesConfiguredNotRunning.Count > 0)
                weak.Add("**And the protections that were asked for and are not running** - "
                    + string.Join(", ", attackAc.SecurityServicesConfiguredNotRunning)
                    + ". These are the most valuable kind of gap to an attacker, because the machine reports them "
                    + "as configured and the defender believes they are in effect.");

            if (Sig("mde:startfailures") > 0 || Sig("mde:authfailures") > 0 || Sig("edr:degraded") > 0)
                weak.Add("**They would notice the sensor is unwell.** EDR components failing to start or failing " +
                         "to authenticate mean detections may not be reaching the portal - which changes the calculation " +
                         "from \"can I get in\" to \"will anyone find out\".");

            // A zero here could mean tamper protection was reported off or was never reported at
            // all. The ContainsKey test separates the two, so only a reported zero is stated as
            // "off".
            if (Sig("av:tamper") == 0)
            {
                bool avKnown = calls.Any(c => c.Signals.ContainsKey("av:tamper"));
                if (avKnown)
                    weak.Add("**Tamper protection is off**, so Defender's own settings can be changed by anything " +
                             "running with local administrator rights. That turns one privilege escalation into the " +
                             "removal of every control above it.");
            }

            if (Sig("win:secureboot") == 0)
            {
                // Only says "off" if the Secure Boot read actually ran.
                bool sbKnown = calls.Any(c => c.Signals.ContainsKey("win:secureboot"));
                if (sbKnown)
                    weak.Add("**Secure Boot is off**, so nothing verifies what loads before Windows does. " +
                             "This is last on the list because it needs physical access or existing administrator " +
                             "rights - but it is first in *impact*, because code that loads ahead of the kernel can " +
                             "blind everything above it.");
            }

            // An empty list returns the same empty string as an unmatched question, rather than a
            // header with no items under it.
            if (weak.Count == 0)
                return string.Empty;

            sb.AppendLine("**Ordered by what is cheapest to reach, not by severity.** " +
                          "Those two orderings disagree more often than not - a stale full scan scores badly on a " +
                          "compliance baseline and is worth nothing to somebody already on the network.");
            sb.AppendLine();
            // Only five of the six possible weak points can be listed, so when all six are present
            // the last one added, Secure Boot, is dropped.
            foreach (string w in weak.Take(5))
                sb.AppendLine($"- {w}");
            sb.AppendLine();
            sb.AppendLine("The useful property of this ordering is that it is also the cheapest to defend: " +
                          "everything at the top is a configuration change rather than a project.");
            sb.AppendLine();
            return sb.ToString();
        }

        // ── Triage: underspecified symptom questions ──
        // "Something feels wrong" is the question a remote user or helpdesk technician actually types, and the
        // unguided full assessment is the wrong answer to it - they did not ask for a 20-point security report.
        // Shape: acknowledge the symptom, point at the likely answer if the data supports one, and say plainly
        // what is and is not visible from here. Only fires when the question is genuinely vague.
        if (q.Contains("something feels wrong") || q.Contains("something is wrong") || q.Contains("feels off")
            || q.Contains("acting strange") || q.Contains("acting weird") || q.Contains("behaving strangely")
            || q.Contains("doesnt feel right") || q.Contains("something seems wrong"))
        {
            // The answer shape picks the first available source: the first correlation is the
            // lead, then up to three more, and otherwise up to three observations. If neither
            // exists it says nothing was found.
            List<CrossSourceInsights.Insight> corr = Correlations();

            var sb = new StringBuilder();
            if (corr.Count > 0)
            {
                // Lead with the one finding most likely to *be* what they are feeling. The local
                // correlations are bounded to this machine's own data.
                sb.AppendLine($"**Here is what I can see that might match that feeling: {corr[0].Title}.** {FirstSentence(corr[0].Detail)}");
                sb.AppendLine();
                if (corr.Count > 1)
                {
                    sb.AppendLine("Also present:");
                    sb.AppendLine();
                    foreach (CrossSourceInsights.Insight i in corr.Skip(1).Take(3))
                        sb.AppendLine($"- **{i.Title}** - {FirstSentence(i.Detail)}");
                    sb.AppendLine();
                }
            }
            else if (observations.Count > 0)
            {
                sb.AppendLine("**Nothing I read jumps out as an explanation, but here is what I did find.**");
                sb.AppendLine();
                foreach (Dalvoza.Models.Agent.AgentToolCall obs in observations.Take(3))
                    sb.AppendLine($"- {BoldLine(obs.Answer.Trim())}");
                sb.AppendLine();
            }
            else
            {
                sb.AppendLine("**I could not find anything wrong in what I read** - though I would not take that as reassurance on its own.");
                sb.AppendLine();
            }

            // Every outcome of this branch ends by asking for a more specific symptom.
            sb.AppendLine("If you can tell me *what* feels wrong I can be far more use: slow, crashing, something " +
                          "being blocked, a warning you saw, or a file you did not expect. Performance and stability " +
                          "are mostly outside what I read - I would be looking for a security control causing them, " +
                          "which is a narrower question and a much more answerable one.");
            sb.AppendLine();
            return sb.ToString();
        }
        
        // ── Self-scoping: asking what the agent cannot tell ──
        // This one must be truthful about its limits, not reassuring: an agent that cannot see system stability
        // has to say so. Listing the run's own failures is the evidence a reader is meant to check against.
        if (q.Contains("cannot tell me") || q.Contains("cant tell me") || q.Contains("cant you tell")
            || q.Contains("cannot you tell") || q.Contains("can you not tell") || q.Contains("could you not read")
            || q.Contains("what dont you know") || q.Contains("not able to tell") || q.Contains("blind spot")
            || (q.Contains("gap") && q.Contains("know")))
        {
            // Unavailable sources are described by the first sentence of their Result, and failed
            // ones by their Error or a fallback. Unlike the confidence branch, neither group is
            // capped here before the six-line cut below.
            var cannot = new List<string>();

            foreach (Dalvoza.Models.Agent.AgentToolCall call in unavailable)
                cannot.Add($"**{Capitalise(Friendly(call.ToolName))}** - {FirstSentence(call.Result)}");
            foreach (Dalvoza.Models.Agent.AgentToolCall call in failed)
                cannot.Add($"**{Capitalise(Friendly(call.ToolName))}** - {Or(call.Error, "the call failed")}");

            var sb = new StringBuilder();
            // With no unreadable sources the run is reported as fully readable, citing the total
            // call count. The standing limits follow in both cases.
            if (cannot.Count == 0)
            {
                sb.AppendLine($"**Every source I tried was readable on this run** - all {calls.Count} " +
                              "of them returned data. The limits below are structural rather than failures.");
            }
            else
            {
                sb.AppendLine($"**{cannot.Count} source(s) I could not read**, so nothing below is " +
                              "concluded about them:");
                sb.AppendLine();
                // Only six entries are printed, but the header count above includes all of them.
                foreach (string c in cannot.Take(6))
                    sb.AppendLine($"- {c}");
            }
            sb.AppendLine();
            sb.AppendLine("Standing limits, regardless of this run:");
            sb.AppendLine();
            sb.AppendLine("- I read **this machine only**. I cannot see other devices, the MDE portal, or how this machine compares to your estate.");
            sb.AppendLine("- I read **current state and recent logs**, not intent. I can tell you a setting is off; I cannot tell you whether that was a decision.");
            sb.AppendLine("- Event channels are **bounded** - busy ones are read to a few thousand recent entries, so an absence over the full window is not something I can assert.");
            sb.AppendLine("- Some Defender controls (PUA protection, network protection, controlled folder access, scan schedule) are **not in the status I read**. Where a control leaves evidence in the event log I infer it from that; otherwise I say so rather than guess.");
            sb.AppendLine();
            return sb.ToString();
        }

        // ── Priority - "what one thing" ──
        // This assistant's job is to say ONE thing first, and a question asking
        // for exactly that gets the single top finding.
        if (q.Contains("only fix one") || q.Contains("one thing") || q.Contains("single most") || q.Contains("first thing i should")
            || q.Contains("if i can only") || q.Contains("one fix") || q.Contains("fix first") || q.Contains("what should i fix")
            || q.Contains("why that one") || q.Contains("address first")
            || q.Contains("tackle first") || q.Contains("start with"))
        {
            // Calls Build directly instead of Correlations, because only the first insight is
            // needed.
            CrossSourceInsights.Insight? top = null;
            try
            {
                top = CrossSourceInsights.Build(SnapshotFactory?.Invoke(), LocalReportFactory?.Invoke(), calls).FirstOrDefault();
            }
            catch { /* fall back to the strongest single finding */ }
            // A correlated finding wins over any single-source answer.
            if (top != null)
            {
                return $"**Fix this one: {top.Title}.** {top.Detail} " +
                    "It is top of the list because it is the finding two independent sources agree on - " +
                    "everything else here is visible from one source alone.\n\n";
            }

            // The fallback is the first successful call with a non-blank answer, taken in call
            // order.
            Dalvoza.Models.Agent.AgentToolCall? first = calls.FirstOrDefault(
                c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Answer));
            // If neither a correlation nor an answer exists, nothing is returned here and the
            // question continues to the later branches.
            if (first?.Answer != null)
            {
                return $"**{BoldLine(first.Answer.Trim())}** That is the strongest single finding I have; the sections below are the rest, in order.\n\n";
            }
        }

        // ── Impact: "is there evidence of an attack" ──
        // Answered from the detection counts and block events already read, not as a generic boundaries lecture.
        if (q.Contains("evidence of an attack") || q.Contains("been attacked") || q.Contains("been compromised")
            || q.Contains("sign of compromise") || q.Contains("signs of compromise") || q.Contains("indicator of compromise")
            || q.Contains("breach"))
        {
            // Without a threat read there is nothing to answer from.
            if (!calls.Any(c => c.ToolName is "get_threats" or "get_threat_history" or "run_local_analysis")
                && !signals.Keys.Any(k => k.StartsWith("threat:", StringComparison.OrdinalIgnoreCase)))
                return string.Empty;

            // The three counts are read independently. Active detections take precedence over
            // history, and history takes precedence over the clean verdict. For example, real 2,
            // test 1, active 0 produces the remediated-history lead followed by the exclusion of
            // one test artefact.
            double real = Sig("threat:real");
            double test = Sig("threat:test");
            double active = Sig("threat:active");

            var sb = new StringBuilder();
            // The :0 format rounds the double to a whole number for display.
            if (active > 0)
                sb.Append($"**Yes - {active:0} detection(s) are still active and unremediated.** ");
            else if (real > 0)
                sb.Append($"**No active compromise, but there is history: {real:0} genuine " +
                          $"detection(s), all remediated.** ");
            else
                sb.Append("**No evidence of an attack.** ");

            if (test > 0)
                sb.Append($"I have excluded {test:0} detection(s) that are test artefacts (EICAR and " +
                          "Microsoft's own test files) - they are logged at Severe like anything else, and counting " +
                          "them as attacks would manufacture an incident out of somebody checking that Defender works. ");

            // The caveat follows only the clean verdict, where an absence of detections could
            // otherwise be read as an absence of attack.
            if (real == 0 && active == 0)
                sb.Append("Note what this does and does not mean: it is the absence of *detections*, which is not " +
                          "the same as the absence of an attack. ");

            // These exact keys, including the channel text and case, must match what the event-log
            // read reports. Otherwise Sig returns 0 and the block summary is skipped.
            double asr = Sig("evt:Defender AV:1121");
            double net = Sig("evt:Defender AV:1126");
            // Block counts are reported in a separate paragraph from detections, so they never
            // change the yes/no lead above.
            if (asr > 0 || net > 0)
            {
                var parts = new List<string>();
                if (asr > 0) parts.Add($"blocked {asr:0} operation(s) by attack surface reduction rules");
                if (net > 0) parts.Add($"blocked {net:0} dangerous network connection(s)");
                sb.Append("Separately, the machine **" + Join(parts) + "** in the period read. Those are blocks, " +
                          "not detections - nothing was allowed to run - but they are evidence that something was tried, " +
                          "and they are worth reading as such. The detail is in the event log section. ");
            }

            sb.Append("The enforcement and event-log findings below are the other place evidence would show.");
            sb.AppendLine();
            sb.AppendLine();
            return sb.ToString();
        }

        // ── Configured-but-not-protecting ──
        // The question a system owner asks first. Everything it needs is already in `signals`.
        if ((q.Contains("configured but") && (q.Contains("not working") || q.Contains("not actually")))
            || q.Contains("not actually working") || q.Contains("false sense") || q.Contains("think are protecting")
            || q.Contains("look enabled but"))
        {
            // The branch requires at least two calls and at least one signal, because too little
            // evidence would make "nothing inert" claim more than was checked.
            if (signals.Count == 0 || calls.Count < 2)
                return string.Empty;

            var inert = new List<string>();

            // The degraded-sensor item fires on the derived flag or on either raw event signal, so
            // it still appears if only one of them was produced.
            if (Sig("edr:degraded") > 0 || Sig("evt:EDR (Sense):101") > 0 || Sig("evt:EDR (Sense):126") > 0)
                inert.Add("**The EDR sensor is onboarded but degraded** - its components are logging start failures. " +
                          "Onboarding status reads healthy while telemetry is incomplete.");

            // Both audit keys map to a single entry, so App Control appears at most once.
            if (Sig("ac:auditonly") > 0 || Sig("ac:audit") > 0)
                inert.Add("**App Control policies are loaded but in audit** - they log what they would have blocked and " +
                          "block nothing. A policy count on a dashboard cannot show this.");

            if (Sig("asr:localonly") > 0)
                inert.Add("**ASR rules set locally rather than by policy** - enforced today, gone on reimage, and " +
                          "removable by anyone with local admin.");

            if (Sig("asr:audit") > 0)
                inert.Add("**ASR rules in audit mode** - they appear configured and stop nothing.");

            if (Sig("dc:audit") > 0)
                inert.Add("**Device Control rules in audit mode** - removable media is recorded, not restricted.");

            if (Sig("fw:inboundallow") > 0)
                inert.Add("**The firewall is enabled but defaults to allowing inbound** - enabled is not the same as filtering.");

            // An empty list returns a definite negative answer here, unlike the attack branch,
            // which returns an empty string.
            if (inert.Count == 0)
                return "**I found no control that is configured but inert** - nothing here is switched on while " +
                       "doing nothing. The findings below are controls that are off or missing, which is a " +
                       "different problem.\n\n";

            var sb = new StringBuilder();
            sb.AppendLine($"**{inert.Count} control(s) are configured but are not protecting " +
                          "anything.** These are the expensive ones: every dashboard reports them as present.");
            sb.AppendLine();
            foreach (string i in inert)
                sb.AppendLine($"- {i}");
            sb.AppendLine();
            return sb.ToString();
        }

        // No phrase group matched, so nothing is added and the caller's normal answer stands.
        return string.Empty;
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null, empty or whitespace only.
    /// </summary>
    private static string Or(string? v, string fallback) =>
        string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();

    /// <summary>
    /// First sentence of a finding, for the unguided report.
    /// </summary>
    private static string FirstSentence(string? text)
    {
        // Null input becomes an empty string, which is returned unchanged.
        string t = (text ?? string.Empty).Trim();
        if (t.Length == 0) return t;

        // The first line of a correlation detail is often a list label or a rule
        // header. Skip labels for the first real sentence.
        foreach (string line in t.Split(new[] { '\n', '\r' }))
        {
            // Each line is stripped of list, emphasis and heading markers before being judged.
            string L = line.Trim().TrimStart('-', '*', '#', '_', ' ').Trim();
            // Short lines and lines ending in a colon are treated as labels and skipped. Empty
            // entries produced by splitting "\r\n" on both characters are skipped the same way.
            if (L.Length < 25 || L.EndsWith(":", StringComparison.Ordinal)) continue;
            // Returns text up to and including the first full stop followed by a space. For
            // example, "The firewall allows inbound. More text" gives "The firewall allows
            // inbound.".
            int dot = L.IndexOf(". ", StringComparison.Ordinal);
            if (dot > 0) return L[..(dot + 1)];
            // A qualifying line with no inner ". " is returned whole if it ends in a full stop. A
            // line with neither keeps the loop going.
            if (L.EndsWith(".", StringComparison.Ordinal)) return L;
        }

        // Prefer a real sentence: the first markdown line is often a heading.
        string firstLine = t.Split(new[] { '\n', '\r' })
            .FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? t;

        // With no qualifying sentence, the first non-blank line is used, cut to 160 characters
        // with "..." appended when it is longer.
        return firstLine.Length > 160 ? firstLine[..160].TrimEnd() + "..." : firstLine;
    }

    /// <summary>
    /// Builds a single bolded verdict line ending in a newline, or an empty string when no verdict
    /// should lead the answer.
    /// </summary>
    private static string BuildVerdictLead(Dalvoza.Models.Agent.AgentContext context,
        List<Dalvoza.Models.Agent.AgentToolCall> calls,
        bool hasCorrelatedFindings)
    {
        // The shape is taken from the resolved question, while the false-premise correction
        // further down receives context.Question.
        QuestionShape shape = QuestionShape.Of(ResolvedQuestion(context));

        // Whole-machine assessments keep the normal severity-ranked lead unless the
        // question asks for a verdict; targeted questions and general remediation
        // still get a verdict first.
        if (!shape.WantsVerdict && IsWholeMachineAssessment(ResolvedQuestion(context)))
            return string.Empty;

        // OrderBy is stable, so local tools keep their call order and come before the three
        // documentation tools. Local evidence is therefore preferred for the verdict whenever any
        // local call has an answer.
        string first = calls
            .OrderBy(c => IsDocumentationTool(c.ToolName) ? 1 : 0)
            .Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Answer))
            .Select(c => c.Answer)
            .FirstOrDefault();

        // For a targeted machine, local calls that returned data but no answer mean a
        // documentation answer would otherwise lead. Returning empty stops that from happening.
        if (!string.IsNullOrWhiteSpace(context.TargetMachine))
        {
            bool hasLocalValue = calls.Any(c =>
                c.Succeeded &&
                !string.IsNullOrWhiteSpace(c.Result) &&
                !IsDocumentationTool(c.ToolName));

            bool hasLocalAnswer = calls.Any(c =>
                c.Succeeded &&
                !string.IsNullOrWhiteSpace(c.Answer) &&
                !IsDocumentationTool(c.ToolName));

            if (hasLocalValue && !hasLocalAnswer)
                return string.Empty;
        }

        // With no usable answer from any call, no verdict line is produced.
        if (string.IsNullOrWhiteSpace(first))
            return string.Empty;

        string verdict = first.Trim();
        // Only a yes/no question keeps the leading yes/no of the answer.
        if (shape.Form != QuestionForm.YesNo)
            verdict = StripLeadingVerdict(verdict);

        // A user who asserts a false premise gets a one-line correction ahead of
        // the evidence.
        string correction = Correction(context.Question, verdict);
        // When a correction exists it is placed first, and the answer's leading verdict is
        // stripped again so the two do not contradict each other.
        if (correction.Length > 0)
            verdict = correction + " " + StripLeadingVerdict(verdict);

        // Flags that the one-line verdict is not the whole picture when correlated findings
        // follow.
        if (hasCorrelatedFindings)
        {
            verdict += " That is the direct answer. The findings below draw on more than one source at once, and are worth reading before you call it settled.";
        }

        // Emphasis on the verdict, which is the line the reader is meant to see first.
        return BoldLine(verdict) + Environment.NewLine;
    }

    /// <summary>
    /// Matching is exact and case-sensitive on these three tool names. Any other tool counts as a
    /// local source.
    /// </summary>
    private static bool IsDocumentationTool(string toolName) =>
        toolName is "search_knowledge_base" or "search_microsoft_learn" or "research_web";
}
