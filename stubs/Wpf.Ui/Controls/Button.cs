// Stands in for the WPF-UI library (not served here): a WPF Button whose Primary appearance fills it with the
// accent colour.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void ApplyAppearance()
    {
        switch (Appearance)
        {
            case ControlAppearance.Primary:
                SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
                Foreground = Brushes.White;
                break;
            default:
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
                break;
        }
    }
}
