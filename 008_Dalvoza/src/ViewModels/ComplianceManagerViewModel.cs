using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// The compliance manager (File ▸ Compliance manager): the controls the compliance policy
/// evaluated on the main view model, the failing ones first, with a reload that re-evaluates the
/// policy and takes the new result.
/// </summary>
public sealed class ComplianceManagerViewModel : INotifyPropertyChanged
{
    private readonly MainViewModel _main;
    private string _summary = "";

    public ComplianceManagerViewModel(MainViewModel main)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        ReloadCommand = new RelayCommand(_ => Reload());
        Refresh();
    }

    public ObservableCollection<ComplianceItem> Items { get; } = new();

    public string Summary
    {
        get => _summary;
        private set { _summary = value; OnPropertyChanged(); }
    }

    public ICommand ReloadCommand { get; }

    /// <summary>Re-evaluates the compliance policy on the main view model, then shows the result.</summary>
    public void Reload()
    {
        _main.LoadCompliancePolicy();
        Refresh();
    }

    /// <summary>Takes the main view model's current items: failing first, then by control ID.</summary>
    public void Refresh()
    {
        var items = (_main.ComplianceItems ?? Enumerable.Empty<ComplianceItem>()).ToList();
        Items.Clear();
        foreach (var i in items.OrderBy(i => i.Compliant).ThenBy(i => i.StigId, StringComparer.OrdinalIgnoreCase))
            Items.Add(i);
        Summary = items.Count == 0
            ? "No compliance policy has been evaluated yet."
            : $"{items.Count(i => i.Compliant)} of {items.Count} control(s) compliant; {items.Count(i => !i.Compliant)} failing.";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
