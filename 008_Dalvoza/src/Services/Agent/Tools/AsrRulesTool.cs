using System.Text;
using Dalvoza.Models;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// What Attack Surface Reduction is set to on this machine, and what DISA says it should be.
///
/// Most of these questions are really one question with a qualifier on it - "are the ASR rules
/// enabled", "too many put in audit mode" and "they've locally set one" all want the same data
/// sliced differently. So this is one tool with a narrower answer shape rather than three that
/// would nearly always agree, which would only give the model three tries at the same question.
///
/// ASR modes are not booleans. A rule can be off, watching (audit) or actually stopping something
/// (block), and a rule with no entry is unconfigured rather than off. The question "are they all
/// enabled" has to be answered in terms of Block, because Audit is the state you put a rule in to
/// *avoid* enabling it - a machine with every box ticked and the interesting ones in audit is not
/// protected.
/// </summary>
public sealed class AsrRulesTool : DefenderToolBase
{
    public override string Name => "get_asr_rules";

    public override string Description =>
        "Attack Surface Reduction rule state: which rules are in Block, Audit, Warn or not " +
        "configured, and where each setting came from.";

    public override IReadOnlyList<string> Triggers => new[]
    {
        "asr", "attack surface", "attack surface reduction", "block mode", "audit mode",
        "asr rule", "asr rules", "office child", "credential steal", "lsass", "exploit guard",
    };

    protected override AgentToolResult Execute(AgentToolRequest request, CancellationToken ct)
    {
        // Execute is synchronous, so the load is waited on here and this thread blocks until the
        // rule state is read or ct cancels it.
        var result = AsrRuleStateService.LoadAsync(request.TargetMachine, ct).GetAwaiter().GetResult();
        var rules  = result.Rules;

        // An empty list is reported as Unavailable rather than as "nothing configured". Every
        // later branch assumes at least one rule, and on a machine with no rule state at all an
        // answer would otherwise claim zero gaps.
        if (rules.Count == 0)
            return AgentToolResult.Unavailable(
                "No ASR rule state could be read. On an unmanaged machine this can be genuine, but it " +
                "can also mean the policy sources were unreadable.");

        var shape = QuestionShape.Of(request.Question);

        var citations = new[]
        {
            Cite("ASR rules", "Policy Manager + Exploit Guard registry + Get-MpPreference", $"{rules.Count} rules"),
            Cite("ASR baseline", "DISA Defender Antivirus STIG", "V-213456-V-213462, V-278647-V-278655"),
        };

        // A named rule takes precedence over every keyword route below. "Is LSASS in audit mode"
        // is answered about that rule, not with the audit list.
        var named = FindNamedRules(rules, shape);
        if (named.Count > 0)
            return DescribeRules(named, rules, citations);

        var onTopic = shape.Mentions("asr", "attack surface", "attack surface reduction", "exploit guard",
                                     "rule", "rules");

        var policyWords = shape.Mentions("locally", "local", "policy", "intune", "gpo",
                                         "group policy", "managed", "centrally",
                                         "tattoo", "tattooed", "drift");

        var auditWords  = shape.Mentions("audit mode", "in audit", "auditing", "audit only",
                                         "would have stopped", "would they have stopped", "would stop");

        var activityWords = shape.Mentions("blocked recently", "blocked lately", "false positive",
                                           "false positives", "triggered", "firing", "breaking", "broke",
                                           "has asr blocked", "what has asr blocked");
        // The order decides overlaps. A question with both a source word and an audit word gets
        // the source view, and audit beats activity. Reordering these changes which answer mixed
        // questions get.
        if (policyWords)   return DescribeBySource(rules, citations, onTopic);
        if (auditWords)    return DescribeAudit(rules, citations, onTopic);
        if (activityWords) return DescribeActivity(rules, citations, onTopic);

        // This is the fallback for anything not caught above, including off-topic questions.
        // onTopic then keeps its headline answer null.
        return DescribeBaseline(rules, result, citations, onTopic);
    }

