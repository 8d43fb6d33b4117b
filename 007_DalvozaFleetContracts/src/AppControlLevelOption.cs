namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One way Windows allows a program to run, as the options render it.
///
/// Contracts hold derived data (<see cref="AppControlLevelUse" />, ADR-0012) and
/// every figure on the screen, the count and the risk and the fallbacks, is
/// computed by Dalvoza.Fleet.Detection.CiPolicyLevelSuggestion from the rules
/// the proposed policy already produces. The optional numbers below are defaults
/// so a client that never renders options can build one. They are never what the
/// panel shows: the panel reads the computed options (ADR-0107).
/// </summary>
/// <param name="Level">The Microsoft level number the rules are written at.</param>
/// <param name="IsDefault">
/// True for the level the policy already uses (Publisher). A chooser renders this
/// one first and pre-selected, because picking a leaf certificate must be a
/// deliberate act and the default has to be obvious to place.
/// </param>
/// <param name="Signers">Publisher blocks the proposal created: what this level trusts.</param>
/// <param name="FileRules">File rules the proposal holds: exactly what would run.</param>
/// <param name="Files">Files named by those rules.</param>
/// <param name="Fallbacks">
/// Other, coarser ways the same programs would run with 11.2, each with the number
/// of file rules adding it would cost. Empty when there is nowhere left to lower:
/// a single Publisher block already trusts everything it needs to.
/// </param>
/// <param name="NotCovered">
/// Files in the software that no rule covers, so that level blocks them on 11.4.
/// The 11.2 machines are unaffected by this: they simply allow what is left.
/// </param>
/// <param name="Breadth">How much software this one block is unable to tell apart.</param>
/// <param name="Trusts">What this one block lets run: who it accepts.</param>
/// <param name="Updates">What keeps working when the vendor updates or renews: the update cost.</param>
/// <param name="Examples">Real files the level leaves unprotected, or would block: emptiness is never reported without them.</param>
/// <param name="Command">The ConfigCI command the proposal enacts this level with.</param>
public sealed record AppControlLevelOption
{
    /// <summary>
    /// Required, so an option cannot be built without saying which level it describes; the other
    /// figures may default.
    /// </summary>
    public required CiPolicyLevel Level { get; init; }

    public bool IsDefault { get; init; }

    /// <summary>
    /// Defaults to zero when unset; a zero is not evidence of an empty proposal, because a client
    /// that never renders options builds one with these defaults.
    /// </summary>
    public int Signers { get; init; }

    public int FileRules { get; init; }

    public int Files { get; init; }

    /// <summary>
    /// Never null when unset: an empty list means no coarser level is left to fall back to.
    /// </summary>
    public IReadOnlyList<AppControlLevelUse> Fallbacks { get; init; } = [];

    /// <summary>
    /// Counts blocked files on 11.4 only; 11.2 machines allow what is left, so zero here says
    /// nothing about them.
    /// </summary>
    public int NotCovered { get; init; }

    /// <summary>
    /// Unset, this takes the enum's default member, which need not match the risk Reach gives for
    /// the level.
    /// </summary>
    public AppControlRuleRisk Breadth { get; init; }

    /// <summary>
    /// Required alongside Updates and Command, so every built option carries the wording a client
    /// must show, even when the numbers are defaults.
    /// </summary>
    public required string Trusts { get; init; }

    public required string Updates { get; init; }

    /// <summary>
    /// Empty by default; a renderer should not report emptiness with no examples beside it.
    /// </summary>
    public IReadOnlyList<string> Examples { get; init; } = [];

    public required string Command { get; init; }
}

/// <summary>
/// The files one fallback level would let run on top of the proposed selection,
/// and the file rules that would have to be added to get there: from that level
/// up to the proposal's own.
/// </summary>
public sealed record AppControlLevelUse(CiPolicyLevel Level, int Files, int Rules);
