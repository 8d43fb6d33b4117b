/*
 * Wraps a FluentWindow's existing content in a Grid with a WPF-UI TitleBar pinned to its top, so
 * the bar overlays the content; a window whose content is not a UIElement is left unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Dalvoza.Services;

/// <summary>
/// Hosts a WPF-UI TitleBar over a FluentWindow's content.
/// </summary>
public static class DragTitleBar
{
    public static void Attach(FluentWindow window, bool allowMaximize = true)
    {
        if (window.Content is not UIElement content)
        {
            return;
        }

        // Detaching first lets the element join the Grid, since a WPF element can have only one
        // logical parent.
        window.Content = null;

        var hosted = new Grid();
        hosted.Children.Add(content);
        hosted.Children.Add(new TitleBar
        {
            Title = window.Title,
            ShowMaximize = allowMaximize,
            ShowMinimize = false,
            VerticalAlignment = VerticalAlignment.Top,
        });

        window.Content = hosted;
    }
}