    /// <summary>
    /// The question named a specific rule - either its plain name ("credential stealing from LSASS",
    /// "Office child processes") or its GUID. Resolving that to a single rule is the whole point of
    /// asking about it rather than about ASR in general.
    ///
    /// Matching is on the distinctive noun in the name rather than the full rule name, because people
    /// do not paste "Block credential stealing from the Windows local security authority subsystem
    /// (lsass.exe)" - they say LSASS.
    /// </summary>
    private static List<AsrRuleState> FindNamedRules(IReadOnlyList<AsrRuleState> rules, QuestionShape shape)
    {
        // When the question holds any GUID, alias matching is skipped entirely. The rule's GUID is
        // stripped of braces and lower-cased before comparing, so shape.Guids has to hold them in
        // that same form. No GUID match returns an empty list, and the question falls through to
        // the generic routes.
        if (shape.Guids.Count > 0)
            return rules.Where(r => shape.Guids.Contains(r.Guid.Trim('{', '}').ToLowerInvariant())).ToList();

        // Map the plain words people use onto a fragment that appears in the rule's name. Checked in
        // order and stopping at the first that hits, so "lsass" wins over the generic "credential"
        // which would otherwise match two rules.
        (string Term, string Fragment)[] aliases =
        {
            ("lsass", "credential stealing"),
            ("credential steal", "credential stealing"),
            ("psexec", "psexec"),
            ("wmi event", "persistence through wmi"),
            ("wmi", "psexec"),
            ("office child", "child process"),
            ("macro", "macro"),
            ("ransomware", "ransomware"),
            ("usb", "usb"),
            ("webmail", "email"),
            ("javascript", "javascript"),
            ("safe mode", "safe mode"),
            ("copy of", "copy of"),
        };

        foreach (var (term, fragment) in aliases)
        {
            // Each alias is checked against the whole question, so the list order is the priority.
            // "wmi event" has to stay above "wmi", and "lsass" above "credential steal".
            if (!shape.Mentions(term)) continue;

            var hits = rules.Where(r =>
                r.Name.Contains(fragment, StringComparison.OrdinalIgnoreCase)).ToList();

            // Only trust it when it is unambiguous - near-misses should fall through to the
            // generic answer rather than confidently describing the wrong rule.
            if (hits.Count is > 0 and <= 2) return hits;
        }

        // Empty means nothing named. The caller tests Count, so this must stay an empty list
        // rather than null.
        return new List<AsrRuleState>();
    }

