using System;
using System.Windows.Data;
using System.Windows.Media;
using Dalvoza.Services;

namespace Dalvoza.Converters;

/// <summary>
/// Maps a <see cref="HealthSeverity"/> to a status-dot color: green (good), amber (warning),
/// red (critical). Anything else falls through to grey.
/// </summary>
public sealed class HealthSeverityToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null or any value that isn't a HealthSeverity gets the shared Brushes.Gray.
        if (value is not HealthSeverity severity)
        {
            return Brushes.Gray;
        }

        // A new brush is created on every conversion. Any enum value not listed here falls through
        // to the 0x88 grey.
        return severity switch
        {
            HealthSeverity.Good => new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10)),     // green
            HealthSeverity.Warning => new SolidColorBrush(Color.FromRgb(0xCC, 0x8C, 0x00)),  // amber
            HealthSeverity.Critical => new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)), // red
            _ => new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
