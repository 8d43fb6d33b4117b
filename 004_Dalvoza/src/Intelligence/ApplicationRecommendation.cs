using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.Intelligence;

/// <summary>
/// One application with the decision already made for the user. This is the object the UI
/// actually shows: a single recommendation ordered by risk, not a list of events to interpret.
/// </summary>
public sealed class ApplicationRecommendation
{
    public ApplicationImpactGroup Group { get; init; } = new();

    public ApplicationRiskScore Risk { get; init; } = new();

    /// <summary>
    /// The rule type the engine would emit for this application.
    /// </summary>
    public AppControlRuleType RuleType => Rule.RuleType;

    public AppControlRuleRecommendation Rule { get; init; } = new();

    /// <summary>
    /// One sentence a help desk technician can quote back to a user without first translating
    /// from the raw telemetry.
    /// </summary>
    public string Headline { get; init; } = "";

    /// <summary>What the rule does when it is created. Passive and outcome-focused.</summary>
    public string Action { get; init; } = "";

    /// <summary>Why this rule, stated as confidence the user can check.</summary>
    public string Reasoning { get; init; } = "";

    /// <summary>True when the engine could not produce a durable rule on its own.</summary>
    public bool RequiresReview => RuleType is AppControlRuleType.Hash or AppControlRuleType.FilePath or AppControlRuleType.ManualReview
        || !Group.IsSigned;

    /// <summary>0 to 100. How sure we are this rule will age well, not how sure the app is bad.</summary>
    public int Confidence { get; init; }

    /// <summary>A confidence display suitable for direct UI binding.</summary>
    public string ConfidenceDisplay => $"{Confidence}%";
}

/// <summary>
/// Turns app-control audit telemetry into one recommendation per application.
///
/// <para>
/// The risk score answers "how urgent is this". The recommended rule answers "what rule does
/// this object need". Both are kept as separate values on <see cref="ApplicationRecommendation"/>.
/// </para>
/// </summary>
public static class AppControlRecommendationEngine
{
    public static IReadOnlyList<ApplicationRecommendation> Recommend(
        IEnumerable<AdvancedHuntingEvent> events,
        int? fleetDeviceCount = null,
        AppControlRuleLevelPreference? preference = null)
    {
        var groups = AppControlEventAnalyzer.Analyze(events);
        return Recommend(groups, fleetDeviceCount, preference);
    }

    public static IReadOnlyList<ApplicationRecommendation> Recommend(
        IReadOnlyList<ApplicationImpactGroup> groups,
        int? fleetDeviceCount = null,
        AppControlRuleLevelPreference? preference = null)
    {
        ArgumentNullException.ThrowIfNull(groups);

        // The preference's level order is materialised once and shared by every group, so each
        // rule recommendation walks the same ordered levels.
        var levels = (preference ?? AppControlRuleLevelPreference.Default).OrderedLevels.ToList();

        // Sorted by risk score, then by device count, so ties in risk put the most widespread
        // application first.
        return groups
            .Select(g => Recommend(g, fleetDeviceCount, levels))
            .OrderByDescending(r => r.Risk.Score)
            .ThenByDescending(r => r.Group.DeviceCount)
            .ToList();
    }

    /// <summary>
    /// Risk and rule are computed independently from the same group; the score never influences
    /// which rule type is chosen.
    /// </summary>
    private static ApplicationRecommendation Recommend(
        ApplicationImpactGroup group,
        int? fleetDeviceCount,
        IEnumerable<AppControlFileRuleLevel> levels)
    {
        var rule = AppControlPolicyComparerService.RecommendRule(group.Representative, levels);
        var risk = ApplicationRiskScorer.Score(group, fleetDeviceCount);

        return new ApplicationRecommendation
        {
            Group = group,
            Risk = risk,
            Rule = rule,
            Headline = BuildHeadline(group),
            Action = DescribeAction(rule.RuleType),
            Reasoning = BuildReasoning(group, rule),
            Confidence = Confidence(group, rule),
        };
    }

    private static string BuildHeadline(ApplicationImpactGroup group)
    {
        // Falls back to the representative's file name, then to a fixed phrase, so the headline
        // never starts with an empty name.
        var app = string.IsNullOrWhiteSpace(group.ProductDisplay)
            ? group.Representative.FileName ?? "An unknown file"
            : group.ProductDisplay;

        var posture = group.IsEnforcing ? "blocked" : "audited";
        // Zero or negative counts drop the device clause entirely, leaving "X blocked." rather
        // than "on 0 devices".
        var spread = group.DeviceCount switch
        {
            <= 0 => "",
            1 => " on 1 device",
            var n => $" on {n:N0} devices",
        };

        return $"{app} {posture}{spread}.";
    }

