using System.IO;
using System.Text.Json;

namespace Dalvoza.Services.Agent;

/// <summary>
/// The operator's choices about Dalvoza AI, persisted per user.
///
/// <para>The watch for changes is a toggle, on by default.</para>
///
/// <para><b>Model reasoning is a preference too, and defaults to OFF.</b> Ask works on an
/// ordinary install with no key, and the operator switches model drafting on once a key is
/// saved.</para>
///
/// <para>The decision still belongs to the operator rather than to a licence flag alone -
/// this is their answers and their key.</para>
/// </summary>
public sealed class DalvozaAiPreferences
{
    /// <summary>
    /// Loaded once per process on first read of Current; after that every caller sees this one
    /// instance, and Save on another instance does not replace it.
    /// </summary>
    private static DalvozaAiPreferences? _current;
    private static readonly object Gate = new();

    // Default ON. The operator can turn it off.
    public bool WatchForChanges { get; set; } = true;

    /// <summary>
    /// Defaults to false so an install with no key does not try to draft with the model.
    /// </summary>
    public bool UseModelReasoning { get; set; }

    public static DalvozaAiPreferences Current
    {
        get
        {
            // The lock makes the first load happen once even if several threads read Current
            // together.
            lock (Gate) return _current ??= Load();
        }
    }

    /// <summary>Whether the surfaces should compose answers with the AI, derived rather than
    /// stored, so a removed key turns this off without an operator action.</summary>
    public static bool ModelReasoningActive
        => AgentPolicy.ModelReasoningAllowed && Current.UseModelReasoning && AiClientFactory.IsConfigured();

    public static bool WatchActive => AgentPolicy.SecurityWatchAllowed && Current.WatchForChanges;

    private static string PathOnDisk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dalvoza", "dalvoza-ai.json");

    /// <summary>
    /// Any missing file, unreadable file or malformed JSON yields the defaults (watch on, model
    /// reasoning off) rather than an exception.
    /// </summary>
    private static DalvozaAiPreferences Load()
    {
        try
        {
            var path = PathOnDisk;
            if (!File.Exists(path)) return new DalvozaAiPreferences();
            // A file holding the JSON literal null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<DalvozaAiPreferences>(File.ReadAllText(path))
                   ?? new DalvozaAiPreferences();
        }
        catch
        {
            return new DalvozaAiPreferences();
        }
    }

    /// <summary>
    /// Writes this instance's values; Current keeps pointing at whatever instance it already holds.
    /// </summary>
    public void Save()
    {
        try
        {
            var path = PathOnDisk;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best effort: a failed preference write must never break the workspace.
        }

        // Raised even when the write failed, so listeners re-read the state on every save attempt.
        AiStateNotifier.Raise();
    }
}
