/*
 * Lets the user pick a file of machine names and an output folder, then hands both to a batch
 * report service and shows its progress in a log. Choosing a file parses it into a machine list
 * held in a field. Starting checks export policy, that list, the folder and the chosen formats,
 * then builds export options and a request that carries the main view model's remote credentials
 * and PsExec settings. A cancellation source exists only while a batch runs. Both the Cancel
 * button and closing the window trigger it, and the finally block releases the password copy and
 * the source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Dalvoza.Models;
using Dalvoza.Services;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Dalvoza;

/// <summary>
/// Writes one report per machine for a whole file of machine names at once.
/// Every machine is contacted as the signed-in account unless credentials were
/// entered on the main toolbar.
/// </summary>
public partial class BatchReportWindow : FluentWindow
{
    /// <summary>
    /// Shared view model that supplies the remote domain, user, password, PsExec settings and the
    /// signed-in user's display name.
    /// </summary>
    private readonly MainViewModel _mainVm;
    /// <summary>
    /// Holds a copy of every line appended to the log box and is cleared at the start of each
    /// batch.
    /// </summary>
    private readonly StringBuilder _log = new();

    /// <summary>
    /// Non-null only while a batch is running; OnClosing checks it to decide between cancelling and
    /// closing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Folder of the most recent batch, which the Open Folder button opens.
    /// </summary>
    private string? _lastOutputFolder;
    /// <summary>
    /// Empty until a file parses, and reset to empty if parsing throws, so Start refuses to run on
    /// a stale list.
    /// </summary>
    private IReadOnlyList<string> _machines = Array.Empty<string>();

    public BatchReportWindow(MainViewModel mainVm)
    {
        InitializeComponent();
        _mainVm = mainVm ?? throw new ArgumentNullException(nameof(mainVm));

        // Default output folder under Documents; this code does not create it.
        OutputFolderBox.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MDE-Reports");

        CredentialNote.Text = string.IsNullOrWhiteSpace(_mainVm.RemoteUser)
            ? $"Every machine will be contacted as the signed-in account ({_mainVm.CurrentUserDisplay}). To use different credentials, close this window and fill in the Domain/User/Password fields on the main toolbar first."
            : $"Every machine will be contacted as {(string.IsNullOrWhiteSpace(_mainVm.RemoteDomain) ? "" : _mainVm.RemoteDomain + "\\")}{_mainVm.RemoteUser}, using the credentials entered on the main toolbar.";
    }

    private void BrowseMachines_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select a machine list",
            Filter = "Machine lists (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            _machines = MachineListParser.ParseFile(dlg.FileName);
            MachineFileBox.Text = dlg.FileName;
            if (_machines.Count == 0)
            {
                MachineSummary.Text = "No usable machine names were found in that file.";
                return;
            }
            var preview = string.Join(", ", _machines.Take(5));
            // At most five names are previewed: 8 machines show as "8 machines: a, b, c, d, e, +3
            // more".
            MachineSummary.Text = _machines.Count <= 5
                ? $"{_machines.Count} machine(s): {preview}"
                : $"{_machines.Count} machines: {preview}, +{_machines.Count - 5} more";
        }
        catch (Exception ex)
        {
            _machines = Array.Empty<string>();
            MachineSummary.Text = "Could not read that file: " + ex.Message;
        }
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select an output folder",
            InitialDirectory = Directory.Exists(OutputFolderBox.Text) ? OutputFolderBox.Text : null
        };
        if (dlg.ShowDialog(this) == true)
            OutputFolderBox.Text = dlg.FolderName;
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // The policy gate runs before any other check; if it returns false, nothing else happens.
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;

        if (_machines.Count == 0)
        {
            System.Windows.MessageBox.Show(this, "Select a machine list first.", "Batch Report", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var outputFolder = OutputFolderBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            System.Windows.MessageBox.Show(this, "Choose an output folder first.", "Batch Report", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var format = ExportFormat.None;
        if (PdfCheck.IsChecked == true) format |= ExportFormat.Pdf;
        if (HtmlCheck.IsChecked == true) format |= ExportFormat.Html;
        // JSON is a separate flag on the options, not an ExportFormat bit, so a JSON-only run with
        // format None is still accepted.
        if (format == ExportFormat.None && JsonCheck.IsChecked != true)
        {
            System.Windows.MessageBox.Show(this, "Select at least one output format.", "Batch Report", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The confirmation appears only when no remote user was entered; with toolbar credentials
        // the batch starts straight away.
        if (string.IsNullOrWhiteSpace(_mainVm.RemoteUser))
        {
            var confirm = System.Windows.MessageBox.Show(this,
                $"{_machines.Count} machine(s) will be contacted as {_mainVm.CurrentUserDisplay}.\n\n" +
                "Machines that cannot be reached will still produce a report, with the unreachable sections marked as such.\n\nContinue?",
                "Batch Report", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (confirm != MessageBoxResult.OK) return;
        }

        // The sections come from the stored export preferences; the formats from this window.
        var stored = ExportPreferencesStore.Load();
        // Redaction follows the combo index: 1 to 4 pick a single item, 5 combines all four, and 0
        // or any other index means none.
        var options = new ExportOptions
        {
            Format = format,
            Sections = stored.Sections,
            IncludeJsonSnapshot = JsonCheck.IsChecked == true,
            Redaction = RedactionCombo.SelectedIndex switch
            {
                1 => RedactionOptions.MachineName,
                2 => RedactionOptions.Upn,
                3 => RedactionOptions.IpAddresses,
                4 => RedactionOptions.SerialNumber,
                5 => RedactionOptions.MachineName | RedactionOptions.Upn | RedactionOptions.SerialNumber | RedactionOptions.IpAddresses,
                _ => RedactionOptions.None
            }
        };

        SetRunning(true);
        _log.Clear();
        LogBox.Text = "";
        _cts = new CancellationTokenSource();
        // Recorded before the run, so Open Folder targets this batch even when it is cancelled or
        // fails.
        _lastOutputFolder = outputFolder;

        // This method owns the password copy and disposes of it in the finally block, whatever the
        // outcome.
        var passwordForBatch = _mainVm.GetRemotePasswordCopy();
        var request = new BatchReportService.BatchRequest(
            Machines: _machines,
            OutputDirectory: outputFolder,
            ExportOptions: options,
            RemoteDomain: _mainVm.RemoteDomain,
            RemoteUser: _mainVm.RemoteUser,
            RemotePassword: passwordForBatch,
            UsePsExec: _mainVm.UsePsExec,
            PsExecPath: _mainVm.PsExecPath,
            PerMachineTimeoutSeconds: 180);

        // Progress is created on the UI thread, so lines the service reports are posted back to
        // that thread before Append runs.
        var progress = new Progress<string>(Append);

        try
        {
            Append($"Starting batch for {_machines.Count} machine(s).");
            Append("Output folder: " + outputFolder);
            Append("");
            var service = new BatchReportService();
            var results = await service.RunAsync(request, progress, _cts.Token);

            // Each result counts as either succeeded or failed, so the two counts always add up to
            // the number of results.
            var ok = results.Count(r => r.Success);
            var failed = results.Count - ok;
            Append("");
            Append($"Finished. {ok} succeeded, {failed} failed.");
            if (failed > 0)
            {
                Append("Failed machines:");
                foreach (var fail in results.Where(r => !r.Success))
                    Append($"  {fail.Machine}: {fail.Error}");
            }
            StatusText.Text = $"{ok} succeeded, {failed} failed.";
            // Enabled only if the folder exists after the run, because the service may not have
            // written anything.
            OpenFolderButton.IsEnabled = Directory.Exists(outputFolder);
        }
        catch (OperationCanceledException)
        {
            // Cancellation arrives here; Open Folder is still enabled because reports written
            // before the stop are kept.
            Append("");
            Append("Cancelled. Reports already written have been kept.");
            StatusText.Text = "Cancelled.";
            OpenFolderButton.IsEnabled = Directory.Exists(outputFolder);
        }
        catch (Exception ex)
        {
            // Any other failure leaves Open Folder as it was and shows only the exception message.
            Append("");
            Append("Batch failed: " + ex.Message);
            StatusText.Text = "Failed.";
        }
        finally
        {
            passwordForBatch?.Dispose();
            _cts?.Dispose();
            // Clearing the field lets a later close pass straight through OnClosing.
            _cts = null;
            SetRunning(false);
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing mid-batch cancels rather than leaving an orphaned background
        // task wandering off to finish writing reports into a window that no
        // one is watching.
        if (_cts is { IsCancellationRequested: false })
        {
            _cts.Cancel();
            Append("Cancelling after the current machine…");
            StatusText.Text = "Cancelling…";
            // Keeps the window open so the running batch can stop cleanly; once it finishes, the
            // field is null and closing proceeds.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops repeated cancel requests; SetRunning in Start's finally block
        // resets both buttons afterwards.
        _cts?.Cancel();
        StatusText.Text = "Cancelling after the current machine...";
        CancelButton.IsEnabled = false;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastOutputFolder) || !Directory.Exists(_lastOutputFolder))
            return;
        try
        {
            // The path is quoted so that folder names containing spaces reach Explorer as a single
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_lastOutputFolder}\"") { UseShellExecute = true });
        }
        catch
        {
            // Opening Explorer is a nicety; a failure here is not worth a dialog.
        }
    }

    /// <summary>
    /// Start and Cancel are always enabled in opposite states; the status text is set only when a
    /// run begins, and callers write the final text.
    /// </summary>
    private void SetRunning(bool running)
    {
        StartButton.IsEnabled = !running;
        CancelButton.IsEnabled = running;
        BusyRing.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (running) StatusText.Text = "Running...";
    }

    private void Append(string line)
    {
        _log.AppendLine(line);
        LogBox.AppendText(line + Environment.NewLine);
        // Scrolls after every line so the latest progress stays visible.
        LogScroller.ScrollToEnd();
    }
}
