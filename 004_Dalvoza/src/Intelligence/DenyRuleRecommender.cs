using Dalvoza.Models;

namespace Dalvoza.Intelligence;

/// <summary>
/// Recommends the narrowest deny rule that still resists evasion, and measures what each candidate
/// would actually break before anyone is asked to deploy it.
/// </summary>
/// <remarks>
/// <para>
/// Operators default to a publisher deny because it is easy to build. It is also the broadest thing
/// they can do: it denies every current and future binary that publisher signs, on the strength of a
/// single certificate identity. That is rarely what was intended when one application is unwanted.
/// </para>
/// <para>
/// A hash rule is defeated by any rebuild. A file-path rule is defeated by copying the file to another
/// folder. A file-attribute rule survives both and keeps working across future releases of the product,
/// because it matches PE-header metadata. A publisher rule resists the most, but only while the
/// publisher keeps one certificate identity.
/// </para>
/// <para>
/// So the recommended rule is not the most resistant one in the abstract. It is the most resistant
/// rule that does not over-block. File-attribute and publisher rules fall in the same resistance
/// bucket, and the over-block difference between them is decisive: the file-attribute rule matches one
/// product, the publisher rule matches everything the publisher signs. The publisher option is still
/// built, so the user's own choice can be weighed with evidence.
/// </para>
/// <para>
/// Every candidate is scored against the rest of the fleet's group set. Blast radius is the reason
/// this is defensible rather than an opinion: it names the applications a rule would also deny, so
/// the trade-off is stated rather than hidden.
/// </para>
/// </remarks>
public static class DenyRuleRecommender
{
    /// <summary>
    /// Builds the candidate deny rules for a single application and picks the recommendation.
    /// </summary>
    /// <param name="target">The application to block.</param>
    /// <param name="allGroups">
    /// Every observed application group, used to measure what each candidate rule would also affect.
    /// Pass them all; a group is never counted as its own collateral.
    /// </param>
    public static DenyRecommendation Recommend(
        ApplicationImpactGroup target,
        IReadOnlyList<ApplicationImpactGroup>? allGroups = null)
    {
        // Only the target is required. A null allGroups is allowed and handled below.
        ArgumentNullException.ThrowIfNull(target);

        // Without a group list the target is its own only group. Since a group is never counted as
        // its own collateral, every blast radius then comes out empty, and the publisher and path
        // risks fall back to their no-collateral reasons.
        var others = allGroups ?? [target];
        // Every builder reads its matching fields from this one event. A field missing on it makes
        // that strategy unavailable, even if other events in the group carry the field.
        var representative = target.Representative;

        // The order here matters only for BuildRationale, which takes the first rejected strategy
        // of each over-block level. Choose itself does not depend on this order.
        var strategies = new List<DenyStrategy>
        {
            BuildFileAttribute(target, representative, others),
            BuildPublisher(target, representative, others),
            BuildHash(target, representative, others),
            BuildPath(target, representative, others),
        };

        // This can be null when no strategy is available, or when the only available one is an
        // unacceptable publisher rule. BuildRationale and BuildWarnings both handle null.
        var recommended = Choose(strategies);

        return new DenyRecommendation
        {
            Target = target,
            Strategies = strategies,
            Recommended = recommended,
            Rationale = BuildRationale(target, recommended, strategies),
            Warnings = BuildWarnings(target, recommended),
        };
    }

    /// <summary>
    /// Picks the most resistant strategy that does not over-block, breaking ties in favour of the
    /// narrower rule.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Resistance is bucketed rather than ranked on its own. Strong and very strong rules share the
    /// first bucket, weak rules come next and trivially evaded rules come last. A rule with an
    /// unacceptable over-block is never chosen.
    /// </para>
    /// <para>Within a bucket, the lower over-block wins, then the higher resistance.</para>
    /// </remarks>
    private static DenyStrategy? Choose(IEnumerable<DenyStrategy> strategies)
    {
        // The tier is applied before over-block. A trivially evaded rule with no collateral
        // therefore never beats a weak or strong one, whatever its over-block. Example: file
        // attribute (Strong, Low) beats publisher (VeryStrong, High) in tier 0. If file attributes
        // are missing, publisher (High) still beats hash (Weak, None), because the tier comes
        // first.
        return strategies
            .Where(s => s.IsAvailable && s.OverBlock != OverBlockRisk.Unacceptable)
            .OrderBy(s => ResistanceTier(s.Resistance))
            .ThenBy(s => s.OverBlock)
            .ThenByDescending(s => s.Resistance)
            .FirstOrDefault();
    }

