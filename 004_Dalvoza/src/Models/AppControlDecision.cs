using System;
using System.Globalization;

namespace Dalvoza.Models
{
    /// <summary>
    /// The state of the decision recorded for an application.
    ///
    /// <see cref="Undecided"/> is deliberately the zero value.
    /// </summary>
    public enum AppControlDecisionState
    {
        /// <summary>Never touched.</summary>
        Undecided,

        /// <summary>
        /// Allow it. This is the only state that produces a rule.
        /// </summary>
        Allow,

        /// <summary>
        /// Deliberately block it.
        /// </summary>
        Block,

        /// <summary>
        /// Seen it, not ready yet.
        /// </summary>
        Defer,

        /// <summary>
        /// Someone else has to answer before a decision can be made.
        /// </summary>
        NeedInfo,
    }

    /// <summary>
    /// The per-application decision record: its state, who decided, why, and the reference behind it.
    /// </summary>
    public sealed class AppControlDecision
    {
        /// <summary>The application this records a decision about.</summary>
        public string Key { get; set; } = "";
        /// <summary>
        /// Publisher, ProductName and FileName are descriptive copies stored with the record; Key
        /// identifies the application.
        /// </summary>
        public string Publisher { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string FileName { get; set; } = "";

        /// <summary>
        /// The default is Undecided, which matches the enum's zero value, so both a new record and
        /// an unset state count as untouched.
        /// </summary>
        public AppControlDecisionState State { get; set; } = AppControlDecisionState.Undecided;

        /// <summary>The rule level the decision would use.</summary>
        public string RuleLevel { get; set; } = "";

        public string Rationale { get; set; } = "";
        public string Owner { get; set; } = "";

        /// <summary>Ticket, change number or similar reference for the decision.</summary>
        public string Reference { get; set; } = "";

        public DateTime? DecidedUtc { get; set; }
        public string DecidedBy { get; set; } = "";

        /// <summary>How many devices the decision covered when it was made.</summary>
        public long DeviceCountAtDecision { get; set; }

        /// <summary>True for every state except <see cref="AppControlDecisionState.Undecided"/>.</summary>
        public bool IsDecided => State != AppControlDecisionState.Undecided;

        /// <summary>Only an allow produces a rule; every other state is a record of a human judgement and produces nothing.</summary>
        public bool ProducesRule => State == AppControlDecisionState.Allow;

        /// <summary>The grid cell text - a symbol as well as a word, so the state reads without relying on colour.</summary>
        public string StateDisplay => State switch
        {
            AppControlDecisionState.Allow    => "✓ Allow",
            AppControlDecisionState.Block    => "✗ Block",
            AppControlDecisionState.Defer    => "⏸ Defer",
            AppControlDecisionState.NeedInfo => "? Need info",
            _                                => "- Undecided",
        };

        /// <summary>Hex colour for the cell text.</summary>
        public string StateColor => State switch
        {
            AppControlDecisionState.Allow    => "#1E7D24",
            AppControlDecisionState.Block    => "#8E1B14",
            AppControlDecisionState.Defer    => "#B7791F",
            AppControlDecisionState.NeedInfo => "#0078D4",
            _                                => "#6B6B6B",
        };

        /// <summary>
        /// The display uses the invariant culture, so the string looks the same on every locale; a
        /// record with no DecidedUtc shows an empty cell.
        /// </summary>
        public string DecidedDisplay => DecidedUtc.HasValue ? DecidedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// How far through the decisions the loaded applications are.
    ///
    /// <para>Decided, deferred, need-info and untouched counts are kept as <b>separate numbers</b> next to the percentage.</para>
    /// </summary>
    public sealed class AppControlDecisionProgress
    {
        /// <summary>
        /// Total is supplied by the caller, separately from the state counts, so the counts can
        /// disagree with it.
        /// </summary>
        public int Total        { get; init; }
        public int Allowed      { get; init; }
        public int Blocked      { get; init; }
        public int Deferred     { get; init; }
        public int NeedInfo     { get; init; }

        /// <summary>Allowed plus blocked - the two states that <i>settle</i> an application's fate. Defer and need-info are operational, not final.</summary>
        public int Decided             => Allowed + Blocked;
        /// <summary>
        /// Clamped at zero so that counts adding up to more than Total never show a negative
        /// untouched figure.
        /// </summary>
        public int Outstanding         => Math.Max(0, Total - Decided - Deferred - NeedInfo);
        /// <summary>
        /// This is a fraction, not a percentage: 30 decided of 120 gives 0.25, which P0 formats as
        /// "25%". An empty grid gives 0 rather than dividing by zero.
        /// </summary>
        public double PercentComplete  => Total == 0 ? 0.0 : (double)Decided / Total;
        public string PercentDisplay   => PercentComplete.ToString("P0", CultureInfo.InvariantCulture);

        /// <summary>The strip's label. Counts first, then the per-state breakdown.</summary>
        public string Summary =>
            Total == 0
                ? "No applications loaded."
                : $"{Decided:N0} of {Total:N0} decided ({PercentDisplay}) · {Allowed:N0} allow · {Blocked:N0} block · {Deferred:N0} deferred · {NeedInfo:N0} need info · {Outstanding:N0} untouched";

        /// <summary>True only when something was loaded <b>and</b> every application is allowed or blocked - an empty grid is not "complete".</summary>
        public bool IsComplete => Total > 0 && Decided == Total;
    }
}
