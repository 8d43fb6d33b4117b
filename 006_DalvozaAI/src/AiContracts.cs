/*
 * Defines evidence-grounded answer records and a pattern-based redactor that masks secrets in
 * text. An EvidenceReference can check whether its route is a rooted local path. IfSafe returns
 * null when that check fails. AiAnswer starts with "Low" confidence, a "rules" source and empty
 * lists. Redact runs three patterns in a fixed order: bearer tokens, then JWT-shaped strings, then
 * key/value secrets.
 */
namespace Dalvoza.AI;

/// <summary>A single piece of evidence a statement is grounded in. Privacy-safe local route only.</summary>
public sealed record EvidenceReference(string Id, EvidenceTarget Target, string Label, string Route, DateTimeOffset? ObservedUtc = null)
{
    /// <summary>
    /// A route passes only if it is non-empty, at most 1024 chars and starts with a single '/'. It
    /// also must not contain a backslash, control char or space. "/devices/42" passes, "/" passes
    /// because the second-char check is skipped, and "//host" fails.
    /// </summary>
    public static bool IsLocalRoute(string route) =>
        !string.IsNullOrEmpty(route) && route.Length <= 1024 && route[0] == '/' &&
        (route.Length < 2 || (route[1] != '/' && route[1] != '\\')) &&
        !route.Any(static c => c == '\\' || char.IsControl(c) || c == ' ');

    /// <summary>Fails closed: an unsafe (non-local) route yields nothing rather than a garbage item.</summary>
    public EvidenceReference? IfSafe() => IsLocalRoute(Route) ? this : null;
}

public sealed record AiStatement(EvidenceKind Kind, string Text, IReadOnlyList<string> EvidenceIds);

public sealed record AiAnswer
{
    public required string Headline { get; init; }
    public IReadOnlyList<AiStatement> Statements { get; init; } = Array.Empty<AiStatement>();
    public IReadOnlyList<EvidenceReference> Evidence { get; init; } = Array.Empty<EvidenceReference>();
    public string TimeRange { get; init; } = "";
    public string Scope { get; init; } = "";
    public string Population { get; init; } = "";
    public string Freshness { get; init; } = "";
    public string Confidence { get; init; } = "Low";
    public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NextSteps { get; init; } = Array.Empty<string>();
    public string Source { get; init; } = "rules";
    public IReadOnlyList<string> Operations { get; init; } = Array.Empty<string>();
    public Guid? DeviceId { get; init; }
}

/// <summary>Minimal deterministic secret redactor.</summary>
public static partial class Redactor
{
    public const string Mask = "[redacted]";
    [System.Text.RegularExpressions.GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+/=]{8,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)] private static partial System.Text.RegularExpressions.Regex Bearer();
    [System.Text.RegularExpressions.GeneratedRegex(@"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{4,}", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)] private static partial System.Text.RegularExpressions.Regex Jwt();
    /// <summary>
    /// The key can sit anywhere in a word, so "mytoken=abcd" also matches. The value stops at
    /// whitespace, a quote, ';', ',' or '&amp;', and needs at least 4 chars. Each pattern has a 250
    /// ms match timeout.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<k>(?:api[_-]?key|access[_-]?key|secret|password|pwd|token|sig|sas|client[_-]?secret|accountkey)""?\s*)(?<s>[=:]\s*""?)[^\s"";,&]{4,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)] private static partial System.Text.RegularExpressions.Regex KeyValue();

    public static string Redact(string? text)
    {
        // Null and empty input both give an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // The replacement rewrites the prefix with fixed casing and one space, so "bearer
        // abcdefgh1" becomes "Bearer [redacted]".
        var t = Bearer().Replace(text, "Bearer " + Mask);
        t = Jwt().Replace(t, Mask);
        // Keeping the key and separator groups preserves context. For example, api_key: "abcd1234"
        // becomes api_key: "[redacted]" because the value stops before the closing quote.
        t = KeyValue().Replace(t, m => m.Groups["k"].Value + m.Groups["s"].Value + Mask);
        return t;
    }
}