    private static string DescribeAction(AppControlRuleType type) => type switch
    {
        AppControlRuleType.Publisher => "Create Publisher Rule",
        AppControlRuleType.FileAttribute => "Create File Attribute Rule",
        AppControlRuleType.ManagedInstaller => "Authorise via Managed Installer",
        AppControlRuleType.Hash => "Create Hash Rule",
        AppControlRuleType.FilePath => "Create Path Rule",
        _ => "Review manually",
    };

    private static string BuildReasoning(ApplicationImpactGroup group, AppControlRuleRecommendation rule)
    {
        var publisher = string.IsNullOrWhiteSpace(group.PublisherDisplay)
            ? "an unidentified publisher" : group.PublisherDisplay;

        return rule.RuleType switch
        {
            AppControlRuleType.Publisher =>
                $"Signed by {publisher}. A publisher rule keeps working across future updates, so this decision does not have to be revisited every release.",

            AppControlRuleType.FileAttribute =>
                $"Signed by {publisher}, but the signature alone is broader than intended. Matching on file attributes keeps the rule durable while scoping it to this product.",

            AppControlRuleType.ManagedInstaller =>
                "This arrived through an approved deployment channel, so authorising it via Managed Installer covers future versions without a rule per binary.",

            AppControlRuleType.Hash =>
                $"{DescribeWhyNotPublisher(group)} A hash rule is exact but pins one build: " +
                $"it must be reissued the next time this changes, and {group.DistinctFileCount} " +
                "distinct binaries have already been seen.",

            AppControlRuleType.FilePath =>
                $"{DescribeWhyNotPublisher(group)} A path rule is the weakest durable option and only holds while the location stays out of reach of standard users.",

            _ => "The available telemetry does not support a durable rule. " +
                 "Confirm what this application is and where it came from before authorising or denying it.",
        };
    }

    /// <summary>
    /// Used only by the Hash and FilePath reasoning, so it explains why neither publisher-based
    /// option was emitted.
    /// </summary>
    private static string DescribeWhyNotPublisher(ApplicationImpactGroup group)
    {
        if (!group.IsSigned)
            return "This file is unsigned, so no publisher or file-attribute rule is possible.";
        return "The signature is present but incomplete in telemetry, so a publisher rule cannot be built safely.";
    }

    /// <summary>
    /// Confidence in the rule, not in the verdict. A clean publisher signature seen broadly is
    /// high confidence; a rule that falls through to a hash with a high churn count is low
    /// confidence even when the file itself is perfectly benign.
    /// </summary>
    private static int Confidence(ApplicationImpactGroup group, AppControlRuleRecommendation rule)
    {
        // Base values rank rule types by durability; adjustments below move them, and the final
        // clamp keeps 5 to 99.
        var confidence = rule.RuleType switch
        {
            AppControlRuleType.Publisher => 90,
            AppControlRuleType.FileAttribute => 82,
            AppControlRuleType.ManagedInstaller => 80,
            AppControlRuleType.Hash => 60,
            AppControlRuleType.FilePath => 45,
            _ => 25,
        };

        if (group.IsMicrosoftSigned && rule.RuleType == AppControlRuleType.Publisher)
            confidence += 8; // Microsoft publisher is unambiguous and universal.

        // This only applies when the rule is FileAttribute for an unsigned group, dropping 82 to
        // 57 before other adjustments.
        if (!group.IsSigned && rule.RuleType == AppControlRuleType.FileAttribute)
            confidence -= 25; // A one-file rule over unverified content is a guess.

        // Example: a Publisher rule on a Microsoft-signed group seen on 60 devices with 3 events
        // gives 90 + 8 + 4 = 102, clamped to 99.
        if (group.DeviceCount >= 50)
            confidence += 4;        // Broad telemetry, so the next person hits this too.
        else if (group.DeviceCount <= 1)
            confidence -= 6;        // A single observation is thin evidence for any posture.

        if (group.EventCount <= 2)
            confidence -= 5;

        // Matches the churn threshold in the risk scorer: more than 10 distinct hashes makes a
        // pinned hash rule costly.
        if (group.DistinctFileCount > 10 && rule.RuleType == AppControlRuleType.Hash)
            confidence -= 15;

        // Clamping to 99 rather than 100 means no recommendation ever displays as certain.
        return Math.Clamp(confidence, 5, 99);
    }
}
