/*
 * Keeps non-secret SharePoint decision-store profiles in one JSON file, keyed case-insensitively
 * by cloud and tenant. Load reads the whole file on every call and returns the stored profile or a
 * fresh one. Save reads the file, replaces one entry and writes the whole model back. Read and
 * Save share one static lock, so concurrent saves in this process cannot drop each other's
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Dalvoza.Decisions.SharePoint;

namespace Dalvoza.Services;

/// <summary>Per-user, non-secret SharePoint decision-store settings, one profile
/// per cloud and tenant.</summary>
public static class SharePointDecisionStoreSettingsStore
{
    private sealed class FileModel
    {
        public int Version { get; set; } = 1;
        public Dictionary<string, SharePointDecisionStoreSettings> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>When true, Save returns without touching the user's real
    /// <c>SharePointDecisionStore.json</c>.</summary>
    public static bool SuppressPersistence { get; set; }

    public static string FilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalvoza", "SharePointDecisionStore.json");

    public static SharePointDecisionStoreSettings Load(string cloud, string tenantId)
    {
        var key = SharePointDecisionStoreSettings.KeyFor(cloud, tenantId);
        if (Read().Profiles.TryGetValue(key, out var settings))
        {
            // The lookup ignores case, so the stored copy may hold other casing; the caller's
            // cloud and tenant are written over it.
            settings.CloudEnvironment = cloud;
            settings.TenantId = tenantId;
            return settings;
        }
        return new() { CloudEnvironment = cloud, TenantId = tenantId };
    }

    public static void Save(SharePointDecisionStoreSettings settings)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        if (SuppressPersistence) return;
        // The tenant must parse as a Guid. Suppressed saves return before this check, so they
        // never throw here.
        if (!Guid.TryParse(settings.TenantId, out _)) throw new InvalidOperationException("A SharePoint decision store profile must be bound to a tenant ID.");
        lock (Gate)
        {
            var model = Read();
            model.Profiles[SharePointDecisionStoreSettings.KeyFor(settings.CloudEnvironment, settings.TenantId)] = settings;
            var folder = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            // An 8-character random suffix keeps each write's temp file distinct, and the move
            // replaces the target whole.
            var temp = $"{FilePath}.{Guid.NewGuid().ToString("N")[..8]}.tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(model, JsonOptions));
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    private static FileModel Read()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FilePath)) return new();
                var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(FilePath), JsonOptions) ?? new();
                // Rebuilt so keys compare case-insensitively, whatever dictionary deserialization
                // produced.
                model.Profiles = new(model.Profiles, StringComparer.OrdinalIgnoreCase);
                return model;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // A damaged file reads as empty, so the next Save rewrites it holding only the
                // profile being saved.
                return new();
            }
        }
    }
}
