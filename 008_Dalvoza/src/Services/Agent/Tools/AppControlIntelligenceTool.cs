/*
 * Answers natural-language App Control questions from loaded Advanced Hunting telemetry by sending
 * each question, through ordered keyword checks, to a single answer builder. ExecuteAsync pulls
 * the current events from an injected delegate and returns a data-unavailable result when none are
 * loaded. Otherwise it groups the events per application with AppControlEventAnalyzer and lets
 * Route pick a branch. Every answer builder returns the same tuple of full text, short summary,
 * no-findings flag and optional one-line answer, which ExecuteAsync copies into an
 * AgentToolResult. Only the readiness and briefing branches read the evaluations delegate, and
 * both delegates are invoked again on each use rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Intelligence;
using Dalvoza.Models;

namespace Dalvoza.Services.Agent.Tools
{
    /// <summary>
    /// Lets the agent reason about App Control policy decisions across the whole
    /// estate: why an application was blocked, which applications are blocked now,
    /// how to write the rule that would authorise something, and what enforcing
    /// the policy would do.
    ///
    /// <para>Everything it needs is already computed deterministically by
    /// <c>AppControlEventAnalyzer</c>, <c>ApplicationRiskScorer</c>,
    /// <c>AllowRuleRecommender</c>, <c>DenyRuleRecommender</c> and
    /// <c>DeploymentImpactAnalyzer</c>, so the model is handed conclusions
    /// rather than raw log rows.</para>
    ///
    /// <para>It never invents a number. When no policy comparison has been
    /// measured, the readiness question says so, so the model can say
    /// <em>"I haven't measured readiness"</em> rather than
    /// <em>"yes, you're ready"</em>.</para>
    /// </summary>
    public sealed class AppControlIntelligenceTool : IAgentTool
    {
        /// <summary>
        /// Invoked on every request, and again by the briefing branch, so answers reflect whatever
        /// telemetry is loaded at that moment rather than at construction time.
        /// </summary>
        private readonly Func<IReadOnlyList<AdvancedHuntingEvent>> _events;
        /// <summary>
        /// Policy comparison results, read only when a question reaches the readiness or briefing
        /// branch; an empty or null result there means coverage cannot be measured.
        /// </summary>
        private readonly Func<IReadOnlyList<AdvancedHuntingPolicyEvaluation>> _evaluations;

        /// <summary>
        /// Lowercase phrases exposed as this tool's triggers. They overlap with the routing terms
        /// in Route but are a separate list, so adding a trigger here does not create an answer
        /// branch.
        /// </summary>
        public IReadOnlyList<string> Triggers { get; } = new[]
        {
            "app control", "appcontrol", "wdac", "code integrity", "blocked", "block",
            "allow", "allowlist", "blocklist", "deny", "enforce", "enforcement",
            "readiness", "ready", "publisher rule", "hash rule", "path rule", "risky",
            "impact", "what if", "supplemental", "policy"
        };

        /// <summary>
        /// Both delegates are required up front so later code can invoke them without a null check;
        /// only their results are null-coalesced.
        /// </summary>
        public AppControlIntelligenceTool(
            Func<IReadOnlyList<AdvancedHuntingEvent>> events,
            Func<IReadOnlyList<AdvancedHuntingPolicyEvaluation>> evaluations)
        {
            _events = events ?? throw new ArgumentNullException(nameof(events));
            _evaluations = evaluations ?? throw new ArgumentNullException(nameof(evaluations));
        }

        public string Name => "analyse_app_control";

        public string Description =>
            "Analyses App Control telemetry loaded from Advanced Hunting: why an " +
            "application was blocked, which applications should be blocked or " +
            "allowed, how to write the rule, enforcement readiness, and what would " +
            "break if the policy were enforced.";

        /// <summary>
        /// Completes synchronously and wraps the result in a finished task. The cancellation token
        /// is not consulted because all the work here is in-memory analysis.
        /// </summary>
        public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
        {
            // A null request or question becomes an empty string. That matches no routing term and
            // so falls through to the overview answer.
            var question = request?.Question ?? "";
            // A null list from the delegate is treated the same as an empty one, so the zero-count
            // check below covers both.
            var loadedEvents = _events() ?? Array.Empty<AdvancedHuntingEvent>();

            if (loadedEvents.Count == 0)
            {
                // Stated plainly rather than answered from general knowledge. An
                // invented number about a fleet the user has not yet loaded would
                // be indistinguishable from a real one.
                return Task.FromResult(new AgentToolResult
                {
                    Succeeded = true,
                    DataUnavailable = true,
                    Summary = "no App Control telemetry loaded",
                    Content = "No App Control telemetry is loaded, so I cannot answer " +
                              "this from your environment. Run a hunt on Investigate > " +
                              "Advanced Hunting first. I have deliberately not answered " +
                              "from general knowledge, because a plausible number here " +
                              "would be indistinguishable from a measured one."
                });
            }

            // Groups raw events into one entry per application; every answer below works on these
            // groups rather than on event rows.
            var groups = AppControlEventAnalyzer.Analyze(loadedEvents);
            // Route returns the four parts positionally; DataUnavailable is left unset here
            // because telemetry was present.
            var (text, summary, noFindings, answer) = Route(question, groups);

            return Task.FromResult(new AgentToolResult
            {
                Succeeded = true,
                Content = text,
                Summary = summary,
                NoFindings = noFindings,
                Answer = answer
            });
        }

        // ---------------------------------------------------------------------
        // question routing
        // ---------------------------------------------------------------------

        private (string Text, string Summary, bool NoFindings, string? Answer) Route(
            string question, IReadOnlyList<ApplicationImpactGroup> groups)
        {
            // Lowercased once so that Mentions can compare ordinally against lowercase terms.
            var q = question.ToLowerInvariant();

            // The checks run in priority order, and the first match wins. Briefing comes first, so
            // "plan for enforcement" gets the briefing rather than the readiness answer, even
            // though it also contains "enforce".
            if (Mentions(q, "prepare me", "prepare for", "get ready", "roadmap", "plan",
                            "briefing", "brief me", "strategy", "executive", "summary of"))
            {
                return AnswerBriefing();
            }

            // Checked before the application-specific branches, so "what is the impact of blocking
            // chrome" is answered as readiness, not as a rule for chrome.
            if (Mentions(q, "ready", "readiness", "enforce", "enforcement", "what if",
                            "impact", "break"))
            {
                return AnswerReadiness(groups);
            }

            // "top risk" is excluded because it also contains "risk"; without the exclusion, "what
            // is the top risk" would list user-writable paths instead of the risk ranking below.
            if (Mentions(q, "risky", "risk", "path rule", "user-writable", "writable") && !Mentions(q, "top risk"))
            {
                return AnswerRisky(groups);
            }

            // Apart from "top risk", these phrases contain none of the earlier risky terms, so
            // they reach this branch unless a briefing or readiness term appears too.
            if (Mentions(q, "should be blocked", "what to block", "what should i block",
                            "worst", "top risk"))
            {
                return AnswerWhatToBlock(groups);
            }

            // A named application takes precedence over the generic "what is
            // blocked" question, because naming one is always the more specific
            // intent.
            var named = FindNamedApplication(question, groups);

            if (named is not null)
            {
                // Within a named application, block terms win over allow terms. "blocked" and
                // "unblock" are not counted as block terms, so "why is X blocked" gets the
                // explanation and "unblock X" gets the allow rule.
                if (Mentions(q.Replace("unblock", "").Replace("blocked", ""), "block", "deny", "remove", "stop"))
                    return AnswerHowToBlock(named, groups);

                // Reached when no block term survived the stripping above. "unblock chrome" lands
                // here because "unblock" is itself an allow term.
                if (Mentions(q, "allow", "authorise", "authorize", "unblock", "permit"))
                    return AnswerHowToAllow(named);

                // A named application with neither block nor allow wording, such as "what happened
                // to chrome", gets the explanation.
                return AnswerWhyBlocked(named);
            }

            // A why/blocked question that named nothing recognisable gets a prompt to name an
            // application, along with the group count, rather than the generic overview.
            if (Mentions(q, "why", "blocked"))
            {
                return (
                    "I could not match an application in your loaded telemetry to " +
                    $"that question. The loaded set contains {groups.Count:N0} " +
                    "application(s); name one and I will explain what happened to it.",
                    "application not matched", false, null);
            }

            // Anything unmatched, including an empty question, gets the fleet-wide overview.
            return AnswerOverview(groups);
        }

        // ---------------------------------------------------------------------
        // answers
        // ---------------------------------------------------------------------

        private (string, string, bool, string?) AnswerBriefing()
        {
            // Reads both delegates afresh and ignores the groups Route already built, so the
            // orchestrator does its own analysis of the raw events.
            var briefing = EnforcementBriefingOrchestrator.PrepareForEnforcement(
                _events(),
                _evaluations());

            // The summary records whether the briefing was fully measured, and the briefing's
            // headline becomes the one-line answer.
            return (briefing.ToPlainText(), briefing.FullyMeasured ? "full briefing" : "partial briefing",
                false, briefing.Headline);
        }

        private (string, string, bool, string?) AnswerOverview(IReadOnlyList<ApplicationImpactGroup> groups)
        {
            // Groups with IsEnforcing set count as blocked; every other group is described as
            // audit only in the line below.
            var blocking = groups.Where(g => g.IsEnforcing).ToList();

            var sb = new StringBuilder();
            sb.AppendLine($"Your loaded telemetry contains {groups.Count:N0} distinct application(s).");
            sb.AppendLine($"{blocking.Count:N0} are currently being blocked; the rest are audit only.");
            sb.AppendLine();

            // Lists the first five groups in the analyzer's order, not by risk, and scores each
            // one individually for display.
            foreach (var group in groups.Take(5))
            {
                var risk = ApplicationRiskScorer.Score(group);
                sb.AppendLine(
                    $"- {group.DisplayName}: {group.DeviceCount:N0} device(s), " +
                    $"{group.BlockCount:N0} block(s), risk {risk.ScoreDisplay} " +
                    $"({risk.BandDisplay}).");
            }

            // NoFindings is set only when the analyzer produced no groups, even though events were
            // loaded.
            return (
                sb.ToString().TrimEnd(),
                $"{groups.Count} applications, {blocking.Count} blocking",
                groups.Count == 0,
                $"{blocking.Count:N0} of {groups.Count:N0} observed application(s) " +
                $"are currently being blocked.");
        }

        private (string, string, bool, string?) AnswerWhyBlocked(ApplicationImpactGroup group)
        {
            var risk = ApplicationRiskScorer.Score(group);
            // The engine is given a one-element list, so FirstOrDefault yields either that group's
            // recommendation or null when none applies.
            var recommendation = AppControlRecommendationEngine
                .Recommend(new[] { group })
                .FirstOrDefault();

            var sb = new StringBuilder();
            // The opening sentence depends only on IsEnforcing; an audited group is stated to
            // still run.
            sb.AppendLine(group.IsEnforcing
                ? $"{group.DisplayName} is being blocked."
                : $"{group.DisplayName} is being audited, not blocked - it still runs today.");
            sb.AppendLine($"Seen on {group.DeviceCount:N0} device(s) with {group.BlockCount:N0} block(s) " +
                          $"and {group.AuditCount:N0} audit(s).");
            sb.AppendLine($"Signed: {(group.IsSigned ? group.PublisherDisplay : "no")}. " +
                          $"Distinct binaries seen: {group.DistinctFileCount:N0}.");
            // At most three observed paths are shown, joined by "; ", and the line is omitted when
            // none were recorded.
            if (group.Paths.Count > 0)
                sb.AppendLine($"Runs from: {string.Join("; ", group.Paths.Take(3))}.");
            sb.AppendLine();
            sb.AppendLine($"Risk score {risk.ScoreDisplay} ({risk.BandDisplay}). {risk.Summary}");

            // The authorisation paragraph is added only when the engine returned a recommendation.
            if (recommendation is not null)
            {
                sb.AppendLine();
                sb.AppendLine($"To authorise it: {recommendation.Action} " +
                              $"(confidence {recommendation.ConfidenceDisplay}). " +
                              $"{recommendation.Reasoning}");
            }

            // The one-line answer repeats the enforcing/audit split so that a short reply matches
            // the opening of the full text.
            return (
                sb.ToString().TrimEnd(),
                $"{group.DisplayName}: {group.DeviceCount} devices",
                false,
                group.IsEnforcing
                    ? $"{group.DisplayName} is blocked on {group.DeviceCount:N0} device(s) because no " +
                      $"loaded policy authorises it."
                    : $"{group.DisplayName} is not blocked - it is being audited on " +
                      $"{group.DeviceCount:N0} device(s) and still runs.");
        }

        private (string, string, bool, string?) AnswerHowToAllow(ApplicationImpactGroup group)
        {
            var allow = AllowRuleRecommender.Recommend(group);
            var sb = new StringBuilder();

            sb.AppendLine($"To authorise {group.DisplayName}:");
            sb.AppendLine();

            // With no recommended rule, the text carries only the recommender's rationale, and the
            // method returns before any Title or Durability is read.
            if (allow.Recommended is null)
            {
                sb.AppendLine("No durable allow rule can be built from the available telemetry. " +
                              allow.Rationale);
                return (sb.ToString().TrimEnd(), "no durable allow rule available", false,
                    $"No durable allow rule can be built for {group.DisplayName} from the available telemetry.");
            }

            sb.AppendLine($"Recommended: {allow.Recommended.Title} " +
                          $"(confidence {allow.ConfidenceDisplay}).");
            sb.AppendLine(allow.Rationale);
            sb.AppendLine();
            sb.AppendLine($"Durability: {allow.Recommended.DurabilityDisplay}. " +
                          $"Scope: {allow.Recommended.PermissionDisplay}.");

            // Each recommender warning gets its own line, so an empty warning list adds nothing.
            foreach (var warning in allow.Warnings)
                sb.AppendLine($"Warning: {warning}");

            sb.AppendLine();
            sb.AppendLine("Deploy App Control > Allow Applications will generate and compile this policy.");

            // The rule title feeds both the short summary and the answer, so they name the same
            // rule as the full text.
            return (
                sb.ToString().TrimEnd(),
                $"allow via {allow.Recommended.Title}",
                false,
                $"Authorise {group.DisplayName} with {allow.Recommended.Title} " +
                $"({allow.ConfidenceDisplay} confidence).");
        }

        private (string, string, bool, string?) AnswerHowToBlock(
            ApplicationImpactGroup group, IReadOnlyList<ApplicationImpactGroup> allGroups)
        {
            // The full group list is passed so the recommender can work out which other
            // applications the same deny rule would also catch.
            var deny = DenyRuleRecommender.Recommend(group, allGroups);
            var sb = new StringBuilder();

            sb.AppendLine($"To block {group.DisplayName}:");
            sb.AppendLine();

            // When the recommender has no rule, its rationale is the whole explanation and the
            // radius is never read.
            if (deny.Recommended is null)
            {
                sb.AppendLine(deny.Rationale);
                return (sb.ToString().TrimEnd(), "no deny rule available", false,
                    $"No deny rule can be built for {group.DisplayName} from the available telemetry.");
            }

            // Blast radius of the recommended rule: a summary, the collateral applications and a
            // total device count.
            var radius = deny.Recommended.Radius;

            sb.AppendLine($"Recommended: {deny.Recommended.Title}.");
            sb.AppendLine(deny.Rationale);
            sb.AppendLine();
            sb.AppendLine($"Blast radius: {radius.Summary}");

            // Only the first five collateral applications are listed, in the order the recommender
            // returned them; the summary line above describes the rest.
            foreach (var other in radius.Collateral.Take(5))
                sb.AppendLine($"- Also denies {other.DisplayName} ({other.DeviceCount:N0} device(s)).");

            foreach (var warning in deny.Warnings)
                sb.AppendLine($"Warning: {warning}");

            sb.AppendLine();
            sb.AppendLine("Deploy App Control > Block Applications will generate and compile this policy.");

            // The device figure comes from the radius total, which can be larger than the group's
            // own device count when collateral applications are included.
            return (
                sb.ToString().TrimEnd(),
                $"deny via {deny.Recommended.Title}",
                false,
                $"Block {group.DisplayName} with {deny.Recommended.Title}; " +
                $"roughly {radius.TotalDeviceCount:N0} device(s) would be affected.");
        }

        private (string, string, bool, string?) AnswerWhatToBlock(IReadOnlyList<ApplicationImpactGroup> groups)
        {
            // Take(n) after a risk sort rather than before. Taking n from the
            // fleet order first would silently discard the riskiest
            // applications.
            var scored = groups
                .Select(g => (Group: g, Risk: ApplicationRiskScorer.Score(g)))
                .OrderByDescending(x => x.Risk.Score)
                .Take(5)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine("Highest-risk applications in the loaded telemetry:");
            sb.AppendLine();

            // Each line shows the score, band, device count and scorer summary. Ties in score keep
            // the analyzer's order because OrderByDescending is a stable sort.
            foreach (var (group, risk) in scored)
            {
                sb.AppendLine($"- {group.DisplayName}: risk {risk.ScoreDisplay} ({risk.BandDisplay}), " +
                              $"{group.DeviceCount:N0} device(s). {risk.Summary}");
            }

            sb.AppendLine();
            sb.AppendLine("Risk ranks what to investigate, not what to deny. Check the blast " +
                          "radius on Deploy App Control > Block Applications before blocking " +
                          "any of these.");

            // No one-line answer is given because a ranking is not a yes/no conclusion. NoFindings
            // is set only when there were no groups to score.
            return (sb.ToString().TrimEnd(), $"top {scored.Count} by risk", scored.Count == 0, null);
        }

        private (string, string, bool, string?) AnswerRisky(IReadOnlyList<ApplicationImpactGroup> groups)
        {
            // Groups with at least one user-writable path, with the most widespread first. For
            // example, groups seen on 40, 12 and 3 devices are listed in that order.
            var risky = groups
                .Where(g => g.Paths.Any(IsUserWritable))
                .OrderByDescending(g => g.DeviceCount)
                .ToList();

            // Returns NoFindings = true because the search ran and found nothing, unlike the
            // data-unavailable case where nothing was searched.
            if (risky.Count == 0)
            {
                return (
                    "No loaded application was seen running from a user-writable location. " +
                    "That covers only what the fleet actually ran during the audit window.",
                    "no user-writable paths observed", true,
                    "No observed application runs from a user-writable location.");
            }

            var sb = new StringBuilder();
            sb.AppendLine("Applications running from locations a standard user can write to. " +
                          "A path rule over any of these would authorise anything dropped in the same folder:");
            sb.AppendLine();

            // Up to ten are listed, while the summary and answer count every risky group.
            foreach (var group in risky.Take(10))
            {
                // Shows the first user-writable path, which the filter above ensures exists,
                // rather than the group's first path.
                var path = group.Paths.FirstOrDefault(IsUserWritable) ?? "";
                sb.AppendLine($"- {group.DisplayName} ({group.DeviceCount:N0} device(s)) from {path}");
            }

            return (
                sb.ToString().TrimEnd(),
                $"{risky.Count} in user-writable paths",
                false,
                $"{risky.Count:N0} observed application(s) run from user-writable locations, " +
                $"where a path rule would be a bypass.");
        }

        private (string, string, bool, string?) AnswerReadiness(IReadOnlyList<ApplicationImpactGroup> groups)
        {
            // A null evaluation list is treated as empty, and the analyzer then reports coverage
            // as unknown.
            var evaluations = _evaluations() ?? Array.Empty<AdvancedHuntingPolicyEvaluation>();
            var impact = DeploymentImpactAnalyzer.Analyze(evaluations);

            // This is the critical discipline in this file: when no coverage has
            // been measured, say so rather than fabricating a verdict.
            if (!impact.CoverageKnown)
            {
                return (
                    impact.UnavailableReason + " Until then I can describe what your " +
                    "fleet runs, but not whether enforcing would break it.",
                    "coverage not measured", false,
                    "I cannot tell you whether you are ready to enforce: no policy comparison " +
                    "has been run, so nothing has been measured.");
            }

            // From here on, coverage is known, so every count printed comes from the analyzer.
            var sb = new StringBuilder();
            sb.AppendLine($"Verdict: {impact.Verdict}.");
            sb.AppendLine($"{impact.ExpectedAllows:N0} application(s) would be authorised, " +
                          $"{impact.ExpectedBlocks:N0} would be blocked, {impact.Unknown:N0} unknown.");
            sb.AppendLine($"Roughly {impact.DevicesAffected:N0} device(s) would be affected.");

            // At most five issues are shown, each with severity, title, evidence and
            // recommendation on one line.
            if (impact.Issues.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Issues:");
                foreach (var issue in impact.Issues.Take(5))
                    sb.AppendLine($"- [{issue.SeverityDisplay}] {issue.Title}. {issue.Evidence} {issue.Recommendation}");
            }

            // At most five failed applications are shown, in the analyzer's order.
            if (impact.FailedApplications.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Largest breakages:");
                foreach (var failed in impact.FailedApplications.Take(5))
                    sb.AppendLine($"- {failed.DisplayName}: {failed.DeviceCount:N0} device(s). {failed.Reason}");
            }

            // Unknown outcomes count against readiness. With 0 expected blocks and 3 unknown, the
            // answer is still "Not yet", with 0 applications reported as breaking.
            return (
                sb.ToString().TrimEnd(),
                $"{impact.Verdict}, {impact.ExpectedBlocks} would break",
                false,
                impact.ExpectedBlocks == 0 && impact.Unknown == 0
                    ? "Nothing your fleet has run would break under enforcement."
                    : $"Not yet: {impact.ExpectedBlocks:N0} application(s) would break, affecting " +
                      $"roughly {impact.DevicesAffected:N0} device(s).");
        }

        // ---------------------------------------------------------------------
        // helpers
        // ---------------------------------------------------------------------

        /// <summary>
        /// Resolves a named application against the loaded groups. Matches the
        /// product name, the original filename, the file name and the publisher
        /// against the question text. The longest match wins so that
        /// "blocked visual studio code" prefers "visual studio code" over a
        /// shorter substring that happens to occur inside it.
        /// </summary>
        private static ApplicationImpactGroup? FindNamedApplication(
            string question, IReadOnlyList<ApplicationImpactGroup> groups)
        {
            // Lowercases its own copy because Route passes the original question text, not its
            // lowercased form.
            var q = question.ToLowerInvariant();

            // Candidates shorter than four characters are ignored, so a short name cannot match
            // inside an ordinary word. Each group keeps its longest matching candidate, and the
            // group with the longest match wins. If "visual studio code" (18 characters) and
            // "studio" (6) both occur in the question, the first group wins. Equal lengths fall
            // back to group order.
            return groups
                .Select(g => new
                {
                    Group = g,
                    Match = new[] { g.ProductDisplay, g.Representative.OriginalFileName, g.Representative.FileName, g.PublisherDisplay }
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.ToLowerInvariant())
                        .Where(s => s.Length >= 4 && q.Contains(s, StringComparison.Ordinal))
                        .OrderByDescending(s => s.Length)
                        .FirstOrDefault()
                })
                .Where(x => x.Match is not null)
                .OrderByDescending(x => x.Match!.Length)
                .Select(x => x.Group)
                .FirstOrDefault();
        }

        /// <summary>
        /// The match is an ordinal substring test, so terms must be lowercase and also match inside
        /// longer words; "block" is found in "blocked", which is why Route strips "blocked" before
        /// testing block terms.
        /// </summary>
        private static bool Mentions(string question, params string[] terms) =>
            terms.Any(t => question.Contains(t, StringComparison.Ordinal));

        /// <summary>
        /// Anything a standard user can create or modify. A path rule through
        /// such a location is a bypass, because whatever lands in that folder runs.
        /// </summary>
        private static bool IsUserWritable(string path)
        {
            // Forward slashes are converted so that paths reported in either style are tested
            // against the same backslash patterns.
            var normalised = path.Replace('/', '\\');

            return normalised.Contains(@"\users\", StringComparison.OrdinalIgnoreCase) ||
                   normalised.Contains(@"\appdata\", StringComparison.OrdinalIgnoreCase) ||
                   normalised.Contains(@"\programdata\", StringComparison.OrdinalIgnoreCase) ||
                   normalised.Contains(@"\temp\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
