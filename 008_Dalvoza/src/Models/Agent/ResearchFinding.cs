using System;

namespace Dalvoza.Models.Agent;

/// <summary>
/// One trackable source attached to a concern. <see cref="Tier"/> is the credibility signal of
/// the research feature: a finding on a vendor's own site is a different thing to present than
/// one on an unknown site. <see cref="ResearchTier.Vendor"/> findings are the ones worth quoting;
/// <see cref="ResearchTier.Limited"/> ones are a starting point to verify from.
/// </summary>
public sealed class ResearchFinding
{
    public ResearchTier Tier { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;

    public string Snippet { get; init; } = string.Empty;

    public string SourceName { get; init; } = string.Empty;

    /// <summary>
    /// How many distinct searches this exact URL came back for. A finding that repeatedly matches is
    /// a much stronger lead than one that only matched a single query.
    /// </summary>
    public int Corroboration { get; set; } = 1;

    /// <summary>
    /// The other concerns whose searches also returned this URL.
    /// </summary>
    public System.Collections.Generic.List<string> AlsoSeenOn { get; } = [];

    /// <summary>When this finding was published, if the source exposes it. Drives currency.</summary>
    public System.DateTime? PublishedUtc { get; init; }

    /// <summary>
    /// A dated statement the UI can show without parsing anything: which month this is from, and -
    /// once it is a year old or more - how many years old it is.
    /// </summary>
    public string AgeDescription
    {
        get
        {
            if (PublishedUtc is null)
            {
                return "date unknown";
            }

            // Age in whole 365-day years, with leap days ignored. For example, 800 days gives
            // 2.19, which shows as "2 yr old". A PublishedUtc in the future gives a negative
            // value, which falls into the under-one-year branch.
            var years = (DateTime.UtcNow - PublishedUtc.Value).TotalDays / 365.0;
            if (years < 1)
            {
                // Under a year old, only the year and month are shown, with no age suffix.
                return $"{PublishedUtc.Value:yyyy-MM}";
            }
            // Math.Floor rounds down, so 1.9 years still reads "1 yr old". The suffix is never
            // pluralised.
            return $"{PublishedUtc.Value:yyyy-MM}, {Math.Floor(years):0} yr old";
        }
    }

    /// <summary>
    /// True when this finding is more than three years old and may describe a decision that has
    /// since been reversed.
    /// </summary>
    public bool IsPotentiallyStale => PublishedUtc is not null
        && (DateTime.UtcNow - PublishedUtc.Value).TotalDays > 365.0 * 3;
}
