using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Records what the agent asked its language model and what it got back, so answer quality can be
/// measured instead of guessed at.
///
/// Off unless <see cref="EnableVariable"/> is set, because prompts carry operational data - device
/// names, file paths, telemetry - that has no business sitting in a plain text file by default.
/// </summary>
public static class AiTrace
{
    public const string EnableVariable = "DALVOZA_AI_TRACE";

    private static readonly object Gate = new();

    public static bool Enabled
    {
        get
        {
            // Read on every call, so setting or clearing the variable takes effect without a
            // restart; only "1" or "true" in any case enables it.
            var value = Environment.GetEnvironmentVariable(EnableVariable);
            return !string.IsNullOrWhiteSpace(value)
                && (value.Equals("1", StringComparison.Ordinal) || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }

    public static string Directory
        => Environment.GetEnvironmentVariable("DALVOZA_AI_TRACE_DIR")
           ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalvoza", "ai-trace");

    /// <summary>
    /// One file per UTC day; the name is recomputed on each write, so entries after midnight UTC go
    /// to the next file.
    /// </summary>
    public static string CurrentFile => Path.Combine(Directory, $"{DateTime.UtcNow:yyyyMMdd}.jsonl");

    /// <summary>
    /// Wraps a single model call. The call itself always runs - tracing never changes behaviour, and
    /// a failure to write the trace must not turn into a failure of the analysis.
    /// </summary>
    public static async Task<string> RecordAsync(
        string stage,
        string question,
        IReadOnlyList<(string Role, string Content)> messages,
        Func<CancellationToken, Task<string>> send,
        CancellationToken ct = default)
    {
        if (!Enabled)
            return await send(ct).ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();
        string? reply = null;
        string? error = null;

        try
        {
            reply = await send(ct).ConfigureAwait(false);
            return reply;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // The exception is rethrown after its message is captured, so tracing never swallows a
            // failure.
            throw;
        }
        finally
        {
            stopwatch.Stop();
            // Runs on both success and failure, recording reply or error with the elapsed time.
            Write(new
            {
                timestampUtc = DateTime.UtcNow.ToString("o"),
                stage,
                question,
                elapsedMs = (long)stopwatch.Elapsed.TotalMilliseconds,
                messages = SelectMessages(messages),
                reply,
                error,
            });
        }
    }

    /// <summary>Records a decision that has no model call attached - a plan fallback, say.</summary>
    public static void Note(string stage, string question, object detail)
    {
        if (!Enabled)
            return;

        Write(new
        {
            timestampUtc = DateTime.UtcNow.ToString("o"),
            stage,
            question,
            detail,
        });
    }

    private static object[] SelectMessages(IReadOnlyList<(string Role, string Content)> messages)
    {
        var selected = new object[messages.Count];
        for (var i = 0; i < messages.Count; i++)
            selected[i] = new { role = messages[i].Role, content = messages[i].Content };
        return selected;
    }

    private static void Write(object entry)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var line = JsonSerializer.Serialize(entry);

            // The lock serialises appends from concurrent calls so JSON lines do not interleave in
            // the file.
            lock (Gate)
            {
                File.AppendAllText(CurrentFile, line + Environment.NewLine);
            }
        }
        catch
        {
            // A broken trace must never break the analysis it is observing.
        }
    }
}
