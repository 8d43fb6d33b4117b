/*
 * Turns an App Control inventory into a scored rollout assessment and a markdown report. Assess
 * takes the applications flagged NeedsRule as the outstanding set and derives the coverage,
 * signed, Microsoft-signed and durable-rule shares from the inventory. It hands the outstanding
 * set to BuildFindings and BuildWaves, then passes the shares and findings to ScoreEnvironment,
 * where each finding's severity becomes penalty points. The resulting score drives GradeFor,
 * VerdictFor and NextStepFor. BuildMarkdownReport and WriteMarkdownReport render a finished
 * assessment, and no state is kept between calls.
 */
using System.Text;
using System.Text.Json;

namespace Dalvoza.Services;

/// <summary>
/// Scores an observed App Control environment against everything needed to move a policy from
/// audit mode to enforcement, and lays out the phased work needed to get there.
/// </summary>
/// <remarks>
/// <para><b>Method.</b> Applications that still need a rule are those flagged
/// <c>NeedsRule</c>. The score is built from signals that are individually answerable from the
/// Advanced Hunting export and that empirically predict how painful an enforcement switch will be:
/// </para>
/// <list type="bullet">
///   <item><description>What fraction of the outstanding applications can be expressed as a
///   signer-backed rule that would survive a software update.</description></item>
///   <item><description>How signed the estate is at all - publisher rules are impossible for
///   unsigned binaries.</description></item>
///   <item><description>Small penalties for the rule-authoring constructs Microsoft flags as risky
///   or brittle: kernel drivers, unsigned binaries that run from user-writable folders, and
///   unsigned binaries that have already shipped multiple versions.</description></item>
/// </list>
/// <para>The headline rate combines policy coverage (40%), signed share (25%), durable-rule share
/// (20%) and 1 minus the manual-review tail (15%), then subtracts finding penalties. The grade bands
/// are heuristics, not Microsoft thresholds.</para>
/// </remarks>
public static class AppControlRolloutReadinessService
{
    /// <summary>
    /// Fraction of outstanding applications that should be covered by a durable Publisher rule.
    /// </summary>
    private const double DurableRuleTarget = 0.7;
    /// <summary>
    /// Coverage at or above 98% with nothing outstanding gives the enforce verdict. With coverage
    /// known, reaching this level also adds the informational near-ready finding, even if a few
    /// applications are still outstanding.
    /// </summary>
    private const double CoverageEnforceThreshold = 0.98;

    /// <summary>Builds the full assessment.</summary>
    public static AppControlRolloutAssessment Assess(AppControlInventory inventory)
    {
        // A null inventory is rejected before any share is derived.
        if (inventory == null)
            throw new ArgumentNullException(nameof(inventory));

        // The outstanding list is built once, in inventory order, and the same instance is shared
        // by findings, waves and scoring, so all three see the same set.
        var apps = inventory.Applications;
        var needRules = apps.Where(a => a.NeedsRule).ToList();

        // Unknown coverage scores zero rather than being assumed. Known coverage over an empty
        // application list counts as full. For example, 150 covered out of 200 applications gives
        // 0.75.
        double coverage = !inventory.CoverageKnown ? 0
            : apps.Count == 0 ? 1 : (double)inventory.ApplicationsAlreadyCovered / apps.Count;
        // An empty estate counts as fully signed, which only matters for display because
        // ScoreEnvironment zeroes every pillar when there are no applications.
        double signedShare = apps.Count == 0 ? 1 : (double)inventory.SignedApplications / apps.Count;
        // Unlike signedShare, the Microsoft-signed share falls to zero on an empty estate, and it
        // is only reported, never scored.
        double microsoftShare = apps.Count == 0 ? 0 : (double)inventory.MicrosoftSignedApplications / apps.Count;
        // With nothing outstanding the durable share is full. For example, 14 Durable entries out
        // of 20 outstanding give 0.7, exactly the target.
        double durableShare = needRules.Count == 0 ? 1
            : (double)needRules.Count(a => a.Confidence == AppControlAuthorizationConfidence.Durable) / needRules.Count;

        // Findings must exist before scoring because ScoreEnvironment turns their severities into
        // penalty points.
        var findings = BuildFindings(inventory, needRules, coverage, durableShare);
        var waves = BuildWaves(inventory, needRules);

        // Score and pillars come from one call so the headline number and the breakdown are
        // computed from the same inputs.
        var scorecard = ScoreEnvironment(coverage, signedShare, durableShare, inventory, needRules, findings);
        int score = scorecard.Score;

        return new AppControlRolloutAssessment
        {
            Score = score,
            Grade = GradeFor(score),
            Verdict = VerdictFor(score, coverage, needRules.Count, inventory.CoverageKnown),
            RecommendedNextStep = NextStepFor(score, coverage, needRules, waves, inventory.CoverageKnown),
            Inventory = inventory,
            Findings = findings,
            Waves = waves,
            Pillars = scorecard.Pillars,
            PenaltyPoints = scorecard.PenaltyPoints,
            PolicyCoverage = coverage,
            CoverageKnown = inventory.CoverageKnown,
            SignedShare = signedShare,
            MicrosoftSignedShare = microsoftShare,
            DurableRuleShare = durableShare,
        };
    }

