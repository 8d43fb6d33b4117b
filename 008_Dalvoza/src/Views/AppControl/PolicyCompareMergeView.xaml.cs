using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dalvoza.Models;
using Dalvoza.Services;
using Microsoft.Win32;

namespace Dalvoza.Views.AppControl;

/// <summary>
/// Compare and Merge across several App Control policies: pick the policy
/// files, diff them rule by rule, or merge them into one policy. Compare and
/// Merge act on the ticked policies. The host page only navigates here and hands
/// it a <see cref="Mode"/>.
/// </summary>
public partial class PolicyCompareMergeView : UserControl
{
    private readonly AppControlPolicyComparerService _comparer = new();
    private readonly ObservableCollection<AppControlPolicySource> _sources = new();
    /// <summary>
    /// Starts with no policies; ComputeDiff supplies the ticked ones each time Compare is pressed.
    /// </summary>
    private readonly PolicyDiffViewModel _vm = new(Array.Empty<AppControlPolicySource>());

    public PolicyCompareMergeView()
    {
        InitializeComponent();
        PolicyGrid.ItemsSource = _sources;
        CompareTab.DataContext = _vm;

        // The empty-state text shows until a diff exists and hides once HasResult turns true.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PolicyDiffViewModel.HasResult))
                CompareEmpty.Visibility = _vm.HasResult ? Visibility.Collapsed : Visibility.Visible;
        };

