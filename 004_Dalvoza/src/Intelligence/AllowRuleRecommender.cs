/*
 * Ranks the ways an observed application could be allowed by an application-control policy, and
 * picks one of them. Recommend builds one strategy per file rule level in a fixed order, asking
 * AppControlPolicyComparerService for the rule XML at each level. It then slots two policy-wide
 * options in ahead of the hash strategy. The recommended strategy is the first entry that is
 * available, not a policy option and not Unsafe. The rationale, confidence and warnings are
 * derived from that choice and from the group's signing, kernel-mode and device-count flags.
 * AllowStrategy and AllowRecommendation are init-only carriers whose display properties turn enums
 * into labels.
 */
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.Intelligence;

/// <summary>
/// Recommends authorisation strategy for an execution-profile group — one
/// application on one device.
///
/// The preference order is Microsoft's guidance made mechanical: trusted
/// signers first, path rules last, and always show the alternative that
/// would have authorised more.
/// </summary>
public static class AllowRuleRecommender
{
    /// <summary>
    /// Order matters twice: strategies are listed in this order, and Recommend picks the first
    /// usable entry. Moving a level earlier therefore makes it win whenever it can be built.
    /// </summary>
    private static readonly AppControlFileRuleLevel[] PreferenceOrder =
    [
        AppControlFileRuleLevel.FilePublisher,
        AppControlFileRuleLevel.Publisher,
        AppControlFileRuleLevel.SignedVersion,
        AppControlFileRuleLevel.FileAttribute,
        AppControlFileRuleLevel.FileName,
        AppControlFileRuleLevel.Hash,
        AppControlFileRuleLevel.FilePath
    ];

    /// <summary>
    /// Throws on a null group. The group's Representative event is the single source every level's
    /// rule is built from.
    /// </summary>
    public static AllowRecommendation Recommend(ApplicationImpactGroup target)
    {
        ArgumentNullException.ThrowIfNull(target);

        var representative = target.Representative;
        var strategies = new List<AllowStrategy>();

        // Every level gets a strategy, even one that cannot be built, so unavailable levels still
        // appear with their reason.
        foreach (var level in PreferenceOrder)
        {
            strategies.Add(BuildForLevel(target, representative, level));
        }

        // Layer the two policy-level controls in by durability, above Hash.
        // A policy option is not comparable on the same scale as a rule: it
        // needs a deployment change, not just an XML element.
        var insertAt = System.Math.Min(strategies.Count, strategies.FindIndex(s => s.Kind == AppControlRuleType.Hash));
        // FindIndex returns -1 when no strategy has Kind Hash, and Min keeps that -1, so this line
        // moves both options to the end. Example: with seven strategies and Hash at index 5, the
        // options land at 5 and 6 and Hash shifts to 7. With no Hash kind they land at 7 and 8,
        // after the path rule.
        if (insertAt < 0) insertAt = strategies.Count;
        strategies.Insert(insertAt, ManagedInstallerOption());
        strategies.Insert(insertAt + 1, IsgOption(target));

        // Policy options never qualify, even though they are always marked available. Broad
        // strategies do qualify, so Publisher wins when FilePublisher cannot be built. The result
        // is null when nothing qualifies, and the rationale, confidence and warning builders each
        // handle that case.
        var recommended = strategies.FirstOrDefault(s => s.IsAvailable && !s.IsPolicyOption && s.Permission != OverPermission.Unsafe);

        return new AllowRecommendation
        {
            Target = target,
            Strategies = strategies,
            Recommended = recommended,
            Rationale = BuildRationale(target, recommended, strategies),
            Confidence = Confidence(target, recommended),
            Warnings = BuildWarnings(target, recommended)
        };
    }

