/*
 * Persists the user's export options as indented JSON in
 * ApplicationData\Dalvoza\export-prefs.json, writing enums by name. Load deserializes the file and
 * runs Migrate to bring pre-version-1 data up to schema 1. It falls back to ExportOptions.Default
 * when the file is missing, deserializes to null, or any step throws. Save stamps version 1 and
 * writes the file, ignoring failures.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvoza.Models;

namespace Dalvoza.Services
{
    public static class ExportPreferencesStore
    {
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        static ExportPreferencesStore()
        {
            // The converter is added in the static constructor, before any serializer call uses
            // these options, because JsonSerializerOptions cannot be modified once it has been
            // used.
            JsonOpts.Converters.Add(new JsonStringEnumConverter());
        }

        private static string DirectoryPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalvoza");

        private static string FilePath =>
            Path.Combine(DirectoryPath, "export-prefs.json");

        /// <summary>
        /// Describes one upgrade: if a stored selection contains every flag in SectionsBefore, the
        /// flags in SectionsAdded are switched on as well.
        /// </summary>
        private readonly record struct SectionMigration(int ToVersion, ExportSections SectionsBefore, ExportSections SectionsAdded);

        private static readonly SectionMigration[] Migrations =
        [
            new SectionMigration(1,
                SectionsBefore: ExportSections.Dashboard | ExportSections.SystemInfo
                    | ExportSections.DefenderStatus | ExportSections.DeviceGuard
                    | ExportSections.AppControlStatus | ExportSections.IntuneEnrollment
                    | ExportSections.FirewallProfiles | ExportSections.DeviceControlPolicy
                    | ExportSections.WfpFilters | ExportSections.CollectionNotes
                    | ExportSections.FirewallEvents | ExportSections.DeviceControlEvents
                    | ExportSections.AppControlEvents | ExportSections.DefenderPolicies
                    | ExportSections.DefenderLogs | ExportSections.WdacPolicies
                    | ExportSections.AdvancedHunting | ExportSections.FleetImpact
                    | ExportSections.ImpactScanner,
                SectionsAdded:  ExportSections.Storage),
        ];

        public static ExportOptions Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return ExportOptions.Default;

                var json    = File.ReadAllText(FilePath);
                var options = JsonSerializer.Deserialize<ExportOptions>(json, JsonOpts);
                if (options == null) return ExportOptions.Default;

                Migrate(options);
                return options;
            }
            catch
            {
                return ExportOptions.Default;
            }
        }

        private static void Migrate(ExportOptions opts)
        {
            if (opts.SchemaVersion >= 1) return;

            foreach (var migration in Migrations)
            {
                // Only selections that include the whole earlier set gain the new section. A user
                // who had everything selected also gets Storage, while one who had cleared
                // FleetImpact keeps that choice unchanged.
                if (opts.SchemaVersion < migration.ToVersion &&
                    (opts.Sections & migration.SectionsBefore) == migration.SectionsBefore)
                {
                    opts.Sections |= migration.SectionsAdded;
                }
            }

            // The version is set after the loop, so a migrated file that is saved again skips this
            // step on later loads.
            opts.SchemaVersion = 1;
        }

        public static void Save(ExportOptions options)
        {
            if (options == null) return;
            // Every saved file is marked as schema 1, so Load never migrates it.
            options.SchemaVersion = 1;

            try
            {
                Directory.CreateDirectory(DirectoryPath);
                var json = JsonSerializer.Serialize(options, JsonOpts);
                File.WriteAllText(FilePath, json);
            }
            catch
            {
                // Best-effort persistence — don't break UX over a failed pref write.
            }
        }
    }
}
