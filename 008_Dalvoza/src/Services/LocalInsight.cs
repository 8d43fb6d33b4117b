namespace Dalvoza.Services
{
    /// <summary>
    /// One finding of <see cref="LocalInsightEngine"/>: what was measured, why it matters and
    /// what to do about it.
    /// </summary>
    public sealed class LocalInsight
    {
        public string Id { get; init; } = "";
        public InsightSeverity Severity { get; init; } = InsightSeverity.Informational;
        public string Category { get; init; } = "";
        public string Title { get; init; } = "";
        public string Evidence { get; init; } = "";
        public string Impact { get; init; } = "";
        public string Recommendation { get; init; } = "";
        public string PowerShell { get; init; } = "";
        public string LearnMoreUrl { get; init; } = "";
        public string Confidence { get; init; } = "";

        public string SeverityGlyph =>
            Severity switch
            {
                InsightSeverity.Critical => "⛔",
                InsightSeverity.High => "⚠",
                InsightSeverity.Medium => "▲",
                InsightSeverity.Low => "●",
                _ => "ℹ",
            };
    }
}
