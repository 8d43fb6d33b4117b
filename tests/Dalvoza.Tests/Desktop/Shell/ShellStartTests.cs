using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Xml.Linq;
using Dalvoza.Services;
using Dalvoza.ViewModels;

namespace Dalvoza.Tests.Desktop.Shell;

public class ShellStartTests
{
    private static readonly string MainWindowXaml = File.ReadAllText(Path.Combine(RepoRoot(), "008_Dalvoza", "src", "MainWindow.xaml"));

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Dalvoza.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Dalvoza.sln not found above the test folder.");
    }

    [Theory]
    [InlineData(new string[0], false, null)]
    [InlineData(new[] { "--help" }, true, null)]
    [InlineData(new[] { "/?" }, true, null)]
    [InlineData(new[] { "--HELP" }, false, null)]
    [InlineData(new[] { @"C:\p\Base.CIP", "--help" }, true, @"C:\p\Base.CIP")]
    [InlineData(new[] { "policy.xml", "second.cip" }, false, "second.cip")]
    public void Command_line_shows_help_and_picks_the_cip_argument(string[] args, bool help, string? cip)
    {
        var options = CommandLineOptions.Parse(args);

        Assert.Equal(help, options.ShowHelp);
        Assert.Equal(cip, options.CipFilePath);
        Assert.Contains("--help", CommandLineOptions.Usage);
    }

    [Fact]
    public void Panel_map_names_a_panel_for_every_page_the_services_know()
    {
        var map = MainWindowPanels.BuildPanelMap();

        Assert.Equal(47, map.Count);
        Assert.Equal("FwMigrationPanel2", map["FwMigration"]);
        Assert.All(map.Where(kv => kv.Key != "FwMigration"), kv => Assert.Equal(kv.Key + "Panel", kv.Value));
        Assert.Empty(PageVisibilityService.BuiltInDefaults.Keys.Where(k => !map.ContainsKey(k)));
        Assert.Empty(PageRefreshSources.Entries.Select(e => e.Key).Where(k => !map.ContainsKey(k)));
    }

    [Fact]
    public void Every_page_has_its_panel_and_navigation_item_in_the_window_xaml()
    {
        var names = Regex.Matches(MainWindowXaml, "x:Name=\"(\\w+)\"").Select(m => m.Groups[1].Value).ToHashSet();
        var navTags = Regex.Matches(MainWindowXaml, "<TreeViewItem [^>]*Tag=\"(\\w+)\"").Select(m => m.Groups[1].Value).ToHashSet();

        foreach (var (tag, panel) in MainWindowPanels.BuildPanelMap())
        {
            Assert.Contains(panel, names);
            Assert.Contains(tag, navTags);
        }
        Assert.Equal(MainWindowPanels.PageTags.Length, navTags.Count);
    }

    [Fact]
    public void Every_window_handler_is_wired_from_the_xaml()
    {
        var src = Path.Combine(RepoRoot(), "008_Dalvoza", "src");
        var code = string.Join("\n", Directory.GetFiles(src, "MainWindow*.cs").Append(Path.Combine(src, "FleetCollector.xaml.cs")).Select(File.ReadAllText));
        var handlers = Regex.Matches(code, @"(?:private|public|internal)\s+(?:async\s+)?void\s+(\w+)\(object\??\s+\w+,\s*[\w.<>]+(?:EventArgs|EventArgs<object>)\s+\w+\)")
            .Select(m => m.Groups[1].Value)
            .Where(h => h is not ("CopyRules_Click" or "ExportRules_Click" or "ExportBasePolicy_Click" or "MainWindow_Closing"))
            .Distinct()
            .ToList();

        Assert.Contains("NavTree_SelectedItemChanged", handlers);
        Assert.Contains("InstalledAppsRules_Click", handlers);
        Assert.True(handlers.Count >= 166, $"only {handlers.Count} handlers found");
        Assert.Empty(handlers.Where(h => !MainWindowXaml.Contains($"\"{h}\"")));
    }

    [Fact]
    public void Advanced_hunting_page_binds_or_calls_every_command_of_its_view_model()
    {
        var x = XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml");
        var panel = XDocument.Parse(MainWindowXaml).Descendants().Single(e => (string?)e.Attribute(x + "Name") == "AppControlAdvancedHuntingPanel").ToString();
        var windowCode = string.Join("\n", Directory.GetFiles(Path.Combine(RepoRoot(), "008_Dalvoza", "src"), "*.cs").Select(File.ReadAllText));
        var commands = typeof(AdvancedHuntingViewModel).GetProperties().Where(p => p.Name.EndsWith("Command") && p.PropertyType == typeof(ICommand)).Select(p => p.Name).ToList();

        Assert.Equal(55, commands.Count);
        Assert.Empty(commands.Where(c => !panel.Contains("{Binding " + c + "}") && !windowCode.Contains("." + c)));
    }

    [Fact]
    public void Page_commands_and_view_results_are_bound_and_objects_show_their_fields()
    {
        foreach (var type in new[] { typeof(AsrEventsViewModel), typeof(QuickActionsViewModel), typeof(MachineInvestigatorViewModel), typeof(AiAnalysisViewModel) })
            foreach (var command in type.GetProperties().Select(p => p.Name).Where(n => n.EndsWith("Command")))
                Assert.Matches($@"\{{Binding (\w+\.)*{command}[,}}]", MainWindowXaml);

        var views = Path.Combine(RepoRoot(), "008_Dalvoza", "src", "Views");
        foreach (var (view, results) in new[]
                 {
                     ("AppControl/ImpactScannerView.xaml", "Report. Issues FailedApplications Status ShowEmptyState HasReport"),
                     ("Firewall/WfpEventsView.xaml", "Events Status ShowGuidance IsLoading"),
                     ("AppControl/PolicyCompareMergeView.xaml", "FilteredView ShowInAll ShowOnlyInOne ShowOnlyInSome ShowConflicts VisibleCountText"),
                 })
        {
            var xaml = File.ReadAllText(Path.Combine(views, view));
            Assert.All(results.Split(' '), r => Assert.Contains("{Binding " + r, xaml));
        }

        Assert.DoesNotMatch(@"Text=""\{Binding (DefenderStatus|ActionLog)[,}]|Content=""\{Binding DefenderStatus\}"" />|Messages\}"" />", MainWindowXaml);
        Assert.Contains("SelectedItem=\"{Binding SelectedKqlQuery}\"", MainWindowXaml);
    }
}
