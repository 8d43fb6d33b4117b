using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dalvoza.Behaviors;

/// <summary>
/// When an inner <see cref="ScrollViewer"/> cannot scroll further in the direction of the
/// mouse wheel delta, forwards the wheel to the nearest parent <see cref="ScrollViewer"/>
/// so the outer page can scroll (common WPF nested ScrollViewer issue). Registered once
/// via <see cref="EnsureRegistered"/>; also switches each <see cref="DataGrid"/> to pixel-based
/// <see cref="VirtualizingPanel.ScrollUnit" /> scrolling unless a scroll unit was set locally.
/// </summary>
internal static class MouseWheelScrollHelper
{
    /// <summary>
    /// Guard so the class handlers are registered once per process. Registering twice would forward
    /// each wheel event twice.
    /// </summary>
    private static bool _registered;

    internal static void EnsureRegistered()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;
        // Class handlers apply to every ScrollViewer and DataGrid in the application, including
        // those created later.
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnScrollViewerPreviewMouseWheel));
        EventManager.RegisterClassHandler(
            typeof(DataGrid),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnDataGridLoaded));
    }

    private static void OnDataGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid)
        {
            return;
        }

        // Only an unset local value is replaced, so a ScrollUnit set in XAML or code stays as it
        // is.
        if (grid.ReadLocalValue(VirtualizingPanel.ScrollUnitProperty) == DependencyProperty.UnsetValue)
        {
            VirtualizingPanel.SetScrollUnit(grid, ScrollUnit.Pixel);
        }
    }

    private static void OnScrollViewerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not ScrollViewer inner)
        {
            return;
        }

        // The preview tunnels from the outermost viewer inward, so only the viewer nearest to the
        // element under the mouse decides whether to forward the wheel.
        var nearest = FindAncestor<ScrollViewer>(e.OriginalSource as DependencyObject);
        if (nearest is not null && !ReferenceEquals(nearest, inner))
        {
            return;
        }

        // The search starts at the parent, because the inner ScrollViewer would otherwise match
        // itself.
        var outer = FindAncestor<ScrollViewer>(VisualTreeHelper.GetParent(inner));
        if (outer is null)
        {
            return;
        }

        bool canScrollInner;
        // Shift+wheel is treated as horizontal scrolling.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            // The 0.5 px tolerance absorbs fractional offsets, so an inner viewer that is
            // effectively at its edge counts as unable to scroll.
            bool innerLeft = inner.HorizontalOffset > 0.5;
            bool innerRight = inner.HorizontalOffset < inner.ScrollableWidth - 0.5;
            canScrollInner = (e.Delta > 0 && innerLeft) || (e.Delta < 0 && innerRight);
        }
        else
        {
            bool innerDown = inner.VerticalOffset > 0.5;
            bool innerUp = inner.VerticalOffset < inner.ScrollableHeight - 0.5;
            // A positive Delta is wheel-up, toward offset 0. Forwarding happens only when the
            // inner viewer is already at the edge in that direction.
            canScrollInner = (e.Delta > 0 && innerDown) || (e.Delta < 0 && innerUp);
        }

        if (canScrollInner)
        {
            return;
        }

        // Marking the preview as handled stops the inner viewer from consuming the wheel. A fresh
        // MouseWheel event is then raised directly on the outer viewer.
        e.Handled = true;
        outer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender
        });
    }

    private static T? FindAncestor<T>(DependencyObject? start)
        where T : DependencyObject
    {
        while (start is not null)
        {
            if (start is T match)
            {
                return match;
            }

            // GetParent throws for non-Visual nodes such as content elements; the walk stops there
            // instead of failing.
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
