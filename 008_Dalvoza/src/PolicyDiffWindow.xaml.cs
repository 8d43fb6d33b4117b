/*
 * Lets the user check loaded App Control policies, build a table of how their rules differ, filter
 * that table by kind of difference, and merge the checked policies into one saved XML file. Each
 * policy is wrapped in a PolicyDiffPickEntry whose checkbox state starts as a copy of the source's
 * IsSelected and is kept only in the entry from then on. The view-model owns the table rows and
 * filters them through the collection's default view. Toggling a filter re-runs the filter, and
 * computing replaces every row before publishing the new summary. Merging reads the checkboxes
 * directly, so it does not need a diff to have been computed first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Dalvoza.Models;
using Dalvoza.Services;
using static Dalvoza.Services.PolicyDiffService;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Dalvoza;

public partial class PolicyDiffWindow : FluentWindow
{
    public PolicyDiffViewModel VM { get; }

    public PolicyDiffWindow(IEnumerable<AppControlPolicySource> loadedPolicies)
    {
        InitializeComponent();
        DragTitleBar.Attach(this);
        VM = new PolicyDiffViewModel(loadedPolicies);
        DataContext = VM;
    }

    /// <summary>Check every loaded policy.</summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in VM.Policies) p.IsSelected = true;
    }

    /// <summary>Clear every checkbox.</summary>
    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in VM.Policies) p.IsSelected = false;
    }

    /// <summary>Re-compute the table of differences using the current checkboxes.</summary>
    private void ComputeDiff_Click(object sender, RoutedEventArgs e)
    {
        VM.ComputeDiff();
    }

    /// <summary>
    /// Merge all checked policies into one new policy and save it.
    /// </summary>
    private void SaveMerged_Click(object sender, RoutedEventArgs e)
    {
        // The merge uses the current checkboxes rather than the last computed table, so checking
        // or unchecking after computing changes what is merged but not what is shown.
        var sources = VM.Policies.Where(p => p.IsSelected).Select(p => p.Source).ToList();
        // With zero or one policy checked, nothing is written and only an information message
        // appears.
        if (sources.Count < 2)
        {
            MessageBox.Show(this, "Check at least two policies to merge.", "Merge policies",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // When this returns false the handler stops before the save dialog is shown, so no file
        // path is asked for.
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;

        var dlg = new SaveFileDialog
        {
            Title = "Save merged App Control policy",
            Filter = "App Control Policy XML (*.xml)|*.xml|All Files|*.*",
            FileName = $"AppControl-Merged-{DateTime.Now:yyyyMMdd-HHmm}.xml",
            DefaultExt = ".xml"
        };
        // A cancelled or closed dialog returns false or null, and either one ends the handler
        // without merging.
        if (dlg.ShowDialog(this) != true) return;

        var result = PolicyDiffService.Merge(sources, dlg.FileName, policyName: null);

        if (!result.Success)
        {
            // The merge result may carry no error text, so a generic reason is shown in its place.
            MessageBox.Show(this, "Merge failed: " + (result.Error ?? "unknown error"), "Merge policies",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show(this,
            $"Wrote {result.FileRuleCount:N0} file rule(s) and {result.SignerCount:N0} signer(s) to:\n\n" +
            $"{result.XmlPath}\n\nPolicyID: {result.PolicyId}\n\n" +
            "Compile with ConvertFrom-CIPolicy before deploying.",
            "Merge complete", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/// <summary>One checkbox row in the picker list: a policy plus whether it should be merged.</summary>
public sealed class PolicyDiffPickEntry : INotifyPropertyChanged
{
    public PolicyDiffPickEntry(AppControlPolicySource src)
    {
        Source = src;
        // The selection is copied once; later checkbox changes stay in this entry and are not
        // written back to the source.
        _isSelected = src.IsSelected;
    }

    public AppControlPolicySource Source { get; }

    /// <summary>
    /// A null, empty or whitespace-only friendly name falls back to the file name.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Source.FriendlyName)
        ? Source.FileName
        : Source.FriendlyName;

    public string FilePath => Source.FilePath;
    public string RuleCountText => $"{Source.TotalRuleCount:N0} rule(s)";
    /// <summary>
    /// An empty mode yields an empty string, so no separator dot is left standing on its own.
    /// </summary>
    public string ModeText => string.IsNullOrEmpty(Source.ModeDisplay) ? "" : "· " + Source.ModeDisplay;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Notifications fire only on a real change, so setting the same value again does not
        // trigger bindings.
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// View-model for <see cref="PolicyDiffWindow"/>: the checkbox list of loaded policies, the computed
/// difference-table rows, summary numbers, and the row-filter toggles.
/// </summary>
public sealed class PolicyDiffViewModel : INotifyPropertyChanged
{
    public ObservableCollection<PolicyDiffPickEntry> Policies { get; } = new();
    public ObservableCollection<DiffEntry> Entries { get; } = new();

    private readonly ICollectionView _filteredView;
    public ICollectionView FilteredView => _filteredView;

    private DiffSummary _summary = new DiffSummary();
    /// <summary>
    /// HasResult and VisibleCountText are also announced here, because ComputeDiff refills Entries
    /// before assigning Summary and this setter is where the UI learns that the row count changed.
    /// </summary>
    public DiffSummary Summary
    {
        get => _summary;
        private set
        {
            _summary = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasResult));
            OnPropertyChanged(nameof(VisibleCountText));
        }
    }

    /// <summary>
    /// This is false after a computation that produced no rows, which also blanks the visible-count
    /// text.
    /// </summary>
    public bool HasResult => Entries.Count > 0;

    private bool _showInAll = true;
    /// <summary>
    /// Each filter toggle re-runs the filter at once, so the rows shown and the count follow the
    /// checkbox without a new computation.
    /// </summary>
    public bool ShowInAll { get => _showInAll; set { if (_showInAll != value) { _showInAll = value; OnPropertyChanged(); Refresh(); } } }

    private bool _showOnlyInOne = true;
    public bool ShowOnlyInOne { get => _showOnlyInOne; set { if (_showOnlyInOne != value) { _showOnlyInOne = value; OnPropertyChanged(); Refresh(); } } }

    private bool _showOnlyInSome = true;
    public bool ShowOnlyInSome { get => _showOnlyInSome; set { if (_showOnlyInSome != value) { _showOnlyInSome = value; OnPropertyChanged(); Refresh(); } } }

    private bool _showConflicts = true;
    public bool ShowConflicts { get => _showConflicts; set { if (_showConflicts != value) { _showConflicts = value; OnPropertyChanged(); Refresh(); } } }

    public PolicyDiffViewModel(IEnumerable<AppControlPolicySource> loaded)
    {
        foreach (var src in loaded) Policies.Add(new PolicyDiffPickEntry(src));
        // The default view is shared by every binding to Entries that does not name its own view,
        // so all of them see this filter.
        _filteredView = CollectionViewSource.GetDefaultView(Entries);
        _filteredView.Filter = FilterEntry;
    }

    /// <summary>
    /// This counts by enumerating the filtered view, so it reflects the toggles and costs one pass
    /// over the rows each time it is read.
    /// </summary>
    public string VisibleCountText =>
        HasResult ? $"{_filteredView.Cast<object>().Count():N0} row(s) shown" : "";

    /// <summary>Recompute the table from the currently checked policies.</summary>
    public void ComputeDiff()
    {
        ComputeDiff(Policies.Where(p => p.IsSelected).Select(p => p.Source).ToList());
    }

    /// <summary>Recompute the table from an explicit list.</summary>
    public void ComputeDiff(IReadOnlyList<AppControlPolicySource> selected)
    {
        // Entries is cleared and refilled before Summary is set, so the notifications raised by
        // Summary report the new row count.
        var result = Compute(selected);
        Entries.Clear();
        foreach (var e in result.Entries) Entries.Add(e);
        Summary = result.Summary;
        Refresh();
    }

    private bool FilterEntry(object obj)
    {
        // Objects that are not DiffEntry are hidden, while a DiffKind outside the four listed
        // values is always shown.
        if (!(obj is DiffEntry e)) return false;
        return e.Kind switch
        {
            DiffKind.InAll => _showInAll,
            DiffKind.OnlyInOne => _showOnlyInOne,
            DiffKind.OnlyInSome => _showOnlyInSome,
            DiffKind.Conflict => _showConflicts,
            _ => true
        };
    }

    private void Refresh()
    {
        // The count text is raised after the view refresh because it is read from the view's
        // filtered contents.
        _filteredView.Refresh();
        OnPropertyChanged(nameof(VisibleCountText));
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
