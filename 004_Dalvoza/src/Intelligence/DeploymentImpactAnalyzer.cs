using Dalvoza.Models;

namespace Dalvoza.Intelligence;

/// <summary>
/// Estimates what enforcing the loaded policy set would break, and how much of the fleet that
/// would affect.
///
/// Everything here is derived from events the comparison has already evaluated, so the central
/// limitation is worth restating: this measures breakage against applications the fleet
/// <i>has run during the audit window</i>. An application that was not exercised in that window
/// is not represented, and may only run at month-end, in another office, or once a year. A clean
/// result therefore means "nothing observed would break", not "nothing would break".
/// </summary>
public static class DeploymentImpactAnalyzer
{
    /// <summary>
    /// Analyzes impact from the evaluations of a policy comparison.
    /// </summary>
    /// <param name="evaluations">Evaluated events, one entry per device occurrence.</param>
    /// <param name="fleetDeviceCount">
    /// Number of devices reporting in the environment, when the caller knows it. Used only to
    /// express "affected" as a proportion; the count of affected devices is computed regardless.
    /// </param>
    public static DeploymentImpactReport Analyze(
        IEnumerable<AdvancedHuntingPolicyEvaluation>? evaluations,
        int? fleetDeviceCount = null)
    {
        // Null evaluations and entries with no Event are dropped here, so everything after this
        // point can dereference e.Event without checking.
        var list = (evaluations ?? [])
            .Where(e => e?.Event != null)
            .ToList() ?? [];

        // An empty input gives CoverageKnown false and no counts, so a caller never reads zero
        // blocks as "nothing would break".
        if (list.Count == 0)
        {
            return new DeploymentImpactReport
            {
                CoverageKnown = false,
                UnavailableReason =
                    "No evaluated events are loaded. Run a hunt and then Compare against your " +
                    "policy set on the Advanced Hunting screen, so impact can be measured against " +
                    "real telemetry rather than assumed."
            };
        }

        // Events that exist but were never compared are reported as unavailable instead of being
        // counted as unknown applications.
        if (list.Where(e => e.Disposition != AppControlDisposition.NotEvaluated).ToList().Count == 0)
        {
            return new DeploymentImpactReport
            {
                CoverageKnown = false,
                UnavailableReason =
                    "These events have not been compared against any policy. Load your base and " +
                    "supplemental policies and run Compare before reading impact figures."
            };
        }

        // Group by application identity so each application is judged once, however many times it ran.
        var apps = list
            .GroupBy(e => ApplicationIdentity.FromEvent(e.Event))
            .Select(g => new
            {
                Key = g.Key,
                Evaluations = g.ToList(),
                Group = AppControlEventAnalyzer.Analyze(g.Select(x => x.Event))
                    .FirstOrDefault()
            })
            .Where(x => x.Group != null)
            .ToList();

        // Each application lands in exactly one bucket, so ApplicationsEvaluated equals
        // ExpectedAllows + ExpectedBlocks + Unknown.
        var failures = new List<FailedApplication>();
        var allows = 0;
        var unknown = 0;

        foreach (var app in apps)
        {
            var dispositions = app.Evaluations.Select(e => e.Disposition).ToList();

            // Precedence matters: one explicit deny anywhere in the group outweighs allows on
            // other devices, and that deny outranks an uncovered occurrence when the reason is
            // chosen.
            if (dispositions.Any(d => d == AppControlDisposition.DeniedBySelectedPolicy))
            {
                failures.Add(ToFailure(app.Group!, "Explicitly denied by a loaded policy."));
            }
            else if (dispositions.Any(d => d == AppControlDisposition.WouldStillBlock
                                        || d == AppControlDisposition.NoPolicies))
            {
                // An application seen on any device with no applicable policy is counted as a
                // block, even when other occurrences were allowed.
                failures.Add(ToFailure(app.Group!, "No loaded policy authorises this application."));
            }
            else if (dispositions.All(d => d == AppControlDisposition.AllowedBySelectedPolicy))
            {
                // Allowed only when every occurrence was allowed; a single NotEvaluated or other
                // disposition pushes the application into unknown.
                allows++;
            }
            else
            {
                // Anything that is neither a deny, uncovered, nor fully allowed ends up here, such
                // as a mix of allowed and NotEvaluated occurrences.
                unknown++;
            }
        }

        // The order is highest device count first, then highest event count. Issue evidence reads
        // element [0] as "the largest", so it relies on this order.
        failures = failures
            .OrderByDescending(f => f.DeviceCount)
            .ThenByDescending(f => f.EventCount)
            .ToList();

        var affected = EstimateDevicesAffected(failures);

        return new DeploymentImpactReport
        {
            CoverageKnown = true,
            ApplicationsEvaluated = apps.Count,
            ExpectedAllows = allows,
            ExpectedBlocks = failures.Count,
            Unknown = unknown,
            DevicesAffected = affected,
            FailedApplications = failures,
            Issues = BuildIssues(apps.Select(a => a.Group!).ToList(), failures, unknown, fleetDeviceCount)
        };
    }

