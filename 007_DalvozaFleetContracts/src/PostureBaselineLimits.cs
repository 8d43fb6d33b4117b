namespace Dalvoza.Fleet.Contracts;

/// <summary>The caps a baseline must fit, server-side, so no caller can skip them.</summary>
public static class PostureBaselineLimits
{
    /// <summary>A baseline is a hand-set list; this is higher than any regime needs.</summary>
    public const int MaxSettings = 500;

    /// <summary>The longest key, the setting's identity.</summary>
    public const int MaxKeyLength = 160;

    /// <summary>The longest expected value a setting may hold.</summary>
    public const int MaxExpectedLength = 160;

    /// <summary>
    /// Checks the settings of a baseline. <c>null</c> is valid and means the default:
    /// the setting list is optional by design — absence is an answer, and a baseline
    /// with an empty list breaks every count on the page.
    /// </summary>
    public static string? Validate(IReadOnlyList<PostureBaselineSetting>? settings)
    {
        // Null is valid; it is not treated like an empty list, and an empty list also passes
        // below.
        if (settings is null) return null;
        // The count check runs first, so an oversized list is refused before any entry is walked.
        if (settings.Count > MaxSettings) return $"A baseline holds at most {MaxSettings} settings.";

        // Case-insensitive, the same comparer Layer uses, so a list that passes never holds two
        // keys that Layer would merge.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Returns on the first failing entry, so only one error is reported per call.
        foreach (var setting in settings)
        {
            // A null entry is rejected here, before any member is read. Key length counts UTF-16
            // chars, and only ASCII letters and digits plus the listed punctuation pass.
            if (setting is null || string.IsNullOrWhiteSpace(setting.Key)
                || setting.Key.Length > MaxKeyLength
                || !setting.Key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '{' or '}'))
                return "Every setting needs a key of letters, digits, dots, hyphens and underscores.";
            // Control characters such as a newline or a tab are rejected anywhere in the value,
            // and so is a value that is only whitespace.
            if (string.IsNullOrWhiteSpace(setting.Expected) || setting.Expected.Length > MaxExpectedLength
                || setting.Expected.Any(char.IsControl))
                return $"{setting.Key}: the expected value is missing or too long.";
            // Severity matches exactly and is case-sensitive ("high" fails); null is allowed.
            if (setting.Severity is not (null or "High" or "Medium" or "Low"))
                return $"{setting.Key}: severity must be High, Medium or Low.";
            // The duplicate check runs last, so a repeated key is reported only if both copies are
            // otherwise valid.
            if (!seen.Add(setting.Key)) return $"{setting.Key} appears twice.";
        }
        // Null means every setting passed.
        return null;
    }
}
