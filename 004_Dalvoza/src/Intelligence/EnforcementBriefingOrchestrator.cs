/*
 * Builds an enforcement briefing from App Control hunting events and, optionally, policy
 * evaluations. Events are grouped first, and with no groups the method returns a single unmeasured
 * Telemetry section. Otherwise the evaluations feed an impact report and, when any exist, an
 * inventory and readiness assessment. Readiness, impact, risk and rule-work sections are built
 * from those results, and the headline, next actions and open questions read the same values. The
 * class holds no state, so every call works only from its arguments.
 */
using System.Collections.Generic;

namespace Dalvoza.Intelligence;

/// <summary>
/// The single entry point that assembles an <see cref="EnforcementBriefing"/>.
///
/// Honesty is the point of it. A section that cannot be measured says so and
/// gives the reason rather than a number. Without a comparison, impact reports
/// coverage as unknown, and this class passes that reason through rather than
/// substituting a figure.
/// </summary>
public static class EnforcementBriefingOrchestrator
{
    /// <summary>
    /// Assembles a briefing from telemetry and, where a comparison has been run,
    /// policy coverage.
    /// </summary>
    public static EnforcementBriefing PrepareForEnforcement(
        IEnumerable<Models.AdvancedHuntingEvent> events,
        IEnumerable<Models.AdvancedHuntingPolicyEvaluation> evaluations,
        int? fleetDeviceCount = null)
    {
        // Grouping runs before anything touches the evaluations because empty telemetry ends the
        // method here, even when evaluations were supplied.
        var groups = AppControlEventAnalyzer.Analyze(events);
        // A null evaluations argument becomes an empty list. Materialising once lets the Count
        // check and both analyzers read the same items without re-enumerating the source.
        var evalList = evaluations?.ToList() ?? [];
        // With no groups, supplied evaluations are ignored entirely: no impact, inventory or
        // readiness is computed.
        if (groups.Count == 0)
        {
            return new EnforcementBriefing
            {
                Headline = "I cannot brief you on enforcement: no App Control telemetry is loaded.",
                Sections =
                [
                    new BriefingSection
                    {
                        Source = "Telemetry",
                        Title = "Telemetry",
                        Measured = false,
                        UnmeasuredReason = "Run a hunt on Investigate > Advanced Hunting so there is"
                            + " something to assess.",
                    },
                ],
                NextActions = ["Run an App Control hunt in Advanced Hunting."],
            };
        }

        // This is where fleetDeviceCount reaches the impact calculation.
        var impact = DeploymentImpactAnalyzer.Analyze(evalList, fleetDeviceCount);

        // Readiness needs the coverage-aware inventory, which only exists once
        // policies have been compared against the telemetry.
        var inventory = evalList.Count == 0 ? null : Services.AppControlInventoryService.Build(evalList);
        // Readiness stays null when there are no evaluations; the section, headline and
        // next-action builders all accept that null.
        var readiness = inventory == null ? null : Services.AppControlRolloutReadinessService.Assess(inventory);

        // The list order fixes the order sections appear in: readiness, impact, risk, then rule
        // work.
        var sections = new List<BriefingSection>
        {
            BuildReadinessSection(readiness),
            BuildImpactSection(impact),
            BuildRiskSection(groups, fleetDeviceCount),
            BuildRuleWorkSection(groups),
        };

        return new EnforcementBriefing
        {
            Headline = BuildHeadline(readiness, impact),
            Sections = sections,
            NextActions = BuildNextActions(impact, groups, readiness),
            OpenQuestions = BuildOpenQuestions(impact, groups),
        };
    }

    /// <summary>
    /// Three states of the same honest headline. It never claims enforcement is
    /// complete when coverage is unknown, and it never invents a score to say
    /// otherwise.
    /// </summary>
    static string BuildHeadline(
        Services.AppControlRolloutAssessment readiness, DeploymentImpactReport impact) =>
        !impact.CoverageKnown
            ? "You are not ready to enforce, and more importantly nothing has been "
              + "measured yet: no policy comparison has been run."
            : impact.ExpectedBlocks == 0 && impact.Unknown == 0
                ? "Nothing your fleet has run would break under enforcement"
                    + (readiness != null ? $", and readiness scores {readiness.ScoreDisplay}." : ".")
                : $"Not yet: {impact.ExpectedBlocks:N0} application(s) would break, affecting "
                    + $"roughly {impact.DevicesAffected:N0} device(s)"
                    + (readiness != null ? $". Readiness scores {readiness.ScoreDisplay}." : ".");

