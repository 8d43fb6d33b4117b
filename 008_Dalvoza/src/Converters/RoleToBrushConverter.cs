/*
 * Picks a pastel background brush for a chat message from its role string, with light grey for
 * anything it does not recognise.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Dalvoza.Converters;

/// <summary>
/// Maps chat message role to a background color.
/// </summary>
public sealed class RoleToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A value that is not a string becomes null here and falls to grey. Matching is exact and
        // case-sensitive, so "User" is also grey. Every call creates a new brush.
        return (value as string) switch
        {
            "user" => new SolidColorBrush(Color.FromRgb(0xDB, 0xEA, 0xFE)),       // #DBEAFE
            "assistant" => new SolidColorBrush(Color.FromRgb(0xD1, 0xED, 0xD5)),  // #D1EDD5
            "system" => new SolidColorBrush(Color.FromRgb(0xFE, 0xE6, 0xC4)),     // #FEE6C4
            _ => new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)),
        };
    }

    /// <summary>
    /// The binding is one-way only, and a two-way binding would throw here.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
