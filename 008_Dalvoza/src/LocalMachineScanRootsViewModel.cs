/*
 * Keeps a list of scan root rows and a text summary of how many are selected. Rows come from the
 * constructor's non-blank defaults, which all start selected, or from AddRoot. Any property change
 * on a row added by either path raises a change notice for SummaryText, so bound views read the
 * count again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Dalvoza;

public sealed class LocalMachineScanRootsViewModel : System.ComponentModel.INotifyPropertyChanged
{
    public ObservableCollection<LocalMachineScanRoot> Roots { get; } = new();
    public LocalMachineScanRootsViewModel(IEnumerable<string> defaults)
    {
        foreach (string d in defaults)
        {
            if (!string.IsNullOrWhiteSpace(d))
            {
                Roots.Add(new LocalMachineScanRoot(d, isSelected: true));
            }
        }

        foreach (LocalMachineScanRoot r in Roots)
        {
            r.PropertyChanged += (_, _) => RaiseSummary();
        }

        RaiseSummary();
    }

    public void AddRoot(string path, bool isSelected)
    {
        // The match ignores case, so "C:\Data" and "c:\data" count as one root and the second call
        // adds nothing.
        if (Roots.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        LocalMachineScanRoot row = new(path, isSelected);
        row.PropertyChanged += (_, _) => RaiseSummary();
        Roots.Add(row);
        RaiseSummary();
    }

    public string SummaryText
    {
        get
        {
            int selected = Roots.Count(r => r.IsSelected);
            // With 2 of 3 rows selected this gives "2 of 3 root(s) selected."; N0 adds group
            // separators to counts above 999.
            return selected == 0 ? "No roots selected." : $"{selected:N0} of {Roots.Count:N0} root(s) selected.";
        }
    }

    /// <summary>
    /// SummaryText is computed on each read and never stored, so raising its name is enough to
    /// refresh it.
    /// </summary>
    public void RaiseSummary() => OnPropertyChanged(nameof(SummaryText));

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
