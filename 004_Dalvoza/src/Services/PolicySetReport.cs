using System.Text;

namespace Dalvoza.Services;

/// <summary>
/// The review of a loaded policy set, rendered for two audiences: a plain-language
/// narrative for whoever manages the machine, and a full text listing of every finding.
/// Both only describe the policy XML that was loaded, never what is actually deployed.
/// </summary>
public sealed class PolicySetReport
{
    public IReadOnlyList<ParsedPolicy> Policies { get; init; } = Array.Empty<ParsedPolicy>();
    public IReadOnlyList<PolicySetFinding> Findings { get; init; } = Array.Empty<PolicySetFinding>();

    /// <summary>
    /// The single finding to lead with, and everything in it, in plain language, followed by
    /// the remaining findings and a note on what is fact and what is a guess.
    /// Purely a presentation choice over already-computed findings, no new detection.
    /// </summary>
    public string ToNarrative()
    {
        StringBuilder sb = new StringBuilder();

        // Option findings are left out. An event finding about something that's actually
        // blocking leads; everything else follows by severity.
        List<PolicySetFinding> ordered = Findings.Where(f => !f.Id.StartsWith("options", StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => f.Id.StartsWith("event-", StringComparison.OrdinalIgnoreCase) && f.Severity == PolicyFindingSeverity.Problem)
            .ThenByDescending(f => f.Severity)
            .ToList();

        // Only readable base policies count here, so with a parse error the base and supplemental
        // counts can add up to less than the total shown.
        int baseCount = Policies.Count(p => !p.IsSupplemental && p.ParseError == null);
        // Supplementals are counted even when they failed to parse, unlike the base count above.
        int supCount = Policies.Count(p => p.IsSupplemental);

        sb.AppendLine(
            $"I looked only at the {Policies.Count} policies you loaded in Policy Analyzer ({baseCount} base, {supCount} supplemental). I did not look at what is running on this machine.");
        sb.AppendLine();

        // Can be empty while Findings is not, when every finding is an options finding; the
        // narrative then reports nothing to attend to.
        if (ordered.Count == 0)
        {
            sb.AppendLine("I found nothing that needs attention in these files.");

            return sb.ToString();
        }

        PolicySetFinding primary = ordered[0];

        sb.AppendLine($"**Start here: {primary.Title}.**");
        sb.AppendLine(primary.Summary);

        // At most six evidence lines are shown for the lead finding; the text listing shows all of
        // them.
        foreach (string item in primary.Evidence.Take(6))
        {
            sb.AppendLine($"- {item}");
        }

        sb.AppendLine();

        if (primary.WhyItMatters.Length > 0)
        {
            sb.AppendLine($"**Why it happens:** {primary.WhyItMatters}");
        }

        if (primary.HowToValidate.Length > 0)
        {
            sb.AppendLine($"**Check it:** {primary.HowToValidate}");
        }

        if (primary.HowToFix.Length > 0)
        {
            sb.AppendLine($"**Fix it:** {primary.HowToFix}");
        }

        if (primary.SecurityWarning.Length > 0)
        {
            sb.AppendLine($"**Be careful:** {primary.SecurityWarning}");
        }

        sb.AppendLine();

        // Everything after the lead, already sorted by severity, gets one line with its title and
        // why it matters.
        List<PolicySetFinding> others = ordered.Skip(1)
            .ToList();

        if (others.Count > 0)
        {
            sb.AppendLine("**Then look at:**");

            foreach (PolicySetFinding f in others)
            {
                sb.AppendLine($"- {f.Title}. {f.WhyItMatters}");
            }

            sb.AppendLine();
        }

        sb.AppendLine("**What is fact and what is a guess**");
        sb.AppendLine("- Fact: everything above is read straight from the XML you loaded.");
        sb.AppendLine("- Guess: which policy a real audit or block event came from, unless you added an event and it named a PolicyID.");
        // This guidance is printed whenever any finding exists, regardless of what the findings
        // say.
        sb.AppendLine("- Guess: whether these files are what is deployed. Run `CiTool --list-policies` on a device and compare PolicyIDs and versions.");

        return sb.ToString();
    }

    /// <summary>
    /// Lists every policy and every finding in the given order, with no filtering or reordering,
    /// unlike the narrative.
    /// </summary>
    public string ToText()
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("Dalvoza App Control policy set review");
        sb.AppendLine($"Policies loaded: {Policies.Count}");

        foreach (ParsedPolicy p in Policies)
        {
            // The extends clause appears only for supplementals, and the version clause only when
            // one was read. A read error is appended rather than hiding the policy.
            sb.AppendLine($"  - {p.Label}: {(p.IsSupplemental ? "supplemental" : "base")}, id {p.PolicyId}{(p.IsSupplemental ? ", extends " + p.BasePolicyId : "")}{(!String.IsNullOrEmpty(p.Version) ? ", version " + p.Version : "")}{(p.ParseError != null ? "  [could not read: " + p.ParseError + "]" : "")}");
        }

        sb.AppendLine();

        // There is no early return here: the loop below simply does nothing when there are no
        // findings.
        if (Findings.Count == 0)
        {
            sb.AppendLine("No issues found.");
        }

        int n = 0;

        foreach (PolicySetFinding f in Findings)
        {
            n++;
            // Numbering starts at 1 and follows the order of Findings.
            sb.AppendLine($"{n}. [{f.Severity}] {f.Title}");
            sb.AppendLine($"   {f.Summary}");

            foreach (string e in f.Evidence)
            {
                sb.AppendLine($"   - {e}");
            }

            if (f.WhyItMatters.Length > 0)
            {
                sb.AppendLine($"   Why it matters: {f.WhyItMatters}");
            }

            if (f.HowToValidate.Length > 0)
            {
                sb.AppendLine($"   How to check: {f.HowToValidate}");
            }

            if (f.HowToFix.Length > 0)
            {
                sb.AppendLine($"   How to fix: {f.HowToFix}");
            }

            if (f.SecurityWarning.Length > 0)
            {
                sb.AppendLine($"   Security warning: {f.SecurityWarning}");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }
}
