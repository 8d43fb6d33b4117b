/*
 * Fills PlatformVersion and EngineVersion from the bundle's FileVersions.txt when they are still
 * blank. It prefers the MsMpEng.exe version, then a version cut from a Platform folder path, then
 * the MpCmdRun.exe version, and writes the chosen value into both fields. A missing file entry, a
 * null extract root, a missing file or any read or parse error leaves the result unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalvoza.Services
{
    public sealed partial class MpSupportBundleService
    {
        private void TryParsePlatformFromFileVersions(MpSupportAnalysisResult result)
        {
            static string NormalizePlatformVersion(string raw)
            {
                // Drops a trailing "-N" build suffix: "4.18.24090.11-0" becomes "4.18.24090.11";
                // input that does not fit the pattern is returned unchanged.
                var m = Regex.Match(raw, @"^(?<core>[0-9\.]+)(?:-\d+)?$");
                return m.Success ? m.Groups["core"].Value : raw;
            }

            // Takes the first listed file whose relative path ends with the name, compared
            // case-insensitively.
            var fileVer = result.Files.FirstOrDefault(f => f.RelativePath.EndsWith("FileVersions.txt", StringComparison.OrdinalIgnoreCase));
            if (fileVer == null || result.ExtractedRootPath == null)
                return;
            var full = Path.Combine(result.ExtractedRootPath, fileVer.RelativePath);
            if (!File.Exists(full))
                return;
            try
            {
                var lines = File.ReadAllLines(full);
                // Pull from the first line that contains the Platform folder
                var msmpLine = lines.FirstOrDefault(l => l.IndexOf(@"\Platform\", StringComparison.OrdinalIgnoreCase) >= 0);
                string? platformVersion = null;
                if (msmpLine != null)
                {
                    // The folder name must carry the "-N" suffix; "\Platform\4.18.24090.11-0\"
                    // captures "4.18.24090.11-0", while a folder without a dash-number yields no
                    // platform version.
                    var m = Regex.Match(msmpLine, @"Platform\\(?<ver>[0-9\.]+\-\d+)", RegexOptions.IgnoreCase);
                    if (m.Success) platformVersion = NormalizePlatformVersion(m.Groups["ver"].Value);
                }
                // Engine version lines: MpCmdRun.exe / MsMpEng.exe with X.Y.Z.W
                string? engineVersion = null;
                string? mpCmd = null;
                foreach (var l in lines)
                {
                    // The line must begin with the executable name; spaces around the colon are
                    // allowed, so "MsMpEng.exe : 1.1.24090.11" gives "1.1.24090.11".
                    if (engineVersion == null && l.StartsWith("MsMpEng.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        var m = Regex.Match(l, @"MsMpEng\.exe\s*:\s*(?<v>[0-9\.]+)");
                        if (m.Success)
                            engineVersion = m.Groups["v"].Value.Trim();
                    }
                    if (mpCmd == null && l.StartsWith("MpCmdRun.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        var m = Regex.Match(l, @"MpCmdRun\.exe\s*:\s*(?<v>[0-9\.]+)");
                        if (m.Success)
                            mpCmd = m.Groups["v"].Value.Trim();
                    }
                    // Stops scanning once both versions are found; only the first matching line of
                    // each kind counts.
                    if (engineVersion != null && mpCmd != null)
                        break;
                }
                // Fallback chain: MsMpEng version -> platformVersion (already normalized) -> MpCmdRun
                var chosenPlatform = engineVersion ?? platformVersion ?? mpCmd;
                if (!string.IsNullOrWhiteSpace(chosenPlatform))
                {
                    // Only blank fields are filled, so values set earlier by other parsers take
                    // precedence.
                    if (string.IsNullOrWhiteSpace(result.PlatformVersion))
                        result.PlatformVersion = chosenPlatform;
                    if (string.IsNullOrWhiteSpace(result.EngineVersion))
                        result.EngineVersion = chosenPlatform; // normalized platform usually matches engine build
                }
            }
            catch
            {
                // best effort
            }
        }
    }
}
