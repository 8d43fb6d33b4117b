using Dalvoza.Models;

namespace Dalvoza.Intelligence;

public enum ApplicationRiskBand
{
    Low,
    Moderate,
    Elevated,
    High,
    Critical
}
public sealed class RiskFactor
{
    public string Name { get; init; } = "";
    public int Points { get; init; }
    public string Evidence { get; init; } = "";
}

public sealed class ApplicationRiskScore
{
    public int Score { get; init; }
    public ApplicationRiskBand Band { get; init; }
    public IReadOnlyList<RiskFactor> Factors { get; init; } = Array.Empty<RiskFactor>();
    public string Summary { get; init; } = "";

    public string ScoreDisplay => $"{Score}/100";
    public string BandDisplay => Band.ToString();
}

public static class ApplicationRiskScorer
{
    // Weights chosen so the score is readable: open signal at the top, supporting evidence below.
    // An unsigned kernel driver spanning the fleet should reach Critical; a signed Microsoft tool
    // that has run unnoticed for months should stay Low even though nothing is known about it.
    private const int UnsignedPenalty = 35;
    /// <summary>
    /// The signer factor is exactly one of unsigned, Microsoft credit or third-party penalty, never
    /// more than one.
    /// </summary>
    private const int SignedNonMicrosoftPenalty = 8;
    private const int MicrosoftSignedCredit = -10;
    private const int UserWritableLocationPenalty = 20;
    private const int TempOrDownloadLocationPenalty = 10;
    private const int KernelModePenalty = 15;
    private const int HighBinaryChurnPenalty = 10;
    private const int MaxPrevalencePoints = 20;
    private const int ActivelyBlockingPenalty = 12;
    private const int ManagedInstallerCredit = -15;
    private const int IsgReputableCredit = -12;

    /// <param name="fleetDeviceCount">
    /// Total devices with sensor data in the tenant. When known, prevalence is proportional
    /// (seen on 40 of 10,000 is noise). When unknown it falls back to an absolute scale, which
    /// is noted in the factor so a reader knows the difference.
    /// </param>
    public static ApplicationRiskScore Score(
        ApplicationImpactGroup group,
        int? fleetDeviceCount = null,
        RiskContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(group);
        // With no context, ScoreMitigations adds nothing because both flags are null rather than
        // true.
        context ??= RiskContext.Unknown;

        var factors = new List<RiskFactor>();

        ScoreSigner(group, factors);
        ScoreOrigin(group, factors);
        ScoreExecutionContext(group, factors);
        ScoreChurn(group, factors);
        ScorePrevalence(group, fleetDeviceCount, factors);
        ScoreEnforcementState(group, factors);
        ScoreMitigations(context, factors);

        // Credits are negative, so the raw sum can fall below zero; the clamp then floors it at 0.
        var raw = factors.Sum(f => f.Points);
        var score = Math.Clamp(raw, 0, 100);
        var band = ToBand(score);

        return new ApplicationRiskScore
        {
            Score = score,
            Band = band,
            Factors = factors,
            Summary = BuildSummary(group, score, factors)
        };
    }

    /// <summary>
    /// Each branch returns after adding, so a group contributes exactly one signer factor.
    /// </summary>
    private static void ScoreSigner(ApplicationImpactGroup group, List<RiskFactor> factors)
    {
        if (!group.IsSigned)
        {
            factors.Add(new RiskFactor
            {
                Name = "Unsigned",
                Points = UnsignedPenalty,
                Evidence = "No Authenticode signature was observed on any sighting."
            });
            return;
        }

        if (group.IsMicrosoftSigned)
        {
            factors.Add(new RiskFactor
            {
                Name = "Microsoft signed",
                Points = MicrosoftSignedCredit,
                Evidence = "Signed by Microsoft; covered by standard allow templates."
            });
            return;
        }

        factors.Add(new RiskFactor
        {
            Name = "Third-party signed",
            Points = SignedNonMicrosoftPenalty,
            Evidence = $"Signed by {group.PublisherDisplay}; a publisher rule would be durable."
        });
    }

