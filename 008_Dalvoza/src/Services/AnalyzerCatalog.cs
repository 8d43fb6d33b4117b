using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvoza.Services;

/// <summary>
/// Human-readable context for the device analyzers -- ASR rules (by rule GUID), App Control for
/// Business actions (by action type), Device Control actions (by action type), Network Protection
/// condition names (by raw name), Microsoft Defender quick-scan findings
/// (by the raw detection MpCommandRun emits), and the M-IS hardening registry items (by a
/// stable id). GUID/type
/// keys are normalised case-insensitively. <see cref="RemediationBlock"/> surfaces the platform's
/// own remediation context: a PowerShell command and a mode-aware hint (Intune / GPO) -- no SCCM.
///
/// <see cref="Instance"/> loads each catalog from a same-named file in the override directory
/// (the policy value AnalyzerCatalogPath, else %ProgramData%\Dalvoza\AnalyzerCatalogs) and
/// falls back to the embedded defaults from Resources/AnalyzerCatalogs/*.json.
/// </summary>
public sealed class AnalyzerCatalog
{
    private const string CatalogPathValueName = "AnalyzerCatalogPath";

    /// <summary>
    /// Built lazily once per process, so override files edited after the first access are not
    /// picked up until restart.
    /// </summary>
    private static readonly Lazy<AnalyzerCatalog> _instance = new(Load);
    public static AnalyzerCatalog Instance => _instance.Value;

    public AsrCatalog Asr { get; }
    public ActionCatalog AppControl { get; }
    public ActionCatalog DeviceControl { get; }
    public ActionCatalog NetworkProtection { get; }
    /// <summary>Microsoft Defender quick-scan findings, keyed by the raw detection name MpCommandRun emits.</summary>
    public ActionCatalog Av { get; }
    /// <summary>M-IS / Microsoft security-baseline hardening items, keyed by a stable id.</summary>
    public SecureConfigCatalog SecureConfig { get; }

    private AnalyzerCatalog(AsrCatalog asr, ActionCatalog appControl,
        ActionCatalog deviceControl, ActionCatalog networkProtection, ActionCatalog av,
        SecureConfigCatalog secureConfig)
    {
        Asr = asr;
        AppControl = appControl;
        DeviceControl = deviceControl;
        NetworkProtection = networkProtection;
        Av = av;
        SecureConfig = secureConfig;
    }

    private static AnalyzerCatalog Load()
    {
        // The directory is resolved once and shared by every catalog file. Files missing from it
        // fall back to the embedded defaults one file at a time.
        var overrideDir = ReadOverrideDirectory();
        return new AnalyzerCatalog(
            LoadJson<AsrCatalog>("AsrRules.json", overrideDir) ?? new AsrCatalog(),
            LoadJson<ActionCatalog>("AppControlActions.json", overrideDir) ?? new ActionCatalog(),
            LoadJson<ActionCatalog>("DeviceControlActions.json", overrideDir) ?? new ActionCatalog(),
            LoadJson<ActionCatalog>("NetworkProtectionActions.json", overrideDir) ?? new ActionCatalog(),
            LoadJson<ActionCatalog>("AvActions.json", overrideDir) ?? new ActionCatalog(),
            LoadJson<SecureConfigCatalog>("SecureConfigItems.json", overrideDir) ?? new SecureConfigCatalog());
    }

    private static string? ReadOverrideDirectory()
    {
        try
        {
            using var key = PolicyKey.Open();
            const string valueName = CatalogPathValueName;
            // The policy path wins only if it currently exists. A configured but unreachable path
            // silently falls through to the ProgramData default.
            if (key.GetValue(valueName) is string raw && !string.IsNullOrWhiteSpace(raw) && Directory.Exists(raw))
                return raw;
        }
        catch { }
        try
        {
            // The folder is built under CommonApplicationData as Dalvoza\AnalyzerCatalogs.
            var wolDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Dalvoza", "AnalyzerCatalogs");
            if (Directory.Exists(wolDir)) return wolDir;
        }
        catch { }
        return null;
    }

