// Stands in for the WPF-UI library (not served here): the backdrop kinds a FluentWindow can ask for.
namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
    Mica
}
