// Stands in for the WPF-UI library (not served here): shows a symbol as a glyph of the Segoe icon font.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    private static string Glyph(SymbolRegular symbol) => symbol switch
    {
        SymbolRegular.Apps24 => "\uE71D",
        SymbolRegular.Checkmark24 => "\uE73E",
        SymbolRegular.Open24 => "\uE8A7",
        SymbolRegular.Copy24 => "\uE8C8",
        SymbolRegular.ArrowMaximize24 => "\uE740",
        _ => string.Empty,
    };
}