    private static AgentToolResult DescribeRules(
        List<AsrRuleState>                                 named,
        IReadOnlyList<AsrRuleState>                        all,
        IReadOnlyList<Dalvoza.Models.Agent.AgentCitation> citations)
    {
        var sb = new StringBuilder();

        foreach (var r in named)
        {
            var baseline = AsrBaseline.For(r.Guid);

            sb.AppendLine($"### {r.Name}");
            sb.AppendLine($"- Rule GUID: `{r.Guid}`");
            sb.AppendLine($"- Current mode: **{r.ModeDisplay}**");
            sb.AppendLine($"- Configured by: {r.SourceDisplay} - {r.SourceDetail}");

            if (baseline is not null)
            {
                sb.AppendLine($"- DISA baseline ({baseline.StigId}) requires **{baseline.RequiredMode}**: {baseline.Rationale}");

                // This compares the display string with the baseline's mode name, so ModeDisplay
                // and RequiredMode have to use the same words, e.g. "Block" and "Audit". Any other
                // value counts as a mismatch and gets a command.
                if (!r.ModeDisplay.Equals(baseline.RequiredMode, StringComparison.OrdinalIgnoreCase))
                {
                    // A baseline of Audit maps to the AuditMode action. Every other required mode
                    // is sent as Enabled, which is the Block action.
                    var move = baseline.RequiredMode.Equals("Audit", StringComparison.OrdinalIgnoreCase)
                        ? "AuditMode" : "Enabled";
                    sb.AppendLine($"- To bring it to the baseline: `Set-MpPreference " +
                                  $"-AttackSurfaceReductionRules_Ids {r.Guid} " +
                                  $"-AttackSurfaceReductionRules_Actions {move}`");
                }
            }
            else
            {
                // With no baseline entry no command is suggested, because there is no target mode
                // to move to.
                sb.AppendLine("- The DISA baseline does not specify a mode for this rule, so its setting is " +
                              "a local judgement call rather than a compliance gap.");
            }

            if (r.HasConflict) sb.AppendLine($"- Conflict: {r.ConflictDetail}");
            if (r.HasExclusions) sb.AppendLine($"- {r.ExclusionCount} per-rule exclusion(s) are in place.");
            sb.AppendLine();
        }

        // Name the rule in the headline. Without this the answer model gets handed a count and a
        // list and has to find the sentence that is actually about the thing that was asked - it
        // did not reliably, and with enough other context it stopped trying.
        var first = named[0];
        // named[0] is safe because this method is only reached when FindNamedRules returned at
        // least one rule. An unconfigured rule has no source to name, so the sentence ends with
        // the machine instead.
        var headline = named.Count == 1
            ? $"{first.Name} is currently **{first.ModeDisplay}**" +
              (first.IsConfigured ? $", set by {first.SourceDisplay}." : " on this machine.")
            : $"{named.Count} rules match that: " +
              string.Join(", ", named.Select(r => $"{r.Name} ({r.ModeDisplay})")) + ".";

        // The footer is written after the per-rule sections, so it always comes last in the body.
        sb.AppendLine($"_Asked about {named.Count} of the {all.Count} ASR rules Windows knows about. " +
                      $"Ask about ASR generally for the full picture._");

        return AgentToolResult.Ok(
            sb.ToString(),
            named.Count == 1 ? $"{first.Name}: {first.ModeDisplay}" : $"{named.Count} rules described",
            citations,
            null,
            headline);
    }

    private static AgentToolResult DescribeBySource(
        IReadOnlyList<AsrRuleState>                        rules,
        IReadOnlyList<Dalvoza.Models.Agent.AgentCitation> citations,
        bool                                               onTopic)
    {
        // Source only means something for configured rules. local is a subset of configured, and
        // policy below is the remainder, so local + policy always equals configured.
        var configured = rules.Where(r => r.IsConfigured).ToList();
        var local      = configured.Where(r => r.IsLocalOnly).ToList();

        var sb = new StringBuilder();

        if (local.Count > 0)
        {
            sb.AppendLine($"### Set locally, not by policy ({local.Count})");
            sb.AppendLine("These are real configuration, but nothing deploys them. They do not survive " +
                          "a rebuild, they are not enforced anywhere else in the fleet, and anyone with " +
                          "local admin can remove them without leaving a policy trail.");
            foreach (var r in local.OrderBy(r => r.Name))
                sb.AppendLine($"- **{r.Name}** - {r.ModeDisplay} [{r.Guid}]");
            sb.AppendLine();
            sb.AppendLine("Move them into Intune (Endpoint security > Attack surface reduction) or " +
                          "Group Policy so the setting is owned by something other than this machine.");
            sb.AppendLine();
        }

        var policy = configured.Where(r => !r.IsLocalOnly).ToList();
        if (policy.Count > 0)
        {
            sb.AppendLine($"### Managed by policy ({policy.Count})");
            foreach (var r in policy.OrderBy(r => r.Name))
                sb.AppendLine($"- {r.Name} - {r.ModeDisplay} (source: {r.SourceDisplay})");
            sb.AppendLine();
        }

        // Where policy and Get-MpPreference disagree - tattooed or recovering. Worth naming
        // separately because the effective value is not what the source column says.
        var conflicts = rules.Where(r => r.HasConflict).ToList();
        if (conflicts.Count > 0)
        {
            sb.AppendLine($"### Policy and live state disagree ({conflicts.Count})");
            foreach (var r in conflicts)
                sb.AppendLine($"- {r.Name}: {r.ConflictDetail}");
            sb.AppendLine();
        }

        // This is phrased for the "did anyone set one locally" question. Zero configured rules
        // gets its own sentence so it does not read as "all come from policy".
        var answer = local.Count == 0
            ? (configured.Count == 0
                ? "No ASR rules are configured on this machine, by policy or locally."
                : $"None - all {configured.Count} configured ASR rules come from policy.")
            : (local.Count == 1
                ? $"One rule is configured locally rather than by policy: **{local[0].Name}** ({local[0].ModeDisplay})."
                : $"{local.Count} of the {configured.Count} configured ASR rules are set locally rather than by policy.");

        return AgentToolResult.Ok(sb.ToString(), $"{local.Count} local, {policy.Count} by policy",
                                  citations, null, onTopic ? answer : null);
    }

