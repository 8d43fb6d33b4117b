using System;
using System.Windows.Data;
using System.Windows.Media;
using Dalvoza.Models;

namespace Dalvoza.Converters;

/// <summary>
/// Maps the storage-page <see cref="StorageSeverity"/> to a status-dot color: green / amber / red.
/// Its own converter rather than reusing <see cref="HealthSeverityToBrushConverter"/> because the
/// two enums are distinct types.
/// </summary>
public sealed class StorageSeverityToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null or any value that isn't a StorageSeverity gets the shared Brushes.Gray.
        if (value is not StorageSeverity severity)
        {
            return Brushes.Gray;
        }

        // Uses the same three RGB values as HealthSeverityToBrushConverter, so health and storage
        // dots look identical for the same level. Unlisted enum values get the 0x88 grey.
        return severity switch
        {
            StorageSeverity.Ok => new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10)),       // green
            StorageSeverity.Warning => new SolidColorBrush(Color.FromRgb(0xCC, 0x8C, 0x00)),    // amber
            StorageSeverity.Critical => new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)),   // red
            _ => new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
