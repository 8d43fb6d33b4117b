namespace Dalvoza.Fleet.Security;

/// <summary>
/// Canonical form for domain-name comparison.
///
/// Domains are compared here and only here, so normalization has exactly one definition. The
/// rules are the conventional DNS ones, and they are NOT localized: a tenant portal with French
/// or German error messages must still normalize domains identically to this validator — today
/// that is guaranteed because this is the single comparison point, and it must never become
/// culture-dependent.
/// </summary>
/// <remarks>
/// Blank, whitespace-only, and overly long input normalizes to null; Unicode domains round-trip
/// to ASCII (Punycode), so visually confusable names never compare equal; comparison is ordinal
/// rather than culture-sensitive.
/// </remarks>
public static class DomainNormalizer
{
    /// <summary>
    /// RFC 1035: a fully-qualified name (the root-anchored form is excluded below) tops out at
    /// 253 ASCII characters. Anything longer is not a name a device could legitimately have.
    /// </summary>
    private const int MaxDomainLength = 253;

    /// <summary>
    /// Strict from the start: no mapping of unassigned code points, and STD3 (LDH) hostname
    /// rules. A code point added to Unicode after this build of the library must NOT normalize
    /// itself into something — an authorization comparison cannot be extended by the data, only
    /// by a deliberate rebuild.
    /// </summary>
    private static readonly System.Globalization.IdnMapping Idn = new()
    {
        AllowUnassigned = false,
        UseStd3AsciiRules = true
    };

    /// <summary>The canonical ASCII form, or null when the value is not a usable domain.</summary>
    public static string? Normalize(string? domain)
    {
        // Trimming comes before the trailing-dot removal, so "example.com. " still loses its dot.
        if (string.IsNullOrWhiteSpace(domain))
        {
            return null;
        }

        var value = domain.Trim();

        // A trailing FQDN dot is cosmetic (DNS treats "example.com." and "example.com" as the
        // same name); it is not an empty label and must not survive into the canonical form,
        // which otherwise rejects it as one below.
        value = value.TrimEnd('.');

        // The length is checked after the dot is removed. A value made only of dots becomes empty
        // here and is rejected.
        if (value.Length is > MaxDomainLength or 0)
        {
            return null;
        }

        // Characters that have no place in a hostname. These are the shapes that show up in a
        // confused-deputy or injection attempt, so they are refused outright rather than
        // stripped: ":" wants a port, "/" wants a path, "@" wants a userinfo part, "*" and "?"
        // are patterns, and "'" and '"' are SQL or HTML breakout characters. "(none)" is
        // deliberately NOT here even though it is pfSense's default: it is rejected below by
        // the STD3 hostname rules of the IDN mapping.
        foreach (var c in value)
        {
            if (c is ':' or '/' or '\\' or '@' or '?' or '*' or '\'' or '"' or ',' or ';' or '%')
            {
                return null;
            }

            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                return null;
            }
        }

        // A leading dot or two dots in a row mean an empty label, which is not a name.
        if (value.StartsWith('.') || value.Contains("..", StringComparison.Ordinal))
        {
            return null;
        }

        // Unicode names are mapped to their ASCII (Punycode) form.
        try
        {
            // Mapping happens after the character screening, so the screened characters never
            // reach IdnMapping.
            value = Idn.GetAscii(value);
        }
        catch (ArgumentException)
        {
            // Not a valid Unicode domain. This is a rejection, not a failure: the value came from
            // an untrusted caller and now classifies as "no usable domain" rather than as a fault.
            return null;
        }

        // Lowercasing is invariant, so the canonical form does not change with the thread culture.
        // For example, "EXAMPLE.COM" always becomes "example.com".
        return value.ToLowerInvariant();
    }

    /// <summary>Ordinal equality of two domains after normalization; false when either is unusable.</summary>
    public static bool AreEqual(string? left, string? right)
    {
        var l = Normalize(left);
        var r = Normalize(right);
        // Two unusable values never compare equal, not even two nulls, so blank input cannot match
        // anything.
        return l is not null && r is not null && string.Equals(l, r, StringComparison.Ordinal);
    }

    /// <summary>
    /// Normalize and de-duplicate a collection of domains, dropping empty and unusable entries.
    /// </summary>
    public static IReadOnlySet<string> NormalizeAll(IEnumerable<string>? domains)
    {
        // The set is mutable but is returned as read-only. Duplicates collapse after
        // normalization, so "A.com" and "a.com." count as one entry.
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (domains is null)
        {
            return set;
        }

        foreach (var domain in domains)
        {
            var normalized = Normalize(domain);
            if (normalized is not null)
            {
                set.Add(normalized);
            }
        }

        return set;
    }
}