    private static void ScoreOrigin(ApplicationImpactGroup group, List<RiskFactor> factors)
    {
        // A user-writable hit returns early, so a path under both a user folder and a temp folder
        // is scored only at the higher 20 points.
        var userWritable = group.Paths.Where(IsUserWritable).ToList();
        if (userWritable.Count > 0)
        {
            factors.Add(new RiskFactor
            {
                Name = "Runs from a user-writable location",
                Points = UserWritableLocationPenalty,
                Evidence = $"Observed in {Describe(userWritable)}, which a standard user can write to."
            });
            return;
        }

        // Many temp paths sit under a user profile and are caught above, so this mainly applies to
        // temp folders outside those roots.
        var transient = group.Paths.Where(IsTransient).ToList();
        if (transient.Count > 0)
        {
            factors.Add(new RiskFactor
            {
                Name = "Runs from a temporary location",
                Points = TempOrDownloadLocationPenalty,
                Evidence = $"Observed in {Describe(transient)}; likely an installer or a one-off download."
            });
        }
    }

    private static void ScoreExecutionContext(ApplicationImpactGroup group, List<RiskFactor> factors)
    {
        if (group.IsKernelMode)
        {
            factors.Add(new RiskFactor
            {
                Name = "Kernel-mode binary",
                Points = KernelModePenalty,
                Evidence = "A driver or kernel component; blocking it can prevent boot."
            });
        }
    }

    private static void ScoreChurn(ApplicationImpactGroup group, List<RiskFactor> factors)
    {
        if (group.DistinctFileCount <= 10) return;

        factors.Add(new RiskFactor
        {
            Name = "High binary churn",
            Points = HighBinaryChurnPenalty,
            Evidence = $"{group.DistinctFileCount} distinct binaries seen; hash rules would need constant maintenance."
        });
    }

    private static void ScorePrevalence(
        ApplicationImpactGroup group,
        int? fleetDeviceCount,
        List<RiskFactor> factors)
    {
        if (group.DeviceCount <= 0) return;

        double points;
        string evidence;

        // The pattern excludes null and non-positive fleet sizes, which would otherwise divide by
        // zero or invert the proportion.
        if (fleetDeviceCount is > 0)
        {
            // Capped at 1.0 because the group's device count can exceed a stale fleet count.
            // Example: 40 of 10,000 gives 0.004 × 20 = 0.08, rounding to 0 points.
            var proportion = Math.Min(1.0, group.DeviceCount / (double)fleetDeviceCount.Value);
            points = proportion * MaxPrevalencePoints;
            evidence = $"Seen on {group.DeviceCount:N0} of {fleetDeviceCount.Value:N0} devices " +
                       $"({proportion:P0} of the fleet).";
        }
        else
        {
            // No fleet baseline: use a log scale so one device is small but 500 is clearly widespread.
            var normalized = Math.Log10(group.DeviceCount + 1) / 3.0; // reaches 1.0 at ~999 devices
            // Example: 9 devices gives log10(10)/3 ≈ 0.33, about 7 points; 999 devices reaches the
            // 20-point cap.
            points = Math.Min(1.0, normalized) * MaxPrevalencePoints;
            evidence = $"Seen on {group.DeviceCount:N0} devices; fleet size unknown, so this is an absolute measure.";
        }

        factors.Add(new RiskFactor
        {
            Name = "Prevalence",
            Points = (int)Math.Round(points),
            Evidence = evidence
        });
    }

    private static void ScoreEnforcementState(ApplicationImpactGroup group, List<RiskFactor> factors)
    {
        if (group.BlockCount <= 0) return;

        factors.Add(new RiskFactor
        {
            Name = "Actively blocking",
            Points = ActivelyBlockingPenalty,
            Evidence = $"{group.BlockCount:N0} block events; users are being stopped now."
        });
    }

    private static void ScoreMitigations(RiskContext context, List<RiskFactor> factors)
    {
        // Compared with true so an unknown (null) flag is treated the same as false and gives no
        // credit.
        if (context.IsManagedInstallerOrigin == true)
        {
            factors.Add(new RiskFactor
            {
                Name = "Managed Installer provenance",
                Points = ManagedInstallerCredit,
                Evidence = "Deployed by a Managed Installer, so it arrived through an approved channel."
            });
        }

        if (context.IsIsgReputable == true)
        {
            factors.Add(new RiskFactor
            {
                Name = "ISG reputable",
                Points = IsgReputableCredit,
                Evidence = "Microsoft's Intelligent Security Graph rates this file as reputable."
            });
        }
    }

    /// <summary>
    /// Bands are checked from highest threshold down; the first match wins, so 75 and above is
    /// always Critical.
    /// </summary>
    private static ApplicationRiskBand ToBand(int score) => score switch
    {
        >= 75 => ApplicationRiskBand.Critical,
        >= 55 => ApplicationRiskBand.High,
        >= 35 => ApplicationRiskBand.Elevated,
        >= 15 => ApplicationRiskBand.Moderate,
        _ => ApplicationRiskBand.Low
    };