    /// <summary>
    /// Buckets resistance: strong and very strong first, then weak, then trivial.
    /// </summary>
    private static int ResistanceTier(EvasionResistance resistance) => resistance switch
    {
        EvasionResistance.Weak => 1,
        EvasionResistance.Strong or EvasionResistance.VeryStrong => 0,
        _ => 2,
    };

    #region Strategy builders

    /// <summary>
    /// Matches the PE-header product name and original file name.
    /// </summary>
    /// <remarks>
    /// An evader controls where a binary sits and what it is called, but this rule matches the version
    /// metadata written into the binary instead.
    /// </remarks>
    private static DenyStrategy BuildFileAttribute(
        ApplicationImpactGroup target, AdvancedHuntingEvent ev, IReadOnlyList<ApplicationImpactGroup> groups)
    {
        // Either field alone is enough to make this strategy available. The rule builder receives
        // the whole event and has to cope with one of the two being blank.
        var available = !string.IsNullOrWhiteSpace(ev.OriginalFileName) || !string.IsNullOrWhiteSpace(ev.ProductName);

        return new DenyStrategy
        {
            Kind = DenyRuleKind.FileAttribute,
            Title = "Deny by file attributes",
            Matches = "Any binary carrying this product name and original file name.",
            Resistance = EvasionResistance.Strong,
            OverBlock = OverBlockRisk.Low,
            ResistanceReason =
                "Matches PE-header metadata, so it survives renaming and keeps working across the vendor's " +
                "future releases.",
            OverBlockReason =
                "Also matches other builds of this same product, which is normally the intent when " +
                "blocking an application.",
            IsAvailable = available,
            UnavailableReason = available ? "" : "The telemetry carries no product name or original file name to match on.",
            Xml = available ? DenyRuleBuilder.BuildFileAttributeDenyXml(ev) : "",
            Radius = BlastRadiusAnalyzer.Compute(target, DenyRuleKind.FileAttribute, groups),
        };
    }

    /// <summary>Deny every binary signed by this publisher. High resistance, high over-block.</summary>
    private static DenyStrategy BuildPublisher(
        ApplicationImpactGroup target, AdvancedHuntingEvent ev, IReadOnlyList<ApplicationImpactGroup> groups)
    {
        // Both the group's signed flag and a non-blank publisher name on the representative event
        // are required. Either one alone is not enough.
        var available = target.IsSigned && !string.IsNullOrWhiteSpace(ev.PublisherName);
        var radius = BlastRadiusAnalyzer.Compute(target, DenyRuleKind.Publisher, groups);
        // This is a case-insensitive substring match, so any publisher name that contains one of
        // the listed names counts as platform. The check runs even when the strategy is
        // unavailable.
        var platform = IsPlatformPublisher(ev.PublisherName);

        // A publisher rule is never strictly none - it always denies other products the vendor signs,
        // even on a fleet where no other such binary has run yet. Whether the publisher owns the
        // platform decides between High and Unacceptable.
        var overBlock = platform ? OverBlockRisk.Unacceptable : OverBlockRisk.High;

        // The platform reason takes precedence over the collateral count, so an unacceptable
        // publisher rule never reports its radius in text.
        var reason = platform
            ? $"{ev.PublisherName} signs operating-system components. Denying this publisher would make machines unusable."
            : radius.HasCollateral
                ? $"Would also deny {radius.Collateral.Count:N0} other application(s) " +
                  $"signed by {target.PublisherDisplay} that the fleet is already running."
                : "No other applications from this publisher were observed, but this rule denies everything " +
                  "they sign - including software the fleet has not run yet.";

        // Publisher is among the most resistant rules - it survives every evasion tactic while the
        // publisher identity stays stable.
        return new DenyStrategy
        {
            Kind = DenyRuleKind.Publisher,
            Title = "Deny by publisher",
            Matches = "Everything signed by this publisher's certificate.",
            Resistance = EvasionResistance.VeryStrong,
            OverBlock = overBlock,
            ResistanceReason = "Defeated only if the vendor re-signs under a different certificate identity.",
            OverBlockReason = reason,
            IsAvailable = available,
            UnavailableReason = available ? "" : "This application is unsigned, so there is no publisher to deny.",
            Xml = available ? DenyRuleBuilder.BuildPublisherDenyXml(ev, scopeToProduct: false) : "",
            Radius = radius,
        };
    }

