using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Which rules apply and whether a change is noise, in one place: the service attaches a
/// device's matching rules to what it returns and the UI uses the same rules to count what
/// was left out, so the two can't disagree about what is hidden.
/// </summary>
public sealed class NoiseMatcher
{
    /// <summary>The defaults with none off. A singleton, not a fleet's stored list.</summary>
    public static NoiseMatcher Default { get; } = new(null);

    /// <summary>
    /// Defaults not switched off, plus custom hide rules.
    /// </summary>
    private readonly List<NoiseRule> _hide;
    /// <summary>
    /// Custom show rules only; the defaults never unhide anything.
    /// </summary>
    private readonly List<NoiseRule> _show;

    /// <summary>
    /// A null config means all defaults on and no custom rules, which is what Default uses.
    /// </summary>
    public NoiseMatcher(FleetNoiseConfig? config)
    {
        // Disabled ids compare ignoring case, so "Registry:mde-epoch" switches off the same
        // default.
        var off = config?.DisabledDefaults is { Count: > 0 } ids
            ? ids.ToHashSet(StringComparer.OrdinalIgnoreCase) : [];
        // A null Custom list counts as no custom rules.
        var custom = config?.Custom ?? [];
        // Defaults come first, but order does not matter: any matching show rule wins over any
        // hide rule.
        _hide = NoiseDefaults.Rules.Where(r => !off.Contains(r.Id)).Concat(custom.Where(r => r.Action == "hide")).ToList();
        // Only the exact lowercase action strings count; anything else joins neither list.
        _show = custom.Where(r => r.Action == "show").ToList();
    }

    /// <summary>
    /// Noise as a watcher reports it: the scope comes from the key, and a protected change is
    /// never noise.
    /// </summary>
    public bool IsWatcherNoise(string actor, string key, string name) =>
        !IsProtected(actor, key) && IsNoise(NoiseScopes.ForWatcherKey(key), key, name);

    /// <summary>A change made by a named user is always protected; one made by the system or a
    /// machine account is protected only under the code integrity keys.</summary>
    public static bool IsProtected(string? actor, string? key) =>
        string.IsNullOrEmpty(actor) || actor.EndsWith('$')
            ? key?.Contains("CodeIntegrity", StringComparison.OrdinalIgnoreCase) == true : true;

    /// <summary>Hidden unless a <c>show</c> rule matches as well: a folder an installer writes into
    /// keeps its alert there, while the alerts the installer causes in other folders are not.</summary>
    public bool IsNoise(string scope, string key, string name) =>
        _hide.Any(r => Matches(r, scope, key, name)) && !_show.Any(r => Matches(r, scope, key, name));

    /// <summary>Empty text is fine in any scope: there is no name to judge and key then decides on its own.</summary>
    public static bool Matches(NoiseRule r, string scope, string key, string name)
    {
        // A rule only applies in its own scope, so a registry rule never hides a setting with the
        // same name.
        if (!string.Equals(r.Scope, scope, StringComparison.Ordinal))
        {
            // Also covers unknown scopes, which no rule can match.
            return false;
        }

        // Empty Key or Name is a wildcard for that part, so Validate insists at least one is
        // given.
        return (r.Key.Length == 0 || key.Contains(r.Key, StringComparison.OrdinalIgnoreCase))
            && (r.Name.Length == 0 || Like(r.Name, name));
    }

    /// <summary>
    /// Without * the text must equal the pattern ignoring case; "MpFC_*" becomes ^MpFC_.*$ and
    /// matches "MpFC_Foo".
    /// </summary>
    public static bool Like(string pattern, string text) =>
        // Escaped so a path in a rule is exact text, not a match for any folder whose name differs in
        // a wildcard. `*` is the one thing left alone, after escaping.
        !pattern.Contains('*', StringComparison.Ordinal) ? string.Equals(pattern, text, StringComparison.OrdinalIgnoreCase) :
        Regex.IsMatch(text,
            "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    /// <summary>The rows the rule form and both services accept, in one place so they can't disagree.</summary>
    public static string? Validate(NoiseRule r)
    {
        // Rejects scopes no rule could ever match, so a saved rule is never dead on arrival.
        if (!NoiseScopes.IsKnown(r.Scope))
        {
            return "Pick settings, files or registry.";
        }
        // Case matters: "Hide" is refused, as the matcher only acts on lowercase.
        if (r.Action is not ("hide" or "show"))
        {
            return "The action must be hide or show.";
        }
        // Blocks a rule with neither part, which would match everything in its scope.
        if (string.IsNullOrWhiteSpace(r.Key) && string.IsNullOrWhiteSpace(r.Name))
        {
            return "Give a key or a name.";
        }
        // Length caps keep both the regex built from Name and the stored row small.
        if (r.Key.Length > 200 || r.Name.Length > 200 || r.Note.Length > 200)
        {
            return "Keep each field under 200 characters.";
        }
        // A name that is only wildcards would hide (or unhide) everything in its scope.
        return r.Name.Replace("*", string.Empty, StringComparison.Ordinal).Length == 0 && string.IsNullOrWhiteSpace(r.Key)
            ? "A name made only of * would match everything." : null;
    }

    /// <summary>A rule as one short line, for the page and the form. CR could forge a
    /// table row through the later GFM expansion, so it never survives here.</summary>
    public static string Describe(NoiseRule r) => string.Join(" · ", new[]
    {
        r.Key.Length > 0 ? "key contains " + r.Key : null,
        r.Name.Length > 0 ? "name " + r.Name : null,
    }.OfType<string>()).Replace("\r", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Invariant culture, so the count reads 1,234 the same on every machine.
    /// </summary>
    public static string Count(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}
