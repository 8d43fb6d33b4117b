/*
 * Builds the App Control answer an agent tool returns, working only from a captured machine
 * snapshot. Execute first rejects missing or errored data, then works out gaps, recommendations
 * and a verdict, and sends specific questions to one of several Describe methods before falling
 * back to a full report. Each Describe method builds a detail text plus a short direct answer and
 * returns both through AcResult, which attaches the same pair of citations. The full report is
 * built from the Append helpers in a fixed order and carries a direct answer from BuildAnswer when
 * the question is one it recognises. Small predicates such as Has, IsAudit and UnsignedEnforced
 * are shared by all of these paths.
 */
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Answers questions about Windows Defender Application Control (WDAC) from
/// the snapshot's <c>AppControlFacts</c> - the same evidence the dashboard's
/// App Control page draws on. Works from the snapshot alone, no live call.
/// </summary>
public sealed class AppControlTool : SnapshotToolBase
{
    /// <summary>
    /// Takes a function that yields the snapshot and passes it to SnapshotToolBase; this class
    /// holds no state of its own, so every answer is rebuilt from whatever snapshot Execute
    /// receives.
    /// </summary>
    public AppControlTool(Func<AgentMachineSnapshot> snapshot) : base(snapshot) { }

    public override string Name => "get_app_control";
    public override string Description =>
        "Windows Defender Application Control (WDAC) posture on this machine: active policies, whether each is enforced or in audit mode, signed vs unsigned, base vs supplemental, file rule and signer counts, and code integrity state.";

    /// <summary>
    /// A new array is built on every read. Several of these phrases are tested again inside Execute
    /// and BuildAnswer, so adding a phrase here does not by itself route it to a targeted answer.
    /// </summary>
    public override IReadOnlyList<string> Triggers => new[]
    {
        "app control", "application control", "wdac", "code integrity", "codeintegrity",
        "ci policy", "cip", "allow list", "allowlist", "supplemental policy",
        "base policy", "smart app control", "hvci", "device guard", "umci",
        "signed policy", "audit mode policy", "ci", "kmci", "kernel mode code integrity", "user mode code integrity",
        "memory integrity", "core isolation", "virtualisation based security",
        "virtualization based security", "vbs", "credential guard", "ci enforced",
        "ci state", "integrity state", "supplemental", "base and supplemental",
        "blocking the most", "blocks the most"
    };

    /// <summary>
    /// Gaps are computed before Recommend and Judge because both take them as input. All three run
    /// before routing, even though the targeted branches below use none of their results.
    /// </summary>
    protected override AgentToolResult Execute(AgentMachineSnapshot snap, AgentToolRequest request)
    {
        var ac = snap.AppControl;
        // A null AppControl means nothing was collected yet. This check must stay first, because
        // every later line dereferences ac.
        if (ac is null)
            return AgentToolResult.Unavailable(
                "App Control data has not been collected yet. Open the App Control page or refresh the dashboard, then ask again.");

        // Checked only after the null test; a non-blank Error string ends the call even if the
        // other fields hold values.
        if (!string.IsNullOrWhiteSpace(ac.Error))
            return AgentToolResult.Unavailable($"App Control could not be read: {ac.Error}");

        var gaps = FindGaps(ac);
        var recommendations = Recommend(ac, gaps);
        var (verdict, because) = Judge(ac, gaps);

        var shape = QuestionShape.Of(request.Question);

        // A specific ask gets a specific answer built from the same evidence,
        // rather than always opening with the policy inventory and leaving the
        // person to find the figure they actually wanted.
        if (ac.TotalPolicies > 0)
        {
            // The checks run top to bottom and the first match wins, so their order is a priority
            // list. A question such as "which policies are in audit mode" carries both an audit
            // phrase and "which policies", and if QuestionShape reports both it reaches
            // DescribeAuditPolicies, because that test comes before the inventory one.
            if (shape.Mentions("umci", "user mode", "user-mode", "user mode code integrity"))
                return DescribeUmci(ac);

            // Readiness is tested before rule options and audit, so "is it safe to enforce the
            // audit mode policy" gets the readiness view rather than the audit list.
            if (shape.Mentions("would break", "break if", "ready", "readiness", "move to enforce",
                "switch to enforce", "switched to enforce", "turn on enforce", "from audit to enforce",
                "safe to enforce", "impact of enforcing"))
                return DescribeEnforceReadiness(ac);

            if (shape.Mentions("rule option", "rule options", "policy option", "policy options", "option 6", "options are set",
                "what options"))
                return DescribeRuleOptions(ac);

            // "trust" and "trusting" are broad phrases, and because this test sits above the
            // audit, busiest and inventory tests it takes any question that uses them.
            if (shape.Mentions("publisher", "publishers", "signer", "signers", "certificate", "certificates", "trusting", "trust"))
                return DescribeSigners(ac);

            if (shape.Mentions("in audit", "audit mode", "which policies are in audit", "auditing", "audit only"))
                return DescribeAuditPolicies(ac);

            if (shape.Mentions("blocking the most", "blocks the most", "most files", "most blocks", "biggest", "largest", "noisiest"))
                return DescribeBusiestPolicy(ac);

            if (shape.Mentions("how many", "what are they", "which policies", "what policies", "list", "inventory",
                    "base and supplemental", "difference between my base"))
                return DescribeInventory(ac);
        }

        // This test sits outside the TotalPolicies guard, so VBS and memory integrity questions
        // are still answered on a machine with no App Control policies.
        if (shape.Mentions("virtualisation based security", "virtualization based security", "vbs", "memory integrity",
            "core isolation", "credential guard", "hvci", "device guard", "secure launch"))
            return DescribePlatformProtections(ac);

        // Reached when no targeted branch matched, or when there are no policies: the full report
        // begins with the verdict from Judge.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"**Verdict: {verdict}** - {because}");
        sb.AppendLine();
        sb.AppendLine("Code integrity state:");
        sb.AppendLine($"- Kernel-mode code integrity: {Or(ac.KernelModeCodeIntegrity)}");
        sb.AppendLine($"- User-mode code integrity (UMCI): {Or(ac.UserModeCodeIntegrity)}");
        sb.AppendLine($"- Smart App Control: {Or(ac.SmartAppControl)}");
        sb.AppendLine($"- Virtualisation-based security: {Or(ac.DeviceGuardMode)}");
        // Each service list is printed only when it has entries, so an empty list adds no line
        // rather than an empty one.
        if (ac.SecurityServicesRunning.Count > 0)
            sb.AppendLine($"- VBS services running: {string.Join(", ", ac.SecurityServicesRunning)}");
        if (ac.SecurityServicesConfiguredNotRunning.Count > 0)
            sb.AppendLine($"- Configured but NOT running: {string.Join(", ", ac.SecurityServicesConfiguredNotRunning)}");
        sb.AppendLine();

        // Sits before the zero-policy return, so the mixed-mode test runs for every full report;
        // it writes nothing unless one of its two conditions holds.
        AppendMixedModeNote(sb, ac);

        // With no policies the report stops here, with a single citation and no answer argument.
        // The inventory, gaps and recommendations are skipped even though they were computed
        // above.
        if (ac.TotalPolicies == 0)
        {
            sb.AppendLine("No WDAC policies are active on this machine. Application execution is not restricted by App Control, so anything the user can launch will run.");
            return AgentToolResult.Ok(sb.ToString(), "no WDAC policies active",
                new[] { Cite("App Control", @"CodeIntegrity\CiPolicies\Active", "no active policies") });
        }

        // Only the count is kept; FindGaps and Recommend call UnsignedEnforced again on their own.
        var unsignedEnforced = UnsignedEnforced(ac).Count;

        sb.AppendLine("Policy inventory:");
        sb.AppendLine($"- Active policies: {ac.TotalPolicies} " +
                      $"({ac.EnforcedCount} enforced, {ac.AuditCount} audit)");
        sb.AppendLine($"- Base: {ac.BasePolicyCount}, supplemental: {ac.SupplementalCount}");
        // Unsigned is derived rather than read: with 5 policies and 3 signed this prints "Signed:
        // 3 of 5 (2 unsigned)".
        sb.AppendLine($"- Signed: {ac.SignedPolicyCount} of {ac.TotalPolicies} " +
                      $"({ac.TotalPolicies - ac.SignedPolicyCount} unsigned)");
        sb.AppendLine($"- File rules: {ac.TotalFileRules}, signers: {ac.TotalSigners}");
        sb.AppendLine();

        // Name, type, mode and size for the policies that do work
        AppendNotablePolicies(sb, ac);
        // Capability and event patterns follow the notable policies. Each helper returns without
        // writing when it has no data, so sections can be absent from the output.
        AppendCapability(sb, ac);
        AppendEventPatterns(sb, ac);

        if (gaps.Count > 0)
        {
            sb.AppendLine("Critical gaps:");
            foreach (var g in gaps) sb.AppendLine($"- {g}");
            sb.AppendLine();
        }

        if (recommendations.Count > 0)
        {
            sb.AppendLine("Recommendations:");
            // Recommendations are numbered from 1, while gaps are bulleted, which keeps the two
            // lists apart in the text.
            for (var i = 0; i < recommendations.Count; i++) sb.AppendLine($"{i + 1}. {recommendations[i]}");
        }

        // The optional parts appear only when non-zero. For example, 5 policies with 3 enforced, 2
        // audit, 1 unsigned enforced and 4 gaps give "5 policies (3 enforced, 2 audit), 1 unsigned
        // enforced, 4 gap(s)".
        var summary = $"{ac.TotalPolicies} policies ({ac.EnforcedCount} enforced, {ac.AuditCount} audit)"
        + (unsignedEnforced > 0 ? $", {unsignedEnforced} unsigned enforced" : "")
        + (gaps.Count > 0 ? $", {gaps.Count} gap(s)" : "");

        // The full report cites both the policy folder and the Win32_DeviceGuard state. Its answer
        // comes from BuildAnswer and may be null when the question is not one it recognises.
        return AgentToolResult.Ok(sb.ToString(), summary, new[]
        {
            Cite("App Control policies", @"CodeIntegrity\CiPolicies\Active", summary),
            Cite("Code integrity state", "Win32_DeviceGuard",
                $"KMCI {Or(ac.KernelModeCodeIntegrity)}, UMCI {Or(ac.UserModeCodeIntegrity)}, " +
                $"VBS {Or(ac.DeviceGuardMode)}")
        }, answer: BuildAnswer(ac, unsignedEnforced, request.Question));
    }

