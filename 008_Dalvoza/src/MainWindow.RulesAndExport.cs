/*
 * Handles the rules dialog buttons and the report export for the main window, and holds the lookup
 * tables and helper state those features use. RulesDialogHandlers keeps the rule text, view model,
 * row and dialog window so its click handlers can copy rules, save them to a file, or build and
 * save a base policy, reporting each outcome through the view model's Status. CiToolOutputPump
 * reads a process's standard output and error line by line, appends each line to the view model's
 * output text on the UI thread, and completes a task source when each stream ends.
 * ExportReport_Click checks export is allowed, collects options and a target path, runs the export
 * under a wait cursor, then opens, reveals or lists the written files.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.ViewModels;

namespace Dalvoza;

public partial class MainWindow : FluentWindow
{
    // ── ColumnMenu helper ────────────────────────────────────────────

    private static readonly Dictionary<string, string> GroupedDecisionHeaders = new(StringComparer.Ordinal)
    {
        ["Decision"] = "File decision",
        ["Publisher"] = "Signer",
        ["Product"] = "Component",
        ["Versions"] = "File versions",
        ["Rule"] = "File rule",
        ["Rationale"] = "Notes"
    };

    /// <summary>
    /// Keys are compared ordinally, so matching is case-sensitive: "sync" would not match "Sync".
    /// </summary>
    private static readonly HashSet<string> HiddenWhenGrouped = new(StringComparer.Ordinal)
    {
        "Sync", "Events", "Owner", "Decided"
    };

    // ── Brand ────────────────────────────────────────────────────────

    private static readonly string[] BrandKeys =
    [
        "TextFillColorPrimaryBrush", "TextFillColorSecondaryBrush", "TextFillColorTertiaryBrush",
        "CardBackgroundFillColorDefaultBrush", "CardBackgroundFillColorSecondaryBrush", "CardStrokeColorDefaultBrush",
        "ControlStrokeColorDefaultBrush", "SystemFillColorSuccessBrush", "SystemFillColorCautionBrush",
        "SystemFillColorCriticalBrush", "WarnTextBrush"
    ];

    /// <summary>
    /// Registered as attached on MainWindow with a default of 0, so any element reads 0 until a
    /// value is set on it.
    /// </summary>
    public static readonly DependencyProperty DisplayedCountProperty =
        DependencyProperty.RegisterAttached("DisplayedCount", typeof(int), typeof(MainWindow),
            new PropertyMetadata(0));
    /// <summary>
    /// Being a record, two states are equal only when header, width and visibility all match.
    /// </summary>
    private sealed record ColumnState(object Header, DataGridLength Width, Visibility Visibility);

    /// <summary>
    /// Every field must be assigned before a handler runs; the handlers use them without null
    /// checks.
    /// </summary>
    private sealed class RulesDialogHandlers
    {
        public string text;
        public System.Windows.Controls.Button copy;
        public InstalledApplicationsViewModel vm;
        public InstalledApplicationRow row;
        public Window win;
        public MainWindow owner;

        internal void CopyRules_Click(object a, RoutedEventArgs b)
        {
            try
            {
                // The button label changes only after the clipboard call succeeds; a failure is
                // reported in Status instead.
                Clipboard.SetText(text);
                copy.Content = "Copied";
            }
            catch (Exception ex) { vm.Status = "Could not copy: " + ex.Message; }
        }

        internal void ExportRules_Click(object a, RoutedEventArgs b)
        {
            // Each invalid file-name character becomes '_', so "A/B" gives "A_B" and the name
            // keeps its length.
            var safe = new string(row.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export rules",
                Filter = "Text (*.txt)|*.txt|XML (*.xml)|*.xml",
                FileName = "Rules-" + safe,
                DefaultExt = ".txt"
            };
            // Cancelling the dialog returns without touching Status.
            if (save.ShowDialog(win) != true) return;
            try
            {
                // The same text is written whichever filter is picked; choosing XML changes only
                // the extension.
                File.WriteAllText(save.FileName, text);
                vm.Status = $"Exported rules for {row.Name} to {save.FileName}";
            }
            catch (Exception ex) { vm.Status = "Could not export: " + ex.Message; }
        }

        internal void ExportBasePolicy_Click(object a, RoutedEventArgs b)
        {
            // When export is not allowed, nothing is built and no dialog opens.
            if (!EnterpriseUiPolicy.EnsureExportAllowed(owner)) return;
            var result = row.BuildBasePolicy();
            // With no usable rules, Status gives the manual-review count and the save dialog is
            // skipped.
            if (!result.HasRules)
            {
                vm.Status = $"No usable rules for {row.Name} ({result.SkippedManualReview} need manual review), or the loaded policies already allow it.";
                return;
            }

            var safe = new string(row.Name.Select(c =>
                Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export base policy",
                Filter = "App Control policy XML (*.xml)|*.xml",
                FileName = $"WDAC-{safe}-Base-{DateTime.Now:yyyyMMdd-HHmm}.xml",
                DefaultExt = ".xml"
            };
            if (save.ShowDialog(win) != true) return;
            try
            {
                // Encoding.UTF8 writes a byte order mark ahead of the XML.
                File.WriteAllText(save.FileName, result.PolicyXml, Encoding.UTF8);
                vm.Status = $"Wrote base policy with {result.RuleCount} rule(s) for {row.Name} to {save.FileName}.";
            }
            catch (Exception ex) { vm.Status = "Could not export: " + ex.Message; }
        }
    }

    /// <summary>
    /// The process must already be started with redirected output and error; the two task sources
    /// let a caller await both streams draining.
    /// </summary>
    private sealed class CiToolOutputPump
    {
        public MainWindow window;
        public MainViewModel vm;
        public Process proc;
        public TaskCompletionSource<bool> stdoutDone;
        public TaskCompletionSource<bool> stderrDone;

        internal async Task ReadStandardOutputAsync()
        {
            try
            {
                // Read errors are swallowed so the finally block still completes the task source
                // and no waiter hangs.
                try
                {
                    string? line;
                    // ReadLineAsync returns null at end of stream, which ends the loop.
                    while ((line = await proc.StandardOutput.ReadLineAsync()) != null)
                    {
                        var captured = line;
                        // Invoke blocks this reader until the UI thread has appended the line, so
                        // lines from one stream keep their order.
                        window.Dispatcher.Invoke(() => vm.CiToolOutput = vm.CiToolOutput + captured + "\n");
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // TrySetResult does not throw if the source is already completed.
                stdoutDone.TrySetResult(true);
            }
        }

        internal async Task ReadStandardErrorAsync()
        {
            try
            {
                try
                {
                    string? line;
                    while ((line = await proc.StandardError.ReadLineAsync()) != null)
                    {
                        var captured = line;
                        // Error lines get a "STDERR: " prefix so they stand out in the shared
                        // output text.
                        window.Dispatcher.Invoke(() => vm.CiToolOutput = vm.CiToolOutput + "STDERR: " + captured + "\n");
                    }
                }
                catch
                {
                }
            }
            finally
            {
                stderrDone.TrySetResult(true);
            }
        }
    }

    private async void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        // Without a MainViewModel as DataContext the click does nothing.
        if (DataContext is not MainViewModel vm) return;

        var win = new ExportReportWindow { Owner = this };
        // Both a true dialog result and Confirmed are required to continue.
        if (win.ShowDialog() != true || !win.Confirmed) return;

        var options = win.Options;

        var machine = string.IsNullOrWhiteSpace(vm.CurrentSystem?.MachineName)
            ? Environment.MachineName ?? "unknown"
            : vm.CurrentSystem.MachineName;
        // Invalid characters are dropped here rather than replaced, so "PC/1" becomes "PC1".
        var safeMachine = new string(machine.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());

        // Format is matched as flags; Pdf | Html accepts any file name and defaults to .pdf, since
        // only the base name is used.
        var (filter, ext) = options.Format switch
        {
            ExportFormat.Pdf => ("PDF Files|*.pdf", ".pdf"),
            ExportFormat.Html => ("HTML Files|*.html", ".html"),
            ExportFormat.Pdf | ExportFormat.Html => ("Report base name|*.*", ".pdf"),
            _ => ("PDF Files|*.pdf", ".pdf")
        };

        // A stored directory that no longer exists is passed as null, leaving the start folder to
        // the dialog.
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export report",
            Filter = filter,
            FileName = $"MDE-Ticket-{safeMachine}-{DateTime.Now:yyyyMMdd-HHmm}{ext}",
            DefaultExt = ext,
            InitialDirectory = !string.IsNullOrEmpty(options.LastUsedDirectory) && Directory.Exists(options.LastUsedDirectory)
                ? options.LastUsedDirectory
                : null
        };
        if (save.ShowDialog(this) != true) return;

        // The directory is saved before exporting, so it is remembered even when the export fails.
        options.LastUsedDirectory = Path.GetDirectoryName(save.FileName);
        ExportPreferencesStore.Save(options);

        // Strips the extension: C:\R\Report.pdf gives C:\R\Report, the base path handed to the
        // export.
        var basePath = Path.Combine(Path.GetDirectoryName(save.FileName) ?? ".",
                                    Path.GetFileNameWithoutExtension(save.FileName));

        // The finally block restores the cursor even if the export throws.
        Mouse.OverrideCursor = Cursors.Wait;
        MainViewModel.ExportReportResult result;
        try
        {
            result = await vm.ExportReportAsync(options, basePath);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        if (!result.Success)
        {
            // Adds the error text after a blank line only when one was returned.
            System.Windows.MessageBox.Show(this, $"Export failed.{(string.IsNullOrEmpty(result.Error) ? "" : $"\n\n{result.Error}")}",
                "Export report", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The list only feeds the confirmation message below.
        var files = new List<string>();
        if (!string.IsNullOrEmpty(result.PdfPath)) files.Add(result.PdfPath);
        if (!string.IsNullOrEmpty(result.HtmlPath)) files.Add(result.HtmlPath);
        if (!string.IsNullOrEmpty(result.JsonPath)) files.Add(result.JsonPath);

        if (options.OpenWhenDone && !string.IsNullOrEmpty(result.PrimaryPath))
        {
            try
            {
                // Shell execute opens the file in its associated app; launch failures are ignored.
                Process.Start(new ProcessStartInfo(result.PrimaryPath) { UseShellExecute = true });
            }
            catch
            {
            }
        }
        if (options.RevealInExplorer && !string.IsNullOrEmpty(result.PrimaryPath))
        {
            try
            {
                // /select opens Explorer with the file highlighted.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{result.PrimaryPath}\"")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        // The message is the only feedback when neither opening nor revealing was requested.
        if (!options.OpenWhenDone && !options.RevealInExplorer)
        {
            System.Windows.MessageBox.Show(this, $"Report saved:\n\n{string.Join("\n", files)}", "Export report", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