    static BriefingSection BuildReadinessSection(Services.AppControlRolloutAssessment readiness)
    {
        // Both checks are needed because an assessment can exist yet still report coverage as
        // unknown, and that case is treated as unmeasured too.
        if (readiness == null || !readiness.CoverageKnown)
        {
            return new BriefingSection
            {
                Source = "Readiness",
                Title = "Readiness",
                Measured = false,
                UnmeasuredReason = "Readiness needs a policy comparison. Load your base and "
                    + "supplemental policies and run Compare on the Advanced Hunting screen.",
            };
        }

        // Points follow a fixed order: score with grade, verdict, one line per pillar, then the
        // penalty line if any.
        var points = new List<string>
        {
            $"Score {readiness.ScoreDisplay} ({readiness.Grade}).",
            readiness.Verdict,
        };
        foreach (var p in readiness.Pillars)
        {
            points.Add($"{p.Name}: {p.ScoreDisplay}. {p.Evidence}");
        }
        // A zero penalty adds no line, so a clean assessment does not show "deducted 0 point(s)".
        if (readiness.PenaltyPoints > 0)
        {
            points.Add($"Findings deducted {readiness.PenaltyPoints} point(s).");
        }
        return new BriefingSection { Source = "Readiness", Title = "Readiness", Points = points };
    }

    static BriefingSection BuildImpactSection(DeploymentImpactReport impact)
    {
        // With coverage unknown, none of the counts below are shown, so a zero is never presented
        // as a measured result.
        if (!impact.CoverageKnown)
        {
            return new BriefingSection
            {
                Source = "Impact",
                Title = "What would break",
                Measured = false,
                // Passed through, not replaced: the report explains why coverage
                // could not be measured.
                UnmeasuredReason = impact.UnavailableReason,
            };
        }

        var points = new List<string>
        {
            $"Verdict: {impact.Verdict}.",
            $"{impact.ExpectedAllows:N0} application(s) authorised, {impact.ExpectedBlocks:N0} "
                + $"blocked, {impact.Unknown:N0} unknown.",
            $"Roughly {impact.DevicesAffected:N0} device(s) affected.",
        };
        // Issues and failed applications are capped at four and five, taken in the order the
        // report supplies; nothing is re-sorted here.
        foreach (var issue in impact.Issues.Take(4))
        {
            points.Add($"[{issue.SeverityDisplay}] {issue.Title}. {issue.Recommendation}");
        }
        foreach (var app in impact.FailedApplications.Take(5))
        {
            points.Add($"Would break: {app.DisplayName} on {app.DeviceCount:N0} device(s).");
        }
        return new BriefingSection { Source = "Impact", Title = "What would break", Points = points };
    }

    static BriefingSection BuildRiskSection(
        IReadOnlyList<ApplicationImpactGroup> groups, int? fleetDeviceCount)
    {
        // Each group is scored once and carried with its score in a tuple, so sorting and
        // formatting reuse the same result. For example, seven groups yield their five highest
        // scores in descending order.
        var points = groups
            .Select(g => (Group: g, Risk: ApplicationRiskScorer.Score(g, fleetDeviceCount)))
            .OrderByDescending(x => x.Risk.Score)
            .Take(5)
            .Select(x => $"{x.Group.DisplayName}: risk {x.Risk.ScoreDisplay} ({x.Risk.BandDisplay}) "
                + $"on {x.Group.DeviceCount:N0} device(s). {x.Risk.Summary}")
            .ToList();

        // When called from PrepareForEnforcement, groups are non-empty, so at least one risk line
        // exists and this caveat is always appended there.
        if (points.Count > 0)
        {
            points.Add("Risk ranks what to investigate, not what to deny. "
                + "Check the blast radius before blocking any of these.");
        }
        return new BriefingSection { Source = "Risk", Title = "Highest risk applications", Points = points };
    }