    /// <summary>
    /// Computes the 0..100 score and its pillar breakdown. The pillar Earned values sum to the
    /// headline score (subject to clamping), so the summary and the per-pillar display always agree.
    /// </summary>
    private static ReadinessScorecard ScoreEnvironment(
        double coverage,
        double signedShare,
        double durableShare,
        AppControlInventory inventory,
        IReadOnlyList<AppControlApplicationEntry> needRules,
        IReadOnlyList<RolloutFinding> findings)
    {
        // The share of outstanding applications marked ManualReview. For example, 3 of 20 gives
        // 0.15, and with nothing outstanding it is zero.
        double manualTail = needRules.Count == 0 ? 0
            : (double)needRules.Count(a => a.Confidence == AppControlAuthorizationConfidence.ManualReview) / needRules.Count;

        // ---- Pillars (raw = displayed share * weight; together they sum to the headline score) -
        var pillars = new List<ReadinessPillar>
        {
            new()
            {
                // The four weights (40, 25, 20 and 15) add up to 100, so the pillars alone can
                // reach a full score. The durable pillar scales the share against
                // DurableRuleTarget and caps it: 0.35 earns 10 of 20, and 0.7 or more earns all
                // 20. The manual tail is doubled and capped, so 0.15 earns 10.5 of 15 and a tail
                // of 50% or more earns nothing.
                Name = "Policy coverage",
                Earned = coverage * 40d,
                Possible = 40d,
                Evidence = inventory.CoverageKnown
                    ? $"{coverage:P0} of observed applications are already authorised by the loaded policies."
                    : "Compare has not been run, so coverage counts as zero rather than being assumed.",
            },
            new()
            {
                Name = "Estate is signed",
                Earned = signedShare * 25d,
                Possible = 25d,
                Evidence = $"{signedShare:P0} of observed applications carry a signature, " +
                           "which is what makes durable publisher rules possible.",
            },
            new()
            {
                Name = "Durable rules available",
                Earned = Math.Min(1d, durableShare / DurableRuleTarget) * 20d,
                Possible = 20d,
                Evidence = $"{durableShare:P0} of the outstanding applications can be authorised " +
                           "by a signer rule that survives updates.",
            },
            new()
            {
                Name = "Manual review tail",
                Earned = (1d - Math.Min(1d, manualTail * 2d)) * 15d,
                Possible = 15d,
                Evidence = needRules.Count == 0
                    ? "No applications are outstanding."
                    : $"{manualTail:P0} of outstanding applications have too little metadata " +
                      "to author any rule automatically.",
            },
        };

        // ---- Finding penalties (the rule-authoring cautions) -----------------------------------
        double penalty = findings.Sum(f => f.Severity switch
        {
            RolloutFindingSeverity.Blocker => 12,
            RolloutFindingSeverity.High => 5,
            RolloutFindingSeverity.Medium => 2,
            _ => 0,
        });

        // Penalties above are 12 per Blocker, 5 per High and 2 per Medium, and any other severity
        // costs nothing. An empty estate short-circuits to a zero score with zero penalty points,
        // even though BuildFindings has just added a Blocker finding for it.
        if (inventory.TotalApplications == 0)
            return new ReadinessScorecard
            {
                Score = 0,
                PenaltyPoints = 0,
                // No observed applications means no environment to score - zero out the pillars so the
                // breakdown does not show phantom points.
                Pillars = pillars.Select(p => p with { Earned = 0 }).ToList(),
            };

        // Pillar Earned values stay unpenalised, so the headline differs from their sum by the
        // penalty and by clamping. For example, coverage 0.9 (36), signed 0.8 (20), durable 0.5
        // (14.29) and manual tail 0.1 (12) give 82.29. One High and one Medium finding subtract 7,
        // leaving 75.29, which rounds to 75. A midpoint such as 74.5 rounds up to 75.
        double raw = pillars.Sum(p => p.Earned) - penalty;
        return new ReadinessScorecard
        {
            Score = (int)Math.Round(Math.Clamp(raw, 0, 100), MidpointRounding.AwayFromZero),
            PenaltyPoints = (int)Math.Round(penalty, MidpointRounding.AwayFromZero),
            Pillars = pillars,
        };
    }

    /// <summary>
    /// Bands are checked from the top down and the first match wins, so 75 gives "C". Only a score
    /// of exactly zero falls through to the no-data label.
    /// </summary>
    private static string GradeFor(int score) => score switch
    {
        >= 90 => "A - enforce-ready",
        >= 80 => "B - near ready",
        >= 65 => "C - audit maturing",
        >= 45 => "D - early audit",
        >= 1 => "E - not started",
        _ => "- no data",
    };