    /// <summary>
    /// Asks the comparer service for a rule restricted to this single level. The result counts as
    /// available only if its type is not ManualReview and it carries non-blank XML. Unavailable
    /// strategies keep their descriptive text but get empty Xml and a reason chosen by level.
    /// </summary>
    private static AllowStrategy BuildForLevel(
        ApplicationImpactGroup target, AdvancedHuntingEvent ev, AppControlFileRuleLevel level)
    {
        var recommendation = AppControlPolicyComparerService.RecommendRule(ev, [level]);
        var available = recommendation.RuleType != AppControlRuleType.ManualReview
            && !string.IsNullOrWhiteSpace(recommendation.SuggestedXml);

        var (title, matches, durability, permission, durabilityReason, permissionReason) = Describe(level, target);

        // Only path rules are downgraded. A path in a user-writable folder becomes Unsafe, which
        // removes it from the recommendation and makes the rationale call it out.
        if (level == AppControlFileRuleLevel.FilePath
            && AppControlPolicyComparerService.IsUserWritablePath(ev.FolderPath))
        {
            permission = OverPermission.Unsafe;
            permissionReason = $"'{ev.FolderPath}' is writable by standard users, so this rule would authorise anything they place there.";
        }

        return new AllowStrategy
        {
            Kind = recommendation.RuleType,
            Title = title,
            Matches = matches,
            Durability = durability,
            Permission = permission,
            DurabilityReason = durabilityReason,
            PermissionReason = permissionReason,
            Xml = available ? recommendation.SuggestedXml : "",
            IsAvailable = available,
            UnavailableReason = available ? "" : UnavailableReasonFor(level, target)
        };
    }

    /// <summary>
    /// Returns fixed text and ratings for a level, and only the publisher name varies. That name
    /// falls back to "the publisher" when the group has none. The discard arm covers FilePath and
    /// any level not listed.
    /// </summary>
    private static (string Title, string Matches, AllowDurability Durability, OverPermission Permission, string DurabilityReason, string PermissionReason) Describe(
        AppControlFileRuleLevel level, ApplicationImpactGroup target)
    {
        var publisher = string.IsNullOrWhiteSpace(target.PublisherDisplay) ? "the publisher" : target.PublisherDisplay;

        return level switch
        {
            AppControlFileRuleLevel.FilePublisher => (
                "Allow by publisher and file",
                $"Files named like this one, signed by {publisher}.",
                AllowDurability.Durable, OverPermission.Low,
                "Keeps working across future releases, because the signer and file identity stay constant.",
                "Scoped to this product rather than everything the publisher signs."),

            AppControlFileRuleLevel.Publisher => (
                "Allow by publisher",
                $"Everything signed by {publisher}.",
                AllowDurability.Durable, OverPermission.Broad,
                "Keeps working indefinitely while the vendor signs with the same certificate.",
                $"Also authorises every other product {publisher} signs, including ones not yet deployed."),

            AppControlFileRuleLevel.SignedVersion => (
                "Allow by publisher and version",
                $"Files from {publisher} at this version or later.",
                AllowDurability.Durable, OverPermission.Low,
                "Survives updates, since later versions still satisfy the minimum.",
                "Scoped by signer and version floor."),

            AppControlFileRuleLevel.FileAttribute => (
                "Allow by file attributes",
                "Binaries carrying this product name and original file name.",
                AllowDurability.Moderate, OverPermission.Low,
                "Survives updates and on-disk renames, because it matches PE-header metadata.",
                "Any signer shipping a binary with these attributes would also be authorised."),

            AppControlFileRuleLevel.FileName => (
                "Allow by file name",
                "Binaries with this original file name.",
                AllowDurability.Moderate, OverPermission.Low,
                "Survives updates and renames on disk.",
                "Broader than it looks: any signer can ship a binary with the same OriginalFileName."),

            AppControlFileRuleLevel.Hash => (
                "Allow by hash",
                "Only the exact binaries observed.",
                AllowDurability.Fragile, OverPermission.Exact,
                "Breaks the moment the application updates, so it has to be reissued every release.",
                "Authorises nothing beyond the exact bytes listed."),

            _ => (
                "Allow by path",
                "Anything executed from this location.",
                AllowDurability.Fragile, OverPermission.Broad,
                "Breaks if the application is installed elsewhere.",
                "Authorises every file in the location, not just this application.")
        };
    }

