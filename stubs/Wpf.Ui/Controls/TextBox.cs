// Stands in for the WPF-UI library (not served here): a WPF TextBox that shows its PlaceholderText, greyed,
// while it is empty.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata(string.Empty, (d, _) => ((TextBox)d)._placeholder?.InvalidateVisual()));

    private PlaceholderAdorner? _placeholder;

    public TextBox()
    {
        Loaded += (_, _) =>
        {
            if (_placeholder is not null || AdornerLayer.GetAdornerLayer(this) is not { } layer) return;
            _placeholder = new PlaceholderAdorner(this);
            layer.Add(_placeholder);
        };
        TextChanged += (_, _) => _placeholder?.InvalidateVisual();
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    private sealed class PlaceholderAdorner : Adorner
    {
        private readonly TextBox _box;

        public PlaceholderAdorner(TextBox box) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!string.IsNullOrEmpty(_box.Text) || string.IsNullOrEmpty(_box.PlaceholderText)) return;
            var text = new FormattedText(_box.PlaceholderText, CultureInfo.CurrentUICulture, _box.FlowDirection,
                new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch), _box.FontSize,
                Brushes.Gray, VisualTreeHelper.GetDpi(_box).PixelsPerDip);
            drawingContext.DrawText(text, new Point(_box.Padding.Left + _box.BorderThickness.Left + 3,
                Math.Max(0, (_box.ActualHeight - text.Height) / 2)));
        }
    }
}
