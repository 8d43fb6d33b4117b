using System.Collections.Generic;

namespace Dalvoza.Models
{
    /// <summary>
    /// View-model row for the aggregation-level picker. Pairs an
    /// <see cref="AppControlAggregationLevel"/> with the label, description and volume note the UI shows beside it, so the three
    /// stay in one place and the picker has nothing to hard-code.
    /// </summary>
    public sealed class AppControlAggregationLevelInfo
    {
        public AppControlAggregationLevel Level { get; init; }
        public string DisplayName { get; init; } = "";
        public string Description { get; init; } = "";
        public string Volume { get; init; } = "";

        /// <summary>
        /// The picker displays items via ToString, so this gives the label without a template.
        /// </summary>
        public override string ToString() => DisplayName;

        /// <summary>The entry for <paramref name="level"/>, or the Publisher + product entry when the level is not listed.</summary>
        public static AppControlAggregationLevelInfo For(AppControlAggregationLevel level)
        {
            foreach (var info in All)
            {
                if (info.Level == level)
                    return info;
            }
            // Index 1 is the Publisher + product entry only while All keeps its coarsest-to-finest
            // order; adding or reordering entries changes which entry is the fallback.
            return All[1];
        }

        /// <summary>All levels, coarsest to finest - also the order the picker shows them in.</summary>
        public static IReadOnlyList<AppControlAggregationLevelInfo> All { get; } = new[]
        {
            new AppControlAggregationLevelInfo
            {
                // The picker order and the fallback index both depend on where each entry sits in
                // this array.
                Level = AppControlAggregationLevel.Publisher,
                DisplayName = "Publisher (signer)",
                Volume = "Smallest",
                Description =
                    "One row per signer. For trusting vendors wholesale with Publisher rules. Typically tens to hundreds of rows " +
                    "even on a very large tenant."
            },
            new AppControlAggregationLevelInfo
            {
                Level = AppControlAggregationLevel.Product,
                DisplayName = "Publisher + product",
                Volume = "Small",
                Description =
                    "One row per product per signer. The usual starting point - small enough to read end to end, specific enough to " +
                    "make an allow/deny call on."
            },
            new AppControlAggregationLevelInfo
            {
                Level = AppControlAggregationLevel.FileIdentity,
                DisplayName = "File identity (signer + file name)",
                Volume = "Moderate",
                Description =
                    "One row per distinct file, ignoring version and location. Matches FilePublisher / FileName rules. Collapses " +
                    "per-user install paths automatically."
            },
            new AppControlAggregationLevelInfo
            {
                Level = AppControlAggregationLevel.FileAndPath,
                DisplayName = "File + location",
                Volume = "Large",
                Description =
                    "One row per file per location, with user-profile paths normalised to \\Users\\*\\. For authoring FilePath rules " +
                    "when you need to see where things run."
            },
            new AppControlAggregationLevelInfo
            {
                Level = AppControlAggregationLevel.Hash,
                DisplayName = "Hash (every unique binary)",
                Volume = "Largest",
                Description =
                    "One row per unique binary - every version of every file. Only for Hash rule authoring. On a large tenant this " +
                    "will be very large and may be truncated."
            },
        };
    }
}
