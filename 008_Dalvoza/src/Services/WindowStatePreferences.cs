/*
 * Keeps the shell window's size, position and maximized flag in a JSON file under the user's local
 * application data, read by Load and rewritten by Save. Both fail quietly: on a missing, empty or
 * unreadable file, Load returns a zero-sized instance whose HasSize is false, so
 * WindowStateManager falls back to its default geometry.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvoza.Services
{
    /// <summary>
    /// Persists the shell window geometry between launches.
    /// </summary>
    public sealed class WindowStatePreferences
    {
        /// <summary>
        /// Shared floor for HasSize and for WindowStateManager's clamp and capture checks; e.g. a
        /// saved 1600x1000 clamped to a 1280x720 work area still passes, while a width of 800 does
        /// not.
        /// </summary>
        public const double MinimumWidth = 900;
        public const double MinimumHeight = 600;

        public double Width { get; set; }
        public double Height { get; set; }
        public double Left { get; set; }
        public double Top { get; set; }
        public bool IsMaximized { get; set; }

        /// <summary>
        /// Derived from Width and Height, so it is left out of the JSON.
        /// </summary>
        [JsonIgnore]
        public bool HasSize => Width >= MinimumWidth && Height >= MinimumHeight;

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalvoza",
            "window-state.json");

        public static WindowStatePreferences Load()
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<WindowStatePreferences>(File.ReadAllText(FilePath)) ?? new WindowStatePreferences()
                    : new WindowStatePreferences();
            }
            catch
            {
                return new WindowStatePreferences();
            }
        }

        /// <summary>
        /// Persists the current geometry.
        /// </summary>
        public void Save()
        {
            try
            {
                string directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // Window geometry is cosmetic; never block shutdown over it.
            }
        }
    }
}
