namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The device-tag convention shared by the portal, the API and the admin contract (NEC-305).
///
/// <para>
/// A device has two different classifications. The <b>access</b> tags are the closed
/// allowlist validated when the device row is written (<c>AdminFleetDevice.ValidTags</c>),
/// and deliberately not extended by this convention. The <b>organisational</b> tags — an
/// agency/service unit and a deployment/environment, such as <c>agency:ACCC</c> and
/// <c>environment:production</c> — are storage-compatible: they travel in the existing device tag
/// field as UTF-8 strings of at most <see cref="MaxLength"/> characters, so no column and no
/// contract change is required (NEC-341).
/// </para>
///
/// <para>
/// Several tags are packed into the one field with the comma, the project's established
/// multi-value separator (the same one <c>devicekey:register</c> uses for <c>--tag</c>). The
/// bundle digest already pins <c>tags</c>, so a device holds exactly the tags its authorization
/// bundle claims. Normalisation — trimming, deduplicating and capping — lives here and nowhere
/// else, so the portal and the ingestion gate cannot disagree about whether a device has a tag.
/// </para>
///
/// <para>
/// The access allowlist and the organisational namespaces are disjoint. No access tag contains
/// a colon, so <see cref="IsAccessTag"/> is a single character test rather than a second
/// allowlist to keep in step with <c>AdminAccessTags</c>.
/// </para>
/// </summary>
public static class FleetTags
{
    /// <summary>The longest permitted tag, in characters (NEC-341).</summary>
    public const int MaxLength = 64;

    /// <summary>The most tags a device may carry once the portal's own access tag is counted.</summary>
    public const int MaxTags = 10;

    /// <summary>The longest value the single tag column can hold.</summary>
    public const int MaxListLength = 256;

    /// <summary>The character several tags are packed into one column with.</summary>
    public const char PrimarySeparator = ',';

    /// <summary>
    /// Any of these splits on input, but output is always re-joined with the comma alone, so a
    /// stored "a;b" comes back as "a,b".
    /// </summary>
    private static readonly char[] Separators = [PrimarySeparator, ';', '|', '\r', '\n'];

    /// <summary>
    /// Normalise a stored tag string. Returns <c>null</c> when there is nothing worth storing, so
    /// a column that would hold the empty string holds nothing at all.
    /// </summary>
    public static string? Normalize(string? value)
    {
        var tags = Split(value);
        if (tags.Count == 0)
        {
            return null;
        }

        var joined = string.Join(PrimarySeparator, tags);
        // Tags are dropped from the end, never cut mid-tag. The first tag always fits, because no
        // tag exceeds MaxLength.
        return joined.Length <= MaxListLength ? joined : string.Join(PrimarySeparator, tags.TakeWhile(Fits(tags)));
    }

    /// <summary>Break a stored tag string into its ordered, distinct, bounded tags.</summary>
    public static IReadOnlyList<string> Split(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        var tags = new List<string>(capacity: 4);
        // Trimming happens before the length test, so padding does not count against MaxLength.
        foreach (var token in value.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Oversized tags and tags with control characters are skipped whole rather than
            // truncated. The tags after them are still kept.
            if (token.Length > MaxLength || token.Any(char.IsControl))
            {
                continue;
            }

            // The first spelling wins: "Prod,prod" keeps only "Prod".
            if (!tags.Contains(token, StringComparer.OrdinalIgnoreCase))
            {
                tags.Add(token);
                // The cap counts distinct kept tags, not tokens, so skipped and duplicate tokens
                // do not use up a slot.
                if (tags.Count == MaxTags)
                {
                    break;
                }
            }
        }

        return tags;
    }

    /// <summary>
    /// The tags a device holds once its organisational classification is folded in: the primary
    /// access tag first, then the agency and the deployment. This is the set the portal groups
    /// by, counts, and surfaces, so a tag typed in production behaves exactly like one typed
    /// elsewhere.
    /// </summary>
    public static IReadOnlyList<string> AllOf(string? deviceTag, string? orgUnit, string? environment)
    {
        var tags = new List<string>(Split(deviceTag));
        // These go after the device's own tags, agency before environment. One that matches an
        // existing tag, ignoring case, is not added again.
        foreach (var extra in new[] { orgUnit, environment })
        {
            if (!string.IsNullOrWhiteSpace(extra) && !tags.Contains(extra.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                tags.Add(extra.Trim());
            }
        }

        return tags;
    }

    /// <summary>Whether a stored tag string carries the tag, ignoring case.</summary>
    public static bool Has(string? stored, string tag) =>
        !string.IsNullOrEmpty(tag) && Split(stored).Contains(tag.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Keep a tag only while the packed value still fits the column.</summary>
    private static Func<string, bool> Fits(IReadOnlyList<string> tags)
    {
        var used = 0;
        return tag =>
        {
            // The counter adds one for the separator after each tag. For "a" and then "bb", it
            // goes to 2 and then 5, and the test sees 1 and then 4, the length of "a,bb". The
            // counter lives in the closure, so each Fits result is good for one pass only.
            used += tag.Length + 1;
            return used - 1 <= MaxListLength;
        };
    }
}
