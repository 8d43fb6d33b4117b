// Stands in for the WPF-UI library (not served here): the themes ApplicationThemeManager can apply.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Unknown,
    Dark,
    Light
}
