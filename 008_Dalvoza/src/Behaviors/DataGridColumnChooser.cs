using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Dalvoza.Behaviors;

/// <summary>
/// The rows of a column chooser: one per column of a grid that may be hidden, each showing and
/// hiding its column. Pinned columns (<see cref="DataGridColumnLayout.IsPinnedProperty"/>) stay
/// out of the list, so they cannot be hidden. A grid with a layout key saves the change itself.
/// </summary>
public static class DataGridColumnChooser
{
    public static IReadOnlyList<Item> GetItems(DataGrid grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        return grid.Columns
            .Where(c => !DataGridColumnLayout.GetIsPinned(c))
            .OrderBy(c => c.DisplayIndex)
            .Select(c => new Item(c))
            .ToList();
    }

    /// <summary>One column: its header text and whether it is shown.</summary>
    public sealed class Item : INotifyPropertyChanged
    {
        private readonly DataGridColumn _column;

        internal Item(DataGridColumn column) => _column = column;

        public string Header => _column.Header?.ToString() ?? DataGridColumnLayout.GetColumnKey(_column) ?? "";

        public bool IsVisible
        {
            get => _column.Visibility == Visibility.Visible;
            set
            {
                if (IsVisible == value) return;
                _column.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