    private static string BuildSummary(ApplicationImpactGroup group, int score, List<RiskFactor> factors)
    {
        // Only positive factors can be named as drivers, so credits never appear in the summary
        // even when they dominate.
        var drivers = factors
            .Where(f => f.Points > 0)
            .OrderByDescending(f => f.Points)
            .Take(2)
            .Select(f => f.Name.ToLowerInvariant())
            .ToList();

        if (drivers.Count == 0)
            return $"{group.DisplayName} scores {score}/100; no material risk signals were found.";

        return $"{group.DisplayName} scores {score}/100, driven mainly by {string.Join(" and ", drivers)}.";
    }

    private static bool IsUserWritable(string path)
    {
        // System.IO.Path is deliberately avoided: these paths arrive from telemetry as device
        // paths and would otherwise route through the filesystem API for no reason.
        var p = path.Replace('/', '\\');
        // Substring checks on backslash-wrapped segments avoid matching names that merely contain
        // the word, such as a folder called "publicity"; forward slashes are converted first so
        // both forms match.
        return Contains(p, "\\users\\") || Contains(p, "\\appdata\\") ||
               Contains(p, "\\programdata\\") || Contains(p, "\\public\\");
    }

    private static bool IsTransient(string path)
    {
        var p = path.Replace('/', '\\');
        return Contains(p, "\\temp\\") || Contains(p, "\\tmp\\") ||
               Contains(p, "\\downloads\\") || Contains(p, "\\inetcache\\");
    }

    private static bool Contains(string haystack, string needle)
        => haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Assumes at least one path; callers only invoke it after checking the list is non-empty.
    /// </summary>
    private static string Describe(IReadOnlyList<string> paths)
        => paths.Count == 1 ? paths[0] : $"{paths[0]} and {paths.Count - 1} other location(s)";
}

/// <summary>
/// Optional context that lowers or raises risk without necessarily appearing in telemetry.
/// Kept separate from <see cref="ApplicationImpactGroup"/> so the core model stays observational.
/// </summary>
public sealed class RiskContext
{
    /// <summary>True when the file came from a source the organization explicitly trusts to install software.</summary>
    public bool? IsManagedInstallerOrigin { get; init; }

    /// <summary>True when Microsoft's Intelligent Security Graph rates the file as reputable.</summary>
    public bool? IsIsgReputable { get; init; }

    public static RiskContext Unknown { get; } = new();
}

/// <summary>What an action would break that the user did not ask it to break.</summary>
public sealed class BlastRadius
{
    /// <summary>Devices that would receive the action after exclusions are applied.</summary>
    public int TargetDeviceCount { get; init; }

    /// <summary>Events that would be affected after exclusions are applied.</summary>
    public int TargetEventCount { get; init; }

    /// <summary>Devices that would receive the action if nothing were excluded.</summary>
    public int TotalDeviceCount { get; init; }

    /// <summary>
    /// Other applications that will receive the same action because they were recommended with
    /// the same rule. Reported rather than silently included, so the user can decide whether the
    /// collateral is acceptable or whether the rule should be made more specific.
    /// </summary>
    public IReadOnlyList<CollateralApplication> Collateral { get; init; } = Array.Empty<CollateralApplication>();

    public bool HasCollateral => Collateral.Count > 0;
    /// <summary>
    /// Floored at zero so an inconsistent pair of counts never reports negative collateral devices.
    /// </summary>
    public int CollateralDeviceCount => Math.Max(0, TotalDeviceCount - TargetDeviceCount);

    /// <summary>A kernel-mode binary is included. Blocking it can stop a machine from booting.</summary>
    public bool IncludesKernelMode { get; init; }

    /// <summary>The rule would stop software that is currently working, not just unknown software.</summary>
    public bool StopsCurrentlyWorkingSoftware { get; init; }

    public string Summary
    {
        get
        {
            if (!HasCollateral)
                return $"{TotalDeviceCount:N0} device(s) affected. No other applications matched.";

            return $"{TotalDeviceCount:N0} device(s) affected, including {Collateral.Count:N0} " +
                   "other application(s) beyond the one you selected.";
        }
    }
}

public sealed class CollateralApplication
{
    public string DisplayName { get; init; } = "";
    public int DeviceCount { get; init; }
    public bool IsKernelMode { get; init; }
    public string Reason { get; init; } = "";
}
