/*
 * Persists a short list of pinned prompt strings as an indented JSON array in one per-user file,
 * passing it through Clean on both load and save. Read and write failures never reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace Dalvoza.Services;

/// <summary>User-curated fleet query snippets, persisted in %LOCALAPPDATA%\Dalvoza so pinning
/// survives restarts (not tied to any data folder).</summary>
public static class PinnedPromptStore
{
    public const int MaxPinned = 12;
    public const int MaxLength = 300;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza");

    private static string FilePath => Path.Combine(DirectoryPath, "pinned-prompts.json");

    public static IReadOnlyList<string> Load()
    {
        try
        {
            // A missing file, unreadable JSON or a null array all yield an empty list.
            if (!File.Exists(FilePath)) return Array.Empty<string>();
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath), JsonOpts);
            return list is null ? Array.Empty<string>() : Clean(list);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public static void Save(IEnumerable<string> prompts)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Clean(prompts), JsonOpts));
        }
        catch
        {
            /* preference persistence is best-effort */
        }
    }

    /// <summary>
    /// Blanks are dropped, the rest trimmed and cut to MaxLength before case-insensitive
    /// deduplication keeps the first occurrence, then the first MaxPinned survive; [" Foo ", "foo",
    /// ""] becomes ["Foo"].
    /// </summary>
    public static List<string> Clean(IEnumerable<string> prompts) =>
        (prompts ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Select(p => p.Length > MaxLength ? p[..MaxLength] : p)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxPinned)
            .ToList();
}