    /// <summary>An override file, when present and parseable, fully replaces the embedded
    /// default (files are snapshots, not per-entry patches). A missing or corrupt override
    /// falls back to the embedded defaults rather than failing analysis.</summary>
    private static T? LoadJson<T>(string fileName, string? overrideDir) where T : class, new()
    {
        // Comments and trailing commas are accepted so that hand-edited override files still
        // parse.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        if (!string.IsNullOrEmpty(overrideDir))
        {
            var overridePath = Path.Combine(overrideDir, fileName);
            if (File.Exists(overridePath))
            {
                try
                {
                    var parsed = JsonSerializer.Deserialize<T>(File.ReadAllText(overridePath), options);
                    // A file that deserialises to JSON null is treated like a corrupt one and
                    // falls through to the embedded resource.
                    if (parsed is not null) return parsed;
                }
                catch { }
            }
        }

        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // The manifest name is the default namespace plus the folder path joined with dots.
            // Renaming the folder or namespace makes every lookup return null, which gives empty
            // catalogs.
            var resourceName = $"Dalvoza.Resources.AnalyzerCatalogs.{fileName}";
            using var stream = asm.GetManifestResourceStream(resourceName);
            // A missing resource yields an empty catalog, so lookups return null and callers fall
            // back to minimal labels instead of failing analysis.
            if (stream is null) return new T();
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            return JsonSerializer.Deserialize<T>(json, options) ?? new T();
        }
        catch { return new T(); }
    }

    public sealed class AsrCatalog
    {
        [JsonPropertyName("docsRoot")] public string DocsRoot { get; set; } = "";
        /// <summary>
        /// The case-insensitive comparer is kept for collections assigned while deserialising,
        /// since each assigned collection is copied into a case-insensitive one.
        /// </summary>
        private Dictionary<string, AsrRuleEntry> _rules = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, AsrActionTypeEntry> _actionTypes = new(StringComparer.OrdinalIgnoreCase);
        [JsonPropertyName("rules")] public Dictionary<string, AsrRuleEntry> Rules { get => _rules; set => _rules = IgnoreCase(value); }
        [JsonPropertyName("actionTypes")] public Dictionary<string, AsrActionTypeEntry> ActionTypes { get => _actionTypes; set => _actionTypes = IgnoreCase(value); }

        private static Dictionary<string, TValue> IgnoreCase<TValue>(Dictionary<string, TValue>? source)
        {
            var result = new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);
            if (source is not null)
                foreach (var kv in source) result[kv.Key] = kv.Value;
            return result;
        }

        /// <summary>Rule metadata for a rule GUID (braceless, case-insensitive), or null if unknown.</summary>
        public AsrRuleEntry? RuleForGuid(string? guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            // Surrounding whitespace and braces are stripped, so "{ABC-...}" and "abc-..." can
            // both hit the same entry when the comparer ignores case.
            var key = guid.Trim().Trim('{', '}');
            return Rules.TryGetValue(key, out var rule) ? rule : null;
        }

        /// <summary>Rule metadata for an App Control ASR action type (<c>Asr.*</c>), or null if unknown/not ASR.</summary>
        public AsrRuleEntry? RuleForActionType(string? actionType)
        {
            if (string.IsNullOrEmpty(actionType)) return null;
            // An action type mapped to an empty guid is treated as unknown rather than looked up.
            return ActionTypes.TryGetValue(actionType, out var at) && !string.IsNullOrEmpty(at.Guid)
                ? RuleForGuid(at.Guid)
                : null;
        }

        public string DocsUrl(AsrRuleEntry? rule)
        {
            if (rule is null || string.IsNullOrEmpty(rule.Docs)) return DocsRoot;
            // An absolute docs link is returned as is; a relative one is appended to DocsRoot with
            // no separator inserted. For example, a root of ".../asr/" plus "rule-x" gives
            // ".../asr/rule-x".
            if (rule.Docs.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return rule.Docs;
            return string.IsNullOrEmpty(DocsRoot) ? rule.Docs : DocsRoot + rule.Docs;
        }
    }

    public sealed class AsrRuleEntry
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("category")] public string Category { get; set; } = "";
        [JsonPropertyName("priority")] public string Priority { get; set; } = "medium";
        [JsonPropertyName("impact")] public string? Impact { get; set; }
        [JsonPropertyName("guidance")] public string? Guidance { get; set; }
        [JsonPropertyName("docs")] public string Docs { get; set; } = "";
        [JsonPropertyName("remediation")] public RemediationBlock? Remediation { get; set; }
    }

    public sealed class AsrActionTypeEntry
    {
        [JsonPropertyName("guid")] public string Guid { get; set; } = "";
    }

    public sealed class ActionCatalog
    {
        [JsonPropertyName("docsRoot")] public string DocsRoot { get; set; } = "";
        [JsonPropertyName("actionTypes")] public Dictionary<string, ActionEntry> ActionTypes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Catalog entry for an action type, or null if unknown (caller falls back to a verb-shape label).</summary>
        public ActionEntry? Get(string? actionType)
            => string.IsNullOrEmpty(actionType) ? null : (ActionTypes.TryGetValue(actionType, out var e) ? e : null);

        public string DocsUrl(ActionEntry? entry)
        {
            if (entry is null || string.IsNullOrEmpty(entry.Docs)) return DocsRoot;
            if (entry.Docs.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return entry.Docs;
            return string.IsNullOrEmpty(DocsRoot) ? entry.Docs : DocsRoot + entry.Docs;
        }
    }

    public sealed class ActionEntry
    {
        [JsonPropertyName("friendly")] public string Friendly { get; set; } = "";
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("verdict")] public string Verdict { get; set; } = "info";
        [JsonPropertyName("priority")] public string Priority { get; set; } = "medium";
        [JsonPropertyName("impact")] public string? Impact { get; set; }
        [JsonPropertyName("docs")] public string? Docs { get; set; }
        [JsonPropertyName("remediation")] public RemediationBlock? Remediation { get; set; }
    }

    public sealed class SecureConfigCatalog
    {
        [JsonPropertyName("docsRoot")] public string DocsRoot { get; set; } = "";
        [JsonPropertyName("items")] public Dictionary<string, SecureConfigItem> Items { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Catalog entry for a hardening item id, or null if unknown (caller falls back to a minimal label).</summary>
        public SecureConfigItem? Get(string? id)
            => string.IsNullOrEmpty(id) ? null : (Items.TryGetValue(id, out var e) ? e : null);
    }

    public sealed class SecureConfigItem
    {
        [JsonPropertyName("friendly")] public string Friendly { get; set; } = "";
        [JsonPropertyName("priority")] public string Priority { get; set; } = "medium";
        [JsonPropertyName("impact")] public string? Impact { get; set; }
        [JsonPropertyName("docs")] public string? Docs { get; set; }
        [JsonPropertyName("remediation")] public RemediationBlock? Remediation { get; set; }
        /// <summary>Read-only verification script, safe to run locally to check whether the item is in its recommended state. Nothing is remediated from here.</summary>
        [JsonPropertyName("verifyPowerShell")] public string? VerifyPowerShell { get; set; }
    }

    /// <summary>Mode-aware remediation context. PowerShell + Intune + Group Policy; SCCM intentionally omitted.</summary>
    public sealed class RemediationBlock
    {
        [JsonPropertyName("powershell")] public string? PowerShell { get; set; }
        [JsonPropertyName("intune")] public string? Intune { get; set; }
        [JsonPropertyName("gpo")] public string? Gpo { get; set; }
        [JsonPropertyName("docs")] public string? Docs { get; set; }
    }
}
