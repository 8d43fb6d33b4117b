using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Compliance posture from the snapshot already gathered for the dashboard.
/// </summary>
public sealed class ComplianceTool : SnapshotToolBase
{
    public ComplianceTool(Func<AgentMachineSnapshot> snapshot) : base(snapshot) { }

    public override string Name => "get_compliance";

    public override string Description =>
        "Compliance baseline and DISA STIG results for this machine: pass rate and the specific "
        + "controls that are failing.";

    public override IReadOnlyList<string> Triggers { get; } =
    [
        "compliance", "compliant", "stig", "baseline", "benchmark", "cis", "disa",
        "audit finding", "pass rate", "failing check", "non-compliant", "noncompliant",
        "failing control", "control fail", "auditor", "audit report", "would an auditor",
        "hardening", "harden", "recommended baseline", "recommended setting",
        "microsoft baseline", "best practice", "deviate", "deviation",
    ];

    protected override AgentToolResult Execute(AgentMachineSnapshot snap, AgentToolRequest request)
    {
        ComplianceFacts? c = snap.Compliance;

        if (c is null)
            return AgentToolResult.Unavailable(
                "Compliance results have not been collected yet. Open the Compliance page or refresh "
                + "the dashboard, then ask again.");

        if (!string.IsNullOrWhiteSpace(c.Error))
            return AgentToolResult.Unavailable($"Compliance could not be evaluated: {c.Error}");

        // Zero evaluated items is reported as unavailable rather than as a 0% score, which keeps
        // the percentage from being read when nothing was checked.
        if (c.TotalItems == 0)
            return AgentToolResult.Unavailable("No compliance checks have been evaluated on this machine.");

        StringBuilder sb = new();
        sb.AppendLine($"Compliance baseline: {(string.IsNullOrWhiteSpace(c.PolicyName) ? "(unnamed)" : c.PolicyName)}");
        sb.AppendLine($"- Overall: {c.CompliantItems}/{c.TotalItems} passing ({c.Percentage:0}%)");

        if (c.StigTotal > 0)
            sb.AppendLine($"- STIG: {c.StigCompliant}/{c.StigTotal} passing ({c.StigPercentage:0}%)");

        if (c.Failures.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"Failing controls ({c.Failures.Count}):");
            // At most 25 failures are listed in the summary, and the line after the loop gives the
            // remainder; with 40 failures it reads "… and 15 more".
            foreach (ComplianceFailureFact f in c.Failures.Take(25))
                sb.AppendLine("- " + (string.IsNullOrWhiteSpace(f.Id) ? "" : f.Id + " — ") + f.Name
                    + (string.IsNullOrWhiteSpace(f.Expected) ? "" : " (expected " + f.Expected)
                    + (string.IsNullOrWhiteSpace(f.Actual)   ? "" : ", found " + f.Actual)
                    + (string.IsNullOrWhiteSpace(f.Expected) ? "" : ")"));

            // The closing parenthesis depends only on Expected. With Expected "1" and Actual "0"
            // the line reads "(expected 1, found 0)".
            if (c.Failures.Count > 25)
                sb.AppendLine($"  … and {c.Failures.Count - 25} more");
        }
        else if (c.TotalItems - c.CompliantItems > 0 || c.StigTotal - c.StigCompliant > 0)
        {
            sb.AppendLine();
            sb.AppendLine(
                $"{Math.Max(Math.Max(0, c.TotalItems - c.CompliantItems), c.StigTotal - c.StigCompliant)} control(s) are failing, "
                + "but this snapshot did not record which ones. Refresh the dashboard's compliance view "
                + "to capture the per-control detail.");
        }
        else
        {
            // A fully clean result is NOT "0% compliant". Saying exactly that — with
            // DirectAnswer set and 100% on the card — produced both a false state and a
            // contradiction in the same reply, so a clean run is named as what it is.
            sb.AppendLine();
            sb.AppendLine("All evaluated controls are passing.");
        }

