namespace Dalvoza.Intelligence;

/// <summary>
/// A single reason the current telemetry suggests enforcement will fail, or will cost too much.
/// </summary>
public sealed class EnforcementIssue
{
    /// <summary>How serious this is.</summary>
    public EnforcementIssueSeverity Severity { get; init; }

    /// <summary>Severity as a display string.</summary>
    public string SeverityDisplay => Severity.ToString();

    /// <summary>Short name of the problem.</summary>
    public string Title { get; init; } = "";

    /// <summary>What in the data produced this finding.</summary>
    public string Evidence { get; init; } = "";

    /// <summary>What to do about it.</summary>
    public string Recommendation { get; init; } = "";
}

/// <summary>
/// An application observed failing to execute, which is how an application the business actually
/// depends on announces itself before a deny policy exists.
/// </summary>
public sealed class FailedApplication
{
    /// <summary>Display name, when known.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Distinct devices that logged the failure.</summary>
    public int DeviceCount { get; init; }

    /// <summary>How many failure events were logged.</summary>
    public int EventCount { get; init; }

    /// <summary>The most recent failure reason.</summary>
    public string Reason { get; init; } = "";

    /// <summary>Whether the application is Microsoft or otherwise vendor signed.</summary>
    public bool IsSigned { get; init; }

    /// <summary>Whether the binary is kernel-mode.</summary>
    public bool IsKernelMode { get; init; }
}

/// <summary>
/// The complete answer to some of the most expensive mistakes in an App Control rollout: does the
/// estate have a reference set at all, what would switching to deny do right now, and how much of the
/// estate would start running software it never ran before.
/// </summary>
public sealed class DeploymentImpactReport
{
    /// <summary>True when coverage could be assessed.</summary>
    public bool CoverageKnown { get; init; }

    /// <summary>Why coverage could not be assessed, when it could not.</summary>
    public string UnavailableReason { get; init; } = "";

    /// <summary>Applications that were evaluated.</summary>
    public int ApplicationsEvaluated { get; init; }

    /// <summary>Applications that would remain allowed once switched to deny, from observation.</summary>
    public int ExpectedAllows { get; init; }

    /// <summary>Applications that would be blocked.</summary>
    public int ExpectedBlocks { get; init; }

    /// <summary>Applications that could not be assessed because the data needed was missing.</summary>
    public int Unknown { get; init; }

    /// <summary>Applications that have failed to execute.</summary>
    public IReadOnlyList<FailedApplication> FailedApplications { get; init; } = Array.Empty<FailedApplication>();

    /// <summary>Distinct devices exercising behaviour a reference set never allowed.</summary>
    public int DevicesAffected { get; init; }

    /// <summary>What would go wrong, ordered by severity.</summary>
    public IReadOnlyList<EnforcementIssue> Issues { get; init; } = Array.Empty<EnforcementIssue>();

    /// <summary>When the report was generated.</summary>
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Number of findings that block enforcement.</summary>
    public int BlockerCount => Issues.Count(i => i.Severity == EnforcementIssueSeverity.Blocker);

    /// <summary>Number of high findings.</summary>
    public int HighCount => Issues.Count(i => i.Severity == EnforcementIssueSeverity.High);

    /// <summary>Share of evaluated applications left allowed, in the range 0 to 1.</summary>
    public double CoverageShare => ApplicationsEvaluated is 0 ? 0 : (double)ExpectedAllows / ApplicationsEvaluated;

    /// <summary>Coverage as a percentage string, or "unknown" when coverage is not known.</summary>
    public string CoverageDisplay => CoverageKnown ? CoverageShare.ToString("P1") : "unknown";

    /// <summary>One-word conclusion.</summary>
    public string Verdict
    {
        get
        {
            // Without assessed coverage the counts below mean nothing, so this check must stay
            // first. Otherwise a report with all counts at zero would read as ready.
            if (!CoverageKnown) return "Not assessed";
            // Ready needs zero blocks, zero unknowns and no blocker findings. A fleet with no
            // predicted blocks but with applications that could not be assessed still falls
            // through to "Coverage incomplete".
            if (ExpectedBlocks == 0 && Unknown == 0 && BlockerCount == 0) return "Ready to enforce";
            // Blockers are checked before predicted blocks so that an operating-system or boot
            // risk is never reported as mere breakage. This branch is reached whenever a blocker
            // exists, since the ready check above requires none.
            if (BlockerCount > 0) return "Not safe to enforce";
            // Reached only with no blocker findings. Any predicted block outranks missing data
            // here.
            if (ExpectedBlocks > 0) return "Would cause breakage";
            // Only unknowns remain at this point: no blocks, no blockers, and Unknown above zero.
            return "Coverage incomplete";
        }
    }
}