    /// <summary>
    /// The branches are ordered and the first one that matches returns. Both the empty case and
    /// unknown coverage are handled before any score band, because without a comparison the score
    /// is computed with zero coverage and a band verdict would mislead.
    /// </summary>
    private static string VerdictFor(int score, double coverage, int needRules, bool coverageKnown)
    {
        // A zero score with nothing outstanding is read as no telemetry at all. This is the shape
        // produced for an empty inventory.
        if (score == 0 && needRules == 0)
            return "No App Control telemetry was evaluated. Run the Advanced Hunting query and press Compare first.";

        // The count shown here is the outstanding set, which Assess derives from the NeedsRule
        // flag.
        if (!coverageKnown)
        {
            return $"Application inventory built from {needRules:N0} application(s), but no policies have been " +
                   "compared yet, so how much of this your existing policy already covers is unknown. Load your " +
                   "policies and press Compare for a coverage figure and a readiness score.";
        }

        // This needs both high coverage and an empty outstanding set. At 99% coverage with one
        // outstanding application, the score bands below decide instead.
        if (coverage >= CoverageEnforceThreshold && needRules == 0)
            return "Every application observed in this window is already authorised by the loaded policy set. " +
                   "This is the signal to move the policy from audit to enforced.";

        // The bands from here down mirror GradeFor's cut-offs at 80, 65 and 45, so the verdict and
        // the grade move together.
        if (score >= 80)
            return $"Close to enforce-ready. {needRules:N0} application(s) still need a rule, but the estate is " +
                   "well signed and most of the outstanding work can be covered by durable signer rules.";

        if (score >= 65)
            return $"The audit is producing usable data. {needRules:N0} application(s) need rules; work through " +
                   "them by device reach so each rule you author unblocks the largest group of users.";

        if (score >= 45)
            return $"Early in the audit. {needRules:N0} application(s) are unauthorised and the signing quality of " +
                   "the estate means a meaningful share will need file-attribute or hash rules. Expect several iterations.";

        // This covers every known-coverage score below 45, including a zero score while
        // applications are still outstanding.
        return "Not ready to enforce. Either the audit window is too short to be representative, or the estate " +
               "runs a large volume of unsigned software that needs to be addressed before App Control can be enforced.";
    }

    /// <summary>
    /// Uses the same first two gates as VerdictFor, so the verdict and the next step never disagree
    /// about whether data exists or whether coverage is known.
    /// </summary>
    private static string NextStepFor(int score, double coverage, IReadOnlyList<AppControlApplicationEntry> needRules,
        IReadOnlyList<RolloutWave> waves, bool coverageKnown)
    {
        // This matches the empty-telemetry condition in VerdictFor.
        if (score == 0 && needRules.Count == 0)
            return "Run the default App Control query in Advanced Hunting, load your policies, then press Compare.";

        // Unknown coverage is checked before the outstanding count, because without a comparison
        // every application may be counted as outstanding.
        if (!coverageKnown)
            return "Load your App Control policies and press Compare. The inventory below is complete, but until " +
                   "policies are compared it cannot tell you which of these are already authorised.";

        // Nothing outstanding with coverage known leads straight to a pilot enforcement, without
        // consulting the score.
        if (needRules.Count == 0)
            return "Flip the policy from audit to enforced on a pilot ring, then widen once the ring is quiet for " +
                   "a full patch cycle.";

        // Waves are numbered in build order (baseline, high reach, long tail, exceptions), so this
        // picks the earliest phase that holds applications.
        var first = waves.FirstOrDefault(w => w.ApplicationCount > 0);
        // The selected wave's own rule strategy text is appended so the next step carries concrete
        // rule guidance.
        if (first != null)
        {
            return $"Start with Wave {first.Number} ({first.Name}): {first.ApplicationCount:N0} application(s), " +
                   $"~{first.ShareDisplay} of everything still blocking. {first.RuleStrategy}";
        }
        // This is returned only when no wave holds any applications.
        return "Export the application inventory and triage the remaining applications by device reach.";
    }

    // ---------------------------------------------------------------- findings