    static BriefingSection BuildRuleWorkSection(IReadOnlyList<ApplicationImpactGroup> groups)
    {
        var recommendations = AppControlRecommendationEngine.Recommend(groups);
        // Durable and review counts together equal the recommendation total. For example, 10
        // recommendations with 3 needing review read "7 can be authorised with a durable rule; 3
        // need human review first."
        var durable = recommendations.Count(r => !r.RequiresReview);
        var review = recommendations.Count(r => r.RequiresReview);

        var points = new List<string>
        {
            $"{recommendations.Count:N0} application(s) need a decision.",
            $"{durable:N0} can be authorised with a durable rule; {review:N0} need human review first.",
        };
        // Only the first five recommendations, in the engine's order, are named; the totals above
        // still count them all.
        foreach (var r in recommendations.Take(5))
        {
            points.Add($"{r.Group.DisplayName}: {r.Action} "
                + $"({r.ConfidenceDisplay} confidence).");
        }
        return new BriefingSection { Source = "Rules", Title = "Rule work outstanding", Points = points };
    }

    static List<string> BuildNextActions(DeploymentImpactReport impact,
        IReadOnlyList<ApplicationImpactGroup> groups, Services.AppControlRolloutAssessment readiness)
    {
        var actions = new List<string>();
        // Unknown coverage returns exactly these two actions. Driver, unknown-disposition and
        // readiness advice is skipped because none of it is measured yet.
        if (!impact.CoverageKnown)
        {
            actions.Add("Load your base and supplemental policies and run Compare, so coverage "
                + "can be measured instead of assumed.");
            actions.Add("Re-run this briefing afterwards; until then no readiness figure is meaningful.");
            return actions;
        }

        // Drivers first: a blocked driver can stop an affected machine booting,
        // which is worse than a blocked application.
        var drivers = impact.FailedApplications.Where(f => f.IsKernelMode).ToList();
        // The driver action counts every kernel-mode failure but names none, and it is added
        // before any application action so it is listed first.
        if (drivers.Count > 0)
        {
            actions.Add($"Authorise {drivers.Count:N0} blocked driver(s) before anything else - "
                + "a blocked driver can prevent affected machines from booting.");
        }

        // Up to three user-mode failures get their own action; kernel-mode entries are excluded so
        // drivers are not repeated.
        foreach (var app in impact.FailedApplications.Where(f => !f.IsKernelMode).Take(3))
        {
            actions.Add($"Author a rule for {app.DisplayName}, which would break on "
                + $"{app.DeviceCount:N0} device(s).");
        }

        if (impact.Unknown > 0)
        {
            actions.Add($"Resolve {impact.Unknown:N0} application(s) with an indeterminate "
                + "disposition. An unknown is potential breakage, not a pass.");
        }

        if (readiness != null)
        {
            // The lowest-Share pillar is chosen, and on a tie OrderBy keeps the first in pillar
            // order. A pillar at 0.74 produces an action; one at 0.75 does not.
            var weakest = readiness.Pillars.OrderBy(p => p.Share).FirstOrDefault();
            if (weakest != null && weakest.Share < 0.75)
            {
                actions.Add($"Improve the weakest readiness component, {weakest.Name} "
                    + $"({weakest.ScoreDisplay}).");
            }
        }

        // The fallback applies only when coverage is known and nothing else was added. That means
        // no failed applications, no unknowns, and no readiness pillar below 0.75 (or no readiness
        // at all).
        if (actions.Count == 0)
        {
            actions.Add("Extend the audit window to cover periodic and seasonal software, then "
                + "enforce on a pilot ring before the fleet.");
        }
        return actions;
    }

    static List<string> BuildOpenQuestions(
        DeploymentImpactReport impact, IReadOnlyList<ApplicationImpactGroup> groups)
    {
        // These two caveats are included in every full briefing, whatever the telemetry or
        // coverage.
        var questions = new List<string>
        {
            // The honesty the specification demands, surfaced unprompted.
            "This covers only software your fleet actually ran during the audit window. "
                + "Monthly, quarterly and seasonal applications may not appear at all.",
            "User impact cannot be calculated: the App Control telemetry in use carries "
                + "no account field, so figures are per device only.",
        };

        // This repeats the missing-comparison point as an open question, alongside the next
        // actions that tell the user to run Compare.
        if (!impact.CoverageKnown)
        {
            questions.Add("Nothing here is measured against your policies, because Compare has not run.");
        }

        // Any short-circuits on the first unsigned group, so the count below runs only when it
        // will be at least one.
        if (groups.Any(g => !g.IsSigned))
        {
            var unsigned = groups.Count(g => !g.IsSigned);
            questions.Add($"{unsigned:N0} observed application(s) are unsigned, so their "
                + "provenance cannot be established from telemetry alone.");
        }
        return questions;
    }
}