    /// <summary>Deny the exact binary hashes. Near zero over-block, but defeated by any update.</summary>
    private static DenyStrategy BuildHash(
        ApplicationImpactGroup target, AdvancedHuntingEvent ev, IReadOnlyList<ApplicationImpactGroup> groups)
    {
        // Any one of the three hashes is enough. SHA1 is checked last, but the order only affects
        // short-circuiting.
        var available = !string.IsNullOrWhiteSpace(ev.SHA256)
            || !string.IsNullOrWhiteSpace(ev.AuthenticodeHash)
            || !string.IsNullOrWhiteSpace(ev.SHA1);

        // More than 3 distinct binaries, so 4 or more, switches to the staleness wording.
        // Resistance stays Weak either way, so this changes only the text and never the choice.
        var manyVersions = target.DistinctFileCount > 3;

        return new DenyStrategy
        {
            Kind = DenyRuleKind.Hash,
            Title = "Deny by hash",
            Matches = "Only the exact binaries observed.",
            Resistance = EvasionResistance.Weak,
            OverBlock = OverBlockRisk.None,
            ResistanceReason = manyVersions
                ? $"{target.DistinctFileCount:N0} distinct binaries have already been seen " +
                  "for this application, so a hash rule will be out of date almost immediately."
                : "Defeated by any update or rebuild, which changes the hash.",
            OverBlockReason = "Matches nothing beyond the exact bytes listed.",
            IsAvailable = available,
            UnavailableReason = available ? "" : "No usable hash was present on the source events.",
            Xml = available ? DenyRuleBuilder.BuildHashDenyXml(ev) : "",
            Radius = BlastRadiusAnalyzer.Compute(target, DenyRuleKind.Hash, groups),
        };
    }

    /// <summary>Deny anything executed from the observed location.</summary>
    private static DenyStrategy BuildPath(
        ApplicationImpactGroup target, AdvancedHuntingEvent ev, IReadOnlyList<ApplicationImpactGroup> groups)
    {
        // Unlike the publisher strategy, the radius is computed before the rule's over-block level
        // is known, because the path rule's over-block is taken directly from it.
        var available = !string.IsNullOrWhiteSpace(ev.FolderPath);
        var radius = BlastRadiusAnalyzer.Compute(target, DenyRuleKind.FilePath, groups);

        return new DenyStrategy
        {
            Kind = DenyRuleKind.FilePath,
            Title = "Deny by path",
            Matches = "Anything executed from this location.",
            Resistance = EvasionResistance.Trivial,
            OverBlock = radius.HasCollateral ? OverBlockRisk.High : OverBlockRisk.Low,
            ResistanceReason =
                "Defeated by copying the file to another folder, which a standard user can do whenever the " +
                "location is user-writable.",
            OverBlockReason = radius.HasCollateral
                ? $"Would also deny {radius.Collateral.Count:N0} other application(s) " +
                  "running from the same location."
                : "No other observed applications run from this location.",
            IsAvailable = available,
            UnavailableReason = available ? "" : "No folder path was recorded for this application.",
            Xml = available ? DenyRuleBuilder.BuildPathDenyXml(ev) : "",
            Radius = radius,
        };
    }