    /// <summary>
    /// A synthesized reply for the specific questions this tool already holds
    /// the answer to. It is drawn entirely from the snapshot - no model call,
    /// no recommendation wording invented here.
    /// </summary>
    private static string? BuildAnswer(AppControlFacts ac, int unsignedEnforced, string question)
    {
        var shape = QuestionShape.Of(question);
        // This gate returns null unless the question touches App Control at all. Every later
        // branch can also return null when the value it depends on reads as unknown.
        if (!shape.Mentions("app control", "application control", "wdac", "code integrity", "ci",
                "kmci", "umci", "smart app control", "sac", "policy", "policies", "vbs",
                "virtualisation based security", "virtualization based security", "memory integrity",
                "core isolation", "credential guard", "hvci", "signed", "unsigned", "enforce", "enforced"))
            return null;

        // Smart App Control is tested first, so a question that mentions both SAC and VBS gets
        // only the SAC reply.
        if (shape.Mentions("smart app control", "sac"))
        {
            var sac = Or(ac.SmartAppControl);
            if (sac.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return null;
            // Only a value equal to "On", ignoring case, gets the enabled wording; every other
            // known value, such as "Off" or "Evaluation", is shown as it stands inside the off
            // wording.
            return sac.Equals("On", StringComparison.OrdinalIgnoreCase)
                ? "Smart App Control is **On**. It blocks untrusted and unsigned applications using " +
                  "cloud reputation, and it cannot be turned back on once switched off without reinstalling Windows."
                : $"Smart App Control is **{sac}**. On a managed machine that is expected - it is a consumer " +
                  "control with no policy surface, and App Control for Business does the same job reversibly. " +
                  "Worth knowing it is one-way: once off, it cannot be re-enabled without reinstalling Windows.";
        }

        if (shape.Mentions("virtualisation based security", "virtualization based security", "vbs", "memory integrity",
            "core isolation", "credential guard", "hvci"))
        {
            var vbs = Or(ac.DeviceGuardMode);
            if (vbs.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return null;
            // The null-conditional makes a null list compare as not greater than zero, so a
            // missing list yields an empty string instead of throwing.
            var running = ac.SecurityServicesRunning?.Count > 0 ? $" Running: {string.Join(", ", ac.SecurityServicesRunning)}." : string.Empty;
            var broken = ac.SecurityServicesConfiguredNotRunning?.Count > 0
                ? $" **Configured but not running: {string.Join(", ", ac.SecurityServicesConfiguredNotRunning)}** - " +
                  "asked for and not in effect, which is a finding rather than an off switch."
                : string.Empty;
            return $"Virtualisation-based security is **{vbs}**.{running}{broken}";
        }

        // There are three outcomes. With 5 active, 3 signed and 1 unsigned enforced, the reply is
        // "Yes - 1 enforced policy is unsigned, out of 5 active (2 unsigned in total)". With none
        // unsigned it is "all 5 active policies are signed". Otherwise it reports the unsigned
        // audit-only ones.
        if (shape.Mentions("unsigned", "signed"))
        {
            return unsignedEnforced > 0
                ? $"Yes - **{unsignedEnforced} enforced polic{(unsignedEnforced == 1 ? "y is" : "ies are")} unsigned**, " +
                  $"out of {ac.TotalPolicies} active ({ac.TotalPolicies - ac.SignedPolicyCount} unsigned in total). " +
                  "An unsigned policy can be deleted by anyone with local admin and a reboot, which removes the " +
                  "protection entirely. A signed policy fails the boot instead, and only accepts a signed replacement."
                : ac.SignedPolicyCount == ac.TotalPolicies
                    ? $"No - all {ac.TotalPolicies} active policies are signed."
                    : $"{ac.TotalPolicies - ac.SignedPolicyCount} of {ac.TotalPolicies} policies are unsigned, but " +
                      "none of those is in enforce mode, so nothing enforcing can be removed by deleting a file.";
        }

        // Returns null when kernel-mode integrity reads unknown, even if user-mode integrity is
        // known, because the reply states both figures.
        if (shape.Mentions("enforce", "enforced", "audit", "audit mode", "would break", "switch", "code integrity", "ci", "kmci", "umci"))
        {
            var kmci = Or(ac.KernelModeCodeIntegrity);
            var umci = Or(ac.UserModeCodeIntegrity);
            if (kmci.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return null;
            return $"Windows reports kernel-mode code integrity **{kmci}** and user-mode **{umci}**, with " +
                   $"{ac.EnforcedCount} of {ac.TotalPolicies} policies marked enforced and {ac.AuditCount} in audit. " +
                   "Those two measurements answer different questions and can disagree: a policy marked enforced " +
                   "still blocks nothing if the engine it governs is only watching.";
        }

        // This is the final fallback. The suffix switches for grammar: one policy gives "1 App
        // Control policy is active", and any other count gives "policies are active".
        return shape.Mentions("loaded", "applied", "active", "which policies", "what policies")
            ? $"{ac.TotalPolicies} App Control polic{(ac.TotalPolicies == 1 ? "y is" : "ies are")} active: " +
              $"{ac.BasePolicyCount} base and {ac.SupplementalCount} supplemental, {ac.EnforcedCount} enforced and " +
              $"{ac.AuditCount} in audit, carrying {ac.TotalFileRules} file rules and {ac.TotalSigners} signers between them."
            : null;
    }

    /// <summary>
    /// A shared result builder for the targeted Describe methods. Its summary leaves out the
    /// unsigned and gap counts, and its code-integrity citation leaves out VBS, unlike the full
    /// report in Execute.
    /// </summary>
    private static AgentToolResult AcResult(AppControlFacts ac, string content, string answer)
    {
        var summary = $"{ac.TotalPolicies} policies ({ac.EnforcedCount} enforced, {ac.AuditCount} audit)";
        return AgentToolResult.Ok(content, summary,
            new[]
            {
                Cite("App Control policies", @"CodeIntegrity\CiPolicies\Active", summary),
                Cite("Code integrity state", "Win32_DeviceGuard",
                    "KMCI " + Or(ac.KernelModeCodeIntegrity) + ", UMCI " +
                    Or(ac.UserModeCodeIntegrity))
            },
            answer: answer);
    }

    /// <summary>
    /// VBS, HVCI and Credential Guard posture, read from Win32_DeviceGuard and
    /// the Microsoft-Windows-DeviceGuard Register event IDs the telemetry
    /// collector already gathers.
    /// </summary>
    private static AgentToolResult DescribePlatformProtections(AppControlFacts ac)
    {
        // The service lists are replaced with empty ones when null, so the Count checks and joins
        // below can run without null tests.
        var vbs = Or(ac.DeviceGuardMode);
        var running = ac.SecurityServicesRunning ?? new List<string>();
        var notRunning = ac.SecurityServicesConfiguredNotRunning ?? new List<string>();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Platform protections:");
        sb.AppendLine($"- Virtualisation-based security: {vbs}");
        sb.AppendLine($"- Kernel-mode code integrity: {Or(ac.KernelModeCodeIntegrity)}");
        sb.AppendLine($"- User-mode code integrity (UMCI): {Or(ac.UserModeCodeIntegrity)}");
        sb.AppendLine(running.Count > 0
            ? $"- Services running: {string.Join(", ", running)}"
            : "- Services running: none reported");
        if (notRunning.Count > 0)
            sb.AppendLine($"- **Configured but NOT running: {string.Join(", ", notRunning)}**");
        sb.AppendLine();

        // The two advisory paragraphs are exclusive. A configured-but-not-running service takes
        // precedence, and the "none running" text appears only when both lists are empty.
        if (notRunning.Count > 0)
            sb.AppendLine("A service that is configured and not running was asked for and is not in effect. " +
                          "That is a different state from being switched off, and usually means a hardware or " +
                          "firmware prerequisite is unmet - check Secure Boot, the IOMMU setting and whether any " +
                          "incompatible drivers are blocking HVCI.");
        else if (running.Count == 0)
            sb.AppendLine("No VBS services are reported as running, so Credential Guard and HVCI (memory " +
                          "integrity) are not protecting this machine regardless of what the code integrity " +
                          "policies say.");

        // An unknown VBS value gets its own reply, so a failed read is never reported as VBS being
        // off.
        var answer = vbs.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            ? "Virtualisation-based security could not be read from Win32_DeviceGuard, so I cannot tell you " +
              "whether it is running. That is a gap in what I collected, not a statement that it is off."
            : $"Virtualisation-based security is **{vbs}**." +
              (running.Count > 0 ? $" Running: {string.Join(", ", running)}." : " No VBS services are reported running.") +
              (notRunning.Count > 0
                  ? $" **Configured but not running: {string.Join(", ", notRunning)}** - asked for and not in " +
                    "effect, which is a finding rather than an off switch."
                  : string.Empty);

        // The running services are added to the summary only when there are some; otherwise it
        // carries just the VBS state.
        var summary = running.Count > 0
            ? $"VBS {vbs}, running {string.Join(", ", running)}"
            : $"VBS {vbs}";

        return AgentToolResult.Ok(sb.ToString(), summary,
            new[] {
                Cite("Code integrity state", "Win32_DeviceGuard",
                    $"VBS {vbs}, KMCI {Or(ac.KernelModeCodeIntegrity)}, UMCI {Or(ac.UserModeCodeIntegrity)}")
            },
            answer: answer);
    }

    /// <summary>
    /// What the active policies are and how they differ - base versus
    /// supplemental, and signed versus not - since "how many" is rarely the
    /// whole of what the question means.
    /// </summary>
    private static AgentToolResult DescribeInventory(AppControlFacts ac)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Active policies:");
        // Ordering descending on a boolean puts Base policies (true) first; within each group the
        // larger file-rule counts come first.
        foreach (var p in ac.Policies.OrderByDescending(p => p.PolicyType == "Base").ThenByDescending(p => p.FileRuleCount))
            sb.AppendLine($"- **{p.Name}** - {p.PolicyType}, {p.Mode}, {(p.IsSigned ? "signed" : "unsigned")}, {p.FileRuleCount} file rule(s), {p.SignerCount} signer(s)");
        sb.AppendLine();

        // Names that parse as a GUID carry no readable name, so they are left out of both the
        // named and the Microsoft counts.
        var named = ac.Policies.Count(p => !LooksLikeGuidOnly(p.Name));
        var microsoft = ac.Policies.Count(p => !LooksLikeGuidOnly(p.Name) && LooksMicrosoftSupplied(p.Name));
        // Customer-authored is what remains. With 4 named policies, 3 of them matching a Microsoft
        // keyword, customer is 1 and the text reads "1 of the 4 named policies does not look
        // Microsoft-supplied".
        var customer = named - microsoft;

        // The case where every name is a GUID is tested first, since then named is 0 and no split
        // can be made.
        var distinction = named == 0
            ? "The active policies are named only by GUID, so I cannot tell from this data which are " +
              "Microsoft-supplied and which your organisation authored."
            : customer > 0
                ? $"{customer} of the {named} named polic{(named == 1 ? "y" : "ies")} does not look " +
                  "Microsoft-supplied, so it is worth reviewing as your own."
                : "All of the named policies look Microsoft-supplied.";

        var answer = $"There are **{ac.TotalPolicies} active App Control policies**: {ac.BasePolicyCount} base " +
                     $"and {ac.SupplementalCount} supplemental, {ac.EnforcedCount} enforced and {ac.AuditCount} " +
                     $"in audit, carrying {ac.TotalFileRules} file rules and {ac.TotalSigners} signers between them. " +
                     distinction;

        return AcResult(ac, sb.ToString(), answer);
    }

    /// <summary>
    /// Braces and spaces are trimmed from both ends before parsing, so both "{GUID}" and a bare
    /// GUID count as GUID-only names.
    /// </summary>
    private static bool LooksLikeGuidOnly(string name) =>
        Guid.TryParse(name.Trim('{', '}', ' '), out _);

    /// <summary>
    /// A case-insensitive substring match: any name containing one of these words, for example
    /// "Update", is counted as Microsoft-supplied.
    /// </summary>
    private static bool LooksMicrosoftSupplied(string name) =>
        name.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Windows", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Driver", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Recovery", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Update", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Default", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("SkuPolicy", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("VerifiedAndReputable", StringComparison.OrdinalIgnoreCase);

    private static AgentToolResult DescribeAuditPolicies(AppControlFacts ac)
    {
        // The mode is matched as exactly "Audit", case-sensitive, while UnsignedEnforced compares
        // "Enforced" ignoring case.
        var audit = ac.Policies.Where(p => p.Mode == "Audit").ToList();

        // A policy can be in audit mode without the snapshot naming it: the GUI
        // reads the audit setting from a place the SDK does not surface.
        var aboutUndetected = audit.Count == 0 && ac.AuditCount > 0;

        var sb = new System.Text.StringBuilder();
        // There are three cases: the counts say audit but no policy is marked; no audit at all; or
        // a named audit list.
        if (aboutUndetected)
        {
            sb.AppendLine(
                $"{ac.AuditCount} of {ac.TotalPolicies} active policies are in audit mode, " +
                "but this snapshot did not record which ones. Refresh the dashboard's App Control view to capture the per-policy detail.");
        }
        else if (audit.Count == 0)
        {
            sb.AppendLine("No active policy declares audit mode. Every policy below is enforcing:");
            // At most ten policies are listed in the no-audit case, so a large policy set does not
            // flood the reply.
            foreach (var p in ac.Policies.Take(10)) sb.AppendLine($"- {p.Name} ({p.PolicyType}, {p.FileRuleCount} file rules)");
        }
        else
        {
            sb.AppendLine("Policies in audit mode:");
            foreach (var p in audit)
                sb.AppendLine($"- **{p.Name}** - {p.PolicyType}, {(p.IsSigned ? "signed" : "unsigned")}, {p.FileRuleCount} file rule(s), {p.SignerCount} signer(s)");
        }
        sb.AppendLine();

        // Counts every 3076 event in the snapshot, not per audit policy, so the figure is for the
        // machine rather than for the policies listed above.
        var auditHits = ac.Events.Count(e => e.Id == 3076);
        if (auditHits > 0)
            sb.AppendLine($"These policies have produced {auditHits} \"would have been blocked\" (3076) event(s) in the recent event window - that is the work that enforcing them would create.");

        // The answer follows the same three cases as the detail text, in the same order of
        // precedence.
        var answer = aboutUndetected
            ? $"**{ac.AuditCount} of {ac.TotalPolicies}** active policies are in audit mode, but this " +
              "snapshot did not record which ones, so I cannot name them. That is also why the machine reads as " +
              "enforcing overall: Windows reports code integrity for the machine as a whole, and those policies " +
              "log rather than block without changing that figure."
            : audit.Count == 0
                ? $"None - all {ac.TotalPolicies} active policies declare enforce mode."
                : $"**{audit.Count} of {ac.TotalPolicies}** active policies are in audit mode: " +
                  string.Join(", ", audit.Select(p => p.Name)) + ". " +
                  (auditHits > 0
                      ? $"They have logged {auditHits} audit block(s) recently, which is what would start " +
                        $"being blocked if they were enforced."
                      : "They have logged no audit blocks in the recent event window.");

        return AcResult(ac, sb.ToString(), answer);
    }

    private static AgentToolResult DescribeRuleOptions(AppControlFacts ac)
    {
        // Base policies that have rule options are preferred. Only when none exist does it fall
        // back to any policy that has options.
        var candidates = ac.Policies.Where(p => p.PolicyType == "Base" && p.RuleOptions.Count > 0).ToList();
        if (candidates.Count == 0)
            candidates = ac.Policies.Where(p => p.RuleOptions.Count > 0).ToList();

        var sb = new System.Text.StringBuilder();
        if (candidates.Count == 0)
        {
            sb.AppendLine("No rule options could be read from the active policies. This usually means the policy binaries were readable but carried no options section.");
            return AcResult(ac, sb.ToString(),
                "The active policies did not expose any rule options, so I cannot say what they govern.");
        }

        // Detail is written for the first four candidates only, but the option summary below draws
        // on all of them.
        foreach (var p in candidates.Take(4))
        {
            sb.AppendLine($"**{p.Name}** ({p.Mode}, {(p.IsSigned ? "signed" : "unsigned")}):");
            foreach (var o in p.RuleOptions)
                sb.AppendLine($"- `{o}` - {ExplainRuleOption(o)}");
            sb.AppendLine();
        }

        // Options are de-duplicated across candidates ignoring case. For example, two policies
        // that both declare "Enabled:UMCI" add one entry.
        var all = candidates.SelectMany(p => p.RuleOptions).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var notes = new List<string>();
        // The notes use Has, so spelling variants of an option still match. With "Enabled:UMCI"
        // and "Enabled:Audit Mode" declared, all.Count is 2 and only the audit note is added.
        if (all.Any(o => Has(o, "UnsignedSystemIntegrityPolicy"))) notes.Add("the policy itself is unsigned, so an administrator can delete it and reboot to remove the protection");
        if (all.Any(o => Has(o, "AuditMode"))) notes.Add("audit mode is set, so it logs rather than blocks");
        // This note is raised by absence: it appears whenever no collected option contains UMCI.
        if (!all.Any(o => Has(o, "UMCI"))) notes.Add("UMCI is **not** set, so user-mode applications are not governed at all - only drivers are");
        if (all.Any(o => Has(o, "ScriptEnforcement"))) notes.Add("script enforcement is disabled, so PowerShell and script hosts are not constrained");

        // When notes is empty the answer says nothing weakens the policy, which also covers a
        // policy whose options include UMCI and nothing else listed.
        var answer = $"The base policy declares {all.Count} rule option(s): {string.Join(", ", all)}. " +
                     (notes.Count > 0 ? "The ones that change what it governs: " + string.Join("; ", notes) + "." : "None of them weakens what the policy governs.");

        return AcResult(ac, sb.ToString(), answer);
    }

    /// <summary>Matches an option regardless of the separator this Windows build writes.</summary>
    private static bool Has(string option, string fragment) =>
        option.Replace(":", "").Replace(" ", "").Contains(fragment, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// First match wins, so order matters. "Enabled:Unsigned System Integrity Policy" would also
    /// contain "Unsigned" but is caught by the earlier, more specific test.
    /// </summary>
    private static string ExplainRuleOption(string o)
    {
        if (Has(o, "UMCI")) return "governs user-mode applications, not only drivers. Without it a policy constrains kernel code alone.";
        if (Has(o, "AuditMode")) return "logs what would be blocked instead of blocking it. The policy is observing, not enforcing.";
        if (Has(o, "UnsignedSystemIntegrityPolicy")) return "the policy file is unsigned, so anyone with local admin can delete it and reboot to remove all protection. Sign the policy to make removal fail the boot instead.";
        if (Has(o, "ManagedInstaller")) return "software deployed by an approved installer is trusted automatically, which avoids authoring a rule per application.";
        if (Has(o, "AllowSupplementalPolicies")) return "the base accepts supplemental policies, which widens trust - anyone who can add a supplemental can extend what runs.";
        if (Has(o, "DynamicCodeSecurity")) return "extends enforcement to .NET dynamically generated code, closing a common bypass.";
        if (Has(o, "InheritDefaultPolicy")) return "inherits the built-in default rules as a starting point.";
        if (Has(o, "RevokedExpiredAsUnsigned")) return "treats revoked or expired signatures as unsigned rather than trusted.";
        if (Has(o, "AdvancedBootOptionsMenu")) return "leaves the advanced boot menu available, which is a recovery path and also a way to interfere with boot.";
        if (Has(o, "UpdatePolicyNoReboot")) return "policy changes apply without a reboot.";
        if (Has(o, "ScriptEnforcement")) return "script enforcement is disabled, so script hosts such as PowerShell are not constrained by this policy.";
        if (Has(o, "SecureSettingPolicy")) return "exposes the policy's secure settings to applications that query them.";
        if (Has(o, "BootAuditOnFailure")) return "falls back to audit mode if the policy would otherwise block boot.";
        if (Has(o, "UnsignedModeAllowed") || Has(o, "Unsigned")) return "unsigned code is permitted under this option.";
        // Any option not covered above gets this generic line instead of an empty explanation.
        return "see the App Control rule option reference for what this changes.";
    }

    /// <summary>
    /// The signer counts per policy, read against what the event log says the
    /// machine is actually trusting. This tool holds counts, not subjects, and
    /// it says so rather than guessing at names.
    /// </summary>
    private static AgentToolResult DescribeSigners(AppControlFacts ac)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Signer counts by policy:");
        // Only policies with at least one signer are listed, largest first, capped at twelve.
        foreach (var p in ac.Policies.Where(p => p.SignerCount > 0).OrderByDescending(p => p.SignerCount).Take(12))
            sb.AppendLine($"- {p.Name} ({p.PolicyType}, {p.Mode}): {p.SignerCount} signer(s), {p.FileRuleCount} file rule(s)");
        sb.AppendLine();

        sb.AppendLine("The publisher names behind these signers are held in the policy binaries and are not carried " +
                      "in this snapshot. Open the App Control page and inspect a policy to see the certificate " +
                      "subjects, or pair a 3076/3077 event with its 3089 companion, which records the signer chain " +
                      "for the file that was blocked.");

        // Counts the policies holding signers, which the answer uses for "in N policies" next to
        // the total signer count.
        var withSigners = ac.Policies.Count(p => p.SignerCount > 0);
        var answer = $"Across {ac.TotalPolicies} policies there are **{ac.TotalSigners} signer rules** in " +
                     $"{withSigners} polic{(withSigners == 1 ? "y" : "ies")}. I cannot name the publishers from " +
                     "this data - the snapshot carries signer counts, not certificate subjects - so treat the " +
                     "counts as the scale of trust rather than its content.";

        return AcResult(ac, sb.ToString(), answer);
    }

    /// <summary>Joins the enforcement/audit block events to the policies carrying them where the ID is present.</summary>
    private static AgentToolResult DescribeBusiestPolicy(AppControlFacts ac)
    {
        // The block set includes 3076 audit events as well as the 3077 and 3033 enforcement
        // blocks, so "busiest" also counts what a policy would have blocked.
        var blocks = ac.Events.Where(e => e.Id is 3077 or 3033 or 3076).ToList();

        // Event messages that carry a policy ID let the rank be real rather
        // than inferred from rule counts
        var byPolicy = ac.Policies
            .Select(p => new { Policy = p, Events = blocks.Count(e => !string.IsNullOrWhiteSpace(p.PolicyId) && e.Message.Contains(p.PolicyId!.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)) })
            .Where(x => x.Events > 0)
            .OrderByDescending(x => x.Events)
            .ToList();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Policies by file rule count:");
        foreach (var p in ac.Policies.OrderByDescending(p => p.FileRuleCount).Take(8))
            sb.AppendLine($"- {p.Name} ({p.PolicyType}, {p.Mode}): {p.FileRuleCount} file rule(s), {p.SignerCount} signer(s)");
        sb.AppendLine();

        // byPolicy holds only policies whose PolicyId, with braces trimmed, appears in at least
        // one block message, ordered by that count. A policy with no PolicyId always counts zero
        // and drops out.
        if (byPolicy.Count > 0)
        {
            sb.AppendLine("Policies named in recent block events:");
            foreach (var x in byPolicy.Take(8)) sb.AppendLine($"- {x.Policy.Name}: {x.Events} event(s)");
            sb.AppendLine();
        }

        // Largest is by file rules and is null only when there are no policies; it is offered as a
        // size hint, never as the attribution.
        var largest = ac.Policies.OrderByDescending(p => p.FileRuleCount).FirstOrDefault();

        string answer;
        // There are three answers: a matched policy; no block events at all; or blocks whose
        // messages carry no matchable ID.
        if (byPolicy.Count > 0)
        {
            // OrderByDescending is a stable sort, so a tie in event count keeps the policy that
            // comes first in ac.Policies.
            var top = byPolicy[0];
            answer = $"**{top.Policy.Name}** - it is named in {top.Events} of the {blocks.Count} recent " +
                     "Code Integrity block event(s), more than any other policy.";
        }
        else if (blocks.Count == 0)
            answer =
                $"I cannot tell from the {ac.Events.Count} most recent Code Integrity event(s) - " +
                "none of them is a 3076/3077 block, so there is nothing here to attribute to a policy. " +
                "The event log tool reads a 14-day window and is the better source for this. " +
                (largest is null ? "" : $"By size the largest policy is {largest.Name} with {largest.FileRuleCount} " +
                 "file rules, but rule count is not blocking activity.");
        else
            answer =
                $"I cannot attribute the blocks to a policy. There are {blocks.Count} recent Code " +
                "Integrity block event(s), but their messages do not carry a policy ID I can match against the " +
                "active policies - pair a 3076/3077 event with its 3089 companion to get the policy and signer " +
                "for a specific block. " +
                (largest is null ? "" : $"By size the largest policy is {largest.Name} ({largest.FileRuleCount} file rules).");

        return AcResult(ac, sb.ToString(), answer);
    }

    /// <summary>
    /// Whether user-mode code integrity is in scope. This reads the policy
    /// binaries' <c>Enabled:UMCI</c> options rather than the machine-wide
    /// figure, because the two answer different questions.
    /// </summary>
    private static AgentToolResult DescribeUmci(AppControlFacts ac)
    {
        // Only policies with readable options can be judged, so the counts below are out of
        // optioned, not out of TotalPolicies.
        var optioned = ac.Policies.Where(p => p.RuleOptions.Count > 0).ToList();
        // Has strips colons and spaces, so "Enabled:UMCI" becomes "EnabledUMCI" and matches
        // "UMCI".
        var umci = optioned.Where(p => p.RuleOptions.Any(o => Has(o, "UMCI"))).ToList();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Windows reports user-mode code integrity: **{Or(ac.UserModeCodeIntegrity)}**");
        sb.AppendLine($"Kernel-mode code integrity: {Or(ac.KernelModeCodeIntegrity)}");
        sb.AppendLine();

        // With no readable options only the machine-wide figure is reported, and the method
        // returns early.
        if (optioned.Count == 0)
        {
            sb.AppendLine("No rule options could be read from the active policies, so per-policy UMCI state is " +
                          "unknown - only the machine-wide value above is available.");
            return AcResult(ac, sb.ToString(),
                $"Windows reports user-mode code integrity **{Or(ac.UserModeCodeIntegrity)}** machine-wide, but the " +
                "policy binaries did not expose rule options, so I cannot say which individual policies declare UMCI.");
        }

        sb.AppendLine($"Policies declaring Enabled:UMCI - {umci.Count} of {optioned.Count} " +
                      "with readable options:");
        foreach (var p in umci.Take(10))
            sb.AppendLine($"- {p.Name} ({p.PolicyType}, {p.Mode}, {p.FileRuleCount} file rules)");

        // Except uses the default equality of the policy type and yields distinct items, giving
        // the policies with options that lack UMCI.
        var without = optioned.Except(umci).ToList();
        if (without.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Policies **without** UMCI (drivers only):");
            foreach (var p in without.Take(10))
                sb.AppendLine($"- {p.Name} ({p.PolicyType}, {p.Mode}, {p.FileRuleCount} file rules)");
        }

        sb.AppendLine();
        // With 4 policies having options and 3 declaring UMCI, the reply is "Partly - 3 of 4 … The
        // other 1 govern drivers only". With 0 of 4 it is "No", and with 4 of 4 it is "Yes".
        var answer = umci.Count == 0
            ? $"No - none of the {optioned.Count} policies with readable options declares Enabled:UMCI, " +
              "so App Control on this machine governs kernel-mode drivers only. User-mode applications are " +
              "not constrained by policy regardless of how many file rules they carry."
            : umci.Count == optioned.Count
                ? $"Yes - all {umci.Count} policies with readable options declare Enabled:UMCI, so " +
                  "user-mode applications are in scope, and Windows reports user-mode code integrity **" +
                  Or(ac.UserModeCodeIntegrity) + "**."
                : $"Partly - **{umci.Count} of {optioned.Count}** policies with readable options " +
                  $"declare Enabled:UMCI. The other {without.Count} govern drivers only, so their file " +
                  "rule counts say nothing about which applications can run.";

        return AcResult(ac, sb.ToString(), answer);
    }

    /// <summary>Building on the audit-event evidence: which files are waiting to be blocked.</summary>
    private static AgentToolResult DescribeEnforceReadiness(AppControlFacts ac)
    {
        // Audit policies are matched as exactly "Audit", the same test DescribeAuditPolicies uses.
        var audit = ac.Policies.Where(p => p.Mode == "Audit").ToList();
        // 3076 is the audit "would have been blocked" event, while 3077 and 3033 are blocks
        // already being enforced.
        var blockedEvents = ac.Events.Where(e => e.Id == 3076).ToList();
        var enforcedEvents = ac.Events.Where(e => e.Id is 3077 or 3033).ToList();

        // File names are pulled from each audit message, blanks are dropped, and duplicates are
        // grouped ignoring case. For example, messages naming foo.exe, FOO.EXE and bar.dll give
        // foo.exe ×2 then bar.dll ×1.
        var files = blockedEvents
            .Select(e => ExtractBlockedFile(e.Message))
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .GroupBy(f => f!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ToList();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Audit-mode policies:");
        if (audit.Count == 0)
            sb.AppendLine("- none - every active policy already declares enforce mode.");
        else
            foreach (var p in audit) sb.AppendLine($"- {p.Name} ({p.PolicyType}, {p.FileRuleCount} file rules, {p.SignerCount} signers)");
        sb.AppendLine();

        if (blockedEvents.Count == 0)
        {
            sb.AppendLine(
                $"No 3076 \"would have been blocked\" events appear in the {ac.Events.Count} most recent " +
                "Code Integrity events carried in this snapshot. That window is short and is dominated by whichever event type is noisiest, so it is not evidence that none occurred - the event log analysis covers a longer period and should be read instead before making a migration decision.");
        }
        else
        {
            sb.AppendLine($"Files that would be blocked ({blockedEvents.Count} audit event(s), {files.Count} distinct file(s)):");
            // The list is capped at twelve files, with a count line for the rest so the total
            // still shows.
            foreach (var f in files.Take(12)) sb.AppendLine($"- {f.Key} - {f.Count()}×");
            if (files.Count > 12) sb.AppendLine($"- … and {files.Count - 12} more");
        }
        sb.AppendLine();

        // Enforcement blocks show that something is enforcing already, whatever the declared modes
        // say.
        if (enforcedEvents.Count > 0)
            sb.AppendLine($"Note: {enforcedEvents.Count} enforcement block(s) (3077/3033) are already present, " +
                          "so something on this machine is enforcing today.");

        // There are three answers: nothing in audit; audit with no 3076 evidence; or a file count.
        // Five or fewer distinct files is treated as small enough to write rules for before
        // switching.
        var answer = audit.Count == 0
            ? $"There is nothing to switch - all {ac.TotalPolicies} active policies already declare enforce mode" +
              (blockedEvents.Count > 0 ? $", though {blockedEvents.Count} audit event(s) are still being logged, which means " +
               "a policy is recording rather than blocking despite its declared mode." : ".")
            : blockedEvents.Count == 0
                ? $"I cannot tell from this data alone. {audit.Count} polic{(audit.Count == 1 ? "y is" : "ies are")} in " +
                  $"audit mode, but the {ac.Events.Count} most recent Code Integrity events held here contain no 3076 " +
                  "\"would have been blocked\" entries - that window is too short and too noisy to stand as evidence. " +
                  "Ask about the event logs, which read a longer period, before treating the absence as a clean bill of health."
                : $"**{files.Count} distinct file(s)** would start being blocked, across " +
                  $"{blockedEvents.Count} audit event(s) from {audit.Count} audit-mode polic{(audit.Count == 1 ? "y" : "ies")}. " +
                  (files.Count > 0 ? $"The most frequent is {files[0].Key} ({files[0].Count()}×). " : "") +
                  (files.Count <= 5 ? "That is a small enough set to write rules for before switching." : "Each distinct file needs either a rule or a decision to let it break.");

        return AcResult(ac, sb.ToString(), answer);
    }

    /// <summary>Pulls a file path out of a code-integrity event message.</summary>
    private static string? ExtractBlockedFile(string? message)
    {
        // Blank or null messages return null, which the callers filter out.
        if (string.IsNullOrWhiteSpace(message)) return null;
        // This matches a native volume path, spaces included, up to the first extension that is
        // followed by a space, comma, parenthesis or the end. The last such path is taken, since
        // the loading process is named before the file. For example,
        // "\Device\HarddiskVolume3\Windows\App\foo.exe" captures "Windows\App\foo.exe".
        var all = System.Text.RegularExpressions.Regex.Matches(message,
            @"\\Device\\HarddiskVolume\d+\\(?<p>[^,()]+?\.\w+)(?=[\s,()]|$)");
        // The last match is taken because an earlier path in the message can name the loading
        // process.
        var m = all.Count > 0 ? all[all.Count - 1] : System.Text.RegularExpressions.Match.Empty;
        if (m.Success)
        {
            // The captured path is cut after its last backslash, so "Windows\App\foo.exe" becomes
            // "foo.exe". A path ending in a backslash is returned whole.
            var p = m.Groups["p"].Value;
            var slash = p.LastIndexOf('\\');
            return slash >= 0 && slash < p.Length - 1 ? p[(slash + 1)..] : p;
        }
        // As a fallback, the first bare name with one of these extensions is matched, ignoring
        // case, and trimmed of surrounding spaces.
        m = System.Text.RegularExpressions.Regex.Match(message,
            @"[\w\-. ]+\.(dll|exe|sys|ocx|msi|ps1)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Value.Trim() : null;
    }

    private static void AppendMixedModeNote(System.Text.StringBuilder sb, AppControlFacts ac)
    {
        // The machine-wide figure and the per-policy counts are not always
        // answering the same question, and an operator reconciling the GUI
        // will hit this contradiction - so it is explained, not hidden.
        var kmci = Or(ac.KernelModeCodeIntegrity);
        // The first case is the machine reporting Enforced while some policies are in audit.
        // Contains also accepts longer values that include "Enforced".
        if (kmci.Contains("Enforced", StringComparison.OrdinalIgnoreCase) && ac.AuditCount > 0)
        {
            sb.AppendLine(
                $"Note: Windows reports code integrity as **{kmci}** for the machine as a whole, " +
                "and that is the figure the Overview page shows. " +
                $"{ac.AuditCount} of the {ac.TotalPolicies} active policies are individually in audit mode, so those " +
                "specific policies log rather than block. Both readings are correct - they measure " +
                "different things.");
            sb.AppendLine();
        }
        else if (IsAudit(kmci) && ac.EnforcedCount > 0)
        {
            // The reverse case is audit machine-wide while some policies declare enforcement; it
            // is reached only when the first test failed.
            sb.AppendLine(
                $"Note: {ac.EnforcedCount} policies declare enforcement, but Windows reports " +
                $"machine-wide code integrity as **{kmci}**. The machine-wide state is what " +
                "takes effect, so those policies are not blocking anything today.");
            sb.AppendLine();
        }
    }

    private static void AppendNotablePolicies(System.Text.StringBuilder sb, AppControlFacts ac)
    {
        // Ranks by file rules plus signers and keeps the top four. For example, a policy with 100
        // rules and 2 signers ranks above one with 50 and 40.
        var notable = ac.Policies
            .Where(p => p.FileRuleCount > 0 || p.SignerCount > 0)
            .OrderByDescending(p => p.FileRuleCount + p.SignerCount)
            .Take(4)
            .ToList();
        // Empty policies are gathered separately so they can be summarised on a single line.
        var empty = ac.Policies.Where(p => p.FileRuleCount == 0 && p.SignerCount == 0).ToList();

        // Returns without a heading only when neither list has a member, as with an empty policy
        // list.
        if (notable.Count == 0 && empty.Count == 0) return;

        sb.AppendLine("Notable policies:");
        foreach (var p in notable)
        {
            // NameOf falls back to the PolicyId, then "(unnamed)", so a blank name still gives a
            // readable line.
            sb.AppendLine($"- {NameOf(p)} - {p.PolicyType}, {p.Mode}, " +
                          $"{(p.IsSigned ? "signed" : "**unsigned**")}, {p.FileRuleCount} file rules, {p.SignerCount} signers." +
                          (p.IsSigned ? "" : " Unsigned, so anyone able to write the .cip file and reboot can replace it."));
        }

        if (empty.Count > 0)
        {
            // Up to four empty names are shown, with a trailing ellipsis when there are more.
            var names = string.Join(", ", empty.Take(4).Select(NameOf));
            sb.AppendLine($"- {empty.Count} policy(ies) carry no file rules and no signers " +
                          $"({names}{(empty.Count > 4 ? ", …" : "")}). They are active but " +
                          "constrain nothing - usually a leftover or a conversion failure.");
        }
        sb.AppendLine();
    }

    private static void AppendCapability(System.Text.StringBuilder sb, AppControlFacts ac)
    {
        // The whole section is skipped when no options were read, so zero counts never stand in
        // for options that simply were not collected.
        if (!ac.Policies.Any(p => p.RuleOptions.Count > 0)) return;

        // Matches the full option text exactly, ignoring case, unlike Has; "Enabled:UMCI" must be
        // written in that form to count.
        int Declaring(string option) =>
            ac.Policies.Count(p => p.RuleOptions.Any(o => o.Equals(option, StringComparison.OrdinalIgnoreCase)));

        var umci = Declaring("Enabled:UMCI");
        var ms = Declaring("Enabled:Managed Installer");
        var dynamic = Declaring("Enabled:Dynamic Code Security");
        var noScript = Declaring("Disabled:Script Enforcement");

        sb.AppendLine("Policy capability:");
        // Counts are shown out of TotalPolicies, including policies whose options could not be
        // read.
        sb.AppendLine($"- Enabled:UMCI - {umci} of {ac.TotalPolicies} policies. " +
                      (umci == 0 ? "No policy enforces user-mode code integrity, so these policies govern drivers only." : "User-mode applications are in scope."));
        sb.AppendLine($"- Enabled:Managed Installer - {ms} of {ac.TotalPolicies}. " +
                      (ms == 0 ? "Software deployed through trusted channels is not auto-trusted, so every application needs an explicit rule." : "Software from trusted deployment channels is auto-trusted."));
        if (dynamic > 0) sb.AppendLine($"- Enabled:Dynamic Code Security - {dynamic} policy(ies) extend enforcement to dynamically generated code.");
        if (noScript > 0) sb.AppendLine($"- **Disabled:Script Enforcement - {noScript} policy(ies)**. PowerShell, " +
                                        "VBScript and MSI content are exempt, which is the route most commonly used to run unapproved code on a machine that has App Control.");
        sb.AppendLine();
    }

    private static void AppendEventPatterns(System.Text.StringBuilder sb, AppControlFacts ac)
    {
        // With no parsed events it falls back to the collector's raw RecentEvents lines, up to
        // ten, before giving up.
        if (ac.Events.Count == 0)
        {
            // No parsed Code Integrity details this time, but the collector
            // still recorded what it saw. Often that is the only evidence,
            // so answering "no recent events" would be wrong.
            if (ac.RecentEvents.Count == 0) return;

            sb.AppendLine($"Recent Code Integrity events ({ac.RecentEvents.Count}):");
            foreach (var line in ac.RecentEvents.Take(10)) sb.AppendLine($"- {line}");
            sb.AppendLine();
            return;
        }

        sb.AppendLine($"Recent Code Integrity event patterns ({ac.Events.Count} events):");
        // Groups events by ID and keeps the six most frequent, each with its first and last time.
        var byId = ac.Events.GroupBy(e => e.Id).OrderByDescending(g => g.Count()).Take(6);
        foreach (var g in byId)
        {
            sb.AppendLine($"- Event {g.Key} ({MeaningOf(g.Key)}): {g.Count()} " +
                          $"between {g.Min(e => e.Time):yyyy-MM-dd HH:mm} and {g.Max(e => e.Time):yyyy-MM-dd HH:mm}");

            // Group by file so repeated blocks collapse
            var files = g.Select(e => FileIn(e.Message)).Where(f => f is not null)
                .GroupBy(f => f!, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(f => f.Count()).Take(3).ToList();
            // Within each ID, FileIn collapses repeated full paths, ignoring case, and the top
            // three are shown with their counts.
            foreach (var f in files) sb.AppendLine($"  - {f.Key} x{f.Count()}");
        }
        sb.AppendLine();
    }

    private static List<string> FindGaps(AppControlFacts ac)
    {
        // Gaps are listed in the order these checks run, so the output order follows this method.
        var gaps = new List<string>();

        var unsignedEnforced = UnsignedEnforced(ac);
        if (unsignedEnforced.Count > 0)
            gaps.Add($"{unsignedEnforced.Count} enforced policy(ies) are **unsigned**. An unsigned policy " +
                     "can be replaced or removed by anyone able to write the .cip file and reboot, so the control it " +
                     "appears to provide is not tamper-resistant.");

        // Raised only when every policy is in audit; a mix of enforced and audit policies does not
        // add this gap.
        if (ac.TotalPolicies > 0 && ac.EnforcedCount == 0 && ac.AuditCount > 0)
            gaps.Add($"All {ac.AuditCount} policies are in **audit mode**. Violations are logged and " +
                     "nothing is blocked - this is a monitoring posture, not an enforcing one.");

        // The machine-wide audit readings are tested separately, so one audit reading is enough to
        // add its gap.
        if (IsAudit(ac.KernelModeCodeIntegrity))
            gaps.Add("Kernel-mode code integrity is in **audit** mode, so unsigned or non-conforming " +
                     "drivers are logged rather than blocked.");
        if (IsAudit(ac.UserModeCodeIntegrity))
            gaps.Add("User-mode code integrity is in **audit** mode, so untrusted applications run and are merely recorded.");

        // Needs both modes to read disabled and at least one policy, so a machine with no policies
        // is not flagged here.
        if (IsDisabled(ac.KernelModeCodeIntegrity) && IsDisabled(ac.UserModeCodeIntegrity) && ac.TotalPolicies > 0)
            gaps.Add($"{ac.TotalPolicies} policies are present but code integrity enforcement " +
                     "reports Disabled, so the policies are not in effect.");

        // Services that were configured but are not running are joined into one sentence rather
        // than one gap each.
        if (ac.SecurityServicesConfiguredNotRunning.Count > 0)
            gaps.Add($"{string.Join(", ", ac.SecurityServicesConfiguredNotRunning)} is configured but not running. " +
                     "It was asked for and is not protecting anything - usually a missing hardware prerequisite or an incompatible driver.");

        // The option checks run only when some options were read, so an unread set is not reported
        // as missing UMCI.
        if (ac.Policies.Any(p => p.RuleOptions.Count > 0))
        {
            if (!ac.Policies.Any(p => p.RuleOptions.Any(o => o.Equals("Enabled:UMCI", StringComparison.OrdinalIgnoreCase))))
                gaps.Add("No policy declares **Enabled:UMCI**. App Control is constraining kernel-mode code only; user-mode " +
                         "applications are entirely unrestricted regardless of how many file rules exist.");

            if (ac.Policies.Any(p => p.RuleOptions.Any(o => o.Equals("Disabled:Script Enforcement", StringComparison.OrdinalIgnoreCase))))
                gaps.Add("**Script enforcement is disabled** on at least one policy. PowerShell and MSI content " +
                         "bypass App Control, which is the most common way approved-only execution is defeated in practice.");
        }

        // Two enforcement engines active at once is a conflict risk
        var applocker = ac.Events.Count(e => e.Id is 8003 or 8004 or 8006 or 8007);
        // AppLocker events 8003, 8004, 8006 and 8007 in the same event set show that a second
        // engine is active.
        if (applocker > 0)
            gaps.Add($"{applocker} AppLocker event(s) are present alongside WDAC. " +
                     "Two application control engines are active at once; rules that disagree produce outcomes neither policy owner intends.");

        // Only enforcement blocks 3033 and 3077 count here; 3076 audit events are left out.
        var blocks = ac.Events.Count(e => e.Id is 3033 or 3077);
        if (blocks > 0)
            gaps.Add($"{blocks} enforced block(s) recorded (event 3077/3033). Something a " +
                     "user or service tried to run is being stopped - confirm it is unwanted rather than a missing allow rule.");

        // Counts the same empty policies AppendNotablePolicies lists, so the two figures agree.
        var empty = ac.Policies.Count(p => p.FileRuleCount == 0 && p.SignerCount == 0);
        if (empty > 0)
            gaps.Add($"{empty} active policy(ies) contain no file rules and no signers. " +
                     "They add nothing and make the effective policy harder to reason about.");

        // Fires only with Smart App Control containing "off" and no policies, since either one
        // alone still restricts something.
        if (ac.SmartAppControl != null && ac.SmartAppControl.Contains("off", StringComparison.OrdinalIgnoreCase)
            && ac.TotalPolicies == 0)
            gaps.Add("Smart App Control is off and no WDAC policy is active, so nothing is restricting which applications can run.");

        return gaps;
    }

    private static List<string> Recommend(AppControlFacts ac, List<string> gaps)
    {
        var r = new List<string>();
        var unsignedEnforced = UnsignedEnforced(ac);
        // Mirrors the unsigned gap; the steps add the signer before removing the unsigned option,
        // in that order.
        if (unsignedEnforced.Count > 0)
            r.Add($"Sign the {unsignedEnforced.Count} enforced policy(ies) so they cannot be swapped out. " +
                  "Add the signer with `Add-SignerRule -FilePath <policy>.xml -CertificatePath <cert> -Update`, re-deploy, and only then remove `Enabled:Unsigned System Integrity Policy`.");

        // Recommended only when options were read and none declares UMCI exactly, the same
        // condition Judge uses for umciMissing.
        if (ac.Policies.Any(p => p.RuleOptions.Count > 0) &&
            !ac.Policies.Any(p => p.RuleOptions.Any(o => o.Equals("Enabled:UMCI", StringComparison.OrdinalIgnoreCase))))
            r.Add("Add `Enabled:UMCI` to the base policy so user-mode applications are in scope: " +
                  "`Set-RuleOption -FilePath <policy>.xml -Option 0`. Deploy in audit first - enabling UMCI straight to " +
                  "enforcement is the usual cause of a broken fleet.");

        if (ac.Policies.Any(p => p.RuleOptions.Count > 0))
        {
            // Managed Installer is suggested only when options were read and no policy declares
            // it.
            if (!ac.Policies.Any(p => p.RuleOptions.Any(o => o.Equals("Enabled:Managed Installer", StringComparison.OrdinalIgnoreCase))))
                r.Add("Consider `Enabled:Managed Installer` (`Set-RuleOption -FilePath <policy>.xml -Option 13`) " +
                      "so software delivered by your deployment tool is trusted automatically, instead of maintaining a file rule per application.");
        }

        // Matches the exact "Disabled:Script Enforcement" text, the same test FindGaps uses for
        // its script gap.
        if (ac.Policies.Any(p => p.RuleOptions.Any(o => o.Equals("Disabled:Script Enforcement", StringComparison.OrdinalIgnoreCase))))
            r.Add("Re-enable script enforcement (`Set-RuleOption -FilePath <policy>.xml -Option 11 -Delete`) once " +
                  "PowerShell and MSI usage has been audited, or the allow-list can be bypassed by script.");

        // Fires on any machine-wide audit reading, or when every policy is in audit.
        if (IsAudit(ac.KernelModeCodeIntegrity) || IsAudit(ac.UserModeCodeIntegrity) ||
            (ac.EnforcedCount == 0 && ac.AuditCount > 0))
            r.Add("Work through the audit events (3076/8003) until they are quiet, then remove `Enabled:Audit Mode` " +
                  "(`Set-RuleOption -FilePath <policy>.xml -Option 3 -Delete`) to move to enforcement. Audit that is never converted protects nothing.");

        // Uses the same AppLocker event IDs that FindGaps counts.
        if (ac.Events.Any(e => e.Id is 8003 or 8004 or 8006 or 8007))
            r.Add("Migrate the remaining AppLocker rules into a WDAC supplemental policy and retire the AppLocker GPO, " +
                  "so one engine owns the decision.");

        var empty = ac.Policies.Where(p => p.FileRuleCount == 0 && p.SignerCount == 0).ToList();
        // Names at most three empty policies; the count covers all of them.
        if (empty.Count > 0)
            r.Add($"Remove or repair the {empty.Count} empty policy(ies) " +
                  $"({string.Join(", ", empty.Take(3).Select(NameOf))}) from CodeIntegrity\\CiPolicies\\Active - they only add noise.");

        // Uses the service list directly, the same one FindGaps reports.
        if (ac.SecurityServicesConfiguredNotRunning.Count > 0)
            r.Add($"Investigate why {string.Join(", ", ac.SecurityServicesConfiguredNotRunning)} " +
                  "is configured but not running - check `msinfo32` for VBS prerequisites and the System log for incompatible drivers.");

        // The "no change" line needs both lists empty, so it never appears next to a listed gap.
        if (r.Count == 0 && gaps.Count == 0)
            r.Add("No change needed. Keep the policies signed and re-review after any base policy update.");

        return r;
    }

    private static (string Verdict, string Because) Judge(AppControlFacts ac, List<string> gaps)
    {
        // No policies gives "Not enforcing" at once, before any other test.
        if (ac.TotalPolicies == 0)
            return ("Not enforcing", "no WDAC policy is active, so application execution is unrestricted.");

        // The tests below run in order and the first match sets the verdict, so a machine missing
        // UMCI gets "Weak" even if it also has unsigned policies.
        var unsignedEnforced = UnsignedEnforced(ac).Count;
        var umciMissing = ac.Policies.Any(p => p.RuleOptions.Count > 0) &&
                          !ac.Policies.Any(p => p.RuleOptions.Any(o => o.Equals("Enabled:UMCI", StringComparison.OrdinalIgnoreCase)));

        // What Windows itself reports is the effective state; if that says
        // audit the policies are not enforcing regardless of their own setting
        if (ac.EnforcedCount == 0 && ac.AuditCount > 0)
            return ("Monitoring only", $"all {ac.AuditCount} policies are in audit mode - violations are recorded and nothing is blocked.");

        // Requires both machine-wide modes to read audit; one audit reading alone falls through to
        // the later checks.
        if (IsAudit(ac.KernelModeCodeIntegrity) && IsAudit(ac.UserModeCodeIntegrity))
            return ("Monitoring only", $"{ac.EnforcedCount} policies are marked enforced, but Windows reports both kernel- and " +
                                       "user-mode code integrity in audit - violations are logged and nothing is blocked.");

        if (umciMissing)
            return ("Weak", $"{ac.EnforcedCount} policies are enforced but none enables UMCI, so user-mode applications are unrestricted.");

        // "Fair" here needs every enforced policy unsigned. For example, 4 enforced with 2
        // unsigned falls through to the gap count.
        if (unsignedEnforced > 0 && unsignedEnforced == ac.EnforcedCount)
            return ("Fair", $"all {unsignedEnforced} enforced policies are unsigned, so enforcement is real but can be removed by anyone who can write the policy files.");

        // "Good" needs no gaps at all. Any unsigned enforced policy always adds a gap, so "Good"
        // implies every enforced policy is signed.
        if (gaps.Count == 0)
            return ("Good", $"{ac.EnforcedCount} policies enforced, {ac.SignedPolicyCount} signed, no gaps found.");

        // For example, 4 enforcing policies with 1 gap give "4 policies are enforcing, but 1
        // gap(s) reduce what that enforcement is worth".
        return ("Fair", $"{ac.EnforcedCount} policies are enforcing, but {gaps.Count} gap(s) reduce what that enforcement is worth.");
    }

    /// <summary>
    /// An unsigned policy whose mode equals "Enforced", ignoring case; audit policies are never
    /// included.
    /// </summary>
    private static List<Dalvoza.Models.Agent.AppControlPolicyFact> UnsignedEnforced(AppControlFacts ac) =>
        ac.Policies.Where(p => !p.IsSigned && p.Mode.Equals("Enforced", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Null-safe substring test, so values such as "Audit mode" or "audit" both count.
    /// </summary>
    private static bool IsAudit(string? v) => v is not null && v.Contains("audit", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Disabled means any value containing "disabled", or exactly "Off", ignoring case; null is
    /// never disabled.
    /// </summary>
    private static bool IsDisabled(string? v) => v is not null &&
        (v.Contains("disabled", StringComparison.OrdinalIgnoreCase) || v.Equals("Off", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefers the name, then the PolicyId, then "(unnamed)", so a label is always returned.
    /// </summary>
    private static string NameOf(Dalvoza.Models.Agent.AppControlPolicyFact p) =>
        string.IsNullOrWhiteSpace(p.Name) ? (string.IsNullOrWhiteSpace(p.PolicyId) ? "(unnamed)" : p.PolicyId!) : p.Name;

    /// <summary>
    /// Any ID not listed falls back to the generic "code integrity" label instead of failing.
    /// </summary>
    private static string MeaningOf(int id) => id switch
    {
        3033 => "blocked - did not meet the signing level",
        3076 => "audit - would have been blocked",
        3077 => "blocked by an enforced policy",
        3079 => "policy could not be applied",
        3089 => "signature information",
        3099 => "policy loaded",
        8003 => "AppLocker audit - allowed, would have been blocked",
        8004 => "AppLocker - blocked",
        8006 => "AppLocker script audit - allowed, would have been blocked",
        8007 => "AppLocker script - blocked",
        _ => "code integrity"
    };

    /// <summary>
    /// Matches a drive-letter path or a %VAR% path ending in one of these extensions, ignoring
    /// case. For example, "C:\Windows\x.dll" and "%SystemRoot%\x.sys" both match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FilePattern = new(
        @"[A-Za-z]:\\[^\s,;""']+\.(?:dll|exe|sys|ocx|msi|ps1|cmd|bat|scr)|%[A-Z0-9_]+%\\[^\s,;""']+\.(?:dll|exe|sys|ocx|msi|ps1|cmd|bat|scr)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string? FileIn(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        // Returns the first full path found, unlike ExtractBlockedFile, which returns only the
        // file name from the last match.
        var m = FilePattern.Match(message);
        return m.Success ? m.Value : null;
    }
}
