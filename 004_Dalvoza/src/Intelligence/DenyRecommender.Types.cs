using System;
using System.Collections.Generic;

namespace Dalvoza.Intelligence
{
    /// <summary>
    /// The ranked deny strategies for one target and the one recommended among them.
    /// </summary>
    public sealed class DenyRecommendation
    {
        public ApplicationImpactGroup Target { get; init; } = new ApplicationImpactGroup();

        /// <summary>
        /// Every strategy considered for the target, including ones marked unavailable.
        /// </summary>
        public IReadOnlyList<DenyStrategy> Strategies { get; init; } = Array.Empty<DenyStrategy>();

        /// <summary>
        /// Null when no strategy is recommended.
        /// </summary>
        public DenyStrategy? Recommended { get; init; }

        public string Rationale { get; init; } = "";

        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

        public bool HasWarnings => Warnings.Count > 0;
    }
}
