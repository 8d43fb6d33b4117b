using System.Collections.Generic;

namespace Dalvoza.Models
{
    /// <summary>Outcome of reading the ASR operational log.</summary>
    public sealed class AsrEventLoadResult
    {
        /// <summary>
        /// An empty Events list means "no events" only when LogAccessible is true.
        /// </summary>
        public List<AsrEventEntry> Events { get; init; } = new();

        /// <summary>False when the log could not be read at all - the caller must not treat that as "no problems".</summary>
        public bool LogAccessible { get; init; }

        public bool Truncated { get; init; }
        public string? Error { get; init; }
        public string Diagnostics { get; init; } = "";
    }
}
