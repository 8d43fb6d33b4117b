using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>Answers Device Control questions from gathered policy state.</summary>
/// <remarks>
/// Everything here is derived from what the collectors already gathered from the
/// real machine: the configured policy groups and rules and their decoded rights,
/// the controller state and default enforcement, and the device access events.
/// Device descriptors are real VID/PID values and real instance-path identifiers,
/// and event counts are real counts - nothing is invented.
///
/// One thing is analysis rather than observation: whether a rule
/// <i>contradicts</i> another, targets a group nothing uses, or combines deny/allow
/// on the same access mask in a way that will not behave as written. The policy can
/// be perfectly valid WMI and still not mean what its author intended.
/// </remarks>
public sealed class DeviceControlTool : SnapshotToolBase
{
    public DeviceControlTool(Func<AgentMachineSnapshot> snapshot) : base(snapshot) { }

    public override string Name => "get_device_control";

    public override string Description =>
        "Device Control posture on this machine: whether it is enabled, the default " +
        "enforcement, the policy groups and the rules that reference them with decoded " +
        "access rights, and recent removable-media allow and deny events. Use for " +
        "questions about USB devices, removable storage, printers, CD/DVD, device " +
        "blocking or data exfiltration by device.";

    public override IReadOnlyList<string> Triggers { get; } =
    [
        "device control", "devicecontrol", "usb", "removable", "removable media",
        "removable storage", "mass storage", "usbstor", "thumb drive", "flash drive",
        "external drive", "vid_pid", "vid pid", "instance path", "cd/dvd", "cdrom",
        "printer control", "print blocking",
        "media blocked", "device blocked", "device denied", "exfiltration", "exfil",
        "data exfiltration", "policy group", "device policy", "device rule", "device access"
    ];

    protected override AgentToolResult Execute(AgentMachineSnapshot snap, AgentToolRequest request)
    {
        DeviceControlFacts? dc = snap.DeviceControl;

        if (dc is null)
        {
            return AgentToolResult.Unavailable(
                "Device Control data has not been collected yet. Open the Device Control page " +
                "or refresh the dashboard, then ask again.");
        }

        if (!string.IsNullOrWhiteSpace(dc.Error))
        {
            return AgentToolResult.Unavailable("Device Control could not be read: " + dc.Error);
        }

        // A collector may still carry removable-media FILE activity in this block -
        // copies and blocked copies - which describes no device at all, since neither
        // a file event nor the ASR rule carries a device identity. Device Control has
        // no answer for that: it reports what the policy *allows a device to do*,
        // never what File Activity *observed* a process do to a file. Surfacing those
        // here would put file answers under a different header with different numbers,
        // which is exactly how the two tools come to contradict each other.
        dc = WithRealEventsOnly(dc);

        // Gaps are computed once, after filtering, and then shared by every branch. Conflict,
        // audit and friction findings therefore never count the dropped file events.
        List<string> gaps = FindGaps(dc);
        // The checks below run in priority order and the first match wins. Moving a branch changes
        // which answer a question that uses several keywords receives.
        QuestionShape shape = QuestionShape.Of(request.Question);

        // Contradiction is its own question and must not be swallowed by the
        // default read-through: "do any rules contradict each other" mentions
        // "rule" and "allow", so without this it falls into rule inventory and
        // the contradiction gaps never reach the answer.
        if (shape.Mentions("contradict", "conflict", "conflicting", "overlap", "overlapping",
            "disagree", "inconsistent", "cancel each other"))
        {
            return DescribeConflicts(dc, gaps);
        }

        if (shape.Mentions("unused", "unreferenced", "orphan", "orphaned", "not referenced",
            "no effect", "redundant", "dead"))
        {
            // This is checked before the "why" branch, so "why is this group unused" gets the
            // group answer rather than the blocked-device answer.
            return DescribeUnusedGroups(dc);
        }

        if (shape.Mentions("why is", "why are", "why does", "why do", "why did", "why would",
            "why can't", "why cannot", "why still", "still blocked", "still being blocked",
            "still denied", "after i removed", "after removing", "even though", "despite"))
        {
            return DescribeWhyBlocked(dc);
        }

        // Recent activity outranks a state read: "what happened recently" mentions
        // no word a state answer would key on, so it must be checked here.
        if (shape.Mentions("blocked", "denied", "denial", "denials", "plugged", "plugged in",
            "inserted", "connected", "recently", "activity", "attempted", "which devices",
            "what devices", "who has", "actually been"))
        {
            return DescribeActivity(dc, shape);
        }

        // An open question about access decisions - "what will happen when a
        // device plugs in", "does a new device get access" - has to be answered
        // from the enforcement mode, NOT from the rule count. Observing an
        // override does not make the documented behaviour irrelevant; here the
        // reasoning question is which mode an unmatched device falls under.
        if (shape.Mentions("no rule matches", "not matched", "unmatched", "doesn't match",
            "does not match", "what happens", "default", "unknown device", "new device",
            "copy files", "copy a file", "write to", "still copy"))
        {
            return DescribeDefaultBehaviour(dc);
        }

        // "Is this actually enforcing, or only auditing" is a state question and
        // must win over the rule-inventory wording below. Routing it to an
        // inventory answer buries the one fact that matters: entries tagged
        // audit create rights records and evaluate no access.
        if (shape.Mentions("audit mode", "in audit", "actually enforcing", "really enforcing",
            "enforcing or", "audit or", "enforce or", "only auditing", "or enforcing",
            "or enforce"))
        {
            return DescribeState(dc, gaps);
        }

        if (shape.Mentions("rule", "rules", "group", "groups", "policy", "configured",
            "allow", "allowed", "permit"))
        {
            return DescribeRuleInventory(dc, gaps);
        }

        // Short words such as "on" are matched here. Whether they also fire inside longer words
        // depends on QuestionShape.Mentions, and placing this branch after the inventory branch
        // limits the damage either way.
        if (shape.Mentions("enabled", "on", "off", "audit", "enforcing", "enforce",
            "mode", "active", "working", "state"))
        {
            return DescribeState(dc, gaps);
        }

        // This is reached only when no keyword matched. An empty question therefore gets the full
        // report.
        return FullReport(dc, gaps);
    }

