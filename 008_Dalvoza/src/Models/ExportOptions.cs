namespace Dalvoza.Models;

/// <summary>
/// What a report export writes: formats, sections, redaction and what happens when it is done.
/// Persisted by ExportPreferencesStore as export-prefs.json.
/// </summary>
public sealed class ExportOptions
{
    /// <summary>Stamped by ExportPreferencesStore.Save; files older than 1 are migrated on Load.</summary>
    public int SchemaVersion { get; set; }
    public ExportFormat Format { get; set; } = ExportFormat.Pdf;
    public ExportSections Sections { get; set; } = ExportSections.All;
    public RedactionOptions Redaction { get; set; } = RedactionOptions.None;
    public bool IncludeJsonSnapshot { get; set; }
    public bool IncludeAiSummary { get; set; }
    public AiSummaryFocus AiSummaryFocus { get; set; } = AiSummaryFocus.Security;
    public bool OpenWhenDone { get; set; } = true;
    public bool RevealInExplorer { get; set; }
    public string? LastUsedDirectory { get; set; }

    /// <summary>A fresh instance each time, so a caller may change it freely.</summary>
    public static ExportOptions Default => new() { SchemaVersion = 1 };

    public ExportOptions Clone() => (ExportOptions)MemberwiseClone();
}
