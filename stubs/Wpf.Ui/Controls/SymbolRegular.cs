// Stands in for the WPF-UI library (not served here): the Fluent icon symbols Dalvoza uses.
namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    Empty,
    Apps24,
    Checkmark24,
    Open24,
    Copy24,
    ArrowMaximize24
}