    private static AgentToolResult DescribeAudit(
        IReadOnlyList<AsrRuleState>                        rules,
        IReadOnlyList<Dalvoza.Models.Agent.AgentCitation> citations,
        bool                                               onTopic)
    {
        // Audit is the quiet state: the rule is live, logging everything it would have stopped,
        // and blocking nothing. A rule sitting here indefinitely is the classic "we turned it on
        // and forgot" - the console shows it enabled and no endpoint is being protected.
        var audited = rules.Where(r => r.Mode == AsrMode.Audit).ToList();

        var sb = new StringBuilder();

        if (audited.Count == 0)
        {
            sb.AppendLine("No ASR rule is in Audit mode on this machine.");
        }
        else
        {
            sb.AppendLine($"### In Audit mode ({audited.Count})");
            sb.AppendLine("Audit mode logs what a rule *would* have stopped and blocks nothing. Each of " +
                          "these is protection that is switched on in the console and is not in effect.");
            sb.AppendLine();

            foreach (var r in audited.OrderBy(r => r.Name))
            {
                var baseline = AsrBaseline.For(r.Guid);
                sb.AppendLine($"- **{r.Name}** (source: {r.SourceDisplay})");
                // Without a baseline entry there is no rationale to quote, so a fixed pointer to
                // the ASR Rules tab stands in.
                sb.AppendLine($"  - Would stop: {baseline?.Rationale ?? "behaviour covered by this rule; see the ASR Rules tab."}");
                // Rules whose baseline asks for Audit get no command. Suggesting Block for them
                // would contradict the baseline section.
                sb.AppendLine(baseline is not null && baseline.RequiredMode.Equals("Audit", StringComparison.OrdinalIgnoreCase)
                    ? "  - The DISA baseline asks for Audit here, so this is correct - it has a real " +
                      "false-positive cost and is meant to be watched rather than enforced."
                    : $"  - `Set-MpPreference -AttackSurfaceReductionRules_Ids {r.Guid} " +
                      $"-AttackSurfaceReductionRules_Actions Enabled` moves it to Block.");
            }
            sb.AppendLine();
            sb.AppendLine("What each one actually caught is in Defender AV event 1122 - ask about event " +
                          "logs to see the audited operations rather than the rule list.");
        }

        var answer = audited.Count == 0
            ? "No ASR rule is in Audit mode - nothing is being logged without being enforced."
            : $"{audited.Count} ASR rule(s) are in Audit mode, so they log what they would have stopped and " +
              $"block nothing: {string.Join(", ", audited.Take(6).Select(r => $"**{r.Name}**"))}" +
              (audited.Count > 6 ? $" and {audited.Count - 6} more" : string.Empty) +
              ". What each one actually caught is recorded as Defender AV event 1122.";

        return AgentToolResult.Ok(sb.ToString(), $"{audited.Count} in Audit", citations,
                                  null, onTopic ? answer : null);
    }

