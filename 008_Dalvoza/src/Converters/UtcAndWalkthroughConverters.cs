using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dalvoza.Converters;

/// <summary>
/// Converts a UTC instant to the operator's local time for display. Values that
/// are already in local time are formatted as they are.
/// </summary>
public sealed class UtcToLocalConverter : IValueConverter
{
    public static UtcToLocalConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        var format = parameter as string ?? "yyyy-MM-dd HH:mm:ss";

        // An Unspecified DateTime is treated as UTC, so 12:00 with no kind shows as 14:00 at
        // UTC+2. Null or any other type yields an empty string.
        return value switch
        {
            DateTimeOffset dto => dto.ToLocalTime().ToString(format, culture),
            DateTime dt when dt.Kind == DateTimeKind.Local => dt.ToString(format, culture),
            DateTime dt => DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime().ToString(format, culture),
            _ => string.Empty
        };
    }

    /// <summary>
    /// One-way only. Binding back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Visibility for a guided walkthrough panel: shown only when the current step
/// equals the panel's ConverterParameter. A null/unknown step shows nothing.
/// </summary>
public sealed class WalkthroughStepToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        // A missing, non-string or blank ConverterParameter collapses the panel rather than
        // matching anything.
        if (value is null || parameter is not string stepName || string.IsNullOrWhiteSpace(stepName))
            return Visibility.Collapsed;

        // The current Step may be an enum; compare by name (case-insensitive).
        var current = value is Enum ? value.ToString() : value.ToString();
        // Ordinal and case-insensitive, so a step named Review matches the parameter "review".
        return string.Equals(current, stepName, StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => throw new NotSupportedException();
}
