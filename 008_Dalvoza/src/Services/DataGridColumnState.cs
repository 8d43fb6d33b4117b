namespace Dalvoza.Services;

/// <summary>Per-column persisted state (width, display order, visibility) keyed by Header text.</summary>
public sealed class DataGridColumnState
{
    /// <summary>
    /// Matched against the column Header text, so renaming a header orphans its saved state.
    /// </summary>
    public string Key { get; set; } = "";
    /// <summary>
    /// Null means no saved width, so the grid's own sizing is used.
    /// </summary>
    public double? Width { get; set; }
    public int DisplayIndex { get; set; }
    /// <summary>
    /// Columns start visible, so a column with no saved state is shown.
    /// </summary>
    public bool IsVisible { get; set; } = true;
}
