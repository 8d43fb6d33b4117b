/*
 * Reads agent trust settings from the policy key each time a property is read. A missing,
 * non-numeric or unreadable value falls back to that setting's default, and the integer settings
 * are clamped to fixed ranges.
 */
using System;
using Microsoft.Win32;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent
{
    /// <summary>
    /// Trust knobs the local agent honours, read from the policy key.
    /// </summary>
    public static class AgentPolicy
    {
        /// <summary>
        /// All three switches default to true, so an absent value means the feature is allowed.
        /// </summary>
        public static bool OnlineLookupAllowed => ReadBool("AllowAiOnlineLookup", defaultValue: true);

        public static bool ModelReasoningAllowed => ReadBool("AllowAiModelReasoning", defaultValue: true);

        public static bool SecurityWatchAllowed => ReadBool("AllowAiSecurityWatch", defaultValue: true);

        /// <summary>
        /// A value of 20 becomes 8, a value of 0 becomes 1, and an absent value gives 4.
        /// </summary>
        public static int MaxIterations => Math.Clamp(ReadInt("AiAgentMaxIterations", 4), 1, 8);
        /// <summary>
        /// The clamp runs before the cast, so only 1 to 3 become a ResearchTier; an absent value
        /// gives 1.
        /// </summary>
        public static ResearchTier ResearchTierCeiling => (ResearchTier)Math.Clamp(ReadInt("AiResearchTierCeiling", 1), 1, 3);

        private static bool ReadBool(string name, bool defaultValue)
        {
            // Accepts an int value or a numeric string, and any nonzero number means true; "abc"
            // falls back to the default, as does any exception.
            try { using var k = PolicyKey.Open(); var v = k.GetValue(name); return v is int i ? i != 0
                : v is string s && int.TryParse(s, out var n) ? n != 0 : defaultValue; }
            catch { return defaultValue; }
        }
        private static int ReadInt(string name, int defaultValue)
        {
            // Returns the number as stored; the range clamps are applied by the properties above.
            try { using var k = PolicyKey.Open(); var v = k.GetValue(name); return v is int i ? i
                : v is string s && int.TryParse(s, out var n) ? n : defaultValue; }
            catch { return defaultValue; }
        }

    }
}
