using System.IO;
using System.Text.Json;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>Defines a single Microsoft Defender preference DalvoZa checks, sourced from learn.microsoft.com.</summary>
public sealed record ProtectionDefinition
{
    /// <summary>Internal scoring ID.</summary>
    public string Id { get; init; } = "";

    /// <summary>UI category (for example AI Agent Protection).</summary>
    public string Category { get; init; } = "";

    /// <summary>Display name of the protection feature.</summary>
    public string Name { get; init; } = "";

    /// <summary>Description of what the protection does.</summary>
    public string Description { get; init; } = "";

    /// <summary>MpPreference property name to evaluate.</summary>
    public string Preference { get; init; } = "";

    /// <summary>Synonyms and natural-language phrases for this protection.</summary>
    public string[] Keywords { get; init; } = Array.Empty<string>();

    /// <summary>Maximum points this control is worth.</summary>
    public int MaxPoints { get; init; } = 5;

    /// <summary>Priority rating: High, Medium or Low.</summary>
    public string Priority { get; init; } = "Medium";

    /// <summary>PowerShell remediation command.</summary>
    public string Remediation { get; init; } = "";

    /// <summary>Microsoft Learn URL.</summary>
    public string LearnMoreUrl { get; init; } = "";

    /// <summary>Preference value meaning Block.</summary>
    public int BlockValue { get; init; } = 1;

    /// <summary>Preference value meaning Audit (detect but do not block).</summary>
    public int AuditValue { get; init; } = 2;

    /// <summary>Preference value meaning Off.</summary>
    public int OffValue { get; init; } = 0;

    /// <summary>Shown when the installed Defender platform does not expose the property.</summary>
    public string MissingNote { get; init; } = "";
}

/// <summary>One displayed protection with its current state.</summary>
public sealed record ProtectionRow(string Name, string State, string Tooltip);

/// <summary>
/// Loads the Defender protections DalvoZa checks and evaluates their values.
/// </summary>
public static class DefenderProtectionCatalog
{
    /// <summary>Override file. A shipped or user-provided JSON array adds or replaces entries without a recompile.</summary>
    public const string OverrideFileName = "protections.json";

    public static IReadOnlyList<ProtectionDefinition> Load(params string[] overrideFolders)
    {
        // Built-in Ids must be unique, ignoring case, or ToDictionary throws before any override
        // is read.
        var byId = Builtin.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);

        // Folders are read in order and a later file wins for the same Id. By default the
        // CommonApplicationData copy overrides the one beside the executable.
        foreach (var folder in overrideFolders.Length > 0 ? overrideFolders : new[] { AppContext.BaseDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza") })
        {
            var path = Path.Combine(folder, OverrideFileName);
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                var json = File.ReadAllText(path);
                // A file holding only JSON null yields an empty list. Comments and trailing commas
                // are accepted, and property names match regardless of case.
                var items = JsonSerializer.Deserialize<List<ProtectionDefinition>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                }) ?? new List<ProtectionDefinition>();
                foreach (var item in items)
                {
                    // Entries without an Id or Preference, or with a property name that fails the
                    // character check, are skipped silently while the rest of the file still
                    // applies.
                    if (!string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.Preference) && IsSafePropertyName(item.Preference))
                    {
                        // A matching Id replaces the whole definition. Properties the file leaves
                        // out take the record defaults (MaxPoints 5, BlockValue 1, AuditValue 2),
                        // not the built-in entry's values.
                        byId[item.Id] = item;
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // A bad override file must never break the scan; built-ins remain.
            }
        }