    /// <summary>
    /// The reason is chosen by level alone, grouping the three signer-based levels and the two
    /// metadata levels. It is not taken from whatever the comparer service actually rejected.
    /// </summary>
    private static string UnavailableReasonFor(AppControlFileRuleLevel level, ApplicationImpactGroup target) => level switch
    {
        AppControlFileRuleLevel.SignedVersion or AppControlFileRuleLevel.Publisher or AppControlFileRuleLevel.FilePublisher
            => "This application is unsigned, so no publisher-based rule can be built.",
        AppControlFileRuleLevel.FileName or AppControlFileRuleLevel.FileAttribute
            => "The telemetry carries no product name or original file name to match on.",
        AppControlFileRuleLevel.Hash
            => "No usable hash was present on the source events.",
        _ => "No folder path was recorded for this application."
    };

    /// <summary>
    /// A policy-wide option with no XML. IsAvailable is true and IsPolicyOption is set, so it is
    /// always listed but never recommended.
    /// </summary>
    private static AllowStrategy ManagedInstallerOption() => new()
    {
        Kind = AppControlRuleType.ManagedInstaller,
        Title = "Authorise via Managed Installer",
        Matches = "Anything deployed by your approved deployment tool.",
        Durability = AllowDurability.Durable,
        Permission = OverPermission.Broad,
        DurabilityReason = "Authorises by how software arrived rather than what it is, so it covers every future version without a rule per binary.",
        PermissionReason = "Authorises everything your deployment tool installs, so the tool itself becomes the control point.",
        IsPolicyOption = true,
        PolicyOption = "Enabled:Managed Installer",
        Xml = "",
        IsAvailable = true
    };

    /// <summary>
    /// Same shape as the Managed Installer option: always listed, never recommended. Its
    /// availability is set directly rather than derived from Kind, unlike in BuildForLevel.
    /// </summary>
    private static AllowStrategy IsgOption(ApplicationImpactGroup target) => new()
    {
        Kind = AppControlRuleType.ManualReview,
        Title = "Authorise via ISG reputation",
        Matches = "Files Microsoft's Intelligent Security Graph rates as reputable.",
        Durability = AllowDurability.Durable,
        Permission = OverPermission.Broad,
        DurabilityReason = "Reputation follows the file, so future versions are covered without maintenance.",
        PermissionReason = "Authorises any file the graph considers reputable, which is a much wider set than this application.",
        IsPolicyOption = true,
        PolicyOption = "Enabled:Intelligent Security Graph Authorization",
        Xml = "",
        IsAvailable = true,
        UnavailableReason = ""
    };

    /// <summary>
    /// With no recommendation, the text tells the engineer to gather signer or file metadata
    /// instead of naming a rule.
    /// </summary>
    private static string BuildRationale(ApplicationImpactGroup target, AllowStrategy? recommended, IReadOnlyList<AllowStrategy> all)
    {
        if (recommended == null)
        {
            return "No durable allow rule can be built from the available telemetry. Collect signer or file metadata for this application before authorising it.";
        }

        var text = $"{recommended.Title} is the most durable option available. {recommended.DurabilityReason}";

        // Call out the roomier neighbour, so the engineer sees what would have
        // authorised more and why it was not chosen.
        var broader = all.FirstOrDefault(s => s.IsAvailable && !s.IsPolicyOption && s.Permission == OverPermission.Broad && s != recommended);
        // The broader neighbour is the first available rule-level strategy rated Broad, other than
        // the recommendation itself, compared by reference. When Publisher is recommended, this
        // can be the path rule.
        if (broader != null)
        {
            text += $" {broader.Title} was not chosen because it is broader: {broader.PermissionReason}";
        }

        // Unlike the broader check, this ignores availability, so an Unsafe path rule that could
        // not be built is still called out.
        var unsafeOption = all.FirstOrDefault(s => s.Permission == OverPermission.Unsafe);
        if (unsafeOption != null)
        {
            text += $" {unsafeOption.Title} is unsafe here: {unsafeOption.PermissionReason}";
        }

        return text;
    }

