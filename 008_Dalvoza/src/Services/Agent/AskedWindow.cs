namespace Dalvoza.Services.Agent;

/// <summary>
/// The time window an operator asked about, as they phrased it.
/// </summary>
public readonly record struct AskedWindow(TimeSpan Span, string Phrase)
{
    /// <summary>The window in whole days, rounded up.</summary>
    public int Days => (int)Math.Ceiling(Span.TotalDays);
}