        return byId.Values.ToList();
    }

    /// <summary>Builds one display row per protection from the matching control in the report.</summary>
    public static IReadOnlyList<ProtectionRow> Rows(SecurityScoreReport report, IReadOnlyList<ProtectionDefinition> definitions)
    {
        var rows = new List<ProtectionRow>();
        foreach (var def in definitions)
        {
            // Controls are matched by Id without regard to case. A definition with no matching
            // control in the report produces no row.
            var control = report.Controls.FirstOrDefault(c => string.Equals(c.Id, def.Id, StringComparison.OrdinalIgnoreCase));
            if (control is null)
            {
                continue;
            }

            // These labels mirror the statuses Evaluate assigns: block, audit, off and not
            // reported.
            string state = control.Status switch
            {
                SecurityControlStatus.FullyImplemented => "On (block)",
                SecurityControlStatus.PartiallyImplemented => "Audit",
                SecurityControlStatus.NotImplemented => "Off",
                SecurityControlStatus.NotApplicable => "Not on this platform",
                _ => "Unknown"
            };
            rows.Add(new ProtectionRow(def.Name, state, control.StatusReason));
        }

        return rows;
    }

    /// <summary>Only letters, digits and underscore: no PowerShell injection through a property name.</summary>
    public static bool IsSafePropertyName(string name)
    {
        // Accepts 1 to 64 ASCII characters only, so non-ASCII letters and digits are refused.
        return name.Length is > 0 and <= 64 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    }

    /// <summary>Maps a preference value onto a control: Audit gives half points and is flagged partial so it is a finding on its own.</summary>
    public static SecurityControl Evaluate(ProtectionDefinition def, int? value)
    {
        // The priority text is matched without regard to case. Empty or unrecognised text falls
        // back to Medium.
        var priority = Enum.TryParse<SecurityControlPriority>(def.Priority, true, out var parsed) ? parsed : SecurityControlPriority.Medium;

        var baseControl = new SecurityControl
        {
            Id = def.Id,
            Category = def.Category,
            Name = def.Name,
            Description = def.Description,
            MaxPoints = def.MaxPoints,
            RemediationAction = def.Remediation,
            LearnMoreUrl = def.LearnMoreUrl,
            Priority = priority
        };

        // Null means the platform does not report the property. The control is NotApplicable and
        // earns no points.
        if (value is null)
        {
            return baseControl with
            {
                Status = SecurityControlStatus.NotApplicable,
                StatusReason = string.IsNullOrWhiteSpace(def.MissingNote) ? "This Defender platform does not report " + def.Preference + "." : def.MissingNote
            };
        }

        // Block is tested before Audit, so if an override sets BlockValue and AuditValue to the
        // same number, that value scores as block.
        if (value == def.BlockValue)
        {
            return baseControl with { CurrentPoints = def.MaxPoints, Status = SecurityControlStatus.FullyImplemented, StatusReason = def.Name + " is on (block mode)" };
        }

        if (value == def.AuditValue)
        {
            // Rounds half points up, so 5 gives 3, 10 gives 5 and 1 gives 1. Audit never scores
            // zero while MaxPoints is positive.
            return baseControl with
            {
                CurrentPoints = (def.MaxPoints + 1) / 2,
                Status = SecurityControlStatus.PartiallyImplemented,
                StatusReason = def.Name + " is in audit mode: it detects and reports but does not block"
            };
        }

        // Every reported value that is neither BlockValue nor AuditValue lands here with no
        // points, including values the definition never names.
        return baseControl with { Status = SecurityControlStatus.NotImplemented, StatusReason = def.Name + " is off" };
    }

    /// <summary>Built-in protections documented on learn.microsoft.com.</summary>
    public static IReadOnlyList<ProtectionDefinition> Builtin { get; } = new[]
    {
        new ProtectionDefinition
        {
            Id = "ai_agent_events",
            Category = "AI Agent Protection",
            Name = "AI agent runtime protection (agent events)",
            Description = "Detects prompt injection in AI agents that expose vendor event interfaces, such as Claude Code, Codex CLI and GitHub Copilot CLI, and can block the action before it runs (Preview)",
            Preference = "AiAgentProtection",
            Keywords = new[] { "ai agent", "agent runtime", "prompt injection", "runtime protection", "agent protection" },
            MaxPoints = 10,
            Priority = "High",
            Remediation = "Set-MpPreference -AiAgentProtection Audit   (then Block once the alerts look right)",
            LearnMoreUrl = "https://learn.microsoft.com/en-us/defender-endpoint/configure-ai-agent-runtime-protection",
            MissingNote = "This Defender platform does not have AI agent runtime protection yet. Update the antimalware platform (Beta Channel during the preview)."
        },
        new ProtectionDefinition
        {
            Id = "ai_agent_network",
            Category = "AI Agent Protection",
            Name = "AI agent runtime protection (network inspection)",
            Description = "Inspects agent-to-LLM traffic for prompt injection, for agents that expose no event interface (Preview)",
            Preference = "AiAgentNetworkInspection",
            Keywords = new[] { "agent network inspection", "network inspection", "agent-to-llm" },
            MaxPoints = 5,
            Priority = "Medium",
            Remediation = "Set-MpPreference -AiAgentNetworkInspection Audit   (then Block once the alerts look right)",
            LearnMoreUrl = "https://learn.microsoft.com/en-us/defender-endpoint/configure-ai-agent-runtime-protection",
            MissingNote = "This Defender platform does not have AI agent network inspection yet. Update the antimalware platform (Beta Channel during the preview)."
        }
    };
}