    /// <summary>
    /// Removes entries that carry no device identity while keeping the ones that
    /// do.
    /// </summary>
    /// <remarks>
    /// Device Control only ever reports device access - a rights mask, the asking
    /// process and a description of what was requested - so any entry without a
    /// VID/PID or device access rights is file activity that leaked in. Those
    /// belong to File Activity and ASR Posture, which report what actually
    /// happened to a file; mixing them in here is what makes the two tools
    /// disagree about the same incident.
    /// </remarks>
    private static DeviceControlFacts WithRealEventsOnly(DeviceControlFacts dc)
    {
        var allObservations = dc.Events.ToList();
        var deviceEvents = allObservations.Where(IsDeviceEvent).ToList();
        // The original instance is returned untouched when nothing was filtered, so a new object
        // is built only when at least one entry is dropped.
        if (deviceEvents.Count == allObservations.Count) { return dc; }

        // Every field except Events is copied across. Any field added to DeviceControlFacts later
        // must be added here too, or it will be lost whenever filtering happens.
        return new DeviceControlFacts
        {
            State = dc.State,
            DefaultEnforcement = dc.DefaultEnforcement,
            Groups = dc.Groups,
            Rules = dc.Rules,
            Events = deviceEvents,
            Error = dc.Error
        };
    }

    /// <summary>A real device access event carries a VID/PID or a rights mask.</summary>
    private static bool IsDeviceEvent(DeviceControlEventFact e) =>
        !string.IsNullOrWhiteSpace(e.Vid) ||
        !string.IsNullOrWhiteSpace(e.Pid) ||
        !string.IsNullOrWhiteSpace(e.GrantedAccess) ||
        !string.IsNullOrWhiteSpace(e.DeniedAccess);

