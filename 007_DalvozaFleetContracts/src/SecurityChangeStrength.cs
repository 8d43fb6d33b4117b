using System.Text.RegularExpressions;

namespace Dalvoza.Fleet.Contracts;

public static class SecurityChangeStrength
{
    // Counters, not a posture: a per-run version, an age, a date. A posture never
    // ends in a magnitude word; these do, so a suffix match is enough.
    private static readonly Regex Counter = new(
        @"((?<=[a-z])(Version|Age|Date|Time|Count|Days|Build|Uptime|LastScan|LastUpdate)" +
        @"|(?<![a-zA-Z])(version|age|date|time|count|days|build|uptime|lastscan|lastupdate))$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// A null key is matched as empty text, so it never throws and never counts as a counter; a
    /// match that runs past the timeout throws rather than returning false.
    /// </summary>
    public static bool IsCounter(string factKey) => Counter.IsMatch(factKey ?? string.Empty);

    public static bool IsStronger(FleetSecurityChange c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Counters are checked first because a rising version or age is not a stronger setting,
        // even when its values happen to map to a level.
        if (IsCounter(c.FactKey)) return false;
        var before = Strength(c.PreviousValue);
        var after = Strength(c.NewValue);
        // Both sides must map to a level; an unmapped value on either side means no claim, so
        // "1.2" to "enabled" is neither stronger nor weaker.
        return before is not null && after is not null && after > before;
    }

    public static bool IsWeaker(FleetSecurityChange c)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (IsCounter(c.FactKey)) return false;
        // A first look and a self-declared regression: the record states it, no
        // off/on table is needed or allowed to second-guess it.
        if (c.Assessment == "Initial") return false;
        if (IsStronger(c)) return false;
        if (c.Assessment == "Regression") return true;
        var before = Strength(c.PreviousValue);
        var after = Strength(c.NewValue);
        // Example: "audit" to "off" is 1 to 0, so weaker; "off" to "disabled" is 0 to 0, so
        // neither.
        return before is not null && after is not null && after < before;
    }

    // Ordinal weight of a stated level. Null means it does not map: a version or
    // an age, not a posture. Equal weights with different spellings (off versus
    // disabled) are not stronger either way.
    private static int? Strength(string? value) => (value?.Trim().ToLowerInvariant()) switch
    {
        "off" or "not configured" or "disabled" or "missing" or "fail" or "none"
            or "allow" or "not present" => 0,
        "audit" or "audit disk modification only" => 1,
        "warn" or "block disk modification only" => 2,
        "enforced" or "enabled" or "pass" or "block" or "on" or "present, enforced" => 3,
        _ => (int?)null
    };
}
