/*
 * Turns a group of policy items into a short summary label. If any item passes
 * SupplementalCountFromGroupConverter.IsBasePolicy, the label shows the base plus the count that
 * converter returns. Otherwise it counts the items as policies. A value that is not a collection
 * gets "Base only".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Dalvoza.Converters;

public class GroupSupplementalSummaryConverter : IValueConverter
{
    private readonly SupplementalCountFromGroupConverter _countConverter = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var count = (int)_countConverter.Convert(value, typeof(int), null, culture);

        if (value is IEnumerable enumerable)
        {
            // The items are copied into a list once because they are read twice, by Any and then
            // by Count.
            var items = enumerable.Cast<object>().ToList();
            if (items.Any(SupplementalCountFromGroupConverter.IsBasePolicy))
            {
                // For example, a count of 0 gives "Base only", 1 gives "Base + 1 Supplemental" and
                // 3 gives "Base + 3 Supplementals".
                return count == 0 ? "Base only" : $"Base + {count} Supplemental{(count == 1 ? "" : "s")}";
            }

            // With no base item, two items give "2 Policies" and one gives "1 Policy".
            return $"{items.Count} Polic{(items.Count == 1 ? "y" : "ies")}";
        }

        return "Base only";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
