using System.Text.RegularExpressions;

namespace Dalvoza.Fleet.Security;

/// <summary>
/// Neutralises remote-controlled text before it reaches client-visible operational messages and
/// auditable diagnostics.
/// </summary>
/// <remarks>
/// <see cref="Sanitize"/> removes control and white-space characters and bounds the length; it does not redact.
/// <see cref="RedactAndSanitize"/> does both.
/// </remarks>
public static partial class LogSanitizer
{
    /// <summary>Default upper bound on sanitised output.</summary>
    public const int DefaultMaxLength = 256;

    /// <summary>Stands in for a null input rather than collapsing to an empty string.</summary>
    public const string NullMarker = "(null)";

    /// <summary>Stands in for redacted key, token, or credential material.</summary>
    public const string RedactedMarker = "[redacted]";

    private const string Ellipsis = "...";

    [GeneratedRegex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Regex { get; }

    [GeneratedRegex(@"(?<![\w:])(?:(?:[A-Fa-f0-9]{1,4}:){2,7}[A-Fa-f0-9]{1,4}|(?:[A-Fa-f0-9]{1,4}(?::[A-Fa-f0-9]{1,4}){0,6})?::(?:[A-Fa-f0-9]{1,4}(?::[A-Fa-f0-9]{1,4}){0,6})?)(?![\w:])", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv6Regex { get; }

    [GeneratedRegex(@"\b[\w.\-+']+@[\w\-]+(?:\.[\w\-]+)+\b", RegexOptions.CultureInvariant)]
    private static partial Regex UpnRegex { get; }

    [GeneratedRegex(@"(?i)\bbearer\s+[\w\-._~+/]+=*", RegexOptions.CultureInvariant)]
    private static partial Regex BearerRegex { get; }

    [GeneratedRegex(@"\beyJ[\w\-]{8,}\.[\w\-]{8,}\.[\w\-]*", RegexOptions.CultureInvariant)]
    private static partial Regex JwtRegex { get; }

    /// <summary>
    /// Removes line breaks, control characters, and excess white space, then bounds the output.
    /// </summary>
    /// <remarks>The whole of <paramref name="maxLength"/> is the bound: the ellipsis is inside it, not added to it.</remarks>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxLength"/> is less than one.</exception>
    public static string Sanitize(string? value, int maxLength = DefaultMaxLength)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, 1);

        if (value is null)
        {
            return NullMarker;
        }

        // With maxLength 256 the text budget is 253, leaving room for the three-character
        // ellipsis. At maxLength 3 or less there is no room, so text is cut to maxLength with no
        // ellipsis.
        var budget = maxLength > Ellipsis.Length ? maxLength - Ellipsis.Length : maxLength;
        var output = new System.Text.StringBuilder(Math.Min(value.Length, maxLength) + 1);
        var wroteSpace = false;
        var truncated = false;

        foreach (var original in value)
        {
            // Newlines, tabs, and other controls become ordinary spaces, so they cannot forge a log entry
            var character = char.IsControl(original) || char.IsWhiteSpace(original) ? ' ' : original;

            if (character == ' ')
            {
                // Leading spaces and runs of spaces are dropped, so "\r\n  a\tb" becomes "a b".
                if (wroteSpace || output.Length == 0)
                {
                    continue;
                }

                wroteSpace = true;
            }
            else
            {
                wroteSpace = false;
            }

            // The budget is tested before appending, so truncation is flagged only when a
            // character remains to be written; text exactly filling the budget is not marked
            // truncated.
            if (output.Length >= budget)
            {
                truncated = true;
                break;
            }

            output.Append(character);
        }

        // A trailing space is removed before the ellipsis, so a cut never ends in " ...".
        while (output.Length > 0 && output[output.Length - 1] == ' ')
        {
            output.Length--;
        }

        // The ellipsis is inside maxLength, so a truncated result never exceeds it.
        if (truncated && maxLength > Ellipsis.Length)
        {
            output.Append(Ellipsis);
        }

        return output.Length is 0 ? string.Empty : output.ToString();
    }

    /// <summary>
    /// Masks bearer tokens, JWTs, user principal names and e-mail addresses, and IPv6 and IPv4 addresses.
    /// </summary>
    /// <remarks>
    /// Masking is heuristic: it protects text that reaches a log, not material that reaches a caller. Callers
    /// must still keep key and token material out of their exceptions.
    /// </remarks>
    public static string Redact(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Null passes through as null and empty as empty; Sanitize then turns null into
            // NullMarker.
            return value!;
        }

        // Bearer and JWT patterns run before the address patterns, so a token is replaced whole
        // before its pieces could match a UPN or address pattern.
        var redacted = BearerRegex.Replace(value, RedactedMarker);
        redacted = JwtRegex.Replace(redacted, RedactedMarker);
        redacted = UpnRegex.Replace(redacted, RedactedMarker);
        redacted = Ipv6Regex.Replace(redacted, RedactedMarker);
        redacted = Ipv4Regex.Replace(redacted, RedactedMarker);

        return redacted;
    }

    /// <summary>
    /// Redacts <paramref name="value"/>, then sanitizes the result into a single operational-log-safe
    /// string.
    /// </summary>
    public static string RedactAndSanitize(string? value, int maxLength = DefaultMaxLength)
    {
        return Sanitize(Redact(value), maxLength);
    }
}
