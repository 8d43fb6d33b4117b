// Stands in for the WPF-UI library (not served here): the looks a ui:Button can take.
namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Secondary,
    Primary
}
