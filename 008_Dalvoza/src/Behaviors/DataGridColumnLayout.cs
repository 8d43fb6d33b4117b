/*
 * Saves and restores a DataGrid's column layout per grid, keyed by the grid's LayoutKey. Setting
 * LayoutKey hooks Loaded and Unloaded. On load, Restore applies the saved positions, visibility
 * and widths, then Subscribe starts watching reorders and each column's ActualWidth and
 * Visibility. Every change restarts a 600 ms timer for that grid, and its tick calls Save. Unload
 * detaches the watchers and flushes any pending save. Two static dictionaries hold the shared
 * state: one timer per grid, and a map from each watched column back to its grid. Columns without
 * a ColumnKey are neither saved nor restored.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dalvoza.Services;

namespace Dalvoza.Behaviors;

// Attached properties that restore a DataGrid's column order and visibility from, and persist changes to, AdvancedHuntingPreferences.
public static class DataGridColumnLayout
{
    /// <summary>
    /// Names the entry in GridColumnLayouts. When it is null or whitespace, Save and Restore both
    /// return at once.
    /// </summary>
    public static readonly DependencyProperty LayoutKeyProperty = DependencyProperty.RegisterAttached(
        "LayoutKey", typeof(string), typeof(DataGridColumnLayout),
        new PropertyMetadata(null, OnLayoutKeyChanged));

    /// <summary>
    /// Columns are matched to saved entries by this key, ignoring case, in Restore.
    /// </summary>
    public static readonly DependencyProperty ColumnKeyProperty = DependencyProperty.RegisterAttached(
        "ColumnKey", typeof(string), typeof(DataGridColumnLayout), new PropertyMetadata(null));

    // Pinned columns stay visible regardless of the saved layout.
    public static readonly DependencyProperty IsPinnedProperty = DependencyProperty.RegisterAttached(
        "IsPinned", typeof(bool), typeof(DataGridColumnLayout), new PropertyMetadata(false));

    /// <summary>
    /// One debounce timer per grid. Entries are removed when the grid unloads.
    /// </summary>
    private static readonly Dictionary<DataGrid, DispatcherTimer> SaveTimers = new();

    /// <summary>
    /// Maps each watched column to its grid, because the descriptor ValueChanged callback only
    /// receives the column as sender. Entries are removed on unload.
    /// </summary>
    private static readonly Dictionary<DataGridColumn, DataGrid> _columnOwners = new();

    public static void SetLayoutKey(DependencyObject o, string value) => o.SetValue(LayoutKeyProperty, value);

    public static string GetLayoutKey(DependencyObject o) => (string)o.GetValue(LayoutKeyProperty);

    public static void SetColumnKey(DependencyObject o, string value) => o.SetValue(ColumnKeyProperty, value);

    public static string GetColumnKey(DependencyObject o) => (string)o.GetValue(ColumnKeyProperty);

    public static void SetIsPinned(DependencyObject o, bool value) => o.SetValue(IsPinnedProperty, value);

    public static bool GetIsPinned(DependencyObject o) => (bool)o.GetValue(IsPinnedProperty);

    private static void OnLayoutKeyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not DataGrid grid) return;
        // Removing before adding keeps a single handler even if the key is set more than once.
        grid.Loaded -= OnGridLoaded;
        grid.Loaded += OnGridLoaded;
        grid.Unloaded -= OnGridUnloaded;
        grid.Unloaded += OnGridUnloaded;
        // Restore if the layout key is attached after the grid has already loaded.
        if (grid.IsLoaded)
        {
            Restore(grid);
        }
    }

    /// <summary>
    /// Restore runs before Subscribe, so the Visibility writes made while restoring do not start
    /// the save timer.
    /// </summary>
    private static void OnGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        Restore(grid);
        Subscribe(grid);
    }

    private static void OnGridUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        grid.ColumnReordered -= OnColumnChanged;
        var widthDescriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));
        var visibilityDescriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn));
        // ToList takes a snapshot first, because removing from _columnOwners while enumerating it
        // would throw InvalidOperationException.
        foreach (var column in _columnOwners.Where(p => p.Value == grid).Select(p => p.Key).ToList())
        {
            widthDescriptor?.RemoveValueChanged(column, OnColumnPropertyChanged);
            visibilityDescriptor?.RemoveValueChanged(column, OnColumnPropertyChanged);
            _columnOwners.Remove(column);
        }
        if (SaveTimers.TryGetValue(grid, out var timer))
        {
            // A running timer means a change from the last 600 ms is still unsaved, so it is
            // written now before the timer is dropped. A stopped timer has nothing pending.
            if (timer.IsEnabled)
            {
                timer.Stop();
                Save(grid);
            }
            // Dropping the entry lets the next ScheduleSave after a reload create a fresh timer
            // bound to this grid.
            SaveTimers.Remove(grid);
        }
    }

    private static void Subscribe(DataGrid grid)
    {
        // Loaded can fire again for the same grid, so every hook is removed before it is added to
        // avoid duplicate handlers.
        grid.ColumnReordered -= OnColumnChanged;
        grid.ColumnReordered += OnColumnChanged;

        // ActualWidth / Visibility aren't routed events, so attached handlers are wired via a dependency property descriptor.
        foreach (var column in grid.Columns)
        {
            var widthDescriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));
            var visibilityDescriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn));
            widthDescriptor?.RemoveValueChanged(column, OnColumnPropertyChanged);
            widthDescriptor?.AddValueChanged(column, OnColumnPropertyChanged);
            visibilityDescriptor?.RemoveValueChanged(column, OnColumnPropertyChanged);
            visibilityDescriptor?.AddValueChanged(column, OnColumnPropertyChanged);
            // The indexer overwrites any existing entry, so a re-subscribed column keeps one owner
            // entry.
            _columnOwners[column] = grid;
        }
    }

    /// <summary>
    /// ActualWidth also changes during layout passes, not only on user resizing, so layout alone
    /// can schedule a save.
    /// </summary>
    private static void OnColumnPropertyChanged(object? sender, System.EventArgs e)
    {
        if (sender is DataGridColumn column && _columnOwners.TryGetValue(column, out var grid))
        {
            ScheduleSave(grid);
        }
    }

    private static void OnColumnChanged(object? sender, DataGridColumnEventArgs e)
    {
        if (sender is DataGrid grid)
        {
            ScheduleSave(grid);
        }
    }

    /// <summary>
    /// Debounce: each call stops and restarts the timer, so Save runs 600 ms after the last change.
    /// A resize drag that raises 20 width changes 50 ms apart produces one save, about 600 ms after
    /// the final change.
    /// </summary>
    private static void ScheduleSave(DataGrid grid)
    {
        if (!SaveTimers.TryGetValue(grid, out var timer))
        {
            timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(600) };
            timer.Tick += (_, _) =>
            {
                // Stopping inside the tick makes the timer fire once per burst of changes.
                timer.Stop();
                Save(grid);
            };
            SaveTimers[grid] = timer;
        }
        timer.Stop();
        timer.Start();
    }

    public static void Save(DataGrid grid)
    {
        var key = GetLayoutKey(grid);
        if (string.IsNullOrWhiteSpace(key)) return;

        var states = new List<DataGridColumnState>();
        foreach (var column in grid.Columns)
        {
            var columnKey = GetColumnKey(column);
            if (string.IsNullOrWhiteSpace(columnKey)) continue;
            // Width is stored only when ActualWidth > 0, so a collapsed or unmeasured column saves
            // null rather than zero. Hidden as well as Collapsed is saved as not visible.
            states.Add(new DataGridColumnState
            {
                Key = columnKey,
                IsVisible = column.Visibility == Visibility.Visible,
                Width = column.ActualWidth > 0 ? column.ActualWidth : null,
                DisplayIndex = column.DisplayIndex
            });
        }

        // With no keyed columns, returning here keeps an existing saved layout from being
        // overwritten with an empty list.
        if (states.Count == 0) return;

        // Read-modify-write: the preferences are loaded fresh, only this key's entry is replaced,
        // and the whole set is saved.
        var prefs = AdvancedHuntingPreferences.Load();
        prefs.GridColumnLayouts[key] = states;
        prefs.Save();
    }

    public static void Restore(DataGrid grid)
    {
        var key = GetLayoutKey(grid);
        if (string.IsNullOrWhiteSpace(key)) return;

        var prefs = AdvancedHuntingPreferences.Load();
        // A missing or empty entry leaves the columns as declared.
        if (!prefs.GridColumnLayouts.TryGetValue(key, out var states) || states.Count == 0) return;

        // Lookup for visibility and width. Entries differing only in case collapse to the first
        // one, so for "Time" then "time" the first is used.
        var byKey = states
            .Where(s => !string.IsNullOrWhiteSpace(s.Key))
            .GroupBy(s => s.Key, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

        // Positions are applied in ascending saved order, so each assignment lands after the
        // earlier ones are settled. A saved index outside the current column count, such as 7 with
        // 5 columns, is skipped. Unsaved columns end wherever the shifts leave them.
        foreach (var entry in states.OrderBy(s => s.DisplayIndex))
        {
            var column = grid.Columns.FirstOrDefault(c =>
                string.Equals(GetColumnKey(c), entry.Key, System.StringComparison.OrdinalIgnoreCase));
            if (column == null) continue;

            if (entry.DisplayIndex >= 0 && entry.DisplayIndex < grid.Columns.Count)
            {
                column.DisplayIndex = entry.DisplayIndex;
            }
        }

        foreach (var column in grid.Columns)
        {
            var columnKey = GetColumnKey(column);
            if (string.IsNullOrWhiteSpace(columnKey) || !byKey.TryGetValue(columnKey, out var entry))
            {
                continue;
            }

            // A pinned column is made visible even when the saved entry says hidden.
            column.Visibility = entry.IsVisible || GetIsPinned(column) ? Visibility.Visible : Visibility.Collapsed;
            // The pattern is false for null, so a column saved without a width keeps its declared
            // width. Otherwise a fixed pixel width replaces any star or auto sizing.
            if (entry.Width is > 0)
            {
                column.Width = new DataGridLength(entry.Width.Value);
            }
        }
    }
}
