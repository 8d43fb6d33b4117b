using System;
using System.Collections;
using System.Linq;
using System.Windows.Data;

namespace Dalvoza.Converters;

/// <summary>
/// Joins a collection of already-resolved, human-readable strings (e.g. ASR rule *titles*, not
/// their GUIDs) into a single semicolon-separated line for an expander's compact summary. The
/// caller resolves each GUID to its friendly name before handing the list to this converter - it
/// stays a plain string-list serializer.
/// </summary>
public class DescriptorsJoinConverter : IValueConverter
{
    public string Separator { get; set; } = "; ";

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A string is itself an IEnumerable of chars, so it must be checked first. Otherwise "abc"
        // would be joined character by character into "a; b; c".
        if (value is string str)
        {
            return str;
        }

        if (value is IEnumerable enumerable)
        {
            // Null and blank entries are dropped, so ["A", "", null, "B"] gives "A; B" with no
            // empty gaps between separators.
            var items = enumerable
                .Cast<object?>()
                .Where(o => o is not null)
                .Select(o => o!.ToString() ?? string.Empty)
                .Where(s => !string.IsNullOrWhiteSpace(s));

            return string.Join(Separator, items);
        }

        // Null and any non-collection value show as empty text.
        return string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
