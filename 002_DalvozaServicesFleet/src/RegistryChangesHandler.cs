using System.Runtime.Versioning;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The brokered GetRegistryChanges operation. Returns what has drifted since
/// the last full read, keyed off the change hint the watcher raises - the host
/// attaches a hint to every response and to polls, so a waiting portal learns
/// without any channel of its own.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class RegistryChangesHandler : IFleetOperationHandler
{
    private readonly int _resultLimit;

    private RegistryChangesHandler(int resultLimit)
    {
        _resultLimit = resultLimit;
    }

    public string Operation => "GetRegistryChanges";

    public static RegistryChangesHandler Create(int maxResultCharacters) => new(maxResultCharacters);

    public Task<string> ExecuteAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        // Snapshot the hint before reporting. If a change lands mid-read, the next
        // hint sees it, rather than being swallowed by an acknowledge that would
        // race it.
        var hint = FleetChangeHint.Pending;
        // With no watcher, an explicit unavailable result goes out, so the portal can tell a
        // missing watcher from no changes.
        RegistryChangesResult result = RegistryWatcher.Current?.Report() ?? new RegistryChangesResult
        {
            Available = false,
            Elevated = PolicySettingsHandler.IsElevated()
        };
        var encoded = Encode(result, _resultLimit);

        // Only once the answer is written: if encoding throws, the hint stays raised
        // and the next probe retries, instead of the needed full read never happening.
        FleetChangeHint.Acknowledge(hint);
        return encoded;
    }, cancellationToken);

    /// <summary>
    /// Serialises within the cap, dropping the oldest events rather than failing.
    /// "Available": false - elevation, or a watcher that never started - is
    /// reported rather than raised: no watcher may read as no changes.
    /// </summary>
    internal static string Encode(RegistryChangesResult result, int resultLimit)
    {
        // Ninety per cent of the limit leaves room for whatever wraps the result, with a floor of
        // 4000 characters; a limit of 1000 still gets 4000.
        var budget = Math.Max(4000, (int)(resultLimit * 0.9));
        var current = result;
        while (true)
        {
            var json = JsonSerializer.Serialize(current, FleetJson.Options);
            // With no events left, the result is returned even if still over budget, which ends
            // the loop.
            if (json.Length <= budget || current.Events.Count == 0)
                return json;

            // Estimate how many of the newest events fit, with some slack, and keep
            // only those. The loop covers an estimate that still overshoots.
            var drop = (int)(current.Events.Count * ((double)budget / json.Length) * 0.95);
            // At least one event is always dropped per pass, so the loop shrinks even when the
            // estimate rounds up to the full count.
            drop = Math.Min(drop, current.Events.Count - 1);
            current = current with
            {
                Truncated = true,
                Events = current.Events.Skip(current.Events.Count - drop).ToList()
            };
        }
    }
}
