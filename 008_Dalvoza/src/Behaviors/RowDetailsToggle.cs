using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Dalvoza.Behaviors;

// Click any non-interactive part of a DataGridRow to toggle its RowDetailsTemplate below the row (row-level accordion). Only one row is expanded at a time.
public static class RowDetailsToggle
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(RowDetailsToggle),
        new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        grid.PreviewMouseLeftButtonDown -= Grid_PreviewMouseLeftButtonDown;
        // The handler is always detached first, so enabling twice never doubles it and disabling
        // removes it.
        if (e.NewValue is true)
        {
            grid.PreviewMouseLeftButtonDown += Grid_PreviewMouseLeftButtonDown;
        }
    }

    private static void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        if (e.OriginalSource is not DependencyObject src) return;

        // Let real controls handle the click; only auto-expand for plain text/label hits.
        if (IsInsideInteractive(src)) return;

        // Header clicks are used for column sorting, not for expanding details.
        if (FindAncestor<DataGridColumnHeader>(src) is not null) return;

        var row = FindAncestor<DataGridRow>(src);
        if (row is null) return;

        if (row.DetailsVisibility != Visibility.Visible)
        {
            // Exactly one expanded row at a time.
            foreach (var item in grid.Items)
            {
                // Only realised containers can be found; rows virtualised away return null and
                // keep their DetailsVisibility if it was set before.
                if (grid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow otherRow
                    && !ReferenceEquals(otherRow, row)
                    && otherRow.DetailsVisibility == Visibility.Visible)
                {
                    otherRow.DetailsVisibility = Visibility.Collapsed;
                }
            }
            row.DetailsVisibility = Visibility.Visible;
            // Expanding also makes the row the only selected one; collapsing leaves the selection as it is.
            grid.UnselectAll();
            row.IsSelected = true;
        }
        else
        {
            row.DetailsVisibility = Visibility.Collapsed;
        }

        // The click is consumed in both branches, so the DataGrid's own selection and cell-focus
        // handling never see it.
        e.Handled = true;
    }

    private static bool IsInsideInteractive(DependencyObject src)
    {
        // ToggleButton derives from ButtonBase, so its later check is already covered here.
        if (FindAncestor<ButtonBase>(src) is not null) return true;
        if (FindAncestor<TextBoxBase>(src) is not null) return true;
        if (FindAncestor<ComboBox>(src) is not null) return true;
        if (FindAncestor<Expander>(src) is not null) return true;
        if (FindAncestor<ToggleButton>(src) is not null) return true;
        if (FindAncestor<Slider>(src) is not null) return true;
        if (FindAncestor<Thumb>(src) is not null) return true;
        if (FindAncestor<MenuItem>(src) is not null) return true;
        if (FindAncestor<ContextMenu>(src) is not null) return true;
        if (FindAncestor<ListBoxItem>(src) is not null) return true;
        // Hyperlinks are content elements, so the logical tree is walked as well.
        var cur = src;
        while (cur != null)
        {
            if (cur is Hyperlink) return true;
            cur = GetLogicalOrVisualParent(cur);
        }
        return false;
    }

    private static DependencyObject? GetLogicalOrVisualParent(DependencyObject d)
    {
        // The logical parent is preferred, because content elements like Hyperlink have no visual
        // parent.
        var lp = System.Windows.LogicalTreeHelper.GetParent(d);
        if (lp != null) return lp;
        try
        {
            return VisualTreeHelper.GetParent(d);
        }
        catch
        {
            return null;
        }
    }

    private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        while (start != null)
        {
            if (start is T match) return match;
            try
            {
                start = VisualTreeHelper.GetParent(start);
            }
            catch
            {
                break;
            }
        }
        return null;
    }
}
