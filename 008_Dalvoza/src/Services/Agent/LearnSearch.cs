namespace Dalvoza.Services.Agent;

/// <summary>
/// Querying Microsoft Learn's site search, for the agent and for nothing else.
///
/// <para>
/// This is the same public endpoint that backs the learn.microsoft.com search box: anonymous,
/// read, and restricted to documentation. It searches Learn only, across all products, and is
/// subject to that service's terms rather than ours.
/// </para>
///
/// <para>
/// It is kept here, not in the tool, so the rule about what may be sent is testable without
/// going to the network: nothing from the machine may be templated into a URL or a query.
/// A question the operator typed arrives as an argument and is bounded and encoded - it is
/// what they asked, not what the machine holds.
/// </para>
/// </summary>
internal static class LearnSearch
{
    /// <summary>The longest query sent to the service.</summary>
    private const int MaxQueryChars = 180;

    /// <summary>
    /// Returns null when the query normalises to nothing, so callers must check before fetching.
    /// top is written into the URL unencoded as an integer.
    /// </summary>
    public static string? BuildUrl(string query, int top = 5)
    {
        var search = Normalise(query);
        if (search is null)
        {
            return null;
        }

        // Only the normalised, escaped query varies; host, path, locale and facet are fixed.
        return "https://learn.microsoft.com/api/search"
               + "?search=" + Uri.EscapeDataString(search)
               + "&locale=en-us&facet=category"
               + $"&%24top={top}";
    }

    public static string? Normalise(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // Collapse runs of whitespace: the service reads a space as a term separator.
        var collapsed = string.Join(' ', query.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length == 0)
        {
            return null;
        }

        if (collapsed.Length <= MaxQueryChars)
        {
            return collapsed;
        }

        // Cut on a word, and do not leave a trailing fragment to be read as a term.
        var cut = collapsed.LastIndexOf(' ', MaxQueryChars);
        // With no space in range (cut of -1) or a leading space only (cut of 0), the text is
        // hard-cut at 180 chars.
        return cut > 0 ? collapsed[..cut] : collapsed[..MaxQueryChars];
    }
}
