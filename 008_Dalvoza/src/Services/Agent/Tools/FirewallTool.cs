using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// What the firewall is doing for this device, per profile.
///
/// The things an Intune engineer is asked about here are: is the firewall on, is it
/// doing anything, and is what is happening being blocked. A profile can be disabled
/// entirely, and a disabled profile passes everything — that is worth saying plainly
/// rather than leaving it to be inferred
/// </summary>
public sealed class FirewallTool : SnapshotToolBase
{
    public FirewallTool(Func<AgentMachineSnapshot> snapshot) : base(snapshot) { }

    public override string Name => "get_firewall";

    public override string Description =>
        "Windows Firewall posture: whether each profile (Domain, Private, Public) is enabled and "
        + "its default inbound and outbound actions, plus recent dropped-packet volume.";

    public override IReadOnlyList<string> Triggers { get; } =
    [
        "firewall", "inbound", "outbound", "blocked connection", "dropped packet",
        "domain profile", "private profile", "public profile", "netsh", "firewall profile",
        "firewall rule", "network profile", "profile changed",
        "default inbound", "default outbound", "inbound action", "outbound action",
    ];

    protected override AgentToolResult Execute(AgentMachineSnapshot snap, AgentToolRequest request)
    {
        FirewallFacts? fw = snap.Firewall;

        if (fw is null)
            return AgentToolResult.Unavailable(
                "Firewall data has not been collected yet. Refresh the dashboard and ask again.");

        if (!string.IsNullOrWhiteSpace(fw.Error))
            return AgentToolResult.Unavailable($"Firewall state could not be read: {fw.Error}");

        if (fw.Profiles.Count == 0)
            return AgentToolResult.Unavailable("No firewall profile state was returned for this target.");

        StringBuilder sb = new();
        sb.AppendLine("Windows Firewall profiles:");
        foreach (FirewallProfileFact p in fw.Profiles)
        {
            // Enabled is a nullable bool, so a profile whose state was not read is shown as
            // "unknown" rather than counted as on or off.
            string state = p.Enabled == true ? "Enabled"
                         : p.Enabled == false ? "DISABLED"
                         : "unknown";
            sb.AppendLine($"- {p.Profile}: {state}, inbound {Or(p.InboundAction)}, outbound {Or(p.OutboundAction)}");
        }

        // Only an explicit false counts as disabled; a null Enabled falls into neither the
        // disabled list nor the headline's disabled count.
        List<string> disabled = [.. fw.Profiles.Where(p => p.Enabled == false).Select(p => p.Profile)];
        // A null InboundAction becomes an empty string, so a profile with no recorded action is
        // never reported as allowing inbound. The match is a case-insensitive substring, so any
        // action text containing "Allow" qualifies.
        List<string> allowInbound = [.. fw.Profiles
            .Where(p => (p.InboundAction ?? "").Contains("Allow", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Profile)];

        // The Observations section appears only when there is something to flag; a profile set
        // that is fully enabled and blocking gets no empty header.
        if (disabled.Count > 0 || allowInbound.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Observations:");
            if (disabled.Count > 0)
                sb.AppendLine($"- **{string.Join(", ", disabled)}** profile(s) are disabled - no host firewall "
                    + "filtering applies on those networks.");
            if (allowInbound.Count > 0)
                sb.AppendLine($"- **{string.Join(", ", allowInbound)}** default to allowing inbound traffic, "
                    + "which inverts the usual deny-by-default posture.");
        }

        // Zero or a negative count adds no drop line to the summary; BuildAnswer handles the zero
        // case separately when drops are asked about.
        if (fw.RecentDropCount > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"Recent dropped packets logged: {fw.RecentDropCount}");
        }

        // When nothing is explicitly disabled the headline reports the total profile count as
        // enabled, even if some profiles have an unknown state.
        string headline = disabled.Count > 0
            ? $"{disabled.Count} profile(s) DISABLED"
            : $"{fw.Profiles.Count} profiles enabled";

        return AgentToolResult.Ok(
            sb.ToString(),
            headline,
            citations: [Cite("Firewall profiles", "Get-NetFirewallProfile / registry", headline)],
            answer: BuildAnswer(fw, disabled, allowInbound, request.Question));
    }

