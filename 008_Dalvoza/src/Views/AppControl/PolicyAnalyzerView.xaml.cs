/*
 * Collects App Control policy XML files and optional audit or block events, runs PolicySetAnalyzer
 * over them, and shows the parsed policies and findings in two grids. Files come in through the
 * folder or file pickers and pass through AddFiles; events are typed in by hand or pulled from
 * EventsProvider. Every change ends in Run, which rebuilds the report from the whole of _inputs
 * and _events. The latest report feeds the detail pane, the text export and the Ask AI hand-off,
 * and Clear resets all of this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.Services.Agent;

namespace Dalvoza.Views.AppControl;

public partial class PolicyAnalyzerView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Stays null until Run analyzes at least one policy, so Export and Ask do nothing before then.
    /// </summary>
    private PolicySetReport? _report;

    /// <summary>Events already loaded in Advanced Hunting, used to line policies up with what actually happened.</summary>
    public Func<IEnumerable<AdvancedHuntingEvent>>? EventsProvider { get; set; }

    /// <summary>Hand off to Agent mode to discuss ("Ask AI").</summary>
    public event Action<string>? AskAiRequested;

    /// <summary>
    /// Entries are keyed by file name without case, so adding a file with a name already present
    /// replaces the earlier entry.
    /// </summary>
    private readonly List<PolicySetInput> _inputs = new();
    /// <summary>
    /// Events keep accumulating across runs and are not deduplicated; only Clear empties the list.
    /// </summary>
    private readonly List<PolicySetEvent> _events = new();

    public PolicyAnalyzerView()
    {
        InitializeComponent();
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose the folder that holds your policy XML files" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The search includes subfolders, and the 200-file cap applies before the content
            // check, so non-policy XML files also count toward it.
            var files = Directory.EnumerateFiles(dialog.FolderName, "*.xml", SearchOption.AllDirectories)
                                 .Take(200)
                                 .ToList();
            AddFiles(files);
        }
        catch (Exception ex)
        {
            SummaryText.Text = "Could not read the folder: " + ex.Message;
        }
    }

    private void Files_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add policy files",
            Multiselect = true,
            Filter = "Policy XML (*.xml)|*.xml|All files|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            AddFiles(dialog.FileNames);
        }
    }

    private void AddFiles(IEnumerable<string> files)
    {
        var skipped = 0;
        foreach (var file in files)
        {
            try
            {
                var xml = File.ReadAllText(file);

                // An obvious non-policy is skipped rather than added as a broken entry.
                if (!xml.Contains("<SiPolicy", StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    continue;
                }

                _inputs.RemoveAll(i => i.Name.Equals(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase));
                _inputs.Add(new PolicySetInput(Path.GetFileName(file), xml));
            }
            catch
            {
                // Unreadable files are counted together with non-policy files, so the note reports
                // both under the same message.
                skipped++;
            }
        }

        // Run is called even when nothing new was added, so the skipped-file note still appears;
        // with no policies it is attached to the "none found" message.
        Run(skipped > 0 ? $" {skipped} file(s) skipped because they are not App Control policies." : "");
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _inputs.Clear();
        _events.Clear();
        _report = null;
        PolicyGrid.ItemsSource = null;
        FindingsGrid.ItemsSource = null;
        DetailBox.Text = "";
        AskButton.IsEnabled = ExportButton.IsEnabled = false;
        SummaryText.Text = "Import a folder of policy XML files. Add an audit or block event to find out which policy made the decision.";
    }

    private void AddEvent_Click(object sender, RoutedEventArgs e)
    {
        var path = EventPath.Text.Trim();
        var policy = EventPolicy.Text.Trim();
        // Nothing is added if both fields are blank; if only one is filled, the other is passed as
        // null.
        if (path.Length == 0 && policy.Length == 0)
        {
            return;
        }

        _events.Add(new PolicySetEvent(
            path.Length == 0 ? null : path,
            policy.Length == 0 ? null : policy));
        Run();
    }

    private void LoadedEvents_Click(object sender, RoutedEventArgs e)
    {
        var hunted = EventsProvider?.Invoke()?.ToList();
        if (hunted is null || hunted.Count == 0)
        {
            SummaryText.Text = "No App Control events are loaded. Load events in Advanced Hunting first, or add one above.";
            return;
        }

        // Keeps events that have a policy ID, a path and an Audit or Block action, then keeps the
        // first per policy and parent folder. For example, policy P blocking C:\Tools\a.exe and
        // C:\Tools\b.exe yields one event, and at most 30 are taken.
        var picked = hunted
            .Where(x => !string.IsNullOrEmpty(x.PolicyId) && !string.IsNullOrEmpty(x.FolderPath ?? x.FileName))
            .Where(x => (x.ActionType ?? "").Contains("Audit", StringComparison.OrdinalIgnoreCase)
                     || (x.ActionType ?? "").Contains("Block", StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => (x.PolicyId, Path.GetDirectoryName(x.FolderPath) ?? x.FolderPath))
            .Select(g => g.First())
            .Take(30)
            .ToList();

        foreach (var x in picked)
        {
            // FolderPath is preferred and FileName is the fallback. Clicking again adds the same
            // events a second time.
            _events.Add(new PolicySetEvent(
                string.IsNullOrEmpty(x.FolderPath) ? x.FileName : x.FolderPath,
                x.PolicyId,
                x.PolicyName,
                Publisher: x.PublisherName,
                Sha256: x.SHA256,
                OriginalFileName: x.OriginalFileName,
                ActionType: x.ActionType));
        }

        Run($" Added {picked.Count} event(s) from Advanced Hunting (one per policy and folder, up to 30).");
    }

    private void Run(string note = "")
    {
        // Events can exist without policies; they are held until a policy file arrives.
        if (_inputs.Count == 0)
        {
            SummaryText.Text = "No App Control policy files found." + note;
            return;
        }

        // The whole analysis is redone from the full input and event lists, never incrementally.
        _report = PolicySetAnalyzer.Analyze(_inputs, _events);

        PolicyGrid.ItemsSource = _report.Policies.Select(p => new PolicyRow(p)).ToList();
        PolicyExpander.Header = $"Policies loaded ({_report.Policies.Count}): {_report.Policies.Count(p => p.IsSupplemental)} supplemental";
        FindingsGrid.ItemsSource = _report.Findings;

        var problems = _report.Findings.Count(f => f.Severity == PolicyFindingSeverity.Problem);
        // Caution findings are what the summary reports as "to review".
        var warnings = _report.Findings.Count(f => f.Severity == PolicyFindingSeverity.Caution);
        SummaryText.Text = $"{_report.Policies.Count} policies, {_events.Count} events checked: {problems} problem(s), {warnings} to review." + note;

        AskButton.IsEnabled = ExportButton.IsEnabled = true;

        if (_report.Findings.Count > 0)
        {
            // Selecting the first row raises Finding_SelectionChanged, which fills DetailBox; with
            // no findings the text is set here instead.
            FindingsGrid.SelectedIndex = 0;
        }
        else
        {
            DetailBox.Text = "No issues found.";
        }
    }

    private void Finding_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When the grid is cleared or reset there is no selected finding, and DetailBox keeps its
        // current text.
        if (FindingsGrid.SelectedItem is not PolicySetFinding finding)
        {
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine(finding.Title.ToUpperInvariant()).AppendLine();
        sb.AppendLine(finding.Summary).AppendLine();
        foreach (var line in finding.Evidence)
        {
            sb.AppendLine(line);
        }
        // The blank separator after the evidence is only added when some evidence was written.
        if (finding.Evidence.Count > 0)
        {
            sb.AppendLine();
        }
        // Each section, including its heading, is left out when its text is empty.
        if (finding.WhyItMatters.Length > 0)
        {
            sb.AppendLine("Why it matters").AppendLine(finding.WhyItMatters).AppendLine();
        }
        if (finding.HowToValidate.Length > 0)
        {
            sb.AppendLine("How to check").AppendLine(finding.HowToValidate).AppendLine();
        }
        if (finding.HowToFix.Length > 0)
        {
            sb.AppendLine("How to fix").AppendLine(finding.HowToFix).AppendLine();
        }
        if (finding.SecurityWarning.Length > 0)
        {
            sb.AppendLine("Security warning").AppendLine(finding.SecurityWarning);
        }
        DetailBox.Text = sb.ToString();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }

        // The suggested file name carries the local date and time to the minute.
        var dialog = new SaveFileDialog
        {
            Title = "Export policy review",
            FileName = $"PolicyReview-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Filter = "Text (*.txt)|*.txt"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            File.WriteAllText(dialog.FileName, _report.ToText());
            SummaryText.Text = "Saved " + dialog.FileName;
        }
        catch (Exception ex)
        {
            SummaryText.Text = "Could not save the file: " + ex.Message;
        }
    }

    private void Ask_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }
        // The narrative is stored before the event is raised, so it is already in place when a
        // subscriber handles the prompt. It is stored even when nothing subscribes.
        PolicySetFocus.Narrative = _report.ToNarrative();
        AskAiRequested?.Invoke("Review the policy set I loaded in Policy Analyzer. What should I look at first, and how do I fix it safely?");
    }

    /// <summary>
    /// Wraps a ParsedPolicy for the policy grid. A policy with a parse error shows as Unreadable
    /// with a blank mode.
    /// </summary>
    private sealed class PolicyRow
    {
        private readonly ParsedPolicy _p;
        public PolicyRow(ParsedPolicy p) { _p = p; }

        public string Label => _p.Label;
        public string TypeText => _p.ParseError is not null ? "Unreadable" : (_p.IsSupplemental ? "Supplemental" : "Base");
        public string ModeText => _p.ParseError is not null ? "" : (_p.IsAudit ? "Audit" : "Enforced");
        public string Source => _p.Source;
        public string PolicyId => _p.PolicyId;
        /// <summary>
        /// The base policy ID is shown only for supplemental policies, which are expected to have
        /// one.
        /// </summary>
        public string BasePolicyIdText => _p.IsSupplemental ? _p.BasePolicyId! : "";
        public string? Version => _p.Version;
    }
}
