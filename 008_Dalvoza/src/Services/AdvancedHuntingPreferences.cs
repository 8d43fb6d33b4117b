using System.Text.Json;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// The Advanced Hunting page's saved settings (advanced-hunting-prefs.json under
/// %LocalAppData%\Dalvoza), plus the saved column layouts of the app's data grids.
/// A missing or unreadable file gives the defaults.
/// </summary>
public sealed class AdvancedHuntingPreferences
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static readonly string FilePath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "advanced-hunting-prefs.json");

    public AdvancedHuntingEnvironment Environment { get; set; } = AdvancedHuntingEnvironment.Commercial;
    public string? TenantId { get; set; }
    public string? CustomClientId { get; set; }
    public bool UseLegacyEndpoint { get; set; }
    public string? AuthPath { get; set; }
    public int LookbackDays { get; set; } = 30;
    public int RowLimit { get; set; } = 5000;
    public string? CustomPolicyDir { get; set; }
    public bool RecursivePolicyScan { get; set; } = true;
    public bool HideMicrosoftSigned { get; set; }
    public double DrawerWidth { get; set; } = 540;
    public string? ExportPolicyTemplate { get; set; }
    public bool AutoCompileCip { get; set; }
    public bool IsActionPlanExpanded { get; set; } = true;
    public bool ExcludePolicyRulesFromKql { get; set; }
    public bool IncludeVendorProductFilter { get; set; }
    public bool ExcludeVendorProductFilter { get; set; }
    public List<string>? SelectedPublisherNames { get; set; }
    public List<string>? SelectedProductNames { get; set; }
    public List<string>? RuleLevelOrder { get; set; }
    public Dictionary<string, List<DataGridColumnState>> GridColumnLayouts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static AdvancedHuntingPreferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var prefs = JsonSerializer.Deserialize<AdvancedHuntingPreferences>(File.ReadAllText(FilePath), JsonOpts);
                if (prefs != null)
                {
                    prefs.GridColumnLayouts = new Dictionary<string, List<DataGridColumnState>>(
                        prefs.GridColumnLayouts ?? new(), StringComparer.OrdinalIgnoreCase);
                    return prefs;
                }
            }
        }
        catch
        {
            // A damaged file falls back to the defaults.
        }
        return new AdvancedHuntingPreferences();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch
        {
            // Preferences are best effort; a read-only profile must not break the page.
        }
    }
}