    /// <summary>
    /// Starts from durability and then adjusts. Example: a Durable Publisher rule starts at 92 and
    /// loses 10 for Broad, giving 82. It gains 5 for a Microsoft-signed group, giving 87, and loses
    /// 5 when seen on only one device, giving 82. A null recommendation returns 10 directly, and
    /// Clamp bounds the result to 5 through 99.
    /// </summary>
    private static int Confidence(ApplicationImpactGroup target, AllowStrategy? recommended)
    {
        if (recommended == null)
        {
            return 10;
        }

        var value = recommended.Durability switch
        {
            AllowDurability.Durable => 92,
            AllowDurability.Moderate => 78,
            _ => 55
        };

        // Over-broad authorisation is still a valid answer, but it is not one we
        // can be fully confident in recommending.
        if (recommended.Permission == OverPermission.Broad)
        {
            value -= 10;
        }

        // Microsoft-signed components with a durable rule nudge confidence up
        // rather than making it certain.
        if (target.IsMicrosoftSigned && recommended.Durability == AllowDurability.Durable)
        {
            value += 5;
        }

        // A single observation is weaker evidence than a fleet-wide profile.
        if (target.DeviceCount <= 1)
        {
            value -= 5;
        }

        return System.Math.Clamp(value, 5, 99);
    }

    /// <summary>
    /// Warnings are checked independently and added in a fixed order: unsigned, broad scope, kernel
    /// mode, fragile rule. A null recommendation skips only the broad and fragile checks.
    /// </summary>
    private static List<string> BuildWarnings(ApplicationImpactGroup target, AllowStrategy? recommended)
    {
        var warnings = new List<string>();

        if (!target.IsSigned)
        {
            warnings.Add("This application is unsigned. Confirm its provenance before authorising it, since no signer can be held accountable for future builds.");
        }

        // The null-conditional access makes a null recommendation compare as not Broad.
        if (recommended?.Permission == OverPermission.Broad)
        {
            warnings.Add($"{recommended.Title} authorises more than this application alone. {recommended.PermissionReason}");
        }

        if (target.IsKernelMode)
        {
            warnings.Add("This is a kernel-mode binary. Authorising a driver grants it the highest level of trust on the machine.");
        }

        if (recommended != null && recommended.Durability == AllowDurability.Fragile)
        {
            warnings.Add("No durable rule was available, so this authorisation will need reissuing when the application next updates.");
        }

        return warnings;
    }
}

/// <summary>
/// One way of authorising an application, with the two things an engineer
/// actually weighs up: how long it survives an update, and how much else it
/// would authorise.
/// </summary>
public sealed class AllowStrategy
{
    public AppControlRuleType Kind { get; init; }
    public string Title { get; init; } = "";
    public string Matches { get; init; } = "";
    public AllowDurability Durability { get; init; }
    public OverPermission Permission { get; init; }
    public string DurabilityReason { get; init; } = "";
    public string PermissionReason { get; init; } = "";
    public string Xml { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a strategy built without setting this counts as available.
    /// </summary>
    public bool IsAvailable { get; init; } = true;
    public string UnavailableReason { get; init; } = "";
    /// <summary>
    /// Marks strategies that are excluded from the recommendation and from the broader-neighbour
    /// check in the rationale.
    /// </summary>
    public bool IsPolicyOption { get; init; }
    public string PolicyOption { get; init; } = "";

    public bool IsUnavailable => !IsAvailable;
    public bool HasXml => !string.IsNullOrWhiteSpace(Xml);

    /// <summary>
    /// Anything that is not Fragile or Moderate, including Durable, shows as "Durable".
    /// </summary>
    public string DurabilityDisplay => Durability switch
    {
        AllowDurability.Fragile => "Breaks on update",
        AllowDurability.Moderate => "Survives updates",
        _ => "Durable"
    };

    /// <summary>
    /// The discard arm is what renders Unsafe.
    /// </summary>
    public string PermissionDisplay => Permission switch
    {
        OverPermission.Exact => "Exact binaries only",
        OverPermission.Low => "This product",
        OverPermission.Broad => "Whole publisher",
        _ => "Unsafe"
    };
}

/// <summary>
/// Init-only result of Recommend. Recommended is null when no rule-level strategy qualified, and
/// ConfidenceDisplay appends a percent sign to the clamped score.
/// </summary>
public sealed class AllowRecommendation
{
    public ApplicationImpactGroup Target { get; init; } = new();
    public IReadOnlyList<AllowStrategy> Strategies { get; init; } = [];
    public AllowStrategy? Recommended { get; init; }
    public string Rationale { get; init; } = "";
    public int Confidence { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public bool HasWarnings => Warnings.Count > 0;
    public string ConfidenceDisplay => $"{Confidence}%";
}