    /// <summary>
    /// Answer the firewall question that was asked, rather than turning the same posture
    /// summary every time.
    ///
    /// <para>
    /// What is asked here is almost never "what is the state" — the dashboard shows that,
    /// and the engineer has seen it. It is whether the thing protects them, which profile
    /// matters, whether there are rules beyond the defaults, or what is being dropped —
    /// and an answer that restates the profiles weakened the tool, because the engineer
    /// concluded the model could not reason about their question.
    /// </para>
    ///
    /// <para>
    /// Where the snapshot does not hold the answer the reply says so and names what does.
    /// There is no rule inventory here, and saying that is the difference between an
    /// answer and a guess.
    /// </para>
    /// </summary>
    private static string? BuildAnswer(FirewallFacts fw, List<string> disabled, List<string> allowInbound,
                                       string? question)
    {
        // The outer gate returns null for any question that never mentions firewall or profile
        // wording, so an unrelated question gets no direct answer from this tool.
        QuestionShape shape = QuestionShape.Of(question);
        if (!shape.Mentions("firewall", "inbound", "outbound", "profile", "profiles",
                            "network profile", "domain", "private", "public"))
        {
            return null;
        }

        // A settings claim that did not take is the load-bearing case, and it is checked
        // before any other shape: the engineer is not asking what the profiles are, they
        // are saying one was changed and nothing happened. Summarising posture here would
        // answer a question that was not asked.
        if (SnapshotToolBase.NarratesASettingThatDidNotTake(question) && allowInbound.Count > 0)
        {
            return "**Whatever you set it with is not what is in effect.** "
                 + string.Join(", ", allowInbound)
                 + " still default to **allowing** inbound, so the block never reached the running "
                 + "configuration. Three things do this, in the order they are worth checking: a "
                 + "Group Policy or Intune firewall profile is overwriting the local setting on every "
                 + "refresh, which is the usual cause and the one that makes the change look like it "
                 + "worked until the next policy cycle; the value was written to a different store "
                 + "than the one being read, since `Set-NetFirewallProfile` edits the local store "
                 + "while a managed machine is served by the policy store; or the profile you changed "
                 + "is not the profile in force on the adapter you are testing. Run "
                 + "`Get-NetFirewallProfile -PolicyStore ActiveStore` to see the effective value and "
                 + "`Get-NetConnectionProfile` to see which profile the adapter is on - if the "
                 + "ActiveStore disagrees with what you set, something is overriding you and the fix "
                 + "belongs in that policy rather than on this machine.";
        }

        // Rules are checked before the active-profile and protection shapes because the snapshot
        // holds no rule inventory, and an answer from those shapes would pass profile posture off
        // as rule information.
        if (shape.Mentions("rule", "rules", "rule set", "ruleset", "any rules", "which rules",
                           "from anywhere", "allow list", "exception", "exceptions"))
        {
            return "I do not hold the firewall rule inventory - this snapshot carries profile posture "
                 + "only (" + string.Join("; ", fw.Profiles.Select(p => p.Profile + " " + Or(p.InboundAction))) + "). "
                 + (allowInbound.Count > 0
                    ? "What I can say is broader than any rule: **" + string.Join(", ", allowInbound)
                      + " default to allowing inbound**, so on those networks every listening service is "
                      + "reachable whether or not a rule permits it. Fixing that matters more than any "
                      + "individual rule. "
                    : "All profiles block inbound by default, so an overly broad rule would be the only "
                      + "way in. ")
                 + "Run `Get-NetFirewallRule -Direction Inbound -Action Allow -Enabled True` to inspect "
                 + "the rules themselves.";
        }

        if (shape.Mentions("currently active", "which profile", "what profile", "active profile",
                           "profile am i on", "which network profile"))
        {
            return "I cannot tell from this data. Windows applies a firewall profile per network "
                 + "adapter, and what I hold is how each profile is configured, not which one is in "
                 + $"force right now. All {fw.Profiles.Count} profiles are "
                 + (disabled.Count == 0 ? "enabled" : "configured, with " + string.Join(", ", disabled) + " disabled")
                 + ". Run `Get-NetConnectionProfile` to see the profile assigned to each adapter.";
        }

        // Within this branch, disabled profiles are reported before allow-inbound defaults,
        // because a disabled profile filters nothing at all.
        if (shape.Mentions("protecting", "protected", "secure", "safe", "doing its job", "working",
                           "healthy", "any good", "adequate"))
        {
            if (disabled.Count > 0)
                return "**Not fully** - " + string.Join(", ", disabled) + $" {(disabled.Count == 1 ? "is" : "are")} disabled, "
                     + "so on those networks there is no host firewall filtering at all.";

            if (allowInbound.Count > 0)
                return $"**Only partly.** All {fw.Profiles.Count} profiles are enabled, but "
                     + string.Join(", ", allowInbound) + " default to **allowing** inbound connections. "
                     + "An enabled firewall that allows inbound by default is filtering far less than it "
                     + "appears to - every listening service is reachable unless a rule specifically "
                     + "blocks it, which is the opposite of how a firewall is normally reasoned about.";

            List<string> unread = [.. fw.Profiles
                .Where(p => p.Enabled is null || string.IsNullOrWhiteSpace(p.InboundAction))
                .Select(p => p.Profile)];
            if (unread.Count > 0)
                return "**I cannot confirm it.** The enabled state or default inbound action was not read for "
                     + string.Join(", ", unread) + ", so whether those profiles filter anything is unknown. "
                     + "Run `Get-NetFirewallProfile -PolicyStore ActiveStore` to see their effective state.";

            return $"**Yes** - all {fw.Profiles.Count} profiles are enabled and every one blocks inbound "
                 + "by default, which is the posture you want.";
        }

        // The short words "inbound" and "outbound" are listed after the more specific shapes
        // above, so a question that also asks about rules, protection or the active profile
        // reaches those branches first.
        if (shape.Mentions("default inbound", "inbound action", "default outbound", "outbound action",
                           "inbound", "outbound"))
        {
            // Both the inbound and outbound default actions are listed for each profile.
            string actions = string.Join("; ", fw.Profiles.Select(p =>
                p.Profile + " inbound " + Or(p.InboundAction) + ", outbound " + Or(p.OutboundAction)));

            return allowInbound.Count > 0
                ? actions + ". **" + string.Join(", ", allowInbound) + " default to allowing inbound**, "
                  + "which inverts deny-by-default: every listening service is reachable on those networks "
                  + "regardless of what the rule set says. "
                  + "`Set-NetFirewallProfile -Profile " + string.Join(",", allowInbound) + " -DefaultInboundAction Block`"
                : actions + ". All profiles block inbound by default, which is the posture you want.";
        }

        // "off" is a broad match, so this branch comes after the more specific shapes to keep it
        // from catching questions meant for them.
        if (shape.Mentions("enabled", "all three", "turned on", "switched on", "disabled", "off"))
        {
            return disabled.Count == 0
                ? $"Yes - all {fw.Profiles.Count} profiles ({string.Join(", ", fw.Profiles.Select(p => p.Profile))}) are enabled."
                : $"No - **{string.Join(", ", disabled)}** {(disabled.Count == 1 ? "is" : "are")} disabled, "
                + "so no host firewall filtering applies on those networks at all.";
        }

        if (shape.Mentions("dropping", "dropped", "blocking", "blocked"))
        {
            // The "<= 0" test also covers a negative count, which gets the same no-drops reply as
            // zero.
            return fw.RecentDropCount <= 0
                ? "Nothing - no dropped packets are recorded. That is usually because connection logging is "
                  + "off rather than because nothing was dropped; the firewall log is not enabled by default. "
                  + "Firewall policy-change events are in the event log and are the more useful signal on a "
                  + "machine that is not logging drops."
                : $"{fw.RecentDropCount} dropped packet(s) are recorded in the firewall log.";
        }

        // A question that passes the outer gate but matches no shape still gets null, which leaves
        // the plain posture summary as the reply.
        return null;
    }
}