    private static FailedApplication ToFailure(ApplicationImpactGroup group, string reason) => new()
    {
        DisplayName = group.DisplayName,
        DeviceCount = group.DeviceCount,
        EventCount = group.EventCount,
        IsSigned = group.IsSigned,
        IsKernelMode = group.IsKernelMode,
        Reason = reason
    };

    /// <summary>
    /// Returns 0 for no failures. The result never falls below the largest single failure. Example:
    /// counts 10, 4, 6 give max 10 and sum 20, so (10 + 20) / 2 = 15.
    /// </summary>
    private static int EstimateDevicesAffected(IReadOnlyList<FailedApplication> failures)
    {
        if (failures.Count == 0)
        {
            return 0;
        }

        // With one failure the device count is exact. With several, log histories do not identify the
        // same device across rows, so take the midpoint of the two naive bounds.
        var maxFailure = failures.Max(f => f.DeviceCount);
        var sum = failures.Sum(f => f.DeviceCount);
        // Integer division rounds down, and Math.Max keeps the single-failure case exact: with one
        // failure, max and sum are equal.
        return Math.Max(maxFailure, (maxFailure + sum) / 2);
    }

    private static List<EnforcementIssue> BuildIssues(
        IReadOnlyList<ApplicationImpactGroup> allApps,
        IReadOnlyList<FailedApplication> failures,
        int unknown,
        int? fleetDeviceCount)
    {
        var issues = new List<EnforcementIssue>();

        // Ordering is inherited from failures, so kernel[0] is the kernel-mode failure with the
        // most devices.
        var kernel = failures.Where(f => f.IsKernelMode).ToList();
        if (kernel.Count > 0)
        {
            issues.Add(new EnforcementIssue
            {
                Severity = EnforcementIssueSeverity.Blocker,
                Title = "A kernel-mode binary would be blocked",
                Evidence = $"{kernel.Count:N0} driver(s) would fail, including {kernel[0].DisplayName}.",
                Recommendation =
                    "Authorise these drivers before enforcing. A blocked driver can prevent affected " +
                    "machines from booting."
            });
        }

        // The threshold of 50 appears in the evidence text as well; the two must change together.
        var widespread = failures.Where(f => f.DeviceCount >= 50).ToList();
        if (widespread.Count > 0)
        {
            issues.Add(new EnforcementIssue
            {
                Severity = EnforcementIssueSeverity.Blocker,
                Title = "Widely deployed applications would break",
                Evidence =
                    $"{widespread.Count:N0} application(s) each affect 50 or more devices; " +
                    $"the largest is {widespread[0].DisplayName} on {widespread[0].DeviceCount:N0}.",
                Recommendation =
                    "Author rules for these before enforcing, starting with the highest device count."
            });
        }

        // Unknowns raise an issue but never count toward ExpectedBlocks or DevicesAffected, so the
        // headline figures can understate breakage.
        if (unknown > 0)
        {
            issues.Add(new EnforcementIssue
            {
                Severity = EnforcementIssueSeverity.High,
                Title = "Some applications could not be evaluated",
                Evidence = $"{unknown:N0} application(s) have an indeterminate disposition.",
                Recommendation =
                    "Treat these as potential breakage until Compare returns a definite result for " +
                    "them; an unknown is not a pass."
            });
        }

        // Unsigned software cannot be covered by a durable publisher rule and tends to be the
        // high-maintenance half of a policy set.
        var unsigned = failures.Where(f => !f.IsSigned).ToList();
        if (unsigned.Count > 0)
        {
            issues.Add(new EnforcementIssue
            {
                Severity = EnforcementIssueSeverity.High,
                Title = "Unsigned applications would be blocked",
                Evidence = $"{unsigned.Count:N0} of {failures.Count:N0} failing " +
                           "application(s) are unsigned.",
                Recommendation =
                    "Unsigned software cannot be covered by a durable publisher rule, so each needs a " +
                    "hash or attribute rule and ongoing maintenance. Consider whether it should be " +
                    "allowed at all."
            });
        }

        // Applications executing from user-writable locations are the classic unmanageable case:
        // path rules there are trivially bypassed and a hash changes on every update.
        var userWritable = allApps.Where(a => a.Paths.Any(IsUserWritable)).ToList();
        // This check covers every observed application, allowed ones included, not just the
        // failures.
        if (userWritable.Count > 0)
        {
            issues.Add(new EnforcementIssue
            {
                Severity = EnforcementIssueSeverity.Medium,
                Title = "Applications run from user-writable locations",
                Evidence = $"{userWritable.Count:N0} application(s) were seen executing from " +
                           "folders a standard user can write to.",
                Recommendation =
                    "Avoid authorising these by path: a path rule there would let a user run anything " +
                    "they drop in the same folder."
            });
        }

        // The proportion issue appears only when the caller supplies a positive fleet size. Null
        // or zero skips it, and no division by zero can happen.
        if (fleetDeviceCount is > 0 && failures.Count > 0)
        {
            var affected = EstimateDevicesAffected(failures);
            // The value is capped at 100% because the overlap estimate can exceed the reported
            // fleet size. Example: 300 affected out of 1,000 is 0.30, which passes the 0.25
            // threshold.
            var proportion = Math.Min(1.0, (double)affected / fleetDeviceCount.Value);
            if (proportion >= 0.25)
            {
                issues.Add(new EnforcementIssue
                {
                    Severity = EnforcementIssueSeverity.Blocker,
                    Title = "Breakage would reach a large share of the fleet",
                    Evidence =
                        $"Roughly {affected:N0} of {fleetDeviceCount.Value:N0} devices " +
                        $"({proportion:P0}) run at least one application that would fail.",
                    Recommendation =
                        "Do not enforce yet. Work through the failing applications in device-count " +
                        "order first."
                });
            }
        }

        // The all-clear message is added only when nothing else was raised. Unknowns and
        // user-writable findings both suppress it.
        if (issues.Count == 0 && failures.Count == 0)
        {
            issues.Add(new EnforcementIssue
            {
                Severity = EnforcementIssueSeverity.Informational,
                Title = "No breakage predicted from the observed telemetry",
                Evidence =
                    $"All {allApps.Count:N0} observed application(s) are authorised by the " +
                    "loaded policy set.",
                Recommendation =
                    "This covers what the fleet has actually run. Software not exercised during the " +
                    "audit window is still unknown, so keep auditing long enough to cover periodic " +
                    "and seasonal workloads."
            });
        }

        // Sorting uses the enum's numeric value, so the order of EnforcementIssueSeverity members
        // decides which issues come first. OrderBy is stable, so insertion order holds within a
        // severity.
        return issues.OrderBy(i => (int)i.Severity).ToList();
    }

    /// <summary>
    /// This is a substring match on common folder names, accepting either slash style and ignoring
    /// case. A path with no separator on both sides of a name never matches.
    /// </summary>
    private static bool IsUserWritable(string path)
    {
        var normalized = path.Replace('/', '\\');

        return normalized.Contains("\\Users\\", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("\\AppData\\", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("\\ProgramData\\", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase);
    }
}
