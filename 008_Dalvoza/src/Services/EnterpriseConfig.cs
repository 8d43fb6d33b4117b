/*
 * Holds device-level policy settings as a fixed set of init-only properties and builds them from a
 * policy source opened through PolicyKey. Load reads each value by name through typed helpers,
 * then applies fallbacks and clamps. The helpers trim strings, turn blanks into null, and parse
 * numbers from either integer or text values. An empty source or any exception yields an instance
 * with all defaults. GetDiagnosticSummary renders the resulting values as text lines for support
 * logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Dalvoza.Services;

/// <summary>
/// Properties are init-only, so an instance cannot change after Load builds it. The property
/// initializers supply the values used whenever a setting is absent.
/// </summary>
public sealed class EnterpriseConfig
{
    // ── Defaults ──

    public string CacheFolder { get; init; } = DefaultCacheFolder;
    public string? DeviceTag { get; init; }
    public string? OrgUnit { get; init; }
    public string? EnvironmentLabel { get; init; }

    /// <summary>
    /// These four flags default to false, and Load turns one on only when its value reads as a
    /// nonzero number.
    /// </summary>
    public bool DisableExportButtons { get; init; }
    public bool DisableRemoteTarget { get; init; }
    public bool ForceReadOnlyMode { get; init; }
    public bool DisablePsExecDownload { get; init; }

    // ASR → Defender Exclusions policy knobs. All have safe defaults so the
    // GUI works without admin configuration.
    public bool AsrAllowPermanentExclusions { get; init; } = true;
    public bool AsrAllowTemporaryExclusions { get; init; } = true;
    public int AsrExclusionMaxHours { get; init; } = 0;             // 0 = no cap
    /// <summary>
    /// Kept as raw trimmed text and not parsed here; a blank value appears as "(built-in)" in the
    /// diagnostic summary.
    /// </summary>
    public string? AsrExclusionDurationsHours { get; init; }

    public string LogLevel { get; init; } = "Info";
    public string? LogFilePath { get; init; }
    public int MaxLogSizeMb { get; init; } = 10;

    /// <summary>
    /// A blank or whitespace LogFilePath falls back to the cache folder, e.g.
    /// CommonApplicationData\Dalvoza\cache\service.log.
    /// </summary>
    public string EffectiveLogFilePath =>
        string.IsNullOrWhiteSpace(LogFilePath)
            ? Path.Combine(CacheFolder, "service.log")
            : LogFilePath;

    // ── Load (policy hive only) ──

    /// <summary>
    /// Load enterprise policy from the Intune/GPO policy hive.
    /// Missing key or any exception → safe defaults (consumer mode).
    /// </summary>
    public static EnterpriseConfig Load()
    {
        // One exception from opening the source or from any read discards every value, not just
        // the failing one.
        try
        {
            using var hive = PolicyKey.Open();
            if (hive.IsEmpty)
                return new EnterpriseConfig(); // consumer/dev mode, all defaults

            // Missing or blank strings come back as null, so the ?? fallbacks cover both cases. A
            // negative AsrExclusionMaxHours is raised to 0, so -5 reads as uncapped. MaxLogSizeMb
            // is clamped, so 0 becomes 1 and 2000 becomes 500.
            return new EnterpriseConfig
            {
                CacheFolder                 = ReadString(hive, "CacheFolder") ?? DefaultCacheFolder,
                DeviceTag                   = ReadString(hive, "DeviceTag"),
                OrgUnit                     = ReadString(hive, "OrgUnit"),
                EnvironmentLabel            = ReadString(hive, "Environment"),
                DisableExportButtons        = ReadBool(hive, "DisableExportButtons"),
                DisableRemoteTarget         = ReadBool(hive, "DisableRemoteTarget"),
                DisablePsExecDownload       = ReadBool(hive, "DisablePsExecDownload"),
                ForceReadOnlyMode           = ReadBool(hive, "ForceReadOnlyMode"),
                AsrAllowPermanentExclusions = ReadBool(hive, "AsrAllowPermanentExclusions", defaultTrue: true),
                AsrAllowTemporaryExclusions = ReadBool(hive, "AsrAllowTemporaryExclusions", defaultTrue: true),
                AsrExclusionMaxHours        = Math.Max(0, ReadInt(hive, "AsrExclusionMaxHours", 0)),
                AsrExclusionDurationsHours  = ReadString(hive, "AsrExclusionDurationsHours"),
                LogLevel                    = ReadString(hive, "LogLevel") ?? "Info",
                LogFilePath                 = ReadString(hive, "LogFilePath"),
                MaxLogSizeMb                = Math.Clamp(ReadInt(hive, "MaxLogSizeMb", 10), 1, 500),
            };
        }
        catch
        {
            return new EnterpriseConfig();
        }
    }

    // ── Diagnostic ──

    /// <summary>
    /// Multi-line human-readable source-check for support logs.
    /// </summary>
    public IReadOnlyList<string> GetDiagnosticSummary()
    {
        // Null optional strings print as "(none)" and a zero hour cap prints as "uncapped".
        var lines = new List<string>
        {
            "CacheFolder: "        + CacheFolder,
            "DeviceTag: "          + (DeviceTag ?? "(none)"),
            "OrgUnit: "            + (OrgUnit ?? "(none)"),
            "Environment: "        + (EnvironmentLabel ?? "(none)"),
            $"UI Flags: NoExport={DisableExportButtons} NoRemote={DisableRemoteTarget} ReadOnly={ForceReadOnlyMode}",
            $"ASR Exclusions: Permanent={AsrAllowPermanentExclusions} Temporary={AsrAllowTemporaryExclusions} " +
                $"MaxHours={(AsrExclusionMaxHours > 0 ? AsrExclusionMaxHours.ToString() : "uncapped")} " +
                $"Durations={(string.IsNullOrWhiteSpace(AsrExclusionDurationsHours) ? "(built-in)" : AsrExclusionDurationsHours)}",
            $"LogLevel: {LogLevel}  MaxLog: {MaxLogSizeMb}MB",
        };
        return lines;
    }

    // ── Registry helpers ──

    /// <summary>
    /// Read a REG_DWORD or REG_SZ value as bool from an opened <see cref="PolicyKey"/>.
    /// Returns <paramref name="defaultTrue"/> for any parse failure or missing value.
    /// </summary>
    private static bool ReadBool(PolicyKey key, string name, bool defaultTrue = false)
    {
        // A nonzero integer counts as true. Text counts only if it parses as an integer, so "1"
        // gives true and "0" gives false, while "yes" falls through to the default.
        if (key.GetValue(name) is int i) return i != 0;
        if (key.GetValue(name) is string s && int.TryParse(s, out var p)) return p != 0;
        return defaultTrue;
    }

    private static int ReadInt(PolicyKey key, string name, int defaultValue)
    {
        // Same lookup order as ReadBool, and anything non-numeric such as "ten" yields
        // defaultValue. Range limits are applied in Load, not here.
        if (key.GetValue(name) is int i) return i;
        if (key.GetValue(name) is string s && int.TryParse(s, out var p)) return p;
        return defaultValue;
    }

    private static string? ReadString(PolicyKey key, string name)
    {
        // Whitespace-only text is treated as missing, and other text is trimmed, so "  Prod "
        // becomes "Prod".
        if (key.GetValue(name) is string s && !string.IsNullOrWhiteSpace(s))
            return s.Trim();
        return null;
    }

    /// <summary>
    /// Serves both as the property initializer and as Load's fallback, so a missing value and the
    /// all-default instance use the same machine-wide folder.
    /// </summary>
    private static readonly string DefaultCacheFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Dalvoza", "cache");
}
