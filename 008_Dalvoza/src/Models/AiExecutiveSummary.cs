using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Models
{
    /// <summary>
    /// One AI read-out that may answer more than one reader, each through its own perspective.
    /// </summary>
    public sealed class AiExecutiveSummary
    {
        /// <summary>Every read-out in one report: security posture, and a troubleshooting read where asked for.</summary>
        public List<AiSummaryPerspective> Perspectives { get; set; } = new();

        /// <summary>Confidence limits shared across readings.</summary>
        public string Limits { get; set; } = "";

        /// <summary>Which AI configuration produced this read-out, one short line.</summary>
        public string Engine { get; set; } = "";

        public DateTime GeneratedUtc { get; set; }

        public string? Warning { get; set; }

        /// <summary>Report heading, naming every perspective the read-out covers.</summary>
        public string Title => Perspectives.Count switch
        {
            0 => "Assessment",
            1 => Perspectives[0].Title,
            _ => string.Join(" and ", Perspectives.Select(p => p.ShortName)) + " Assessment"
        };

        /// <summary>The questions this read-out answers, for the document header and the history card.</summary>
        public string Question => string.Join("  ", Perspectives.Select(p => $"“{p.Question}”"));

        /// <summary>
        /// Limits text alone is enough to count as content. Engine, Warning and GeneratedUtc never
        /// are.
        /// </summary>
        public bool HasContent => Perspectives.Any(p => p.HasContent) || !string.IsNullOrWhiteSpace(Limits);
    }

    /// <summary>One lens through the same evidence, with its own headline and its own ordered worklist.</summary>
    public sealed class AiSummaryPerspective
    {
        /// <summary>
        /// Any value other than Troubleshooting is labelled Security by ShortName and
        /// ConcernsHeading.
        /// </summary>
        public AiSummaryFocus Focus { get; set; }
        /// <summary>
        /// Shown in curly quotes and joined with two spaces in AiExecutiveSummary.Question. With
        /// two perspectives, the summary Title is built from ShortName in list order, e.g.
        /// "Security and Troubleshooting Assessment".
        /// </summary>
        public string Question { get; set; } = "";
        public string Headline { get; set; } = "";
        public string Themes { get; set; } = "";

        /// <summary>The lens a reader sees on their tab.</summary>
        public string ShortName => Focus == AiSummaryFocus.Troubleshooting ? "Troubleshooting" : "Security";

        /// <summary>Top-level heading once both readings are shown, so neither one reads as "the" assessment.</summary>
        public string Title => $"{ShortName} Assessment";

        /// <summary>The troubleshooting lens is an order of work, so its items are a fix order; security items are evidence behind a verdict.</summary>
        public string ConcernsHeading => Focus == AiSummaryFocus.Troubleshooting ? "What to fix first" : "What to look at";

        public List<AiSummaryConcern> Concerns { get; set; } = new();

        /// <summary>One line under the findings when both readers saw the same machine.</summary>
        public string? SharedFindingsNote { get; set; }

        /// <summary>
        /// Themes and SharedFindingsNote don't count. A perspective holding only those is treated
        /// as empty.
        /// </summary>
        public bool HasContent => !string.IsNullOrWhiteSpace(Headline) || Concerns.Count > 0;
    }

    /// <summary>
    /// One item in a perspective's ordered worklist, rendered under ConcernsHeading.
    /// </summary>
    public sealed class AiSummaryConcern
    {
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";

        /// <summary>An off-scope or routing note rather than a concern.</summary>
        public bool IsAside { get; set; }
    }
}