    /// <summary>"Tell me everything".</summary>
    private static AgentToolResult FullReport(DeviceControlFacts dc, List<string> gaps)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"**Verdict:** {Verdict(dc, gaps)}");
        sb.AppendLine();

        AppendCurrentState(sb, dc);
        AppendPolicyCoverage(sb, dc);
        AppendEventPatterns(sb, dc);
        AppendGaps(sb, gaps);

        return Result(dc, sb.ToString(), gaps.Count, null);
    }

    /// <summary>Focused answer for an enabled/state question.</summary>
    private static AgentToolResult DescribeState(DeviceControlFacts dc, List<string> gaps)
    {
        var sb = new StringBuilder();
        AppendCurrentState(sb, dc);
        AppendGaps(sb, gaps);

        string answer;
        if (IsDisabled(dc))
        {
            // A disabled policy is reported first, even when rules and a deny default are
            // configured, because none of them apply while it is off.
            answer = $"No - Device Control is {Or(dc.State)}, so the {dc.Rules.Count} configured " +
                     "rule(s) are inert and no device is restricted.";
        }
        else if (dc.Rules.Count == 0)
        {
            // This branch is reached only when the policy is not disabled and there are no rules,
            // so the default alone decides the outcome.
            answer = "Device Control is " + Or(dc.State) + " with no rules configured" +
                     (IsDefaultDeny(dc)
                         // Default deny with no allowed target group is deliberately
                         // conservative: every controlled device is blocked until an
                         // allow rule names it.
                         ? ", and the default is deny, so controlled devices are blocked outright."
                         : ", and the default is allow, so it is enforcing nothing.");
        }
        else
        {
            answer = $"Yes - Device Control is {Or(dc.State)}" +
                     (string.IsNullOrWhiteSpace(dc.DefaultEnforcement)
                         ? ""
                         : " with default enforcement " + dc.DefaultEnforcement) +
                     $", applying {dc.Rules.Count} rule(s) across {dc.Groups.Count} group(s). " +
                     DescribeEnforcementReality(dc);
        }

        return Result(dc, sb.ToString(), gaps.Count, answer);
    }

    /// <summary>
    /// States whether the rules are actually blocking anything, or only
    /// auditing. An enabled policy whose entries are all marked Audit records
    /// every access and evaluates none of it - the single most misleading state
    /// an operator can be staring at while a device still misbehaves.
    /// </summary>
    private static string DescribeEnforcementReality(DeviceControlFacts dc)
    {
        // A rule with no entries counts as neither audit-only nor enforcing, so the two counts can
        // add up to less than the number of rules.
        int auditOnly = dc.Rules.Count(r => r.Entries.Count > 0 && r.Entries.All(e => e.IsAudit));
        int enforcing = dc.Rules.Count(r => r.Entries.Any(e => !e.IsAudit));

        // The order here matters. With enforcing at 0 and auditOnly at 0, every rule is empty, and
        // this falls through to the next check, which reports that all rules carry enforcing
        // entries.
        if (enforcing == 0 && auditOnly > 0)
        {
            return "Every rule contains only audit entries, so it is recording " +
                   "access and blocking nothing - enabled, but not enforcing.";
        }

        if (auditOnly == 0)
        {
            return "All rules carry enforcing entries.";
        }

        return $"{enforcing} rule(s) enforce and {auditOnly} only audit.";
    }

    private static AgentToolResult DescribeDefaultBehaviour(DeviceControlFacts dc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Current state:");
        sb.AppendLine($"- Device Control: {Or(dc.State)}");
        sb.AppendLine($"- Default enforcement: {Or(dc.DefaultEnforcement)}");
        sb.AppendLine();

        string answer;
        if (IsDisabled(dc))
        {
            answer = "Device Control is not enabled, so any device connects with full " +
                     "access - the default enforcement value does not apply while it is off.";
        }
        else if (IsDefaultDeny(dc))
        {
            // Say exactly this, and do not be swayed by what the installed rules
            // *look like*. A store with deny rules and no allow rules reads like
            // an explicit blocklist, but under default deny the unlisted exception
            // is the opposite: it confirms that anything the rules do not name -
            // including every newly seen device or storage instance - falls under
            // the restrictive default and is blocked.
            var allowRules = dc.Rules
                .Where(r => r.Entries.Any(e => e.IsAllow && !e.IsAudit))
                .ToList();

            answer = $"It is blocked. Default enforcement is **DefaultDeny**, so a device no " +
                     $"rule matches gets no access at all" +
                     (allowRules.Count > 0
                         ? $". Only devices matched by the {allowRules.Count} allow rule(s) are usable."
                         : ", and there are no allow rules, so nothing is usable.");

            sb.AppendLine("Devices that are explicitly allowed:");
            if (allowRules.Count == 0)
            {
                sb.AppendLine("- none - every controlled device is blocked.");
            }
            else
            {
                foreach (var r in allowRules) { sb.AppendLine($"- {DescribeRule(r)}"); }
            }
            sb.AppendLine();
        }
        else
        {
            // Any value that does not contain "Deny" lands here, including a missing default, and
            // is described as DefaultAllow.
            var denyRules = dc.Rules
                .Where(r => r.Entries.Any(e => !e.IsAllow && !e.IsAudit))
                .ToList();

            answer = $"It is permitted. Default enforcement is **DefaultAllow**, so a device no " +
                     $"rule matches gets full access" +
                     (denyRules.Count > 0
                         ? $"; only the {denyRules.Count} deny rule(s) restrict anything."
                         : ", and there are no deny rules, so nothing is restricted at all.");
        }

        AppendObservedOutcome(sb, dc);

        // A gap count of 0 is passed deliberately, so this focused answer adds no gap suffix to
        // the summary.
        return Result(dc, sb.ToString(), 0, answer);
    }

    /// <summary>
    /// Adds what the device events show the default actually did, when they say.
    /// </summary>
    /// <remarks>
    /// Observed access decisions are evidence of how the configured behaviour is
    /// being enforced, not a substitute for it. When a configured default-deny
    /// has resolved as an allow in the event log, the answer has to state both
    /// facts rather than pick one - otherwise it contradicts what an operator
    /// saw happen, with no explanation.
    /// </remarks>
    private static void AppendObservedOutcome(StringBuilder sb, DeviceControlFacts dc)
    {
        if (dc.Events.Count == 0) { return; }

        // Every event that is not denied is counted as allowed. For example, 12 events with 5
        // denied gives 7 allowed.
        int denied = dc.Events.Count(e => e.WasDenied);
        int allowed = dc.Events.Count - denied;

        sb.AppendLine($"Observed: of {dc.Events.Count} recent device events, {denied} were " +
                      $"denied and {allowed} were allowed.");
        sb.AppendLine();
    }

    /// <summary>
    /// Explains why a device is still blocked now.
    /// </summary>
    /// <remarks>
    /// "Why does Backup Exec still fail after I removed the Endpoint allow policy" is
    /// not a policy question - it is a question about what is actually enforcing
    /// right now. The dangerous wrong answer is that removing the policy removed the
    /// only rule protecting something, when in fact removing the policy is exactly
    /// what made the DEFAULT take effect.
    /// </remarks>
    private static AgentToolResult DescribeWhyBlocked(DeviceControlFacts dc)
    {
        var sb = new StringBuilder();
        AppendCurrentState(sb, dc);

        var allowRules = dc.Rules
            .Where(r => r.Entries.Any(e => e.IsAllow && !e.IsAudit)).ToList();
        var denyRules = dc.Rules
            .Where(r => r.Entries.Any(e => !e.IsAllow && !e.IsAudit)).ToList();

        string answer;
        if (IsDisabled(dc))
        {
            answer = $"Device Control is {Or(dc.State)}, so it is not what is blocking the " +
                     "device. Something else is - check the removable-media ASR rule, a " +
                     "BitLocker removable-media policy, or the drive's own permissions.";
        }
        else if (IsDefaultDeny(dc) && allowRules.Count == 0)
        {
            answer = "Removing the policy is **why** it is blocked, not something that should " +
                     $"have stopped it. Device Control is still {Or(dc.State)} with default " +
                     "enforcement **DefaultDeny**, and there are now no rules at all. The policy " +
                     "was what *allowed* those devices; deny-by-default is what blocks them, and " +
                     "it is still on. With no allow rules left, every controlled device is denied.";

            sb.AppendLine("What to do:");
            sb.AppendLine("- Either turn Device Control off, if it is not meant to be enforcing:");
            sb.AppendLine();
            sb.AppendLine("```powershell");
            sb.AppendLine("Set-MpPreference -EnableDeviceControl Disabled");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("- Or put the allow rules back, if deny-by-default is intended. " +
                          "Re-deploying the policy restores the allowlist that was removed with it.");
            sb.AppendLine();
        }
        else if (IsDefaultDeny(dc))
        {
            answer = $"Default enforcement is **DefaultDeny**, so a device is blocked unless one " +
                     $"of the {allowRules.Count} allow rule(s) matches it. If this device is still " +
                     "blocked, it is not matched by any of them - compare its VID, PID and " +
                     "instance path against the group descriptors below.";
        }
        else if (denyRules.Count > 0)
        {
            answer = $"Default enforcement is **DefaultAllow**, so only an explicit deny can block " +
                     $"it - and {denyRules.Count} deny rule(s) are still configured. The policy you " +
                     "removed is not the one denying this device; one of these is.";
        }
        else
        {
            answer = "Device Control is enabled with **DefaultAllow** and no deny rules, so it is " +
                     "not blocking anything. Whatever is stopping the device is elsewhere - the " +
                     "removable-media ASR rule, a BitLocker removable-media policy, or the drive's " +
                     "own permissions.";
        }

        // Ask about recency as well as kind, and say what the evidence is worth.
        // "Still denied" is exactly wrong when the last denial is weeks old and
        // the count is from before the policy change - recency is what separates
        // "happening again" from "history that looks current because nobody has
        // retried".
        AppendDenialRecency(sb, dc);

        AppendEventPatterns(sb, dc);

        return Result(dc, sb.ToString(), 0, answer);
    }

    /// <summary>How old the denial evidence is, so "still denied" can be checked.</summary>
    private static void AppendDenialRecency(StringBuilder sb, DeviceControlFacts dc)
    {
        var denials = dc.Events.Where(e => e.WasDenied).ToList();
        if (denials.Count == 0) { return; }

        // Newest and oldest are taken only from denials. The allowed events do not move the
        // evidence window.
        var newest = denials.Max(e => e.Timestamp);
        var oldest = denials.Min(e => e.Timestamp);
        // The age is measured against local time and rounded to whole days. A denial from 6.6 days
        // ago rounds to 7 and is reported as stale.
        var ageDays = (int)Math.Round((DateTime.Now - newest).TotalDays);

        sb.AppendLine($"Evidence age: the {denials.Count} denial(s) on record run from " +
                      $"{oldest:yyyy-MM-dd} to {newest:yyyy-MM-dd}.");

        // Seven days is the cut-off: an age of 7 or more is called historical, and anything below
        // is called current.
        sb.AppendLine(ageDays >= 7
            ? $"The most recent is {ageDays} day(s) old, so these do not show what happens today. " +
              "Plug the device in again and re-ask - a fresh denial confirms it, and no new " +
              "event means nothing has retried."
            : "The most recent is within the last week, so this is current behaviour.");
        sb.AppendLine();
    }

    private static AgentToolResult DescribeRuleInventory(DeviceControlFacts dc, List<string> gaps)
    {
        var sb = new StringBuilder();
        AppendPolicyCoverage(sb, dc);

        // This counts rules with any non-audit entry, allow or deny alike.
        int allowRules = dc.Rules.Count(r => r.Entries.Any(e => !e.IsAudit));
        string answer = dc.Rules.Count == 0
            ? "No Device Control rules are configured."
            : $"There are {dc.Rules.Count} rule(s) across {dc.Groups.Count} group(s); " +
              $"{allowRules} of them enforce rather than only audit. " + SummariseIntent(dc);

        return Result(dc, sb.ToString(), gaps.Count, answer);
    }

    private static string SummariseIntent(DeviceControlFacts dc)
    {
        int allow = dc.Rules.Count(r => r.Entries.Any(e => e.IsAllow && !e.IsAudit));
        int deny = dc.Rules.Count(r => r.Entries.Any(e => !e.IsAllow && !e.IsAudit));

        // Audit-only and empty rules count toward neither side, so a store made up entirely of
        // them reaches the final mixed message with "0 allow and 0 deny".
        if (allow > 0 && deny == 0)
        {
            return IsDefaultDeny(dc)
                ? "They are all allow rules on top of a deny-by-default policy, which is an allowlist."
                : "They are all allow rules on top of an allow-by-default policy, which restricts nothing.";
        }

        if (deny > 0 && allow == 0)
        {
            return "They are all deny rules, which is a blocklist - anything not named stays permitted.";
        }

        return $"{allow} allow and {deny} deny, so the effective result depends on which matches first.";
    }

    private static AgentToolResult DescribeUnusedGroups(DeviceControlFacts dc)
    {
        // A group counts as used if any rule includes or excludes it. Exclusion alone is enough to
        // keep it off this list.
        List<DeviceControlGroupFact> unused = dc.Groups
            .Where(g => dc.Rules.All(r =>
                !r.IncludedGroupIds.Contains(g.Id) && !r.ExcludedGroupIds.Contains(g.Id)))
            .ToList();

        var sb = new StringBuilder();

        string answer;
        if (unused.Count == 0)
        {
            sb.AppendLine("Every configured group is referenced by at least one rule:");
            foreach (DeviceControlGroupFact g in dc.Groups)
            {
                List<string> refs = dc.Rules
                    .Where(r => r.IncludedGroupIds.Contains(g.Id))
                    .Select(NameOf)
                    .ToList();
                // A group reaches this point referenced only by exclusions when no rule includes
                // it, and the text says so instead of listing an empty set of rules.
                sb.AppendLine($"- `{g.Id}` - referenced by " +
                              (refs.Count == 0 ? "an exclusion only" : string.Join(", ", refs)));
            }
        }
        else
        {
            sb.AppendLine("Groups no rule references:");
            foreach (DeviceControlGroupFact g in unused)
            {
                sb.AppendLine($"- `{g.Id}`" +
                              (string.IsNullOrWhiteSpace(g.MatchType) ? "" : $" [{g.MatchType}]"));
                if (g.Descriptors.Count > 0)
                {
                    // Only the first three descriptors are shown for each group, with no note of
                    // how many were left out.
                    sb.AppendLine($"  Matches: {string.Join("; ", g.Descriptors.Take(3))}");
                }
            }
        }

        sb.AppendLine();
        answer = unused.Count == 0
            ? $"No - all {dc.Groups.Count} group(s) are referenced by at least one rule."
            : $"Yes - {unused.Count} of {dc.Groups.Count} group(s) are not referenced by any rule, " +
              "so they describe hardware the policy never acts on.";

        return Result(dc, sb.ToString(), unused.Count, answer);
    }

    private static AgentToolResult DescribeConflicts(DeviceControlFacts dc, List<string> gaps)
    {
        // Conflicts are recovered from the gap text by keyword, so they depend on the exact
        // wording FindGaps writes. Rewording those messages changes what this branch finds.
        List<string> conflicts = gaps.Where(g =>
            g.Contains("contradict", StringComparison.OrdinalIgnoreCase) ||
            g.Contains("overlapping", StringComparison.OrdinalIgnoreCase)).ToList();

        var sb = new StringBuilder();

        string answer;
        if (conflicts.Count == 0)
        {
            sb.AppendLine("No group is targeted by rules that disagree. Rule-to-group mapping:");
            foreach (DeviceControlGroupFact g in dc.Groups)
            {
                List<DeviceControlRuleFact> refs = dc.Rules
                    .Where(r => r.IncludedGroupIds.Contains(g.Id)).ToList();
                sb.AppendLine($"- `{g.Id}`: " +
                              (refs.Count == 0 ? "no rules" : string.Join(", ", refs.Select(NameOf))));
            }
        }
        else
        {
            foreach (string c in conflicts) { sb.AppendLine($"- {c}"); }
        }
        sb.AppendLine();

        // Direct contradictions outrank overlaps in the answer. Any single contradiction makes the
        // reply "Yes", even if the rest are only overlaps.
        int direct = conflicts.Count(c => c.Contains("contradict", StringComparison.OrdinalIgnoreCase));
        answer = conflicts.Count == 0
            ? "No - no group is targeted by rules that allow and deny the same access."
            : direct > 0
                ? $"Yes - {direct} group(s) are targeted by rules that directly contradict each other, " +
                  "so the effective behaviour depends on evaluation order rather than on intent."
                : $"Not directly, but {conflicts.Count} group(s) are targeted by overlapping rules, " +
                  "so one change would make the effective policy ambiguous.";

        return Result(dc, sb.ToString(), conflicts.Count, answer);
    }

    private static AgentToolResult DescribeActivity(DeviceControlFacts dc, QuestionShape shape)
    {
        var sb = new StringBuilder();
        AppendEventPatterns(sb, dc);

        List<string> puzzling = FindAllowedButDenied(dc);
        string answer;

        if (puzzling.Count > 0)
        {
            sb.AppendLine("Rules that do not appear to be matching:");
            foreach (string p in puzzling) { sb.AppendLine($"- {p}"); }
            sb.AppendLine();
        }

        if (dc.Events.Count == 0)
        {
            answer = "No device access events have been recorded, so no removable device " +
                     "has been blocked or allowed in the window read.";
        }
        else
        {
            // Events are grouped by DeviceKey without regard to case, so keys that differ only in
            // case are treated as one device.
            var devices = dc.Events
                .GroupBy(e => e.DeviceKey, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var withDenials = devices.Where(g => g.Any(e => e.WasDenied)).ToList();
            int deniedCount = dc.Events.Count(e => e.WasDenied);

            if (shape.Mentions("which devices", "what devices", "which usb", "what usb", "plugged",
                "plugged in", "inserted", "connected", "actually been", "list"))
            {
                // Events is non-empty in this branch, so devices has at least one group and the
                // zero-count wording is never reached from here.
                answer = devices.Count == 0
                    ? "No device access has been recorded on this machine."
                    : $"{devices.Count} device(s) appear in the {dc.Events.Count} recent device " +
                      "events: " +
                      string.Join(", ", devices
                          .OrderByDescending(g => g.Count())
                          .Take(6)
                          .Select(g =>
                          {
                              int denied = g.Count(e => e.WasDenied);
                              int allowed = g.Count() - denied;
                              // A device with no allowed events is labelled "never allowed" rather
                              // than "0 allowed", which matches the wording FindAllowedButDenied
                              // uses.
                              return $"{g.Key} ({(allowed == 0 ? $"{denied} denied, never allowed" : $"{allowed} allowed, {denied} denied")})";
                          })) +
                      (devices.All(g => g.All(e => e.WasDenied)) ? ". None of them was ever granted access." : ".");
            }
            else
            {
                answer = withDenials.Count == 0
                    ? $"No - {devices.Count} device(s) were seen across {dc.Events.Count} events and " +
                      "none was denied."
                    : $"Yes - {deniedCount} of {dc.Events.Count} recent events were denials, across " +
                      $"{withDenials.Count} device(s): " +
                      string.Join(", ", withDenials
                          .OrderByDescending(g => g.Count(e => e.WasDenied))
                          .Take(4)
                          .Select(g => $"{g.Key} ({g.Count(e => e.WasDenied)}×)")) + ".";
            }

            if (puzzling.Count > 0)
            {
                // The puzzling count is the number of rule and device pairs found. A device
                // matched by two allow rules is counted twice.
                answer += $" {puzzling.Count} of these are covered by an allow rule and were " +
                          "denied anyway, which means the rule is not matching the device.";
            }
        }

        return Result(dc, sb.ToString(), puzzling.Count, answer);
    }

    /// <summary>
    /// Denied devices named by a live allow rule - in its name or in the descriptors
    /// of the groups it includes - that were never allowed.
    /// </summary>
    private static List<string> FindAllowedButDenied(DeviceControlFacts dc)
    {
        var findings = new List<string>();

        var deniedByDevice = dc.Events
            .Where(e => e.WasDenied)
            .GroupBy(e => e.DeviceKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        if (deniedByDevice.Count == 0) { return findings; }

        foreach (DeviceControlRuleFact rule in dc.Rules)
        {
            if (!rule.Entries.Any(e => e.IsAllow && !e.IsAudit)) { continue; }

            // The rule name and its included groups' descriptors are joined into one text, and a
            // device key counts as covered if it appears anywhere in that text as a
            // case-insensitive substring. This is text matching, not real descriptor evaluation.
            string ruleText = rule.Name + " " + string.Join(" ", dc.Groups
                .Where(g => rule.IncludedGroupIds.Contains(g.Id))
                .SelectMany(g => g.Descriptors));

            foreach (KeyValuePair<string, int> match in deniedByDevice)
            {
                // A blank device key is skipped, because an empty string is contained in every
                // text and would match every rule.
                if (string.IsNullOrWhiteSpace(match.Key) ||
                    !ruleText.Contains(match.Key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A device that was allowed even once is excluded. Only devices that were denied
                // every time are reported.
                if (dc.Events.Any(e => !e.WasDenied && string.Equals(e.DeviceKey, match.Key,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                findings.Add(
                    $"Rule {NameOf(rule)} allows device `{match.Key}`, but that device was " +
                    $"denied {match.Value} time(s) and never allowed. The rule is not matching " +
                    "it - check that the group descriptor uses the identifier the device " +
                    "actually reports.");
            }
        }

        return findings;
    }

    // ------------------------------------------------------------------
    // Result assembly
    // ------------------------------------------------------------------

    private static AgentToolResult Result(DeviceControlFacts dc, string content, int gapCount, string? answer)
    {
        // For example, this reads "Enabled (DefaultDeny), 2 groups, 5 rules, 14 events, 3 gap(s)".
        // The gap part is left out when the count is 0.
        string summary = Or(dc.State) +
                         (string.IsNullOrWhiteSpace(dc.DefaultEnforcement)
                             ? "" : " (" + dc.DefaultEnforcement + ")") +
                         $", {dc.Groups.Count} groups, {dc.Rules.Count} rules, {dc.Events.Count} events" +
                         (gapCount > 0 ? $", {gapCount} gap(s)" : "");

        return AgentToolResult.Ok(
            content,
            summary,
            new[]
            {
                Cite("Device Control policy", "Defender Device Control policy store",
                    $"{dc.Groups.Count} groups, {dc.Rules.Count} rules"),
                Cite("Device Control state", "Get-MpComputerStatus",
                    Or(dc.State) + ", default " + Or(dc.DefaultEnforcement)),
                Cite("Device access events", "Microsoft-Windows-Windows Defender/Operational",
                    $"{dc.Events.Count} recent events")
            },
            answer: answer);
    }

    private static void AppendCurrentState(StringBuilder sb, DeviceControlFacts dc)
    {
        sb.AppendLine("Current state:");
        sb.AppendLine($"- Device Control: {Or(dc.State)}");
        // Neither hint is added when the default is missing or matches neither keyword. Deny is
        // tested first, so a value containing both keywords reads as deny.
        sb.AppendLine($"- Default enforcement: {Or(dc.DefaultEnforcement)}" +
                      (IsDefaultDeny(dc) ? " - anything no rule allows is blocked"
                       : IsDefaultAllow(dc) ? " - anything no rule denies is permitted" : ""));
        sb.AppendLine($"- Policy groups: {dc.Groups.Count}");
        sb.AppendLine($"- Policy rules: {dc.Rules.Count}");
        sb.AppendLine($"- Recent events: {dc.Events.Count}");
        sb.AppendLine();
    }

    private static void AppendPolicyCoverage(StringBuilder sb, DeviceControlFacts dc)
    {
        if (dc.Groups.Count == 0 && dc.Rules.Count == 0)
        {
            sb.AppendLine("Policy coverage: no groups or rules are configured.");
            sb.AppendLine(IsDefaultDeny(dc)
                ? "With default deny and no allow rules, every controlled device class is blocked. " +
                  "That is a working configuration only if nothing is meant to be usable."
                : "With no rules, Device Control is enabled but enforcing nothing.");
            sb.AppendLine();
            return;
        }

        sb.AppendLine("Policy coverage:");

        foreach (DeviceControlGroupFact g in dc.Groups)
        {
            // Three descriptors are shown. For example, 5 descriptors print the first three
            // followed by "(+2 more)".
            string descriptors = g.Descriptors.Count > 0
                ? string.Join("; ", g.Descriptors.Take(3)) +
                  (g.Descriptors.Count > 3 ? $" (+{g.Descriptors.Count - 3} more)" : "")
                : "(no descriptors)";

            sb.AppendLine($"- Group `{g.Id}`" +
                          (string.IsNullOrWhiteSpace(g.MatchType) ? "" : $" [{g.MatchType}]"));
            sb.AppendLine($"  Matches: {descriptors}");

            var refs = dc.Rules.Where(r => r.IncludedGroupIds.Contains(g.Id)).ToList();
            if (refs.Count == 0)
            {
                sb.AppendLine("  Rules: none reference this group, so it has no effect.");
            }
            else
            {
                foreach (DeviceControlRuleFact r in refs)
                {
                    sb.AppendLine($"  - {DescribeRule(r)}");
                }
            }
        }

        // Rules pointing at a group that does not exist are dead configuration.
        foreach (DeviceControlRuleFact r in dc.Rules.Where(r =>
                     r.IncludedGroupIds.Count == 0 ||
                     r.IncludedGroupIds.All(id => dc.Groups.All(g => g.Id != id))))
        {
            sb.AppendLine($"- Rule {DescribeRule(r)} references no group that exists here.");
        }

        sb.AppendLine();
    }

    /// <summary>One line per rule, with its targets and decoded rights.</summary>
    private static string DescribeRule(DeviceControlRuleFact r)
    {
        string name = string.IsNullOrWhiteSpace(r.Name) ? "(unnamed)" : r.Name;

        var entries = r.Entries.Count == 0
            ? "no entries"
            : string.Join("; ", r.Entries
                .GroupBy(e => e.Type, StringComparer.OrdinalIgnoreCase)
                .Select(grp =>
                {
                    // Entries are grouped by type without regard to case, and only the first
                    // non-blank decoded mask in each group is shown. Other masks of the same type
                    // are not shown.
                    string? decoded = grp
                        .Select(e => e.AccessMaskDecoded)
                        .Where(d => !string.IsNullOrWhiteSpace(d))
                        .Distinct()
                        .FirstOrDefault();

                    return !string.IsNullOrWhiteSpace(decoded)
                        ? $"{grp.Key}: {decoded}"
                        : grp.Key;
                }));

        string exclusions = r.ExcludedGroupIds.Count > 0
            ? $", excluding {r.ExcludedGroupIds.Count} group(s)"
            : "";

        // For example: "USB allow" [id] - Allow: Read, Write, excluding 1 group(s).
        return $"\"{name}\" [{r.Id}] - {entries}{exclusions}";
    }

    private static void AppendEventPatterns(StringBuilder sb, DeviceControlFacts dc)
    {
        if (dc.Events.Count == 0)
        {
            sb.AppendLine("Recent activity: no device access events recorded.");
            sb.AppendLine();
            return;
        }

        sb.AppendLine("Recent event patterns:");

        // Sample is the first event in each device's group, so the instance path and access text
        // shown come from that one event and not from the others.
        var devices = dc.Events
            .GroupBy(e => e.DeviceKey, StringComparer.OrdinalIgnoreCase)
            .Select(grp => new
            {
                Device    = grp.Key,
                Denied    = grp.Count(e => e.WasDenied),
                Allowed   = grp.Count(e => !e.WasDenied),
                First     = grp.Min(e => e.Timestamp),
                Last      = grp.Max(e => e.Timestamp),
                Sample    = grp.First()
            })
            .OrderByDescending(d => d.Denied + d.Allowed)
            .ToList();

        // Devices are ordered by total events, and only the first ten are printed, with a count of
        // the rest.
        foreach (var d in devices.Take(10))
        {
            string instance = string.IsNullOrWhiteSpace(d.Sample.InstancePathId)
                ? "" : " (" + Shorten(d.Sample.InstancePathId) + ")";

            sb.AppendLine($"- {d.Device}{instance}: {d.Denied} denied, " +
                          $"{d.Allowed} allowed" +
                          $" between {d.First:yyyy-MM-dd HH:mm} and {d.Last:yyyy-MM-dd HH:mm}");

            // When a device has any denial, its sample's denied access is shown, even if the
            // sample itself was an allowed event, in which case the line may be blank and is
            // skipped.
            string access = d.Denied > 0 ? d.Sample.DeniedAccess : d.Sample.GrantedAccess;
            if (!string.IsNullOrWhiteSpace(access))
            {
                sb.AppendLine($"  Access: {access}");
            }
        }

        if (devices.Count > 10)
        {
            sb.AppendLine($"  … and {devices.Count - 10} more device(s)");
        }

        sb.AppendLine();
    }

    private static void AppendGaps(StringBuilder sb, List<string> gaps)
    {
        if (gaps.Count == 0)
        {
            sb.AppendLine("No conflicting rules, repeated denials or unrestricted allows were found.");
            return;
        }

        sb.AppendLine("Critical gaps:");
        foreach (string g in gaps) { sb.AppendLine($"- {g}"); }
    }

    /// <summary>
    /// Real problems in the policy, derived from its configured content.
    /// </summary>
    private static List<string> FindGaps(DeviceControlFacts dc)
    {
        var gaps = new List<string>();

        // When the policy is disabled, this is the only gap reported. Conflicts, audit findings
        // and denials are not evaluated, because nothing applies.
        if (IsDisabled(dc))
        {
            gaps.Add("Device Control is **not enabled**, so none of the rules below are being " +
                     "applied. Every configured group and rule is inert until it is turned on.");
            return gaps;
        }

        // A group targeted by a deny rule AND an allow rule at the same time.
        foreach (DeviceControlGroupFact g in dc.Groups)
        {
            var refs = dc.Rules.Where(r => r.IncludedGroupIds.Contains(g.Id)).ToList();
            // A conflict needs at least two rules that include the group. Exclusions do not count
            // here.
            if (refs.Count < 2) { continue; }

            // A conflict is two rules that actually disagree. A rule with only
            // audit entries enforces nothing and cannot conflict.
            var enabled = refs.Where(r => r.Entries.Any(e => !e.IsAudit)).ToList();
            var allows = enabled.Where(r => r.Entries.Any(e => e.IsAllow && !e.IsAudit)).ToList();
            var denies = enabled.Where(r => r.Entries.Any(e => !e.IsAllow && !e.IsAudit)).ToList();

            if (allows.Count > 0 && denies.Count > 0)
            {
                gaps.Add(
                    $"Group `{g.Id}` is targeted by rules that **contradict each other** - " +
                    $"{string.Join(", ", allows.Select(NameOf))} allow while " +
                    $"{string.Join(", ", denies.Select(NameOf))} deny. The result depends on " +
                    "evaluation order, not on intent.");
            }
            else if (refs.Count > 1)
            {
                gaps.Add(
                    $"Group `{g.Id}` is targeted by {refs.Count} overlapping rules " +
                    $"({string.Join(", ", refs.Select(NameOf))}). They do not conflict, but " +
                    "only one needs to change for the effective policy to become unclear.");
            }
        }

        // Enabled, but enforcing nothing.
        var auditOnly = dc.Rules
            .Where(r => r.Entries.Count > 0 && r.Entries.All(e => e.IsAudit))
            .ToList();

        if (auditOnly.Count > 0)
        {
            gaps.Add(
                $"{auditOnly.Count} rule(s) contain only audit entries " +
                $"({string.Join(", ", auditOnly.Take(4).Select(NameOf))}" +
                $"{(auditOnly.Count > 4 ? ", …" : "")}) - they record access but block nothing.");
        }

        // An ALLOW rule keyed only on hardware IDs is a data-exfiltration
        // exception: a cloned or emulated device reporting the same VID/PID
        // inherits it.
        foreach (DeviceControlRuleFact r in dc.Rules)
        {
            // Only the first enforcing allow entry that grants read and write is needed. One such
            // entry is enough to flag the rule.
            DeviceControlEntryFact? allowEntry = r.Entries.FirstOrDefault(e =>
                e.IsAllow && !e.IsAudit && GrantsReadAndWrite(e));
            if (allowEntry is null) { continue; }

            var descriptors = dc.Groups
                .Where(g => r.IncludedGroupIds.Contains(g.Id))
                .SelectMany(g => g.Descriptors)
                .ToList();

            // Any descriptor containing "VID" or "PID" anywhere triggers this, even if the group
            // also has other descriptors.
            if (descriptors.Any(d => d.Contains("VID", StringComparison.OrdinalIgnoreCase) ||
                                     d.Contains("PID", StringComparison.OrdinalIgnoreCase)))
            {
                gaps.Add(
                    $"Rule {NameOf(r)} grants read and write to devices matched only by hardware " +
                    "ID. Any device reporting the same VID/PID gets the same access, which is a " +
                    "data-exfiltration path rather than a device-specific exception.");
            }
        }

        // Repeated denials to the same device are user friction worth surfacing.
        var repeated = dc.Events
            .Where(e => e.WasDenied)
            .GroupBy(e => e.DeviceKey, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= 5);

        foreach (var g in repeated)
        {
            gaps.Add($"Device {g.Key} was denied {g.Count()} times. Repeated denial of the same " +
                     "device is user friction: either it should be allowed, or the user needs to " +
                     "be told why it never will be.");
        }

        // Denied events whose device is covered by a live allow rule.
        gaps.AddRange(FindAllowedButDenied(dc));

        // Default allow with nothing else configured is an empty policy.
        if (IsDefaultAllow(dc) && dc.Rules.Count == 0)
        {
            gaps.Add("Default enforcement is allow and no rules are configured, so Device Control " +
                     "is enabled but permitting everything.");
        }

        return gaps;
    }

    private static string Verdict(DeviceControlFacts dc, List<string> gaps)
    {
        if (IsDisabled(dc))
        {
            return "**Not enforcing** - Device Control is not enabled, so no device is restricted.";
        }

        if (dc.Rules.Count == 0)
        {
            return IsDefaultDeny(dc)
                ? "**Restrictive** - default deny with no allow rules, so controlled devices are blocked outright."
                : "**Not enforcing** - enabled, but with no rules and a permissive default.";
        }

        // The verdict counts contradiction and friction by searching for keywords in the gap text,
        // so it is tied to the wording of the gap messages in FindGaps.
        int conflicts = gaps.Count(g => g.Contains("contradict", StringComparison.OrdinalIgnoreCase));
        int friction  = gaps.Count(g => g.Contains("friction", StringComparison.OrdinalIgnoreCase));

        // A contradiction outranks everything else, then no gaps, then friction. A policy with
        // both contradictions and friction is reported only as contradictory.
        return conflicts > 0
            ? "**Needs attention** - the policy is active but contains contradictory rules, " +
              "so its effective behaviour is not what it appears to be."
            : gaps.Count == 0
                ? "**Good** - enabled, enforcing, with no conflicting rules or repeated denials."
                : friction > 0
                    ? "**Fair** - enforcing as configured, but users are repeatedly hitting denials."
                    : "**Fair** - enforcing, with gaps worth closing.";
    }

    /// <summary>
    /// Whether the entry's rights name both read and write.
    /// </summary>
    /// <remarks>
    /// Reads the stored mask number in preference to its decoded text: device
    /// read and write, or file read and write, both count.
    /// </remarks>
    private static bool GrantsReadAndWrite(DeviceControlEntryFact e)
    {
        // The numeric mask wins whenever it is present, so the decoded text is consulted only when
        // the mask is null. The two can disagree, and if they do, the number decides.
        if (e.AccessMask is ulong mask)
        {
            // A mask counts as read-and-write when either bit pair is fully set: 0x03 and 0x18
            // both qualify, while 0x09 does not, because it sets one bit from each pair and
            // completes neither.
            return (mask & 0x01) != 0 && (mask & 0x02) != 0 ||
                   (mask & 0x08) != 0 && (mask & 0x10) != 0;
        }

        // With no mask and no decoded text, the check runs on an empty string, so the result is
        // false and the rule is never flagged.
        string text = e.AccessMaskDecoded ?? "";
        return text.Contains("Read", StringComparison.OrdinalIgnoreCase) &&
               text.Contains("Write", StringComparison.OrdinalIgnoreCase);
    }

    private static string NameOf(DeviceControlRuleFact r) =>
        string.IsNullOrWhiteSpace(r.Name) ? "`" + r.Id + "`" : "\"" + r.Name + "\"";

    /// <summary>
    /// A null or blank state counts as not disabled, so the rest of the tool treats an unreadable
    /// state as enabled. "Disabled" matches as a substring anywhere in the state, while "Off" and
    /// "0" must match the whole value.
    /// </summary>
    private static bool IsDisabled(DeviceControlFacts dc) =>
        !string.IsNullOrWhiteSpace(dc.State) &&
        (dc.State.Contains("Disabled", StringComparison.OrdinalIgnoreCase)
         || dc.State.Equals("Off", StringComparison.OrdinalIgnoreCase)
         || dc.State.Equals("0", StringComparison.Ordinal));

    /// <summary>
    /// This is a substring test, so any value containing "Deny" counts. A null or unrecognised
    /// value makes both this and IsDefaultAllow false, and callers then fall through to their
    /// allow-side branch.
    /// </summary>
    private static bool IsDefaultDeny(DeviceControlFacts dc) =>
        dc.DefaultEnforcement?.Contains("Deny", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsDefaultAllow(DeviceControlFacts dc) =>
        dc.DefaultEnforcement?.Contains("Allow", StringComparison.OrdinalIgnoreCase) == true;

    private static string Shorten(string path) =>
        path.Length > 64 ? path[..61].TrimEnd('\\', '&') + "…" : path;
}