    private static AgentToolResult DescribeActivity(
        IReadOnlyList<AsrRuleState>                        rules,
        IReadOnlyList<Dalvoza.Models.Agent.AgentCitation> citations,
        bool                                               onTopic)
    {
        var blockingRules = rules.Where(r => r.Mode == AsrMode.Block).ToList();
        var auditing      = rules.Where(r => r.Mode == AsrMode.Audit).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("What ASR actually blocked is in the Defender AV event log, not in the rule state - " +
                      "event 1121 for blocks and 1122 for audited operations. The rule state below says " +
                      "which rules *can* fire.");
        sb.AppendLine();

        sb.AppendLine($"### Able to block ({blockingRules.Count})");
        foreach (var r in blockingRules.OrderBy(r => r.Name))
            sb.AppendLine($"- {r.Name} [{r.Guid}]");

        if (auditing.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"### Logging only, cannot block ({auditing.Count})");
            foreach (var r in auditing.OrderBy(r => r.Name))
                sb.AppendLine($"- {r.Name}");
        }

        sb.AppendLine();
        sb.AppendLine("### Judging a false positive");
        sb.AppendLine("Match the rule GUID in the 1121 event against this list, then look at the process " +
                      "that was blocked. Line-of-business software blocked by an Office or script rule is " +
                      "the usual genuine false positive; scope a per-rule exclusion for that path rather " +
                      "than turning the rule off, because disabling the rule removes it for everything.");

        // Ground the "has it blocked anything" half of this in the log rather than speculation,
        // so the model is not forced to say it cannot tell when the tool can.
        var blocked = DefenderStatusTool.CountRecent("Microsoft-Windows-Windows Defender/Operational", 1121, 14);
        var audited = DefenderStatusTool.CountRecent("Microsoft-Windows-Windows Defender/Operational", 1122, 14);

        // Order matters. With no Block rules, the answer says nothing was blocked before the log
        // is consulted. An unreadable log is then reported as unreadable rather than as zero.
        var answer = blockingRules.Count == 0
            ? "No ASR rule is in Block mode, so nothing has been blocked by ASR - any events are audit only."
            : !blocked.QuerySucceeded
                ? $"{blockingRules.Count} ASR rule(s) are in Block mode and can be blocking things, but I could " +
                  "not read the Defender event log to see what they actually stopped (event 1121)."
                : blocked.Count == 0
                    ? $"Nothing has been blocked by ASR in the last 14 days - {blockingRules.Count} rule(s) are in " +
                      "Block mode and none of them fired. On a machine nobody is attacking that is the " +
                      "expected result, so it is not evidence the rules are working, only that they were not " +
                      "needed." + (audited.QuerySucceeded && audited.Count > 0
                          ? $" {audited.Count} operation(s) were audited without being blocked." : string.Empty)
                    : $"ASR has blocked **{blocked.Count}{(blocked.Count >= 500 ? "+" : string.Empty)} " +
                      $"operation(s) in the last 14 days**" +
                      (blocked.LastSeenUtc.HasValue ? $", most recently {blocked.LastSeenUtc:yyyy-MM-dd HH:mm}" : string.Empty) +
                      $", across {blockingRules.Count} rule(s) in Block mode. Each block is Defender AV event " +
                      "1121 and names the rule GUID and the process, which is what tells a false positive " +
                      "from a real one.";

