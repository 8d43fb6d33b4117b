namespace Dalvoza.Intelligence;

/// <summary>
/// A pre-enforcement readiness report synthesized from the artifacts the app already produces:
/// audit findings, policy assessment, event comparison, and policy-set impact.
///
/// The point of it is that the inputs exist and are individually measured, so the briefing can say
/// something precise and checkable rather than asking an administrator to weigh free-form opinion.
/// It is deterministic on purpose — the same inputs always give the same guidance — and it is the
/// place that condenses several specialist screens into one answer to "may I turn enforcement on?"
///
/// Deterministic generation is deliberate, not a limitation: reproducibility matters when the
/// output is something an administrator will attach to a change record.
/// </summary>
public sealed class EnforcementBriefing
{
    /// <summary>One or two sentences stating the bottom line.</summary>
    public string Headline { get; init; } = "";

    /// <summary>The sections, in the order they should be read.</summary>
    public IReadOnlyList<BriefingSection> Sections { get; init; } = Array.Empty<BriefingSection>();

    /// <summary>
    /// Concrete things to do next, ordered. These are actions, not observations; a briefing whose
    /// next steps section is empty is only describing the current state.
    /// </summary>
    public IReadOnlyList<string> NextActions { get; init; } = Array.Empty<string>();

    /// <summary>Things the inputs could not answer. Stated rather than guessed.</summary>
    public IReadOnlyList<string> OpenQuestions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True when every section had a measured input. A briefing missing sections is still useful
    /// and is still said so, so that silence is not mistaken for agreement.
    /// </summary>
    public bool FullyMeasured => Sections.All(s => s.Measured);

    /// <summary>When the briefing was generated, in UTC.</summary>
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Plain-text rendering, suitable for pasting into a ticket or a change record.
    /// </summary>
    public string ToPlainText()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(Headline);
        builder.AppendLine();

        // An unmeasured section still prints its heading and reason, so a gap shows up in the text
        // and is not simply left out.
        foreach (var section in Sections)
        {
            builder.AppendLine($"## {section.Title}");

            if (!section.Measured)
            {
                builder.AppendLine($"Not measured. {section.UnmeasuredReason}");
                builder.AppendLine();
                continue;
            }

            foreach (var point in section.Points)
            {
                builder.AppendLine($"- {point}");
            }

            builder.AppendLine();
        }

        // Empty lists leave out their heading entirely, not printing a heading with no entries.
        if (NextActions.Count > 0)
        {
            builder.AppendLine("## What to do next");
            for (var i = 0; i < NextActions.Count; i++)
            {
                // Numbering is 1-based and follows list order, since NextActions is meant to be
                // read in sequence.
                builder.AppendLine($"{i + 1}. {NextActions[i]}");
            }
            builder.AppendLine();
        }

        if (OpenQuestions.Count > 0)
        {
            builder.AppendLine("## What this does not tell you");
            foreach (var question in OpenQuestions)
            {
                builder.AppendLine($"- {question}");
            }
        }

        // TrimEnd removes the blank line left after the final block, so the pasted text has no
        // trailing whitespace.
        return builder.ToString().TrimEnd();
    }
}

/// <summary>
/// One section of an enforcement briefing, tied to the measurement it summarises.
/// </summary>
public sealed class BriefingSection
{
    /// <summary>
    /// Which measurement this section summarises, so every claim can be traced back to its source
    /// rather than standing alone as an assertion.
    /// </summary>
    public string Source { get; init; } = "";

    /// <summary>Section heading.</summary>
    public string Title { get; init; } = "";

    /// <summary>The findings, each a single checkable statement.</summary>
    public IReadOnlyList<string> Points { get; init; } = Array.Empty<string>();

    /// <summary>False when the underlying measurement was not available.</summary>
    public bool Measured { get; init; } = true;

    /// <summary>Why the measurement was not available, when <see cref="Measured"/> is false.</summary>
    public string UnmeasuredReason { get; init; } = "";

    /// <summary>True when there is at least one finding to show.</summary>
    public bool HasPoints => Points.Count > 0;
}