    private static IReadOnlyList<RolloutFinding> BuildFindings(
        AppControlInventory inv,
        IReadOnlyList<AppControlApplicationEntry> needRules,
        double coverage,
        double durableShare)
    {
        // Findings are collected unordered and sorted by severity and title just before returning.
        var findings = new List<RolloutFinding>();

        // An empty estate yields exactly one Blocker, and every other check is skipped.
        if (inv.TotalApplications == 0)
        {
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.Blocker,
                Title = "No application telemetry to assess",
                Evidence = "The evaluation set is empty.",
                Impact = "Nothing can be said about rollout readiness without App Control events.",
                Recommendation = "Confirm the audit-mode policy is deployed and that devices are reporting, then re-run " +
                                 "the Advanced Hunting query over a longer lookback window.",
            });
            // The early return keeps the device-count and coverage findings from firing on an
            // empty set.
            return findings;
        }

        // This High finding costs 5 points and sits alongside the zero coverage pillar, so unknown
        // coverage is penalised twice.
        if (!inv.CoverageKnown)
        {
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.High,
                Title = "Policy coverage has not been determined",
                Evidence = $"{inv.TotalApplications:N0} application(s) inventoried, but no policy comparison has been run.",
                Impact = "Every application is being counted as outstanding because nothing has confirmed otherwise. " +
                         "The application and publisher lists are accurate; the coverage percentage and readiness " +
                         "score are not.",
                Recommendation = "Open the Policies drawer, load your active or custom policies, and press Compare. " +
                                 "Then re-run this assessment.",
            });
        }

        // Unsigned kernel drivers - the one class Microsoft explicitly warns about.
        var unsignedKernel = needRules.Where(a => a.IsKernelMode && !a.IsSigned).ToList();
        // Only unsigned kernel-mode entries count. A signed driver never triggers this Blocker,
        // which costs 12 points on its own.
        if (unsignedKernel.Count > 0)
        {
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.Blocker,
                Title = $"{unsignedKernel.Count:N0} unsigned kernel driver(s) require authorisation",
                Evidence = Sample(unsignedKernel.Select(d => $"{d.FileName} ({d.DeviceCount:N0} devices)")),
                Impact = "Kernel-mode code runs with full system privilege. Allowing an unsigned driver by hash or path gives " +
                         "an attacker who can replace it complete control of the machine, and it will break on every driver update.",
                Recommendation = "Treat each of these as an individual exception. Obtain a WHQL- or vendor-signed build from " +
                                 "the supplier before enforcing; if none exists, plan to remove the software.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/app-control-for-business/design/select-types-of-rules-to-create",
            });
        }

        // Unsigned binaries launched from user-writable locations - weakest rule that can possibly be written.
        var unsignedWritable = needRules
            .Where(a => !a.IsSigned && a.HasUserWritablePath && a.Confidence == AppControlAuthorizationConfidence.Brittle)
            .ToList();
        // The confidence must also be Brittle, so an unsigned entry in a user-writable folder
        // whose confidence is, for example, ManualReview is reported by the manual-review finding
        // instead.
        if (unsignedWritable.Count > 0)
        {
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.High,
                Title = $"{unsignedWritable.Count:N0} unsigned application(s) run from user-writable folders",
                Evidence = Sample(unsignedWritable.Select(a => a.FileName + " in " + Shorten(a.PrimaryFolderPath))),
                Impact = "A FilePath or FileName rule here is trivially bypassed - a standard user can drop their own binary " +
                         "with the same name into the same folder and it will be authorised.",
                Recommendation = "Pin these by SHA256 hash, or relocate the software into an admin-only directory such as " +
                                 "Program Files so a path rule becomes safe.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/app-control-for-business/design/select-types-of-rules-to-create#more-information-about-filepath-rules",
            });
        }

        // Unsigned binaries that already vary - hash rules would be dead on arrival for the next update.
        var variable = needRules
            .Where(a => a.Confidence == AppControlAuthorizationConfidence.Brittle && a.Versions.Count > 1)
            .ToList();
        // Any Brittle entry with more than one observed version qualifies, signed or not. The same
        // entry can therefore also appear in the user-writable finding and be penalised by both.
        if (variable.Count > 0)
        {
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.High,
                Title = $"{variable.Count:N0} application(s) would need a new hash rule on every update",
                Evidence = Sample(variable.Select(a => $"{a.FileName} - {a.Versions.Count} versions already seen")),
                Impact = "Hash rules pin exact bytes. These applications have already shipped multiple versions in the " +
                         "observed window, so every future update will be blocked until the policy is re-issued.",
                Recommendation = "Ask the vendor for signed binaries, or place the updater under a Managed Installer so new " +
                                 "versions inherit authorisation automatically.",
            });
        }

        // Brittle rule share overall.
        if (durableShare < DurableRuleTarget && needRules.Count >= 10)
        {
            // This fires only when at least 10 applications are outstanding, so small sets do not
            // trip it. For example, 12 outstanding with 6 durable gives 0.5, which is below the
            // 0.7 target.
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.Medium,
                Title = "Most outstanding rules would not be signer-backed",
                Evidence = $"Only {durableShare:P0} of the {needRules.Count:N0} outstanding application(s) can be " +
                           $"authorised by a durable Publisher rule (target is {DurableRuleTarget:P0}).",
                Impact = "A policy dominated by hash and path rules grows without bound and needs re-issuing on every " +
                         "patch cycle, which is the usual reason App Control deployments stall.",
                Recommendation = "Prioritise signed alternatives for the worst offenders, and consider a Managed Installer " +
                                 "or the Intelligent Security Graph to absorb the unsigned tail.",
            });
        }

        // Manual review - we simply do not have enough data to author a rule.
        var bareData = needRules.Where(a => a.Confidence == AppControlAuthorizationConfidence.ManualReview).ToList();
        // Every ManualReview entry is listed here. The same entries also lower the manual-tail
        // pillar and are routed to the exceptions wave.
        if (bareData.Count > 0)
        {
            // The severity escalates when more than a quarter of the outstanding set lacks data.
            // For example, 4 of 10 gives 0.4, which is High, while 2 of 10 gives 0.2, which is
            // Medium.
            double frac = (double)bareData.Count / Math.Max(1, needRules.Count);
            findings.Add(new RolloutFinding
            {
                Severity = frac > 0.25 ? RolloutFindingSeverity.High : RolloutFindingSeverity.Medium,
                Title = $"{bareData.Count:N0} application(s) carry no usable rule data",
                Evidence = Sample(bareData.Select(a => string.IsNullOrWhiteSpace(a.FileName) ? "(no file name)" : a.FileName)),
                Impact = "These events have no publisher, no version resource, no hash and no admin-only path, so no rule " +
                         "can be generated for them automatically.",
                Recommendation = "Check that the Advanced Hunting query selects the signing and file-attribute columns, and " +
                                 "widen the lookback so the correlated signing-information events are included.",
            });
        }

        // Scripts - frequently forgotten and the source of most Constrained Language Mode breakage.
        var scripts = needRules.Where(a => a.IsScript).ToList();
        // Any outstanding script adds this Medium finding, whatever its signing state or
        // confidence.
        if (scripts.Count > 0)
        {
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.Medium,
                Title = $"{scripts.Count:N0} script(s) blocked by Code Integrity",
                Evidence = Sample(scripts.Select(a => $"{a.FileName} ({a.DeviceCount:N0} devices)")),
                Impact = "With script enforcement on, PowerShell drops into Constrained Language Mode for unauthorised " +
                         "scripts. Admin and line-of-business automation frequently breaks here in a way that looks " +
                         "unrelated to App Control.",
                Recommendation = "Sign your internal scripts and allow the signing certificate, rather than hash-allowing " +
                                 "individual script files.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/app-control-for-business/design/script-enforcement",
            });
        }

        // Many distinct publishers still to reason about.
        var publishers = inv.Publishers.Where(p => p.WouldStillBlockCount > 0).ToList();
        // This counts inventory publishers with outstanding blocks, not the outstanding
        // applications. The evidence lists the five with the highest Reach.
        if (publishers.Count > 50)
        {
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.Medium,
                Title = $"{publishers.Count:N0} distinct publishers still need a decision",
                Evidence = "Top by device reach: " + string.Join(", ",
                    publishers.OrderByDescending(p => p.Reach).Take(5).Select(p => p.Publisher)),
                Impact = "Reviewing publishers in arbitrary order makes progress feel flat, because most of them affect " +
                         "only a handful of machines.",
                Recommendation = "Work the publisher list in device-reach order - in most estates the top 20 publishers " +
                                 "account for the large majority of blocked events.",
            });
        }

        // Near-ready signal - tell the operator the cliff is close.
        if (inv.CoverageKnown && coverage >= CoverageEnforceThreshold)
        {
            // This is informational, costs no points, and can appear while a few applications are
            // still outstanding.
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.Informational,
                Title = "Loaded policy set already covers the observed estate",
                Evidence = $"{coverage:P1} of {inv.TotalApplications:N0} application(s) are authorised by the selected policies.",
                Impact = "This is the condition that makes an audit-to-enforce switch safe.",
                Recommendation = "Confirm the audit window spans at least one full patch cycle and one month-end, then " +
                                 "enforce on a pilot ring before widening.",
            });
        }

        // Very small telemetry sample.
        int devices = inv.TotalDevices;
        // This fires only for 1 to 9 devices. Zero devices is skipped so a missing device count
        // does not produce a misleading finding.
        if (devices > 0 && devices < 10 && inv.TotalApplications > 0)
        {
            findings.Add(new RolloutFinding
            {
                Severity = RolloutFindingSeverity.Medium,
                Title = $"Telemetry covers only {inv.TotalDevices:N0} device(s)",
                Evidence = $"{inv.TotalEvents:N0} event(s) from {inv.TotalDevices:N0} device(s).",
                Impact = "A policy built from a handful of machines will miss software that only exists on other hardware " +
                         "models, in other business units, or on other OS builds.",
                Recommendation = "Widen audit-mode deployment across a representative device sample before treating this " +
                                 "inventory as complete.",
            });
        }

        // Order by severity, then alphabetically by title.
        return findings
            .OrderBy(f => f.Severity)
            .ThenBy(f => f.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ---------------------------------------------------------------- waves

    private static IReadOnlyList<RolloutWave> BuildWaves(
        AppControlInventory inv,
        IReadOnlyList<AppControlApplicationEntry> needRules)
    {
        // No outstanding applications means no waves, which NextStepFor relies on after its own
        // empty check.
        var waves = new List<RolloutWave>();
        if (needRules.Count == 0)
            return waves;

        // The floor of 1 keeps the share divisions defined when every block count is zero.
        // Otherwise the four wave shares are fractions of the same total and together account for
        // all outstanding blocks.
        long totalBlocks = Math.Max(1, needRules.Sum(a => a.WouldStillBlockCount));
        // Tracks placed entries so the groups stay disjoint. Each stage filters out what earlier
        // stages claimed.
        var assigned = new HashSet<AppControlApplicationEntry>();

        // Microsoft-signed baseline. These are noise that belongs in a base template.
        var baseline = needRules.Where(a => a.IsMicrosoftSigned && !a.IsKernelMode).ToList();
        // Baseline is claimed first, so a Microsoft-signed script or ManualReview entry lands here
        // and not among the exceptions. Only Microsoft-signed kernel entries are left for the
        // exceptions group.
        assigned.UnionWith(baseline);

        // Exceptions - risky authoring we do not want to attempt unattended. Planned as the last wave.
        var risky = needRules
            .Where(a => !assigned.Contains(a)
                && (a.IsKernelMode || a.IsScript || a.Confidence == AppControlAuthorizationConfidence.ManualReview))
            .ToList();

        // High-reach third-party software worth whole-publisher rules. One signer rule retires many
        // brittle hash rules, which is where the leverage is.
        var thirdPartyRanked = needRules
            .Where(a => !assigned.Contains(a) && !risky.Contains(a))
            .GroupBy(a => a.Publisher, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Publisher = g.Key,
                Apps = g.ToList(),
                Blocks = g.Sum(a => a.WouldStillBlockCount),
                Reach = g.Max(a => a.DeviceCount),
            })
            .OrderByDescending(x => x.Reach)
            .ThenByDescending(x => x.Blocks)
            .ToList();

        // The remaining third-party publishers are ranked by widest single-application device
        // reach, then by total blocks. The 80% cut-off below is measured against their combined
        // blocks, floored at 1.
        long thirdPartyTotal = Math.Max(1, thirdPartyRanked.Sum(x => x.Blocks));

        // Top publishers until they cover 80% of the remaining blocks, but always at least one.
        long coveredBlocks = 0;
        // Entries and publisher names are kept in parallel so the wave can report both the
        // application count and the rule count.
        var highReach = new List<AppControlApplicationEntry>();
        var highReachPublishers = new List<string>();
        // Publishers are taken greedily in rank order. For example, blocks of 50, 30, 15 and 5
        // (total 100) add the first two to reach 80, then stop. The first publisher is always
        // taken, and if all blocks are zero the threshold is never reached, so every publisher
        // lands here and the tail is empty.
        foreach (var p in thirdPartyRanked)
        {
            if (coveredBlocks >= thirdPartyTotal * 0.8 && highReach.Count > 0) break;
            highReach.AddRange(p.Apps);
            highReachPublishers.Add(p.Publisher);
            coveredBlocks += p.Blocks;
        }
        // These entries are marked as placed before the tail is computed, so the tail only holds
        // publishers left over after the cut-off.
        assigned.UnionWith(highReach);

        // The long tail - the remaining third-party applications, lower urgency.
        var tail = needRules.Where(a => !assigned.Contains(a) && !risky.Contains(a)).ToList();
        // After this, each outstanding entry is in exactly one of baseline, risky, high reach or
        // tail.
        assigned.UnionWith(tail);

        // Each Number is the current count plus one, so numbering stays consecutive when an
        // earlier group is empty.
        if (baseline.Count > 0)
        {
            waves.Add(new RolloutWave
            {
                Number = waves.Count + 1,
                Name = "Microsoft-signed baseline",
                Objective = "Silence the operating system and Microsoft application noise so the remaining events are " +
                            "all genuinely yours.",
                ApplicationCount = baseline.Count,
                ShareOfRemainingBlocks = baseline.Sum(a => a.WouldStillBlockCount) / (double)totalBlocks,
                RuleStrategy = "Adopt a Microsoft-signed base template (Default Windows or Allow Microsoft) rather than " +
                               "authoring per-file rules - the signer coverage is already written for you.",
                ExitCriteria = "No Microsoft-signed binaries remain in the would-still-block set.",
                Examples = TopExamples(baseline),
            });
        }

        // Examples for this wave are publisher names rather than file names, capped at 10.
        if (highReach.Count > 0)
        {
            waves.Add(new RolloutWave
            {
                Number = waves.Count + 1,
                Name = "High-reach third-party publishers",
                Objective = "Authorise the vendors that appear on the most devices - the fewest rules for the largest " +
                            "reduction in blocked events.",
                ApplicationCount = highReach.Count,
                ShareOfRemainingBlocks = highReach.Sum(a => a.WouldStillBlockCount) / (double)totalBlocks,
                RuleStrategy = $"One Publisher (signer) rule per vendor. {highReachPublishers.Count:N0} publisher rule(s) " +
                               $"cover {highReach.Count:N0} application(s).",
                ExitCriteria = "Every publisher in this wave has an approved allow decision recorded and a rule in the " +
                               "supplemental policy.",
                Examples = highReachPublishers.Take(10).ToList(),
            });
        }

        // The long tail is ordered after high reach regardless of its block share.
        if (tail.Count > 0)
        {
            waves.Add(new RolloutWave
            {
                Number = waves.Count + 1,
                Name = "Long tail",
                Objective = "Clear the low-reach remainder that individually affects few devices but collectively keeps " +
                            "the policy in audit.",
                ApplicationCount = tail.Count,
                ShareOfRemainingBlocks = tail.Sum(a => a.WouldStillBlockCount) / (double)totalBlocks,
                RuleStrategy = "Publisher rules where a signer exists; FileAttribute for signed binaries in fixed " +
                               "locations; SHA256 hash only as a last resort.",
                ExitCriteria = "Remaining applications are either authorised, formally accepted as blocked, or scheduled " +
                               "for removal.",
                Examples = TopExamples(tail),
            });
        }

        // Exceptions are added last, so they always carry the highest wave number present.
        if (risky.Count > 0)
        {
            waves.Add(new RolloutWave
            {
                Number = waves.Count + 1,
                Name = "Exceptions requiring human judgement",
                Objective = "Handle kernel drivers, scripts, and applications with no usable rule data individually - " +
                            "these carry real risk and should never be bulk-allowed.",
                ApplicationCount = risky.Count,
                ShareOfRemainingBlocks = risky.Sum(a => a.WouldStillBlockCount) / (double)totalBlocks,
                RuleStrategy = "Per-item review. Prefer obtaining signed builds from the vendor over authoring a hash or " +
                               "path rule.",
                ExitCriteria = "Every item has a named owner and a documented accept / replace / remove decision.",
                Examples = TopExamples(risky),
            });
        }

        // The returned list may hold anywhere from one to four waves.
        return waves;
    }

    /// <summary>
    /// Entries are sorted by device count, then outstanding blocks, and the first 10 are kept. An
    /// entry with a blank file name is shown by publisher alone.
    /// </summary>
    private static List<string> TopExamples(IEnumerable<AppControlApplicationEntry> apps) =>
        apps.OrderByDescending(a => a.DeviceCount).ThenByDescending(a => a.WouldStillBlockCount)
            .Take(10)
            .Select(a => string.IsNullOrWhiteSpace(a.FileName) ? a.Publisher : a.FileName + " - " + a.Publisher)
            .ToList();

    /// <summary>
    /// Blank items are dropped first. One item beyond the limit is read only to detect overflow, so
    /// 7 items show 5 followed by an ellipsis, 5 items show all 5, and all-blank input gives an
    /// empty string.
    /// </summary>
    private static string Sample(IEnumerable<string> items, int take = 5)
    {
        var list = items.Where(s => !string.IsNullOrWhiteSpace(s)).Take(take + 1).ToList();
        if (list.Count == 0) return "";
        if (list.Count <= take) return string.Join("; ", list);
        return string.Join("; ", list.Take(take)) + "; …";
    }

    /// <summary>
    /// Long paths keep their tail, where the file and its folder are, behind a leading ellipsis.
    /// For example, a 100-character path becomes the ellipsis plus its last 59 characters, which is
    /// 60 in total. A null path becomes an empty string.
    /// </summary>
    private static string Shorten(string? path, int max = 60)
    {
        if (string.IsNullOrEmpty(path) || path.Length <= max) return path ?? "";
        return "…" + path.Substring(path.Length - (max - 1));
    }

    // ---------------------------------------------------------------- export

    /// <summary>Renders the assessment as a markdown report suitable for a change ticket.</summary>
    public static string BuildMarkdownReport(AppControlRolloutAssessment a)
    {
        // A null assessment is rejected before anything is rendered.
        if (a == null)
            throw new ArgumentNullException(nameof(a));

        // The environment table reads the inventory the assessment was built from, so its counts
        // match the shares used for scoring.
        var inv = a.Inventory;
        var sb = new StringBuilder();

        sb.AppendLine("# App Control Rollout Readiness");
        sb.AppendLine();
        // The timestamp comes from the assessment rather than from the time of rendering, so
        // repeated renders produce the same report.
        sb.AppendLine($"*Generated {a.GeneratedUtc:yyyy-MM-dd HH:mm} UTC from Advanced Hunting telemetry.*");
        sb.AppendLine();
        sb.AppendLine($"## Readiness: {a.ScoreDisplay} - {a.Grade}");
        sb.AppendLine();
        sb.AppendLine(a.Verdict);
        sb.AppendLine();
        sb.AppendLine($"**Next step:** {a.RecommendedNextStep}");
        sb.AppendLine();

        sb.AppendLine("## Environment");
        sb.AppendLine();
        sb.AppendLine("| Measure | Value |");
        sb.AppendLine("| --- | --- |");
        sb.AppendLine($"| Events evaluated | {inv.TotalEvents:N0} |");
        sb.AppendLine($"| Distinct applications | {inv.TotalApplications:N0} |");
        sb.AppendLine($"| Distinct publishers | {inv.TotalPublishers:N0} |");
        sb.AppendLine($"| Devices reporting | {inv.TotalDevices:N0} |");
        // This is the raw covered count next to the assessment's formatted coverage share.
        sb.AppendLine($"| Already covered by loaded policies | {inv.ApplicationsAlreadyCovered:N0} ({a.PolicyCoverageDisplay}) |");
        sb.AppendLine($"| Still needing a rule | {inv.ApplicationsNeedingRules:N0} |");
        sb.AppendLine($"| Signed applications | {inv.SignedApplications:N0} ({a.SignedShareDisplay}) |");
        sb.AppendLine($"| Microsoft-signed applications | {inv.MicrosoftSignedApplications:N0} |");
        sb.AppendLine($"| Unsigned applications | {inv.UnsignedApplications:N0} |");
        sb.AppendLine($"| Kernel-mode drivers | {inv.KernelModeApplications:N0} |");
        sb.AppendLine($"| Scripts | {inv.ScriptApplications:N0} |");
        sb.AppendLine($"| Outstanding rules that are signer-backed | {a.DurableRuleShareDisplay} |");
        sb.AppendLine();

        // The Findings and plan sections are omitted entirely when empty, rather than printed as
        // empty headings.
        if (a.Findings.Count > 0)
        {
            sb.AppendLine("## Findings");
            sb.AppendLine();
            foreach (var f in a.Findings)
            {
                // The heading shows the severity's enum name, and findings keep the order
                // BuildFindings sorted them into.
                sb.AppendLine($"### [{f.Severity}] {f.Title}");
                sb.AppendLine();
                // Each line is written only when its text is present, so a finding without a
                // reference link or evidence sample simply has fewer bullets.
                if (!string.IsNullOrWhiteSpace(f.Evidence)) sb.AppendLine($"- **Observed:** {f.Evidence}");
                if (!string.IsNullOrWhiteSpace(f.Impact)) sb.AppendLine($"- **Why it matters:** {f.Impact}");
                if (!string.IsNullOrWhiteSpace(f.Recommendation)) sb.AppendLine($"- **Do this:** {f.Recommendation}");
                if (!string.IsNullOrWhiteSpace(f.LearnMoreUrl)) sb.AppendLine($"- **Reference:** {f.LearnMoreUrl}");
                sb.AppendLine();
            }
        }

        if (a.Waves.Count > 0)
        {
            sb.AppendLine("## Phased rollout plan");
            sb.AppendLine();
            foreach (var w in a.Waves)
            {
                sb.AppendLine($"### Wave {w.Number} - {w.Name}");
                sb.AppendLine();
                sb.AppendLine(w.Objective);
                sb.AppendLine();
                sb.AppendLine($"- **Applications:** {w.ApplicationCount:N0}");
                sb.AppendLine($"- **Share of remaining blocked events:** {w.ShareDisplay}");
                sb.AppendLine($"- **Rule strategy:** {w.RuleStrategy}");
                sb.AppendLine($"- **Exit criteria:** {w.ExitCriteria}");
                // The bullet is skipped when a wave has no examples, so no empty Examples heading
                // appears.
                if (w.Examples.Count > 0)
                {
                    sb.AppendLine("- **Examples:**");
                    foreach (var e in w.Examples) sb.AppendLine($"  - {e}");
                }
                sb.AppendLine();
            }
        }

        // Takes the first 25 publishers with outstanding blocks in the order the inventory lists
        // them; this method does no sorting of its own.
        var publishers = inv.Publishers.Where(p => p.WouldStillBlockCount > 0).Take(25).ToList();
        if (publishers.Count > 0)
        {
            sb.AppendLine("## Publishers to decide on (by outstanding blocks)");
            sb.AppendLine();
            sb.AppendLine("| Publisher | Apps | Devices | Would still block | Rule confidence |");
            sb.AppendLine("| --- | ---: | ---: | ---: | --- |");
            foreach (var p in publishers)
                sb.AppendLine($"| {Md(p.Publisher)} | {p.ApplicationCount:N0} | {p.DeviceCount:N0} | {p.WouldStillBlockCount:N0} | {p.Confidence} |");
            sb.AppendLine();
        }

        // The footer states that the figures only reflect the rows loaded at generation time.
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("Generated by Dalvoza. Figures reflect only the Advanced Hunting rows loaded at the time of generation - " +
                      "widen the lookback window or the device scope for a more complete picture.");

        return sb.ToString();
    }

    /// <summary>Writes the markdown report to <paramref name="path"/> as UTF-8.</summary>
    public static void WriteMarkdownReport(string path, AppControlRolloutAssessment assessment)
    {
        // The UTF8Encoding argument writes a byte-order mark, and WriteAllText replaces any
        // existing file at the path.
        File.WriteAllText(path, BuildMarkdownReport(assessment), new UTF8Encoding(true));
    }

    /// <summary>
    /// A null string becomes empty, and each pipe is backslash-escaped for markdown tables.
    /// </summary>
    private static string Md(string? s) => (s ?? "").Replace("|", "\\|");

    /// <summary>Headline score plus its per-pillar breakdown, computed together so they always agree.</summary>
    private sealed class ReadinessScorecard
    {
        /// <summary>
        /// Clamped to 0..100 and rounded half away from zero, or 0 when there are no applications.
        /// </summary>
        public int Score { get; init; }
        /// <summary>
        /// The total penalty from finding severities, rounded the same way as Score and forced to 0
        /// for an empty estate.
        /// </summary>
        public int PenaltyPoints { get; init; }
        /// <summary>
        /// The unpenalised pillars, or copies with Earned zeroed when there are no applications.
        /// </summary>
        public IReadOnlyList<ReadinessPillar> Pillars { get; init; } = Array.Empty<ReadinessPillar>();
    }
}
