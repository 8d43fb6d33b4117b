namespace Dalvoza.Models;

/// <summary>
/// Microsoft Defender for Endpoint onboarding state. OnboardingState of 1 means the device is
/// onboarded.
/// </summary>
public class MdeOnboardingInfo
{
    // 0 = not onboarded, 1 = onboarded. Null when unknown.
    public int? OnboardingState { get; set; }

    // Workspace (tenant) identifier.
    public string? OrgId { get; set; }

    // Sense service start type: 2 = Automatic, 3 = Manual, 4 = Disabled.
    public int? SenseStartType { get; set; }

    // Sense service runtime state ("Running", "Stopped", ...). Null when not known.
    public string? SenseServiceState { get; set; }

    /// <summary>
    /// Only exactly 1 counts; null or any other value is not onboarded.
    /// </summary>
    public bool IsOnboarded => OnboardingState == 1;

    public string OnboardingDisplay => OnboardingState switch
    {
        null => "Unknown",
        0 => "Not onboarded",
        1 => "Onboarded",
        _ => $"State {OnboardingState}",
    };

    /// <summary>
    /// Whitespace-only identifiers also show as "-".
    /// </summary>
    public string OrgIdDisplay => !string.IsNullOrWhiteSpace(OrgId) ? OrgId : "-";

    public string SenseServiceDisplay
    {
        get
        {
            var startLabel = SenseStartType switch
            {
                2 => "Automatic",
                3 => "Manual",
                4 => "Disabled",
                null => null,
                _ => $"Start {SenseStartType}",
            };
            // When both values are missing, Sense is reported as not installed. Example: start
            // type 3 with state "Running" gives "Running (Manual)".
            if (startLabel == null && SenseServiceState == null)
                return "Not installed";
            if (SenseServiceState == null)
                return startLabel!;
            if (startLabel == null)
                return SenseServiceState;
            return $"{SenseServiceState} ({startLabel})";
        }
    }

    // Onboarded while Sense's live state is not "Running".
    public bool IsOnboardedButNotRunning =>
        IsOnboarded && SenseServiceState != null
        && !SenseServiceState.Equals("Running", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SenseServiceState is not considered, so a known service state alone does not count as data.
    /// </summary>
    public bool HasData => OnboardingState != null || OrgId != null || SenseStartType != null;
}
