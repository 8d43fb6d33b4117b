using System;
using System.Globalization;
using System.Windows.Data;

namespace Dalvoza.Converters;

/// <summary>
/// Returns <c>value - parameter</c> as a double, clamped to a minimum of 0 so the result is always safe
/// to use as a width or height.
/// </summary>
public sealed class SubtractDoubleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Binding.DoNothing leaves the target's current value unchanged rather than pushing NaN or
        // infinity into a layout property.
        if (value is not double d || double.IsNaN(d) || double.IsInfinity(d))
        {
            return Binding.DoNothing;
        }

        double subtract = 0.0;
        // The parameter may be a double or a string parsed with the invariant culture, so
        // ConverterParameter="12.5" reads the same under any locale. Anything else subtracts 0.
        if (parameter is double pd)
        {
            subtract = pd;
        }
        else if (parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            subtract = parsed;
        }

        var result = d - subtract;
        // Results at or below zero become 0, so 100 minus 120 gives 0. A NaN result also becomes
        // 0, because NaN > 0 is false.
        return result > 0.0 ? result : 0.0;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
