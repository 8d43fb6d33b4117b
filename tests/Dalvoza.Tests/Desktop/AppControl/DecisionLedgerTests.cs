using Dalvoza.Models;

namespace Dalvoza.Tests.Desktop.AppControl;

public class DecisionLedgerTests
{
    [Fact]
    public void Ledger_records_progress_merges_by_most_recent_decision_and_exports_CSV()
    {
        var mine = new AppControlDecisionLedger { Name = "mine" };
        mine.Upsert("app", "Contoso", "App", "app.exe", AppControlDecisionState.Allow, "Publisher", "needed, by finance", "ann", "CHG-1", 4, "ann");
        mine.Upsert("tool", "", "", "tool.exe", AppControlDecisionState.Defer, "Hash", "", "ann", "", 1, "ann");
        mine.Upsert("gone", "", "", "gone.exe", AppControlDecisionState.Block, "Hash", "", "ann", "", 1, "ann");
        Assert.True(mine.Remove("gone"));
        Assert.Null(mine.Find("gone"));

        var progress = mine.GetProgress(new[] { "app", "tool", "other", "APP" });
        Assert.Equal((3, 1, 1, 1), (progress.Total, progress.Decided, progress.Deferred, progress.Outstanding));

        var theirs = new AppControlDecisionLedger { Name = "theirs" };
        theirs.Upsert("tool", "", "", "tool.exe", AppControlDecisionState.Block, "Hash", "malware", "bob", "", 1, "bob");
        theirs.Upsert("new", "", "", "new.exe", AppControlDecisionState.Allow, "Hash", "", "bob", "", 1, "bob");
        var stale = theirs.Upsert("app", "Contoso", "App", "app.exe", AppControlDecisionState.Block, "Publisher", "", "bob", "", 4, "bob");
        stale.DecidedUtc = DateTime.UtcNow.AddDays(-1);

        var result = mine.MergeFrom(theirs);

        Assert.Equal((1, 1, 1, 2), (result.Added, result.Updated, result.Unchanged, result.ConflictCount));
        Assert.Equal(AppControlDecisionState.Block, mine.Find("TOOL")!.State);
        Assert.Equal(AppControlDecisionState.Allow, mine.Find("app")!.State);

        var csv = mine.ToCsv().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(4, csv.Length);
        Assert.Contains("\"needed, by finance\"", csv[1]);
    }
}
