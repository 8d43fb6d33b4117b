// Stands in for the WPF-UI library (not served here): switches the application's light/dark brushes
// (ApplySystemTheme follows the system's app theme; Apply ignores Unknown) and the backdrop of every
// open FluentWindow.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public static class ApplicationThemeManager
{
    private static readonly Color Accent = Color.FromRgb(0x00, 0x67, 0xC0);

    public static void ApplySystemTheme(bool updateAccent) =>
        Apply(SystemUsesDarkTheme() ? ApplicationTheme.Dark : ApplicationTheme.Light, WindowBackdropType.Mica, updateAccent);

    public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect, bool updateAccent)
    {
        if (applicationTheme == ApplicationTheme.Unknown || Application.Current is not { } app) return;

        bool dark = applicationTheme == ApplicationTheme.Dark;

        var resources = app.Resources;
        resources["ApplicationBackgroundBrush"] = Brush(dark ? "#202020" : "#F3F3F3");
        resources["TextFillColorPrimaryBrush"] = Brush(dark ? "#FFFFFF" : "#1B1B1B");
        resources["TextFillColorSecondaryBrush"] = Brush(dark ? "#C5C5C5" : "#5D5D5D");
        resources["TextFillColorTertiaryBrush"] = Brush(dark ? "#9E9E9E" : "#8A8A8A");
        resources["CardBackgroundFillColorDefaultBrush"] = Brush(dark ? "#2B2B2B" : "#FFFFFF");
        resources["CardBackgroundFillColorSecondaryBrush"] = Brush(dark ? "#262626" : "#F9F9F9");
        resources["CardStrokeColorDefaultBrush"] = Brush(dark ? "#1C1C1C" : "#E5E5E5");
        resources["ControlStrokeColorDefaultBrush"] = Brush(dark ? "#3D3D3D" : "#D1D1D1");
        resources["SystemFillColorSuccessBrush"] = Brush(dark ? "#6CCB5F" : "#0F7B0F");
        resources["SystemFillColorCautionBrush"] = Brush(dark ? "#FCE100" : "#9D5D00");
        resources["SystemFillColorCriticalBrush"] = Brush(dark ? "#FF99A4" : "#C42B1C");
        if (updateAccent || !resources.Contains("AccentFillColorDefaultBrush"))
        {
            resources["AccentFillColorDefaultBrush"] = new SolidColorBrush(Accent);
        }

        foreach (Window window in app.Windows)
        {
            if (window is FluentWindow fluent)
            {
                fluent.WindowBackdropType = backgroundEffect;
            }
        }
    }

    private static bool SystemUsesDarkTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
