using System;

namespace Dalvoza.Services.Agent;

/// <summary>
/// The question asked about a policy set loaded in Policy Analyzer, and the narrative that goes with it.
/// </summary>
public static class PolicySetFocus
{
    public const string Question = "Review the policy set I loaded in Policy Analyzer. What should I look at first, and how do I fix it safely?";
    public static string? Narrative { get; set; }

    /// <summary>
    /// Only a question that begins exactly with Question counts, and only while a narrative is set;
    /// clearing Narrative turns the check off.
    /// </summary>
    public static bool IsFocusQuestion(string question)
        => Narrative is not null && question.StartsWith(Question, StringComparison.Ordinal);
}
