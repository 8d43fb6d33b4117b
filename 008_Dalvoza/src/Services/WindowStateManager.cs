using System;
using System.Windows;

namespace Dalvoza.Services
{
    /// <summary>
    /// Restores and captures the shell window's size + position.
    ///
    /// Restoring the user's own saved geometry (and applying a working-area
    /// default otherwise) means the window never resizes itself.
    /// </summary>
    internal static class WindowStateManager
    {
        // A saved position is kept only when at least this much of the window
        // is visible on one connected display.
        private const double RequiredVisibleWidth = 200;
        private const double RequiredVisibleHeight = 80;

        /// <summary>
        /// Restores saved geometry only when it fits and shows on a display; any failure falls
        /// through to the 90% work-area default, so a rejected saved rectangle never half-applies.
        /// </summary>
        public static void Restore(Window window, WindowStatePreferences state)
        {
            ArgumentNullException.ThrowIfNull(window);
            ArgumentNullException.ThrowIfNull(state);

            if (state.HasSize && TryRestoreSaved(window, state))
            {
                // Maximize is applied after Width/Height/Left/Top are set, so those become the
                // restore bounds the window returns to when un-maximized.
                if (state.IsMaximized) window.WindowState = WindowState.Maximized;
                return;
            }

            ApplyDefault(window);
        }

        private static bool TryRestoreSaved(Window window, WindowStatePreferences state)
        {
            // Clamp to the current work area so a saved size from a larger
            // monitor never opens off-screen on this one.
            var workArea = SystemParameters.WorkArea;
            double width = Math.Min(state.Width, workArea.Width);
            double height = Math.Min(state.Height, workArea.Height);
            // A saved 1000x700 on a work area of 1920x1040 keeps 1000x700; on a work area 800 wide
            // it clamps to 800, below MinimumWidth, and the default is used instead.
            if (width < WindowStatePreferences.MinimumWidth
                || height < WindowStatePreferences.MinimumHeight)
                return false;

            window.Width = width;
            window.Height = height;

            // Size is already assigned here; if the position is rejected, ApplyDefault overwrites
            // it, so the early assignment has no lasting effect.
            if (!IsPositionVisible(state.Left, state.Top, width, height))
                return false;

            // Manual is required or WPF ignores Left/Top and centres the window by its own startup
            // rule.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = state.Left;
            window.Top = state.Top;
            return true;
        }

        private static void ApplyDefault(Window window)
        {
            // Primary-screen work area = the display size minus the taskbar.
            var workArea = SystemParameters.WorkArea;
            // On a 1920x1040 work area this gives 1728x936; on a small screen the 900x600 minimum
            // wins even if it exceeds the work area.
            window.Width = Math.Max(WindowStatePreferences.MinimumWidth, workArea.Width * 0.9);
            window.Height = Math.Max(WindowStatePreferences.MinimumHeight, workArea.Height * 0.9);
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Save the current geometry. While maximized the live Width/Height are
        /// the full-screen work area, so the restore bounds are what gets
        /// persisted; the maximized flag rides along and is reapplied on launch.
        /// </summary>
        public static void Capture(Window window, WindowStatePreferences state)
        {
            ArgumentNullException.ThrowIfNull(window);
            ArgumentNullException.ThrowIfNull(state);

            // RestoreBounds is read even when not maximized, where it matches the current normal
            // bounds.
            state.IsMaximized = window.WindowState == WindowState.Maximized;

            Rect bounds = window.RestoreBounds;
            // Bounds below the minimum, such as a minimized or never-shown window, leave the
            // previous geometry in place but the maximized flag and a save still happen.
            if (bounds.Width >= WindowStatePreferences.MinimumWidth
                && bounds.Height >= WindowStatePreferences.MinimumHeight)
            {
                state.Width = bounds.Width;
                state.Height = bounds.Height;
                state.Left = bounds.Left;
                state.Top = bounds.Top;
            }
            state.Save();
        }

        // The saved rectangle is compared with each monitor's work area; it is
        // visible when enough of it overlaps one of them.
        private static bool IsPositionVisible(double left, double top, double width, double height)
        {
            // Left and Top come from the JSON file and may be NaN or infinite, which would make
            // the Rect constructor or intersection meaningless.
            if (double.IsNaN(left) || double.IsNaN(top)
                || double.IsInfinity(left) || double.IsInfinity(top))
                return false;

            var wanted = new System.Windows.Rect(left, top, width, height);
            foreach (var area in NativeDisplays.WorkAreas())
            {
                // Only one monitor needs 200x80 visible; a window spanning two monitors with
                // slivers on each is rejected.
                var visible = Rect.Intersect(area, wanted);
                if (!visible.IsEmpty
                    && visible.Width >= RequiredVisibleWidth
                    && visible.Height >= RequiredVisibleHeight)
                    return true;
            }
            return false;
        }
    }
}