        // The hint text tracks the count of loaded and ticked policies.
        _sources.CollectionChanged += (_, _) => UpdateHint();
        // CollectionChanged only fires on later changes, so this sets the hint for the empty list
        // at start.
        UpdateHint();
    }

    /// <summary>"Compare" or "Merge". Opens on the matching tab.</summary>
    public string Mode
    {
        // The Policies and Compare tabs both report "Compare"; only the Merge tab reports "Merge".
        get => ReferenceEquals(Tabs.SelectedItem, MergeTab) ? "Merge" : "Compare";
        // Any other value, including null, opens the Policies tab, not the Compare tab.
        set => Tabs.SelectedItem = string.Equals(value, "Merge", StringComparison.OrdinalIgnoreCase)
            ? MergeTab
            : PoliciesTab;
    }

    /// <summary>The policies ticked that can be read. Compare and Merge use these.</summary>
    private List<AppControlPolicySource> Ticked() =>
        _sources.Where(s => s.IsSelected && s.PolicyObject != null).ToList();

    private void UpdateHint()
    {
        var selected = _sources.Count(s => s.IsSelected);
        HintText.Text = _sources.Count == 0
            ? "Start by adding policy files, a folder, or the policies active on this machine."
            : $"{selected} of {_sources.Count} ticked. Tick two or more, then Compare or Merge. Nothing is changed.";
    }

    /// <summary>
    /// Adds <paramref name="found"/>, skipping paths already loaded, and then reads
    /// the new ones. New policies arrive ticked, which is what people expect when
    /// they just added them.
    /// </summary>
    private async Task LoadAsync(IEnumerable<AppControlPolicySource> found)
    {
        // Paths match case-insensitively, so "C:\P.xml" and "c:\p.xml" count as one file. Entries
        // in found are only checked against what is already loaded, not against each other.
        var added = found.Where(s =>
                !_sources.Any(x => string.Equals(x.FilePath, s.FilePath, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        foreach (var source in added)
        {
            // CollectionChanged does not fire when a box is ticked, so each source is watched on
            // its own to keep the count in the hint current.
            source.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppControlPolicySource.IsSelected)) UpdateHint();
            };
            // Rows appear before reading finishes. The read fills in each source afterwards.
            _sources.Add(source);
        }

        // Nothing new means nothing to read.
        if (added.Count == 0) return;

        try
        {
            await _comparer.LoadPolicySourcesAsync(added);
        }
        catch (Exception ex)
        {
            // Sources stay listed when reading fails. Ticked() leaves out any without a
            // PolicyObject.
            HintText.Text = "Some policies could not be read: " + ex.Message;
        }
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Pick policies",
            Filter = "App Control policies (*.xml;*.cip;*.p7b)|*.xml;*.cip;*.p7b|All Files|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true) return;

        await LoadAsync(dialog.FileNames.Select(f =>
            new AppControlPolicySource { FilePath = f, IsSelected = true }));
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Pick a folder of policies" };
        if (dialog.ShowDialog() != true) return;

        await LoadAsync(_comparer.EnumeratePolicyFiles(dialog.FolderName, true));
    }

    private async void AddLocal_Click(object sender, RoutedEventArgs e)
    {
        // Reading only. Nothing on the machine is changed.
        await LoadAsync(AppControlPolicyComparerService.EnumerateLocalActivePolicyFiles()
            .Select(f => new AppControlPolicySource { FilePath = f, IsSelected = true }));
    }

    // ---------------- list selection ----------------

    private void TickAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var source in _sources) source.IsSelected = true;
    }

    private void UntickAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var source in _sources) source.IsSelected = false;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing rows changes SelectedItems during the
        // loop.
        foreach (var source in PolicyGrid.SelectedItems.OfType<AppControlPolicySource>().ToList())
            _sources.Remove(source);
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => _sources.Clear();

    // ---------------- compare ----------------

    private bool NeedTwo(out List<AppControlPolicySource> picked)
    {
        picked = Ticked();
        // True means "stop": fewer than two readable ticked policies.
        if (picked.Count >= 2) return false;

        MessageBox.Show(Window.GetWindow(this), "Tick at least two policies that could be read.",
            "Compare and Merge", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    private void GoCompare_Click(object sender, RoutedEventArgs e)
    {
        if (NeedTwo(out var picked)) return;
        _vm.ComputeDiff(picked);
        Tabs.SelectedItem = CompareTab;
    }

    // ---------------- merge ----------------

    private void GoMerge_Click(object sender, RoutedEventArgs e)
    {
        if (NeedTwo(out var picked)) return;

        // Keep the master the operator already picked when it is still ticked.
        var previous = MasterCombo.SelectedItem as AppControlPolicySource;
        // Only ticked, readable policies can be the master or feed the merge.
        MasterCombo.ItemsSource = picked;
        // By default the master is the policy with the most rules; on a tie, the first in list
        // order wins. First() cannot fail because NeedTwo ensured at least two.
        MasterCombo.SelectedItem = previous != null && picked.Contains(previous)
            ? previous
            : picked.OrderByDescending(p => p.TotalRuleCount).First();

        MergeResultText.Text = "";
        OpenFolderButton.Visibility = Visibility.Collapsed;
        Tabs.SelectedItem = MergeTab;
    }

    /// <summary>
    /// Anything that changes which policies are feeding the merge. Updates the
    /// plan summary and keeps the name in step with the master unless the operator
    /// has typed their own.
    /// </summary>
    private void MergeInputs_Changed(object sender, RoutedEventArgs e)
    {
        if (MasterCombo.SelectedItem is not AppControlPolicySource master) return;

        // Suggest a name based on the master, but never clobber one the operator typed.
        if (ReferenceEquals(sender, MergeName)) { if (!_settingName) _nameEdited = true; }
        else if (!_nameEdited) { _settingName = true; MergeName.Text = $"{master.FriendlyName} (merged)"; _settingName = false; }

        // The plan lists every picked policy except the master.
        var inputs = (MasterCombo.ItemsSource as IEnumerable<AppControlPolicySource> ?? Array.Empty<AppControlPolicySource>())
            .Where(p => !ReferenceEquals(p, master)).ToList();

        MergePlan.Text = $"Master: {master.FriendlyName}. Rules from {inputs.Count} other polic" +
                         $"{(inputs.Count == 1 ? "y" : "ies")} " +
                         $"({string.Join(", ", inputs.Select(o => o.FriendlyName))}) will be added to it. " +
                         "Duplicate rules are kept once. Only the master's options carry over.";

        // A master with no PolicyObject, or without the audit option, gets the enforced-mode
        // warning.
        MergeWarn.Text = master.PolicyObject?.Rules.Any(r => r.Item == OptionType.EnabledAuditMode) == true
            ? ""
            : "The master is in enforced mode, so the merged policy will enforce too. Pick an audit-mode master to test first.";
    }

    private bool _nameEdited;   // has the operator typed their own merge name
    private bool _settingName;  // guard while we set it ourselves

    private void MergeSave_Click(object sender, RoutedEventArgs e)
    {
        if (MasterCombo.SelectedItem is not AppControlPolicySource master) return;
        // Unlike the plan, this list still includes the master.
        var inputs = (MasterCombo.ItemsSource as IEnumerable<AppControlPolicySource>)?.ToList() ?? new List<AppControlPolicySource>();

        var owner = Window.GetWindow(this);
        // The export check runs before the save dialog, so a refusal never asks for a path.
        if (!EnterpriseUiPolicy.EnsureExportAllowed(owner)) return;

        // A blank name falls back to the suggested "<master> (merged)".
        var name = string.IsNullOrWhiteSpace(MergeName.Text) ? $"{master.FriendlyName} (merged)" : MergeName.Text.Trim();

        var dialog = new SaveFileDialog
        {
            Title = "Save merged App Control policy",
            Filter = "App Control Policy XML (*.xml)|*.xml|All Files|*.*",
            FileName = SafeName(name) + ".xml",
            DefaultExt = ".xml",
        };
        if (dialog.ShowDialog(owner) != true) return;

        // The master and name are passed separately from inputs, so the merge can tell which
        // policy's options to keep.
        var result = PolicyDiffService.Merge(inputs, dialog.FileName, master, name);
        if (!result.Success)
        {
            MergeResultText.Foreground = Brushes.IndianRed;
            MergeResultText.Text = "Merge failed: " + (result.Error ?? "unknown error");
            return;
        }

        // Kept so Open folder can select the file later.
        _lastMergedPath = result.XmlPath;
        MergeResultText.ClearValue(TextBlock.ForegroundProperty);
        MergeResultText.Text = $"Saved {result.FileRuleCount:N0} file rule(s) and {result.SignerCount:N0} signer(s) to {result.XmlPath}\n" +
                               $"New Policy ID: {result.PolicyId}. Compile it with ConvertFrom-CIPolicy before deploying.";
        OpenFolderButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Each character not allowed in a file name becomes '-', e.g. "A/B: x" gives "A-B- x".
    /// </summary>
    private static string SafeName(string s)
        => new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());

    private string _lastMergedPath = "";

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The file may have been moved or deleted since it was saved.
        if (File.Exists(_lastMergedPath))
            Process.Start("explorer.exe", $"/select,\"{_lastMergedPath}\"");
    }
}
