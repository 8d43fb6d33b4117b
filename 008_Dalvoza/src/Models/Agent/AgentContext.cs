using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Models.Agent
{
    /// <summary>What the planner recognised in the question: the intent, the tools to run and the
    /// reasoning behind the choice.</summary>
    public sealed class AgentPlan
    {
        public string Intent { get; init; } = "general";
        public IReadOnlyList<string> ToolNames { get; init; } = Array.Empty<string>();

        /// <summary>Topics the reasoning layer recognised from its own background knowledge. Empty when
        /// nothing in the question wants it.</summary>
        public IReadOnlyList<string> KnowledgeTopics { get; init; } = Array.Empty<string>();

        /// <summary>Set when the question is answered from background knowledge alone.</summary>
        public bool KnowledgeOnly { get; init; }
        public string Rationale { get; init; } = string.Empty;

        /// <summary>Complex enough that a multi-step research report has been produced deliberately.</summary>
        public bool DeepResearch { get; init; }

        /// <summary>The question sounds like research work but no report has been run yet - the answer
        /// should offer Deep research once rather than going deep without being asked.</summary>
        public bool SuggestDeepResearch { get; init; }

        /// <summary>
        /// Returns a new instance on every read rather than a shared one.
        /// </summary>
        public static AgentPlan Empty => new();
    }

    public sealed class AgentContext
    {
        public string Question { get; init; } = string.Empty;
        public AgentPlan Plan { get; init; } = AgentPlan.Empty;
        /// <summary>
        /// Get-only lists are filled in place while the turn runs, and only their contents change.
        /// </summary>
        public List<AgentToolCall> ToolCalls { get; } = new();
        public List<AgentCitation> Citations { get; } = new();
        public IReadOnlyList<AgentMessage> History { get; init; } = Array.Empty<AgentMessage>();

        /// <summary>The machine being read about, or null when it is the local one.</summary>
        public string? TargetMachine { get; init; }

        /// <summary>
        /// Both are re-evaluated on each enumeration, so they reflect calls added later.
        /// </summary>
        public IEnumerable<AgentToolCall> SuccessfulCalls => ToolCalls.Where(c => c.Succeeded);
        public IEnumerable<AgentToolCall> FailedCalls => ToolCalls.Where(c => !c.Succeeded);
    }
}
