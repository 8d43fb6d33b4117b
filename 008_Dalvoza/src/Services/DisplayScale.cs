using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Dalvoza.Services;

/// <summary>
/// The one place that decides how big text renders (3.17).
/// <para>
/// This follows Windows' own dial (<c>HKCU\Software\Microsoft\Accessibility\TextScaleFactor</c>,
/// 100..225), unless the operator has set an override. Every surface asks
/// <see cref="Effective"/>. The setting is watched rather than read per render,
/// so surfaces rendered at different times agree about how wide a line is.
/// </para>
/// </summary>
public static class DisplayScale
{
    /// <summary>
    /// Scales are ratios, so 1.0 is 100% and 2.25 is 225%.
    /// </summary>
    public const double MinScale = 1.0;

    // Windows' own ceiling for "Make text bigger".
    public const double MaxScale = 2.25;

    /// <summary>
    /// Gate guards _loaded, _systemScale and _overridePercent. An _overridePercent of 0 means "no
    /// override".
    /// </summary>
    private static readonly object Gate = new();
    private static bool _loaded;
    private static double _systemScale = 1.0;
    private static int _overridePercent;
    public static event EventHandler? Changed;

    /// <summary>Windows' "Make text bigger" value as a ratio (1.0 at 100%).</summary>
    public static double SystemTextScale
    {
        get
        {
            EnsureLoaded();
            return _systemScale;
        }
    }

    /// <summary>
    /// Dalvoza's own text-size override, in percent: <c>0</c> when unset (follow
    /// Windows' "Make text bigger" setting - the default), otherwise an explicit
    /// whole-app ratio, 100..225.
    /// Persisted to <c>%LOCALAPPDATA%\Dalvoza\dalvoza-display.json</c>.
    /// </summary>
    public static int OverridePercent
    {
        get
        {
            EnsureLoaded();
            return _overridePercent;
        }
        set
        {
            EnsureLoaded();
            // Zero or negative clears the override. Anything else is clamped to 100..225, so 80
            // becomes 100 and 300 becomes 225.
            var clamped = value <= 0 ? 0 : (int)Math.Clamp(value, (double)((int)(MinScale * 100)), (double)((int)(MaxScale * 100)));
            lock (Gate)
            {
                // An unchanged value returns before Save and Changed, so assigning the same
                // percent again neither rewrites the file nor re-lays out scaled controls.
                if (_overridePercent == clamped) return;
                _overridePercent = clamped;
            }
            Save();
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// What text should be drawn at right now: Dalvoza's own override when the
    /// operator has set one, otherwise Windows' own "Make text bigger" scale.
    /// </summary>
    public static double Effective
    {
        get
        {
            EnsureLoaded();
            // A set override wins outright: with an override of 150 and Windows at 200%, this
            // returns 1.5.
            return Math.Clamp(_overridePercent > 0 ? _overridePercent / 100.0 : _systemScale, MinScale, MaxScale);
        }
    }

    /// <summary>
    /// Re-reads the Windows setting and tells every subscriber if it moved. Safe to
    /// call often; does nothing when the value is unchanged.
    /// </summary>
    public static void Refresh()
    {
        EnsureLoaded();
        var next = ReadSystemTextScale();
        lock (Gate)
        {
            // Differences under 0.001 count as unchanged, so frequent calls raise nothing unless
            // the value really moved.
            if (Math.Abs(next - _systemScale) < 0.001) return;
            _systemScale = next;
        }
        // Changed is raised on the calling thread. The Windows-change path posts Refresh to the UI
        // dispatcher, so handlers there can touch elements.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    // -------------------------------------------------------------
    // ScaleWithSystem - the opt-in for ONE control
    // -------------------------------------------------------------
    // A process-wide RenderTransform would silently shift size-to-content layouts
    // that measure unscaled widths, so scale is per-element and opt-in: attach
    // ScaleWithSystemProperty to the control alone (a SCALED control should not
    // itself be inside another scaled element - attach to the outermost one only).
    // LayoutTransform, not RenderTransform, so WPF lays the layout out AT the new
    // size (wrapping re-flows) rather than bitmap-scaling the finished one.

    /// <summary>
    /// Opt-in: scale this element (its rendering AND its layout size) by
    /// <see cref="Effective"/>, live. See the section comment above for why this
    /// is per-element and never process-wide.
    /// </summary>
    public static readonly DependencyProperty ScaleWithSystemProperty =
        DependencyProperty.RegisterAttached("ScaleWithSystem", typeof(bool), typeof(DisplayScale),
            new PropertyMetadata(false, OnScaleWithSystemChanged));

    public static void SetScaleWithSystem(DependencyObject o, bool value) => o.SetValue(ScaleWithSystemProperty, value);
    public static bool GetScaleWithSystem(DependencyObject o) => (bool)o.GetValue(ScaleWithSystemProperty);

    // Per-element ceiling on the scale applied to a ScaleWithSystem element.
    public static readonly DependencyProperty MaxScaleProperty =
        DependencyProperty.RegisterAttached("MaxScale", typeof(double), typeof(DisplayScale),
            new PropertyMetadata(MaxScale, OnMaxScaleChanged));

    public static void SetMaxScale(DependencyObject o, double value) => o.SetValue(MaxScaleProperty, value);
    public static double GetMaxScale(DependencyObject o) => (double)o.GetValue(MaxScaleProperty);

    private static void OnMaxScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement fe && GetScaleWithSystem(fe))
        {
            Apply(fe);
        }
    }

    private static readonly DependencyProperty HandlerProperty =
        DependencyProperty.RegisterAttached("Handler", typeof(EventHandler), typeof(DisplayScale),
            new PropertyMetadata(null));

    private static void OnScaleWithSystemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement source) return;

