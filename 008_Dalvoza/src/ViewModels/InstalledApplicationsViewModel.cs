using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels
{
    /// <summary>
    /// Backs the "Installed applications" panel: list the applications installed on this device, check the binaries in their install folders
    /// against the loaded policies, and turn the result into a policy on request.
    /// </summary>
    /// <remarks>
    /// Checking reads every relevant binary in each install folder, so it is user-initiated and runs off the UI thread.
    /// </remarks>
    public sealed class InstalledApplicationsViewModel : INotifyPropertyChanged
    {
        /// <summary>Loaded policies, read from the host when a check runs rather than copied, so the list always reflects what is loaded now.</summary>
        private readonly Func<IReadOnlyList<AppControlPolicySource>> _policies;

        /// <summary>Rule levels the caller currently allows, used when recommending a rule.</summary>
        private readonly Func<IEnumerable<AppControlFileRuleLevel>> _levelOrder;

        private readonly AppControlScannerService _scanner = new AppControlScannerService();

        /// <summary>
        /// Files scanned at once. Bounded so it does not starve the UI, and at least two wide so a single-core machine still reads one file while
        /// another is being hashed.
        /// </summary>
        private static readonly int ScanParallelism = Math.Clamp(Environment.ProcessorCount / 2, 2, 8);

        private CancellationTokenSource? _cts;
        private bool _isBusy;
        private double _progress;
        private string _status = "Scan installed applications to see which would be blocked by the loaded policies.";
        private bool _includeStore = true;
        private bool _compileToCip = true;
        private bool _autoCheck;

        public InstalledApplicationsViewModel(
            Func<IReadOnlyList<AppControlPolicySource>> policies,
            Func<IEnumerable<AppControlFileRuleLevel>> levelOrder)
        {
            _policies = policies;
            _levelOrder = levelOrder;
        }

        public ObservableCollection<InstalledApplicationRow> Applications { get; } = new ObservableCollection<InstalledApplicationRow>();

        /// <summary>
        /// Whether Microsoft Store applications are listed too. On by default.
        /// </summary>
        public bool IncludeStore
        {
            get => _includeStore;
            set { if (_includeStore != value) { _includeStore = value; OnPropertyChanged(); } }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set { if (_isBusy != value) { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsIdle)); } }
        }

        public bool IsIdle => !_isBusy;

        public double Progress
        {
            get => _progress;
            private set { if (_progress != value) { _progress = value; OnPropertyChanged(); } }
        }

        public string Status
        {
            get => _status;
            set { if (_status != value) { _status = value; OnPropertyChanged(); } }
        }

        public int SelectedCount => Applications.Count(a => a.IsSelected);

        /// <summary>
        /// Check applications as soon as the listing finishes. Off by default: a check reads every relevant binary in each install folder, which
        /// takes long enough on a large device to feel like a hang if it runs unasked.
        /// </summary>
        public bool AutoCheck
        {
            get => _autoCheck;
            set { if (_autoCheck != value) { _autoCheck = value; OnPropertyChanged(); } }
        }

        public bool HasApplications => Applications.Count > 0;

        /// <summary>
        /// Also compile the written XML to the binary .cip form.
        /// </summary>
        public bool CompileToCip
        {
            get => _compileToCip;
            set { if (_compileToCip != value) { _compileToCip = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Convert freshly written XML into a .cip and report what to do with it.
        /// </summary>
        public async Task<string> CompileIfRequestedAsync(string xmlPath)
        {
            if (!CompileToCip)
            {
                // The empty string lets the caller append this result to its own message without
                // checking first.
                return "";
            }

            var result = await CiPolicyCompilerService.CompileAsync(xmlPath);
            // Success is judged by the .cip actually existing on disk, not by the path alone. On
            // failure the message gives the equivalent PowerShell command so the user can run it
            // by hand.
            return result.CipFilePath.Length > 0 && File.Exists(result.CipFilePath)
                ? " Compiled to " + Path.GetFileName(result.CipFilePath) + "."
                : " Compile failed: " + result.ErrorMessage + " Run: "
                  + "ConvertFrom-CIPolicy -XmlFilePath '" + xmlPath + "' -BinaryFilePath '" + Path.ChangeExtension(xmlPath, ".cip") + "'";
        }

        public void Cancel()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// List the installed applications, optionally checking each one straight away.
        /// </summary>
        /// <remarks>
        /// Listing and checking are separate: the list comes back quickly, and the heavy work is left to an explicit Check unless
        /// <see cref="AutoCheck"/> is on.
        /// </remarks>
        public async Task ScanAsync()
        {
            // Only one scan or check may run at a time, because both share the single cancellation
            // source and the busy flag.
            if (IsBusy) return;

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            IsBusy = true;

            try
            {
                Status = "Listing installed applications...";
                // The token is passed to both the enumeration and Task.Run, so a cancel that
                // arrives before the task starts skips the work completely.
                var apps = await Task.Run(() => InstalledApplicationService.Enumerate(IncludeStore, ct), ct);

                // Handlers are detached from the old rows before clearing so that discarded rows
                // cannot raise SelectedCount changes.
                foreach (var previous in Applications)
                {
                    previous.PropertyChanged -= RowChanged;
                }

                Applications.Clear();
                foreach (var app in apps)
                {
                    var row = new InstalledApplicationRow(app);
                    if (app.InstallFolder.Length == 0)
                    {
                        // Rows without a known folder are never checked, so they show their final state straight away.
                        row.Refresh();
                    }

                    row.PropertyChanged += RowChanged;
                    Applications.Add(row);
                }

                OnPropertyChanged(nameof(HasApplications));

                if (AutoCheck)
                {
                    // The whole list is passed because a fresh listing has no checked rows yet,
                    // and cancellation or failure is caught by the handlers below.
                    await CheckCoreAsync(Applications.ToList(), ct);
                    return; // CheckCoreAsync sets the summary; the busy state is cleared below.
                }

                Status = $"{Applications.Count:N0} installed application(s) listed. Tick the ones you want, then choose Check selected "
                       + "(or Check all) to find out what the loaded policies would block.";
            }
            catch (OperationCanceledException)
            {
                Status = "Scan cancelled.";
            }
            catch (Exception ex)
            {
                Status = "Scan failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                Progress = 0;
                // The source is disposed and set to null once the work ends, so a later Cancel has
                // nothing to act on.
                _cts?.Dispose();
                _cts = null;
                OnPropertyChanged(nameof(SelectedCount));
            }
        }

        /// <summary>
        /// Check the given applications, or the whole list, against the loaded policies.
        /// </summary>
        /// <remarks>
        /// Rows that already hold a result are skipped, so checking a ticked group does not redo work the whole-list check has just completed.
        /// </remarks>
        public async Task CheckAsync(IReadOnlyCollection<InstalledApplicationRow>? rows = null)
        {
            // This guard applies to CheckAsync as well, since a second call would replace the
            // cancellation source of the one already running.
            if (IsBusy) return;

            // Rows without a folder are dropped here because nothing can be read for them, and
            // rows that already hold a result are dropped so their evaluations are not recomputed.
            var targets = (rows ?? Applications).Where(r => r.App.InstallFolder.Length > 0 && !r.Checked).ToList();
            if (targets.Count == 0)
            {
                Status = rows is null
                    ? "Everything with a known folder is already checked."
                    : "The ticked applications are already checked, or have no known folder.";
                return;
            }

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            IsBusy = true;

            try
            {
                await CheckCoreAsync(targets, ct);
            }
            catch (OperationCanceledException)
            {
                Status = "Check cancelled.";
                // Rows that were queued but not reached are reset from "Waiting..." or
                // "Checking..." so they no longer look like they are in progress.
                foreach (var row in targets.Where(r => !r.Checked))
                {
                    row.Status = "Not checked";
                }
            }
            catch (Exception ex)
            {
                Status = "Check failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                Progress = 0;
                _cts?.Dispose();
                _cts = null;
                OnPropertyChanged(nameof(SelectedCount));
            }
        }

        /// <summary>
        /// Check the ticked applications that have no result yet.
        /// </summary>
        public Task EnsureSelectedCheckedAsync()
        {
            return CheckAsync(Applications.Where(a => a.IsSelected && !a.Checked).ToList());
        }

        /// <summary>
        /// Check whatever is ticked.
        /// </summary>
        public async Task CheckSelectedAsync()
        {
            await CheckAsync(Applications.Where(a => a.IsSelected).ToList());
        }

        private async Task CheckCoreAsync(List<InstalledApplicationRow> rows, CancellationToken ct)
        {
            // The enforcement state is awaited before reading the policies, and its result is not
            // used in this method.
            await _scanner.GetEnforcementStateAsync(ct);

            var policies = _policies();
            var levels = _levelOrder().ToList();
            var comparer = new AppControlPolicyComparerService();

            // One folder is scanned once even when several applications report it, then fanned back out to every row that owns it.
            var byFolder = rows
                .Where(r => r.App.InstallFolder.Length > 0)
                .GroupBy(r => r.App.InstallFolder, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var done = 0;
            Progress = 0;

            // Every row in the batch is marked before the loop starts, so rows further down the
            // queue show that they are pending rather than their previous state.
            foreach (var row in byFolder.SelectMany(g => g))
            {
                row.Status = "Waiting...";
            }

            foreach (var group in byFolder)
            {
                ct.ThrowIfCancellationRequested();

                Status = $"Checking {++done} of {byFolder.Count}: {group.First().Name} (reading files, then checking recommended rules)...";
                // Progress counts folders already finished, so it reads 0 while the first folder
                // is being scanned and never reaches 100 inside the loop. For example, with 4
                // folders the third one shows 50.
                Progress = 100.0 * (done - 1) / byFolder.Count;
                foreach (var row in group)
                {
                    row.Status = "Checking recommended rules...";
                }

                List<FileScanResult> scans;
                try
                {
                    // File enumeration is kept off the UI thread too.
                    var files = await Task.Run(() => SafeFiles(group.Key), ct);

                    var bag = new ConcurrentBag<FileScanResult>();
                    var failed = 0;
                    await Parallel.ForEachAsync(files,
                        new ParallelOptions { MaxDegreeOfParallelism = ScanParallelism, CancellationToken = ct },
                        async (file, token) =>
                        {
                            try
                            {
                                bag.Add(await _scanner.ScanFileAsync(file, token).ConfigureAwait(false));
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception) { Interlocked.Increment(ref failed); }
                        });

                    // Results arrive in completion order from the parallel scan, so they are
                    // sorted by path to give the same evaluation order on every run.
                    scans = bag.OrderBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase).ToList();

                    foreach (var row in group)
                    {
                        row.SkippedFiles = failed;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    foreach (var row in group)
                    {
                        row.Status = "Scan failed: " + ex.Message;
                    }

                    // A folder that fails to scan keeps Checked false, so a later Check picks it
                    // up again.
                    continue;
                }

                var ambiguous = AppControlScannerService.FindAmbiguousOriginalNames(scans);
                var events = scans.Select(r => AppControlScannerService.ToAdvancedHuntingEvent(r, ambiguous)).ToList();

                // With no policies loaded there is nothing to compare against, so every event is
                // treated as having no matching rule and still receives a recommendation.
                var evaluations = policies.Count > 0
                    ? await Task.Run(() => comparer.Evaluate(events, policies, levels, ct), ct)
                    : events.Select(e => new AdvancedHuntingPolicyEvaluation
                    {
                        Event = e,
                        Disposition = AppControlDisposition.NoPolicies,
                        Recommendation = AppControlPolicyComparerService.RecommendRule(e, levels)
                    }).ToList();

                // Rows that share a folder receive the same evaluation list, which makes their
                // results identical.
                foreach (var row in group)
                {
                    row.Evaluations.Clear();
                    row.Evaluations.AddRange(evaluations);
                    row.Checked = true;
                    row.Refresh();
                }
            }

            // The summary counts across the whole list, not just this batch, so checking a ticked
            // group reports the overall totals.
            var checkedCount = Applications.Count(r => r.Checked);
            var blocked = Applications.Count(r => r.Checked && r.WouldBlock);
            Status = $"{checkedCount:N0} of {Applications.Count:N0} application(s) checked, {blocked:N0} would be blocked"
                     + (policies.Count == 0
                         ? " (no policies loaded: every binary counts as not allowed; load policies above for a real check)."
                         : $" by {policies.Count} loaded policy file(s).")
                     + " Tick applications, then create a policy or add to an existing one.";
        }

        /// <summary>
        /// Files worth considering in one install folder.
        /// </summary>
        /// <remarks>
        /// Only files a policy could ever allow are wanted, and the walk stops at a fixed number of files.
        /// Reparse points (app execution aliases, junctions) are skipped so the walk cannot escape the folder or loop.
        /// </remarks>
        private static List<string> SafeFiles(string root)
        {
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".exe", ".dll", ".sys", ".ocx", ".msi",
                ".ps1", ".bat", ".cmd", ".vbs", ".js"
            };

            // The cap is checked only between folders, so one large folder can push the count past
            // 20000.
            const int cap = 20000;
            var files = new List<string>();
            var stack = new Stack<string>();
            stack.Push(root);

            while (stack.Count > 0 && files.Count < cap)
            {
                var folder = stack.Pop();
                try
                {
                    files.AddRange(Directory.EnumerateFiles(folder).Where(f => wanted.Contains(Path.GetExtension(f))));
                }
                catch (Exception) { }

                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(folder))
                    {
                        // GetAttributes can throw for a single entry, and when it does, the catch
                        // below abandons the remaining subfolders of this folder.
                        if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0)
                        {
                            stack.Push(sub);
                        }
                    }
                }
                catch (Exception) { }
            }

            return files;
        }

        public void SelectWouldBlock()
        {
            foreach (var row in Applications)
            {
                row.IsSelected = row.WouldBlock;
            }
        }

        public void ClearSelection()
        {
            foreach (var row in Applications)
            {
                row.IsSelected = false;
            }
        }

        /// <summary>
        /// The recommendations behind whatever is ticked, one per file, or none when nothing ticked needs a rule.
        /// </summary>
        private (List<AdvancedHuntingPolicyEvaluation> Evaluations, List<InstalledApplicationRow> Rows) SelectedRules()
        {
            // A row the scan could not produce any files for has nothing to evaluate.
            var rows = Applications.Where(a => a.IsSelected && a.FileCount > 0).ToList();
            var evaluations = rows
                .SelectMany(a => a.Evaluations)
                .Where(e => e.Recommendation is not null && e.Disposition != AppControlDisposition.AllowedBySelectedPolicy)
                .GroupBy(e => e.Event.SHA256 ?? e.Event.FileName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            return (evaluations, rows);
        }

        /// <summary>
        /// Write a policy containing rules for the installed applications that are currently ticked, or add them to an existing policy file.
        /// </summary>
        /// <remarks>
        /// Selection is deliberate: ticking nothing does not mean everything. Returns a status message rather than throwing so the panel can show it
        /// in place.
        /// </remarks>
        public string WritePolicy(string path, bool appendToExisting, AppControlPolicyTemplateInfo template, string basePolicyId)
        {
            var (evaluations, rows) = SelectedRules();

            // This count comes from ticked rows that have scanned files, so ticked rows that were
            // never checked or produced no files still get this message.
            if (rows.Count == 0)
            {
                return "Tick at least one application with a known folder first.";
            }

            if (evaluations.Count == 0)
            {
                return "The selected applications are already allowed by the loaded policies; nothing to add.";
            }

            try
            {
                var names = string.Join("; ", rows.Select(a => a.Name + (a.Version.Length > 0 ? " " + a.Version : "")));
                var comment = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza {(appendToExisting ? "added" : "created with")} installed application(s) "
                              + $"from {Environment.MachineName}: {names} ({evaluations.Count} files) by {Environment.UserName}";

                PolicyAssemblyResult result;
                if (appendToExisting)
                {
                    result = AppControlPolicyAssemblyService.AppendTo(File.ReadAllText(path), evaluations, comment);
                }
                else
                {
                    // Only a new policy needs this check, because when appending, the existing
                    // file's own settings are kept.
                    if (!template.IsBasePolicy && string.IsNullOrWhiteSpace(basePolicyId))
                    {
                        // A supplemental policy needs the PolicyID of the base it extends.
                        return "A supplemental needs the PolicyID of the deployed base policy (set it in Policy options).";
                    }

                    result = AppControlPolicyAssemblyService.Assemble(
                        evaluations, template, basePolicyId, Path.GetFileNameWithoutExtension(path), comment);
                }

                if (!result.HasRules)
                {
                    return appendToExisting
                        ? result.NothingAddedMessage(Path.GetFileName(path))
                        : $"No usable rules ({result.SkippedManualReview} need manual review).";
                }

                // The file is written only after assembly succeeds and returns rules, so a failed
                // append leaves the existing policy file as it was.
                File.WriteAllText(path, result.PolicyXml, Encoding.UTF8);

                return $"{(appendToExisting ? "Added" : "Wrote")} {result.RuleCount} rule(s) for {rows.Count} application(s) to "
                       + Path.GetFileName(path) + result.AppendQualifiers()
                       + (result.SkippedManualReview > 0 ? $" - {result.SkippedManualReview} skipped (manual review)" : "") + ".";
            }
            catch (Exception ex)
            {
                return "Policy not written: " + ex.Message;
            }
        }

        private void RowChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InstalledApplicationRow.IsSelected)) OnPropertyChanged(nameof(SelectedCount));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
