/*
 * Reads the EnableDemoMode value once through PolicyKey and exposes it through a lazily created
 * shared Instance; calling Load directly builds a fresh, uncached instance.
 */
using System;

namespace Dalvoza.Services;

public sealed class DemoModeService
{
    private static readonly Lazy<DemoModeService> _instance = new(() => Load());

    public static DemoModeService Instance => _instance.Value;

    public bool IsDemoMode { get; }

    private DemoModeService(bool isDemoMode)
    {
        IsDemoMode = isDemoMode;
    }

    public static DemoModeService Load()
    {
        try
        {
            using var key = PolicyKey.Open();

            var value = key.GetValue(ValueName);
            // A nonzero int, long or numeric string enables demo mode; a missing value, any other
            // type or an exception leaves it off.
            var enabled = value switch
            {
                int  i => i != 0,
                long l => l != 0,
                string s when int.TryParse(s, out var n) => n != 0,
                _ => false
            };

            return new DemoModeService(enabled);
        }
        catch
        {
            return new DemoModeService(false);
        }
    }

    private const string ValueName = "EnableDemoMode";
}
