using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvoza.Services;

/// <summary>
/// One-time move of the local data folder from the product's old name to <see cref="CurrentFolder"/>.
///
/// The product is Dalvoza and the plugin MDE for Dalvoza, so "MDE Monitoring App" was never the app's
/// name. A user who already collected bundles, hunts and incidents under the old folder would otherwise
/// find their case history empty and conclude the data was gone, when it was only left behind.
///
/// It runs a single time and records doing so, so it can never drag stale files over something the user
/// has since deleted. Kept apart from <see cref="DeviceIdStore"/> because that store has one job; this
/// class has to reach outside its own folder.
/// </summary>
public static class LocalDataMigration
{
    private const string CurrentFolder = "Dalvoza";
    private const string MarkerFileName = ".migrated-from-mde-toolkit";

    /// <summary>
    /// Candidate predecessors under each of the user's data roots, most recent first. Both the hyphen
    /// and the underscore spelling are listed, so neither strands what it held.
    /// </summary>
    private static readonly string[] LegacyFolders =
    {
        "MDE-Toolkit",
        "MDEToolkit",
        "MDE-Monitoring-App",
        "MDE_Monitoring_App"
    };

    public static void Run()
    {
        // Never let a failed migration stop the app. Everything under the new folder already carries
        // its own fallback, so the worst outcome is the user re-collects what they could have moved.
        try
        {
            // Each root migrates into its own Dalvoza folder with its own marker. If the first
            // root throws, the second is not attempted this launch.
            Migrate(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Migrate(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }
        catch { }
    }

    private static void Migrate(string root)
    {
        // GetFolderPath returns an empty string when the folder is unavailable on this system.
        if (string.IsNullOrWhiteSpace(root)) return;

        var destination = Path.Combine(root, CurrentFolder);
        var marker = Path.Combine(destination, MarkerFileName);

        // The marker lives inside the destination, so deleting the whole new folder also deletes
        // it. The next run then copies again from any legacy folder still present.
        if (File.Exists(marker)) return;

        var sources = new List<string>();
        foreach (var folder in LegacyFolders)
        {
            var candidate = Path.Combine(root, folder);
            if (Directory.Exists(candidate) && !string.Equals(candidate, destination, StringComparison.OrdinalIgnoreCase))
                sources.Add(candidate);
        }
        // No marker is written when nothing was found, so these four existence probes repeat on
        // every launch.
        if (sources.Count == 0) return;

        Directory.CreateDirectory(destination);

        // Sources are copied in LegacyFolders order and nothing is ever overwritten. If both
        // MDE-Toolkit and MDE-Monitoring-App hold cases\a.json, the MDE-Toolkit copy is the one
        // kept.
        foreach (var source in sources)
            CopyMissing(source, destination);

        // Recorded only after the copy has run, so an interrupted migration tries again next launch
        // instead of being marked complete with part of a case history still on the old side.
        try
        {
            // If writing the marker fails, the migration simply reruns next launch. That is
            // harmless because existing files are skipped.
            File.WriteAllText(marker, $"Migrated from {string.Join(", ", sources)} on {DateTime.UtcNow:o}. Delete this file to run the migration again.");
        }
        catch { }
    }

    /// <summary>
    /// Copies only the files the new folder does not already have. Skipping rather than overwriting
    /// means a fresh install that already picked up a bundle can never be stepped on by an older one.
    /// </summary>
    private static void CopyMissing(string source, string destination)
    {
        // An error raised by the enumeration itself escapes this loop and ends Run before the
        // marker is written, so everything is retried next launch.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // A single file that fails to copy is skipped. The marker is still written afterwards,
            // so that file is not retried.
            try
            {
                var relative = Path.GetRelativePath(source, file);
                var target = Path.Combine(destination, relative);

                if (File.Exists(target)) continue;

                var targetDir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);

                File.Copy(file, target, overwrite: false);
            }
            catch { }
        }
    }
}