    #endregion

    #region Explanation

    private static string BuildRationale(
        ApplicationImpactGroup target, DenyStrategy? recommended, IReadOnlyList<DenyStrategy> all)
    {
        // Null here means Choose found nothing eligible, not that the strategies list was empty.
        // The list always holds four entries.
        if (recommended is null)
        {
            return "No deny rule can be built from the available telemetry. Collect more detail about this application before attempting to block it.";
        }

        // The strategies that were considered and rejected are what make the recommendation
        // defensible. "Use a hash" is not an answer on its own - the operator needs to know it
        // was weighed against something else.
        var rejected = all.Where(s => !ReferenceEquals(s, recommended) && s.IsAvailable).ToList();

        // ResistanceReason is appended as-is. It is a full sentence, so the spacing relies on this
        // string ending with a period and a space.
        var text =
            $"{recommended.Title} is the narrowest rule that still resists evasion. " +
            recommended.ResistanceReason;

        // Only the first unacceptable strategy is named. In practice only the publisher rule can
        // be unacceptable.
        var unacceptable = rejected.FirstOrDefault(s => s.OverBlock == OverBlockRisk.Unacceptable);
        if (unacceptable is not null)
        {
            text += $" {unacceptable.Title} was ruled out: {unacceptable.OverBlockReason}";
        }

        var highOverBlock = rejected.FirstOrDefault(s => s.OverBlock == OverBlockRisk.High);
        // High over-block is reported only when nothing was unacceptable. This way at most one
        // exclusion sentence is added.
        if (highOverBlock is not null && unacceptable is null)
        {
            text += $" {highOverBlock.Title} was not chosen because it would over-block: {highOverBlock.OverBlockReason}";
        }

        return text;
    }

    /// <summary>
    /// Publishers that own the operating system. Denying any of these is effectively self-harm.
    /// </summary>
    private static readonly string[] PlatformPublishers = ["microsoft", "microsoft corporation", "microsoft windows"];

    /// <summary>
    /// Trim and ToLowerInvariant run for each listed name. The names are all lower case, so the
    /// comparison ignores case.
    /// </summary>
    private static bool IsPlatformPublisher(string? publisher) =>
        !string.IsNullOrWhiteSpace(publisher)
        && PlatformPublishers.Any(p => publisher.Trim().ToLowerInvariant().Contains(p));

    #endregion

    #region Warnings

    private static List<string> BuildWarnings(ApplicationImpactGroup target, DenyStrategy? recommended)
    {
        var warnings = new List<string>();

        // This warns about the target itself, whatever rule is recommended, even when no rule was
        // recommended.
        if (target.IsKernelMode)
        {
            warnings.Add(
                "This is a kernel-mode binary. Denying a driver can prevent affected machines from booting. " +
                "Test on a single device before deploying.");
        }

        // The second condition keeps a kernel-mode target from getting both driver warnings.
        if (recommended?.Radius.IncludesKernelMode == true && !target.IsKernelMode)
        {
            warnings.Add("The blast radius includes a kernel-mode binary. Denying a driver can prevent affected machines from booting.");
        }

        if (target.AuditCount > 0)
        {
            warnings.Add(
                $"This application is running successfully today ({target.AuditCount:N0} " +
                "audit event(s)). Denying it will stop software that currently works.");
        }

        if (target.IsMicrosoftSigned)
        {
            warnings.Add(
                "This application is Microsoft-signed. Confirm it is genuinely unwanted before denying it, " +
                "as operating-system components share this signer.");
        }

        // The `== true` comparison turns a null recommendation into false, so no collateral
        // warning is added when nothing was chosen.
        if (recommended?.Radius.HasCollateral == true)
        {
            warnings.Add(
                $"{recommended.Radius.Collateral.Count:N0} other application(s) would " +
                "also be denied. Review the blast radius below before proceeding.");
        }

        return warnings;
    }

    #endregion
}
