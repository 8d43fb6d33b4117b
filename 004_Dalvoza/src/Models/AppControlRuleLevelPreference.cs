namespace Dalvoza.Models;

/// <summary>
/// User preference for which <see cref="AppControlFileRuleLevel"/> the recommender should try first
/// when generating a rule for a file. The fallback chain is walked in order until the file's available
/// data satisfies the rule (e.g. Publisher requested but the file is unsigned → falls through to Hash).
/// </summary>
public sealed class AppControlRuleLevelPreference
{
    /// <summary>Level the recommender tries first.</summary>
    public AppControlFileRuleLevel PrimaryLevel { get; set; } = AppControlFileRuleLevel.FilePublisher;

    /// <summary>
    /// Ordered fallback chain after <see cref="PrimaryLevel"/> - if the file data doesn't support that
    /// level, the recommender falls down the chain until something fits.
    /// Duplicates of <see cref="PrimaryLevel"/> in this list are skipped silently.
    /// </summary>
    public List<AppControlFileRuleLevel> Fallbacks { get; set; } = new List<AppControlFileRuleLevel>
    {
        AppControlFileRuleLevel.Publisher,       // signed: survives updates and recompiles
        AppControlFileRuleLevel.SignedVersion,   // signed, version-floored
        AppControlFileRuleLevel.FileAttribute,   // unsigned-but-named chain step
        AppControlFileRuleLevel.FileName,        // OriginalFileName, weaker than attributes
        AppControlFileRuleLevel.Hash,            // unsigned terminal fallback
        AppControlFileRuleLevel.FilePath,        // path-only last-resort
    };

    /// <summary>
    /// Returns a fresh instance on every call, so callers may change Fallbacks without affecting
    /// other defaults.
    /// </summary>
    public static AppControlRuleLevelPreference Default => new();

    /// <summary>
    /// The primary level always comes first. Fallbacks follow in list order, skipping only copies
    /// of the primary, so other duplicates are yielded again. With the defaults there are seven
    /// levels, starting FilePublisher then Publisher.
    /// </summary>
    public IEnumerable<AppControlFileRuleLevel> OrderedLevels
    {
        get
        {
            yield return PrimaryLevel;
            foreach (var l in Fallbacks)
            {
                if (l == PrimaryLevel) continue; // skip dupes of the primary
                yield return l;
            }
        }
    }
}