        string headline = $"{c.Percentage:0}% compliant ({c.CompliantItems}/{c.TotalItems})";

        return AgentToolResult.Ok(
            sb.ToString(),
            headline,
            citations: [Cite("Compliance", c.PolicyName, headline)],
            answer: BuildAnswer(c, request.Question));
    }

    /// <summary>
    /// Answer the audit question the engineer asked rather than dealing the aggregate figure.
    ///
    /// <para>
    /// "Would this pass an audit" does not want 96% — it wants to know whether a STIG
    /// control is failing and which one, because that is the finding that gets written up.
    /// The aggregate figure is an answer to the wrong question, and it was what this tool
    /// produced every time: the same 96% came back for "are we compliant" and "show me the
    /// failing STIG controls", which is not two questions and not one answer either.
    /// </para>
    ///
    /// <para>
    /// Where the failing controls are known they are named. Where the snapshot only carries
    /// the tally it says so, because inventing control IDs to look thorough would be the
    /// same failure in a different shape.
    /// </para>
    /// </summary>
    private static string? BuildAnswer(ComplianceFacts c, string? question)
    {
        QuestionShape shape = QuestionShape.Of(question);
        if (!shape.Mentions("compliance", "compliant", "stig", "disa", "baseline", "benchmark", "cis",
                            "auditor", "audit finding", "audited", "recommended", "best practice",
                            "differ", "deviate", "deviation", "hardening", "harden", "flag"))
        {
            return null;
        }

        List<ComplianceFailureFact> stigFailures = [.. c.Failures.Where(f => f.IsStig)];
        // The STIG figure is preferred whenever STIG controls were evaluated, so the headline
        // figure in the reply can differ from the overall percentage on the card.
        string figure = c.StigTotal > 0
            ? $"**{c.StigCompliant} of {c.StigTotal} STIG controls pass ({c.StigPercentage:0}%)**"
            : $"**{c.CompliantItems} of {c.TotalItems} controls pass ({c.Percentage:0}%)**";

        // Both counts are clamped to zero so that inconsistent tallies cannot produce a negative
        // number in the reply.
        int failed = Math.Max(0, c.TotalItems - c.CompliantItems);
        int stigFailed = Math.Max(0, c.StigTotal - c.StigCompliant);

        // The one case where no control is named: the snapshot recorded the tally and not
        // the detail. Saying how many failed is true, and it is the one thing all three
        // compliance questions ask that the tool can always hold.
        if (c.Failures.Count == 0)
        {
            return failed == 0 && stigFailed == 0
                ? $"{figure} - every evaluated control on this machine is passing."
                : $"{figure} - **{Math.Max(failed, stigFailed)} control(s) are failing**, but this snapshot did "
                  + "not record which ones, so I cannot name them. Refresh the dashboard's compliance "
                  + "view and ask again.";
        }

        // Name the STIG findings first when there are any — "would this pass an audit" is a
        // STIG question far more often than it is a CIS one, and the first three controls
        // rather than the three worst. Only three are named: a list of thirty findings is
        // not an answer, it is the sheet again.
        List<string> named = [.. (stigFailures.Count > 0 ? stigFailures : c.Failures)
            .Take(3).Select(f => string.IsNullOrWhiteSpace(f.Id) ? f.Name : $"{f.Id} ({f.Name})")];

        // The STIG aside appears only when STIG findings are a strict subset of the failures; if
        // every failure is a STIG finding, repeating the count would say nothing new.
        return $"{figure}, with **{c.Failures.Count} failing control(s)**"
             + (stigFailures.Count > 0 && stigFailures.Count != c.Failures.Count
                ? $", {stigFailures.Count} of them STIG findings" : "")
             + ". The ones an auditor reaches first: "
             + string.Join("; ", named)
             + (c.Failures.Count > named.Count ? $"; and {c.Failures.Count - named.Count} more listed below." : ".");
    }
}
