/*
 * Loads an AppLocker policy either from this PC or from a chosen XML file, and both routes end in
 * Load, which keeps the parsed import in _import, tries to fill signers from the signer database
 * and resets the grid, filter, detail text and buttons. Adding signers and resolving signers both
 * change the rules held in _import, then rerun the filter, refresh the grid and detail text, and
 * recompute the export button, because rule conversion states may have moved. Both exports read
 * the same _import. The policy export also needs the enterprise check to pass and at least one
 * converted rule. SummaryText carries every result and error message.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Dalvoza.Services;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Dalvoza.Views.AppControl;

/// <summary>
/// AppLocker to App Control migration. Imports an AppLocker policy taken
/// on the endpoint, classifies every rule, completes publisher rules from
/// the local signer database, and exports the runnable rules as a policy
/// the engineer reviews and deploys in audit mode.
/// </summary>
public partial class AppLockerMigrationView : UserControl
{
    /// <summary>
    /// Null until a policy loads; handlers that read rules return early or skip their rule work
    /// while it is null.
    /// </summary>
    private AppLockerImport? _import;

    public AppLockerMigrationView()
    {
        InitializeComponent();
    }

    private async void Fetch_Click(object sender, RoutedEventArgs e)
    {
        // Disabled across the await so a second click cannot start another fetch; the finally
        // block turns it back on even after a failure.
        FetchButton.IsEnabled = false;
        SummaryText.Text = "Reading the AppLocker policy of this PC...";
        try
        {
            var xml = await AppLockerMigrationService.FetchLocalXmlAsync();
            // Parse runs after the await, so a parse error lands in the same catch as a fetch
            // error.
            Load(AppLockerMigrationService.Parse(xml));
        }
        catch (Exception ex)
        {
            SummaryText.Text = $"Could not read the AppLocker policy: {ex.Message}";
        }
        finally
        {
            FetchButton.IsEnabled = true;
        }
    }

    // Reads an AppLocker policy taken somewhere else: exported on the
    // endpoint, or pulled from a different machine.
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title      = "Import AppLocker policy",
            Filter     = "AppLocker policy XML (*.xml)|*.xml|All files|*.*",
        };

        // ShowDialog returns bool?, so a cancel or a closed dialog leaves the current import
        // untouched.
        if (dialog.ShowDialog() != true) return;

        try
        {
            Load(AppLockerMigrationService.Parse(File.ReadAllText(dialog.FileName)));
        }
        catch (Exception ex)
        {
            SummaryText.Text = $"Could not read the file: {ex.Message}";
        }
    }

    private void Load(AppLockerImport import)
    {
        _import = import;

        var taught = 0;
        // The returned count of rules that got a signer goes into the summary; a database failure
        // leaves it at 0 and the load goes on.
        try { taught = SignerDatabase.Apply(import); }
        catch (Exception) { /* the database is a convenience, not a requirement */ }

        // Changing the filter may fire Filter_Changed with the new _import already set; the next
        // line then assigns the full rule list regardless.
        FilterBox.SelectedIndex = 0;
        RulesGrid.ItemsSource   = import.Rules;
        DetailBox.Text          = "";

        // With 3 rules taught, the text starts "3 publisher rule(s) got their signer…" and then
        // gives the import summary; with 0, only the summary shows.
        SummaryText.Text = $"{(taught > 0 ? $"{taught} publisher rule(s) got their signer from the signer database. " : "")}{import.Summary()}";
        // Policy export needs a Ready rule, the report needs any rule, and resolving needs a rule
        // still waiting for its signer.
        ExportPolicyButton.IsEnabled = import.Rules.Any(r => r.Conversion == AppLockerConversion.Ready);
        ExportReportButton.IsEnabled = import.Rules.Count > 0;
        ResolveButton.IsEnabled      = import.Rules.Any(r => r.Conversion == AppLockerConversion.NeedsSigner);

        // Selecting the first row makes the selection handler fill DetailBox; an empty import
        // keeps no selection.
        if (import.Rules.Count > 0) RulesGrid.SelectedIndex = 0;
    }

    // Adds the signers listed in migration reports, so a machine
    // that does not have the vendors installed can still be converted.
    private void AddSigners_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title                 = "Add signers from migration reports",
            Multiselect           = true,
            Filter                = "Migration report (*.txt)|*.txt|All files|*.*",
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // ToList reads every file before Add runs, so one unreadable report throws into the
            // catch and nothing from the batch is added.
            var found = dialog.FileNames
                .SelectMany(f => SignerDatabase.ParseReport(File.ReadAllText(f)))
                .ToList();

            var added = SignerDatabase.Add(found);
            // Signers are applied to the loaded rules so publisher rules can move out of the
            // waiting state without a reload.
            var taught = _import is not null ? SignerDatabase.Apply(_import) : 0;

            if (_import is not null)
            {
                // Both handlers ignore their event args, so null is passed. Rerunning the filter
                // keeps a filtered view in step with changed statuses, and Refresh redraws rows
                // whose values changed in place.
                Filter_Changed(sender, null!);
                RulesGrid.Items.Refresh();
                Rules_SelectionChanged(sender, null!);
                ExportPolicyButton.IsEnabled = _import.Rules.Any(r => r.Conversion == AppLockerConversion.Ready);
            }

            SummaryText.Text =
                $"Read {found.Count} signer(s) from {dialog.FileNames.Length} report(s); {added} were new. " +
                $"{SignerDatabase.All().Count} are known now." +
                (taught > 0 ? $" {taught} rule(s) here got a signer." : "");
        }
        catch (Exception ex)
        {
            SummaryText.Text = $"Could not read the report: {ex.Message}";
        }
    }

    private async void Resolve_Click(object sender, RoutedEventArgs e)
    {
        if (_import is null) return;

        ResolveButton.IsEnabled = false;
        // A Progress created on the UI thread posts each report back to that thread, so the lambda
        // can set SummaryText directly.
        var progress = new Progress<string>(s => SummaryText.Text = s);

        try
        {
            var outcome = await AppLockerSignerResolver.ResolveAsync(_import, progress: progress);

            // After resolving, the filter, rows, detail text and export button are rebuilt so they
            // show any rule that changed state.
            Filter_Changed(sender, null!);
            RulesGrid.Items.Refresh();
            Rules_SelectionChanged(sender, null!);
            ExportPolicyButton.IsEnabled = _import.Rules.Any(r => r.Conversion == AppLockerConversion.Ready);

            SummaryText.Text =
                $"Signers found for {outcome.Resolved} rule(s); " +
                $"{outcome.NotFound} not installed or not signed by that publisher; " +
                $"{outcome.Skipped} use wildcards. {_import.Summary()}";
        }
        catch (Exception ex)
        {
            SummaryText.Text = $"Could not look up signers: {ex.Message}";
        }
        finally
        {
            // Runs on failure too, and turns the button back on only while rules still need a
            // signer.
            ResolveButton.IsEnabled = _import.Rules.Any(r => r.Conversion == AppLockerConversion.NeedsSigner);
        }
    }

    // ---------------------------------------------------------- table

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_import is null) return;
        if (FilterBox.SelectedItem is not ComboBoxItem item) return;
        if (item.Content is not string filter) return;

        // "All rules" shows the list itself; any other entry keeps rules whose Status text equals
        // the item's text exactly.
        RulesGrid.ItemsSource = filter == "All rules"
            ? (System.Collections.IEnumerable)_import.Rules
            : _import.Rules.Where(r => r.Status == filter).ToList();
    }

    private void Rules_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no row selected, the as-cast yields null and the detail box is cleared.
        DetailBox.Text = (RulesGrid.SelectedItem as AppLockerRuleRow)?.DetailText() ?? "";
    }

    // ---------------------------------------------------------- export

    private void ExportPolicy_Click(object sender, RoutedEventArgs e)
    {
        if (_import is null) return;

        if (!EnterpriseUiPolicy.EnsureExportAllowed(Window.GetWindow(this))) return;

        // A zero count stops before any save dialog opens.
        var (xml, converted) = AppLockerMigrationService.BuildPolicy(_import, "AppLocker migration");
        if (converted == 0)
        {
            SummaryText.Text = "No rule is ready to export. Publisher rules need their signer first.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title      = "Export App Control policy",
            Filter     = "App Control policy XML (*.xml)|*.xml",
            FileName   = $"WDAC-AppLockerMigration-{DateTime.Now:yyyyMMdd-HHmm}.xml",
            DefaultExt = ".xml",
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            File.WriteAllText(dialog.FileName, xml, Encoding.UTF8);
            // With 12 rules and 8 converted, this reports "The other 4 rule(s)".
            SummaryText.Text =
                $"Wrote {converted} rule(s) to {Path.GetFileName(dialog.FileName)} as a base policy in audit mode. " +
                $"The other {_import.Rules.Count - converted} rule(s) are in the report, not the policy.";
        }
        catch (Exception ex)
        {
            SummaryText.Text = $"Could not write the policy: {ex.Message}";
        }
    }

    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (_import is null) return;

        var dialog = new SaveFileDialog
        {
            Title      = "Export migration report",
            Filter     = "Text (*.txt)|*.txt",
            FileName   = $"AppLocker-Migration-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            DefaultExt = ".txt",
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            File.WriteAllText(dialog.FileName, AppLockerMigrationService.BuildReport(_import), Encoding.UTF8);
            SummaryText.Text = $"Report saved to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            SummaryText.Text = $"Could not write the report: {ex.Message}";
        }
    }
}
