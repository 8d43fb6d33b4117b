// Stands in for the WPF-UI library (not served here): a title strip that shows the title, drags its window
// and offers minimise, maximise/restore and close buttons.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

public class TitleBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(string.Empty, (d, e) => ((TitleBar)d)._title.Text = e.NewValue as string ?? string.Empty));

    public static readonly DependencyProperty ShowMaximizeProperty =
        DependencyProperty.Register(nameof(ShowMaximize), typeof(bool), typeof(TitleBar),
            new PropertyMetadata(true, (d, e) => ((TitleBar)d)._maximize.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    public static readonly DependencyProperty ShowMinimizeProperty =
        DependencyProperty.Register(nameof(ShowMinimize), typeof(bool), typeof(TitleBar),
            new PropertyMetadata(true, (d, e) => ((TitleBar)d)._minimize.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    private readonly TextBlock _title = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.Button _minimize = CaptionButton("\u2013");
    private readonly System.Windows.Controls.Button _maximize = CaptionButton("\u25A1");
    private readonly System.Windows.Controls.Button _close = CaptionButton("\u2715");

    public TitleBar()
    {
        Height = 32;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_minimize);
        buttons.Children.Add(_maximize);
        buttons.Children.Add(_close);
        var grid = new Grid { Background = System.Windows.Media.Brushes.Transparent };
        grid.Children.Add(_title);
        grid.Children.Add(buttons);
        Content = grid;

        _minimize.Click += (_, _) => { if (Window.GetWindow(this) is { } w) w.WindowState = WindowState.Minimized; };
        _maximize.Click += (_, _) =>
        {
            if (Window.GetWindow(this) is { } w)
                w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        };
        _close.Click += (_, _) => Window.GetWindow(this)?.Close();
        grid.MouseLeftButtonDown += OnStripMouseDown;
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }

    public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }

    private void OnStripMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (Window.GetWindow(this) is not { } window) return;
        if (e.ClickCount == 2 && ShowMaximize)
        {
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        window.DragMove();
    }

    private static System.Windows.Controls.Button CaptionButton(string glyph) => new()
    {
        Content = glyph,
        Width = 46,
        Background = System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(0),
    };
}
