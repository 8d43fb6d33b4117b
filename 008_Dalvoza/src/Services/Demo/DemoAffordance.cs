using System.Windows;
using System.Windows.Controls;

namespace Dalvoza.Services.Demo;

/// <summary>
/// Shows or hides a button based on whether Demo mode is active.
/// </summary>
internal static class DemoAffordance
{
    /// <summary>
    /// Apply visibility to controls: Visible in Demo mode, Collapsed otherwise.
    /// </summary>
    public static void Apply(params Control[] controls)
    {
        // Mode is read once per call, so controls do not follow later mode changes until Apply
        // runs again.
        var vis = DemoModeService.Instance.IsDemoMode ? Visibility.Visible : Visibility.Collapsed;
        foreach (var c in controls)
        {
            // Null entries are skipped, so callers may pass controls that are not yet created.
            if (c != null) c.Visibility = vis;
        }
    }

    public static bool IsEnabled => DemoModeService.Instance.IsDemoMode;
}