        // Re-targeting or clearing replaces the handler; never leave the old one
        // subscribed on the global Changed event.
        source.Loaded -= OnElementLoaded;
        source.Unloaded -= OnElementUnloaded;
        // Removing a null handler is a no-op, so the first attach needs no special case.
        Changed -= GetHandler(source);
        SetHandler(source, null);

        if (!(bool)e.NewValue) return;

        // The delegate is stored on the element so this exact instance can later be removed from
        // the static event.
        EventHandler handler = (_, _) => Apply(source);
        SetHandler(source, handler);

        // Unloaded drops the global subscription so an element that left the
        // tree is not kept alive by the static Changed event.
        source.Loaded += OnElementLoaded;
        source.Unloaded += OnElementUnloaded;
        Changed += handler;
        Apply(source);
    }

    private static void OnElementLoaded(object? sender, RoutedEventArgs e)
    {
        // While unloaded the element was unsubscribed and could have missed a Windows change, so
        // re-read before applying.
        Refresh();
        if (sender is FrameworkElement fe)
        {
            if (GetHandler(fe) is { } handler)
            {
                // Removing before adding keeps exactly one subscription even if Loaded fires twice
                // without an Unloaded in between.
                Changed -= handler;
                Changed += handler;
            }
            Apply(fe);
        }
    }

    private static void OnElementUnloaded(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && GetHandler(fe) is { } handler) Changed -= handler;
    }

    private static void Apply(FrameworkElement element)
    {
        // An element inside a scaled ancestor is already enlarged by it. Scaling both would
        // compound, so 1.5 x 1.5 would give 2.25.
        if (HasScalingAncestor(element))
        {
            // Only a ScaleTransform this class could have set is reset. Any other LayoutTransform
            // on the element is left alone.
            if (element.LayoutTransform is ScaleTransform)
                element.LayoutTransform = Transform.Identity;
            return;
        }

        // Never scale past the element's own ceiling.
        var scale = Math.Min(Effective, GetMaxScale(element));
        // The element's ceiling caps the scale: Effective 2.0 with a MaxScale of 1.5 gives 1.5.
        // Anything within 0.001 of 1.0 renders unscaled.
        if (Math.Abs(scale - 1.0) < 0.001)
        {
            if (element.LayoutTransform is ScaleTransform)
                element.LayoutTransform = Transform.Identity;
            return;
        }
        // Only replace the transform when its value actually changes; a fresh
        // ScaleTransform on every Changed would re-trigger layout for nothing.
        if (element.LayoutTransform is ScaleTransform existing && Math.Abs(existing.ScaleX - scale) < 0.001)
            return;

        var transform = new ScaleTransform(scale, scale);
        // LayoutTransform participates in measurement, so the content relays
        // out at the scaled width - wrapping re-flows instead of overflowing
        // the window.
        transform.Freeze();
        element.LayoutTransform = transform;
    }

    private static bool HasScalingAncestor(FrameworkElement element)
    {
        // Only logical-tree parents are checked.
        for (var parent = LogicalTreeHelper.GetParent(element); parent is not null; parent = LogicalTreeHelper.GetParent(parent))
        {
            if (parent is FrameworkElement fe && GetScaleWithSystem(fe)) return true;
        }
        return false;
    }

    private static EventHandler? GetHandler(DependencyObject o) => (EventHandler?)o.GetValue(HandlerProperty);
    private static void SetHandler(DependencyObject o, EventHandler? value) => o.SetValue(HandlerProperty, value);

    private static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_loaded) return;
            // The flag is set inside the lock before anything else, so the Windows handler is
            // subscribed once per process and never removed.
            _loaded = true;
            _systemScale = ReadSystemTextScale();
            _overridePercent = LoadOverride();
            // Fires when Windows broadcasts a setting change - including the
            // "Make text bigger" slider, which uses the accessibility category.
            SystemEvents.UserPreferenceChanged += (_, args) =>
            {
                // Several categories are accepted because Refresh is cheap and ignores unchanged
                // values.
                if (args.Category is UserPreferenceCategory.Accessibility or UserPreferenceCategory.General
                    or UserPreferenceCategory.Window or UserPreferenceCategory.VisualStyle)
                {
                    // SystemEvents raises on its own thread, so Refresh is posted to the UI
                    // dispatcher. With no WPF Application the change is ignored.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(Refresh));
                }
            };
        }
    }

    private static double ReadSystemTextScale()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
            // The value is read as an int percent. A missing, non-int or zero value gives 1.0. 150
            // gives 1.5, and 300 is clamped to 2.25.
            if (key?.GetValue("TextScaleFactor") is int factor && factor > 0)
            {
                return Math.Clamp(factor / 100.0, MinScale, MaxScale);
            }
        }
        catch
        {
            // Registry read failing just means "no scaling" - never a reason to crash.
        }
        return MinScale;
    }

    // -------------------------------------------------------------
    // Persisted Dalvoza override (%LOCALAPPDATA%\Dalvoza\dalvoza-display.json)
    // -------------------------------------------------------------

    private static string PathOnDisk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "dalvoza-display.json");

    private static int LoadOverride()
    {
        try
        {
            var path = PathOnDisk;
            if (!File.Exists(path)) return 0;
            var data = System.Text.Json.JsonSerializer.Deserialize<Persisted>(File.ReadAllText(path));
            var pct = data?.TextScalePercent ?? 0;
            // The same clamp as the setter, so a hand-edited file cannot push the scale out of
            // 100..225. Unreadable JSON gives 0, meaning follow Windows.
            return pct <= 0 ? 0 : (int)Math.Clamp(pct, (double)((int)(MinScale * 100)), (double)((int)(MaxScale * 100)));
        }
        catch
        {
            return 0;
        }
    }

    private static void Save()
    {
        try
        {
            var path = PathOnDisk;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var data = new Persisted { TextScalePercent = _overridePercent };
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // A failed display-zoom save just means it won't persist past restart - never fatal.
        }
    }

    /// <summary>
    /// On disk this is {"TextScalePercent": 150}, with 0 meaning no override.
    /// </summary>
    private sealed class Persisted
    {
        public int TextScalePercent { get; set; }
    }
}
