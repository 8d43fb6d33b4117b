using System.Text.Json;
using System.Text.RegularExpressions;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// What the evidence-carrying operations share: paths told without the name of the account they
/// belong to, and lists cut to what fits the wire budget.
/// </summary>
internal static partial class AppControlEvidenceOperationHandlers
{
    /// <summary>The wire budget, held with headroom under the control plane's 64 KB ceiling.</summary>
    internal const int ResultBudget = 60_000;

    // A drive's Users folder and the account folder under it, wherever it stands in the text, so
    // a command line is redacted as well as a bare path.
    [GeneratedRegex(@"[A-Za-z]:\\Users\\(?<account>[^\\/""':*?<>|\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProfilePath();

    // Shared profiles name no person and stay as they are.
    private static readonly HashSet<string> SharedProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Public", "Default", "Default User", "All Users"
    };

    /// <summary>
    /// The path, or text holding paths, with every user's profile folder written as
    /// %USERPROFILE%, so a finding never carries an account name. Null for null or blank input.
    /// </summary>
    internal static string? RedactPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        return ProfilePath().Replace(path, match =>
            SharedProfiles.Contains(match.Groups["account"].Value.TrimEnd()) ? match.Value : "%USERPROFILE%");
    }

    /// <summary>
    /// The longest head of <paramref name="items"/> whose result, as <paramref name="build"/>
    /// makes it, serializes within <paramref name="budget"/> characters. Each pass drops a tenth
    /// of what is left, and at least one, so it ends even when nothing fits.
    /// </summary>
    internal static List<T> Fit<T, TResult>(List<T> items, Func<List<T>, TResult> build, int budget = ResultBudget)
    {
        var kept = items;
        while (kept.Count > 0 && JsonSerializer.Serialize(build(kept), FleetJson.Options).Length > budget)
        {
            kept = kept.Take(kept.Count - Math.Max(1, kept.Count / 10)).ToList();
        }

        return kept;
    }
}