        return AgentToolResult.Ok(sb.ToString(), $"{blockingRules.Count} can block, {auditing.Count} audit only",
                                  citations, null, onTopic ? answer : null);
    }

    private static AgentToolResult DescribeBaseline(
        IReadOnlyList<AsrRuleState>                        rules,
        AsrRuleStateResult                                 result,
        IReadOnlyList<Dalvoza.Models.Agent.AgentCitation> citations,
        bool                                               onTopic)
    {
        var configured = rules.Where(r => r.IsConfigured).ToList();

        // Grouping uses the display string, so the "Block" lookup below depends on ModeDisplay
        // producing exactly "Block". A missing key counts as zero.
        var byMode = configured.GroupBy(r => r.ModeDisplay)
            .ToDictionary(g => g.Key, g => g.Count());

        var blocking  = byMode.TryGetValue("Block", out var b) ? b : 0;
        var conflicts = rules.Where(r => r.HasConflict).ToList();
        var sb = new StringBuilder();

        // The gap analysis writes into sb first, so the compliance verdict heads the body and the
        // raw counts follow it.
        var gaps = BuildGapAnalysis(rules, sb);

        sb.AppendLine($"Current state: {rules.Count} rules known, {configured.Count} configured, {blocking} in Block.");
        foreach (var kvp in byMode.OrderByDescending(k => k.Value))
            sb.AppendLine($"- {kvp.Key}: {kvp.Value}");

        if (conflicts.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"Policy/effective conflicts ({conflicts.Count}):");
            foreach (var r in conflicts)
                sb.AppendLine($"- {r.Name}: {r.ConflictDetail}");
        }

        sb.AppendLine();
        sb.AppendLine("Configured rules:");
        foreach (var r in configured.OrderBy(r => r.Name))
            sb.AppendLine($"- {r.Name}: {r.ModeDisplay} (source: {r.SourceDisplay}) [{r.Guid}]");

        var unconfigured = rules.Where(r => !r.IsConfigured).ToList();
        if (unconfigured.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"Not configured ({unconfigured.Count}):");
            // At most 20 unconfigured rules are listed, while the heading still carries the full
            // count.
            foreach (var r in unconfigured.Take(20))
                sb.AppendLine($"- {r.Name} [{r.Guid}]");
        }

        // A load warning is appended last so a partial read is still visible alongside the
        // results.
        if (!string.IsNullOrWhiteSpace(result.Warning))
            sb.AppendLine($"\nWarning: {result.Warning}");

        // Two distinct questions tend to arrive as this one - "is ASR OK" and "do we comply with
        // DISA" - and the count alone answers neither. State the gap in the same sentence as the
        // count, because code that ignores the on-topic answer builds its line from `observation`
        // rather than this string, and omitting the gap from the observation reads as if there was none.
        var observation = gaps.Count == 0
            ? $"{configured.Count}/{rules.Count} configured, {blocking} Block, baseline met"
            : $"{gaps.Count} rule(s) below baseline, {blocking}/{rules.Count} in Block";

        var onTopicAnswer = onTopic
            ? (gaps.Count == 0
                ? $"Every ASR rule the DISA baseline covers is already at its required setting " +
                  $"({blocking} of {rules.Count} in Block)."
                : $"{string.Join("; ", gaps.Select(g => $"**{g.Name}** should be {g.Required}"))}. " +
                  $"That is {gaps.Count} rule(s) short of the DISA baseline; {blocking} of {rules.Count} " +
                  $"are in Block already.")
            : null;

        return AgentToolResult.Ok(sb.ToString(), observation, citations, null, onTopicAnswer);
    }

    /// <summary>
    /// Works out exactly which ASR rules are below the required setting, rather than leaving
    /// the comparison to the model. The comparison needs per-rule guidance that the model
    /// does not have.
    /// </summary>
    private static List<(string Name, string Required)>
        BuildGapAnalysis(IReadOnlyList<AsrRuleState> rules, StringBuilder sb)
    {
        // Each entry holds Name, Guid, current mode and Rationale, and is unpacked in that order
        // below.
        var belowBlock = new List<(string, string, string, string)>();   // should be Block, is not
        var belowAudit = new List<(string, string, string, string)>();   // should be Audit, is not
        var correctAudit = new List<string>();
        var stricterThanBaseline = new List<string>();
        var unmapped = new List<string>();

        foreach (var r in rules)
        {
            var baseline = AsrBaseline.For(r.Guid);

            // Rules with no baseline entry are set aside. They count neither as a gap nor as
            // assessed.
            if (baseline is null)
            {
                unmapped.Add($"{r.Name} - currently {r.ModeDisplay}");
                continue;
            }

            var current = r.ModeDisplay;

            // An unconfigured rule counts as meeting the baseline only if its display text happens
            // to equal the required mode. Otherwise it is a gap like any other mismatch.
            if (current.Equals(baseline.RequiredMode, StringComparison.OrdinalIgnoreCase))
            {
                if (baseline.RequiredMode.Equals("Audit", StringComparison.OrdinalIgnoreCase))
                    correctAudit.Add(r.Name);
                continue;
            }

            if (baseline.RequiredMode.Equals("Block", StringComparison.OrdinalIgnoreCase))
            {
                belowBlock.Add((r.Name, r.Guid, current, baseline.Rationale));
                continue;
            }

            // Required to be in Audit. Anything stricter than Audit is above the baseline.
            if (current.Equals("Block", StringComparison.OrdinalIgnoreCase))
                stricterThanBaseline.Add(r.Name);
            else
                belowAudit.Add((r.Name, r.Guid, current, baseline.Rationale));
        }

        // Rules stricter than the baseline are not gaps. assessed counts every rule that has a
        // baseline entry, e.g. 19 rules with 2 unmapped gives "17 of 19".
        var gapCount    = belowBlock.Count + belowAudit.Count;
        var assessed    = rules.Count - unmapped.Count;

        if (gapCount == 0)
        {
            sb.AppendLine($"**Every rule in the DISA baseline is already at its required setting** " +
                          $"({assessed} of {rules.Count} rules assessed).");
        }
        else
        {
            sb.AppendLine($"**{gapCount} rule(s) are below the DISA baseline** " +
                          $"({assessed} of {rules.Count} rules assessed).");
        }
        sb.AppendLine();

        if (belowBlock.Count > 0)
        {
            sb.AppendLine("### Should be Block, currently not");
            foreach (var (name, guid, current, rationale) in belowBlock)
            {
                sb.AppendLine($"- **{name}** - currently {current}");
                sb.AppendLine($"  - Why: {rationale}");
                sb.AppendLine($"  - `Set-MpPreference -AttackSurfaceReductionRules_Ids {guid} " +
                              $"-AttackSurfaceReductionRules_Actions Enabled`");
            }
            sb.AppendLine();
        }

        if (belowAudit.Count > 0)
        {
            sb.AppendLine("### Should be Audit, currently not");
            foreach (var (name, guid, current, rationale) in belowAudit)
            {
                sb.AppendLine($"- **{name}** - currently {current}");
                sb.AppendLine($"  - Why: {rationale}");
                sb.AppendLine($"  - `Set-MpPreference -AttackSurfaceReductionRules_Ids {guid} " +
                              $"-AttackSurfaceReductionRules_Actions AuditMode`");
            }
            sb.AppendLine();
        }

        if (correctAudit.Count > 0)
        {
            sb.AppendLine("### Correctly in Audit - leave these alone");
            sb.AppendLine("The baseline asks for Audit rather than Block on these, because each has a "
                        + "real false-positive cost. Moving them to Block without first reviewing the "
                        + "audit events is how ASR ends up breaking line-of-business software.");
            foreach (var name in correctAudit)
                sb.AppendLine($"- {name}");
            sb.AppendLine();
        }

        if (stricterThanBaseline.Count > 0)
        {
            sb.AppendLine("### Stricter than the baseline");
            sb.AppendLine("These are in Block where the baseline only requires Audit. That is a valid "
                        + "hardening choice - worth knowing about if something legitimate starts failing.");
            foreach (var name in stricterThanBaseline)
                sb.AppendLine($"- {name}");
            sb.AppendLine();
        }

        if (unmapped.Count > 0)
        {
            sb.AppendLine("### Not covered by the DISA baseline");
            sb.AppendLine("Microsoft ships these but the STIG does not specify a required mode, so they "
                        + "are a local judgement call rather than a compliance gap.");
            foreach (var name in unmapped)
                sb.AppendLine($"- {name}");
            sb.AppendLine();
        }

        // Only the two below-baseline lists are returned, Block gaps first and then Audit gaps.
        // Correct-audit, stricter and unmapped rules appear in the text but never in the count the
        // caller reports.
        return belowBlock.Select(r => (r.Item1, "Block"))
            .Concat(belowAudit.Select(r => (r.Item1, "Audit")))
            .Select(t => (t.Item1, t.Item2)).ToList();
    }
}
