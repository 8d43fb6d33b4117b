using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Dalvoza.Services;

namespace Dalvoza.Converters;

/// <summary>
/// Counts the supplemental policies in a group of App Control policies (a group's Items), so a
/// header can say how many supplementals hang off the base.
/// </summary>
public class SupplementalCountFromGroupConverter : IValueConverter
{
    /// <summary>True for a policy row that is a base policy (not a supplemental).</summary>
    public static bool IsBasePolicy(object? item) => item is WdacPolicySummary { PolicyType: "Base Policy" };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is IEnumerable items
            ? items.Cast<object>().Count(i => i is WdacPolicySummary { PolicyType: "Supplemental Policy" })
            : 0;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
