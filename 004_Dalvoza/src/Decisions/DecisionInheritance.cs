using Dalvoza.Models;

namespace Dalvoza.Decisions;

/// <summary>
/// Application decision inheritance.
///
/// Precedence: a file-level decision overrides its parent application's
/// decision; when the file is Undecided the application decision is
/// inherited. Source of the effective value:
///   - the decision scope is Application        -> Direct
///   - file decided and application decided     -> Override
///   - file decided, application Undecided      -> Direct
///   - file Undecided, application decided      -> Inherited
///   - file Undecided, application Undecided    -> Direct (Undecided)
///
/// Everything except PropagateAsync is pure. PropagateAsync patches only the
/// precomputed EffectiveDecision/DecisionSource denormalization on changed
/// rows.
/// </summary>
public static class DecisionInheritance
{
    private const string Undecided = nameof(AppControlDecisionState.Undecided);

    public static (string EffectiveDecision, string Source) Effective(
        DecisionRecord file, DecisionRecord application)
    {
        // Null or blank decisions count as Undecided, so the comparisons below never see an empty
        // string.
        static string Norm(string d) => string.IsNullOrWhiteSpace(d) ? Undecided : d.Trim();

        // A record that IS an application carries its decision directly.
        if (file.DecisionScope == DecisionScope.Application.ToString())
            return (Norm(file.Decision), "Direct");

        string fileDecision = Norm(file.Decision);
        string appDecision = application == null ? Undecided : Norm(application.Decision);
        // A decided file always wins; the source only records whether it is overriding a decided
        // application.
        if (fileDecision != Undecided)
            return (fileDecision, appDecision != Undecided
                ? "Override"
                : "Direct");
        if (appDecision != Undecided)
            return (appDecision, "Inherited");
        return (Undecided, "Direct");
    }

    public static AppControlDecisionState EffectiveState(DecisionRecord file, DecisionRecord application)
    {
        var effective = Effective(file, application).EffectiveDecision;
        // Any decision text that is not a known enum name becomes Undecided instead of throwing.
        return Enum.TryParse<AppControlDecisionState>(effective, out var state)
            ? state : AppControlDecisionState.Undecided;
    }

    /// <summary>
    /// Patch of file-row field names whose denormalized values differ from
    /// the recomputed effective values; empty when the row is already right.
    /// </summary>
    public static Dictionary<string, object> PlanEffectivePatch(DecisionRecord file, DecisionRecord application)
    {
        var (effective, source) = Effective(file, application);
        var patch = new Dictionary<string, object>(StringComparer.Ordinal);
        // Ordinal string comparison: a null stored value differs from the computed one, so a
        // never-populated row is always patched.
        if (file.EffectiveDecision != effective) patch["EffectiveDecision"] = effective;
        if (file.DecisionSource != source) patch["DecisionSource"] = source;
        return patch;
    }

    /// <summary>
    /// Propagates application decision changes to every file decision that
    /// references them (matching ApplicationKey with a non-empty ItemId).
    /// Rows whose denormalization is already current are skipped. Returns the
    /// records that were actually updated.
    /// </summary>
    public static async Task<IReadOnlyList<DecisionRecord>> PropagateAsync(
        IAppControlDecisionStore store,
        IEnumerable<DecisionRecord> files,
        IReadOnlyDictionary<string, DecisionRecord> applicationsByKey,
        CancellationToken ct)
    {
        var updated = new List<DecisionRecord>();
        foreach (var file in files)
        {
            // Application rows and rows with no ItemId are skipped, since an update needs an item
            // to address.
            if (file.DecisionScope == DecisionScope.Application.ToString()
                || string.IsNullOrEmpty(file.ItemId)) continue;
            // A missing or unknown ApplicationKey gives a null application, so the file is
            // computed as having no parent decision.
            applicationsByKey.TryGetValue(file.ApplicationKey ?? "", out var app);
            var patch = PlanEffectivePatch(file, app);
            if (patch.Count == 0) continue;
            // Uses the row's own ETag; a failed or conflicting update is left out of the result
            // without throwing, and the loop goes on.
            var result = await store.UpdateAsync(file.ItemId, file.ETag, patch, ct).ConfigureAwait(false);
            if (result.IsSuccess && result.Record != null) updated.Add(result.Record);
        }
        return updated;
    }
}
