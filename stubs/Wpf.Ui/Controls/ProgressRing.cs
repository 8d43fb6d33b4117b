// Stands in for the WPF-UI library (not served here): an arc that turns while IsIndeterminate is set and the
// ring is shown.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Wpf.Ui.Controls;

public class ProgressRing : Control
{
    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(false, (d, _) => ((ProgressRing)d).UpdateSpin()));

    private readonly RotateTransform _rotation = new();

    public ProgressRing()
    {
        RenderTransform = _rotation;
        RenderTransformOrigin = new Point(0.5, 0.5);
        IsVisibleChanged += (_, _) => UpdateSpin();
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 4) return;
        double radius = (size - 4) / 2;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        var start = new Point(centre.X, centre.Y - radius);
        var end = new Point(centre.X + radius, centre.Y);
        var figure = new PathFigure { StartPoint = start };
        figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry([figure]);
        var pen = new Pen(Foreground ?? Brushes.SteelBlue, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    private void UpdateSpin()
    {
        if (IsIndeterminate && IsVisible)
        {
            var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever };
            _rotation.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
        else
        {
            _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
