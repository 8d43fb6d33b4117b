using System.Text.Json;

using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The owner adds an exclusion to stop an ASR rule taking something,
/// typically a line-of-business app that some rule mistakes for ransomware.
/// </summary>
/// <remarks>
/// <para>
/// An exclusion may carry a time after which it comes back off by itself.
/// Expired ones are taken off when the handlers are created and then by a
/// guard that runs on its own every few minutes.
/// </para>
/// <para>
/// The agent takes off only exclusions it recorded adding itself, and
/// refuses a path that something else on the device already excludes.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class AsrExclusionEngine
{
    /// <summary>
    /// What the agent records about its own exclusion, because Defender's
    /// preferences do not say which of them it added and which are somebody
    /// else's, and the agent must never take off one it did not put on. The
    /// folder is SYSTEM-only like the rest of the agent's state.
    /// </summary>
    internal sealed class Lease
    {
        public Guid RequestId { get; init; }
        public string Path { get; init; } = string.Empty;
        public DateTimeOffset? ExpiresUtc { get; init; }
    }

    /// <summary>
    /// The longest time limit an exclusion may ask for; a longer one is
    /// refused.
    /// </summary>
    private static readonly TimeSpan MaxLife = TimeSpan.FromDays(91);

    private readonly IAsrExclusionStore _store;
    private readonly string _folder;
    private readonly TimeProvider _time;

    public AsrExclusionEngine(IAsrExclusionStore store, string folder, TimeProvider time)
    {
        _store = store;
        _folder = folder;
        _time = time;
    }

    /// <summary>
    /// Compares paths without case, surrounding space or a trailing backslash, so " C:\App\ " and
    /// "c:\app" count as one; the stored path keeps its own spelling.
    /// </summary>
    private static string Norm(string path) => path.Trim().TrimEnd('\\').ToLowerInvariant();

    private static bool Has(IEnumerable<string> list, string path) =>
        list.Any(x => Norm(x) == Norm(path));

    public AsrExclusionResult Apply(AsrExclusionParameters p)
    {
        var now = _time.GetUtcNow();
        // A request with an empty id can never be matched to a record again, so it is refused
        // along with a path AsrExclusionPaths rejects.
        if (p.RequestId == Guid.Empty || AsrExclusionPaths.Validate(p.Path) is not null)
        {
            return Result(p.RequestId, "Refused", "This is not a path the agent will exclude.");
        }

        // NotAfterUtc bounds when the request may be acted on, which is separate from when the
        // exclusion itself ends.
        if (p.NotAfterUtc < now)
        {
            return Result(p.RequestId, "Refused", "The request is too old to act on.");
        }

        // A null ExpiresUtc means no time limit; a given one must lie in the future and at most 91
        // days on, so now plus 92 days is refused.
        if (p.ExpiresUtc is { } expires && (expires <= now || expires > now + MaxLife))
        {
            return Result(p.RequestId, "Refused", "The time limit is not acceptable.");
        }

        try
        {
            EnsureFolder();
            // The same RequestId sent again reports success without touching Defender, so a
            // console can retry safely.
            if (Leases().ToList().Any(l => l.RequestId == p.RequestId))
            {
                return Result(p.RequestId, "Applied", "Already applied.");
            }

            // One the agent did not add is somebody's, and taking it off
            // afterwards would remove the wrong thing. Leave it alone.
            if (Has(_store.Read(), p.Path))
            {
                return Result(p.RequestId, "Refused",
                    "That path is already excluded by something else on this device.");
            }

            var lease = new Lease { RequestId = p.RequestId, Path = p.Path.Trim(), ExpiresUtc = p.ExpiresUtc };
            // The record is written before the exclusion is added, so a crash in between leaves a
            // record that Remove or the guard can still act on, never an exclusion nobody owns.
            Write(lease);
            try
            {
                _store.Add(lease.Path);
            }
            catch
            {
                // A failed Add leaves no exclusion to own, so its record is dropped before the error
                // is reported.
                if (!Has(_store.Read(), lease.Path))
                {
                    Delete(lease.RequestId);
                }

                throw;
            }
            // Read back because Add can return without the change holding; the record is then
            // dropped so it does not claim an exclusion that is not there.
            if (!Has(_store.Read(), lease.Path))
            {
                Delete(lease.RequestId);
                return Result(p.RequestId, "Failed",
                    "The exclusion did not stay. It may be managed by policy, which overrides a local change.");
            }

            return Result(p.RequestId, "Applied", "The exclusion was added and read back.");
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or
            UnauthorizedAccessException or System.IO.IOException or JsonException or
            System.Runtime.InteropServices.COMException)
        {
            return Result(p.RequestId, "Failed", $"The exclusion could not be added: {ex.GetType().Name}.");
        }
    }

    public AsrExclusionResult Remove(Guid requestId)
    {
        try
        {
            var lease = Leases().FirstOrDefault(l => l.RequestId == requestId);
            // No record means Dalvoza did not put this one here, or has
            // already taken it off. Clearing it anyway could remove an
            // owner's exclusion, so leave it and say so plainly: "nothing
            // was changed" is the answer a console expects from a retry.
            if (lease is null)
            {
                return Result(requestId, "Removed",
                    "Dalvoza did not add it here, or it was already taken off. Nothing was changed.");
            }
            // Only asks Defender to remove the path while it is still listed, so a removal
            // repeated after a partial failure does not fail on an absent entry.
            if (Has(_store.Read(), lease.Path))
            {
                _store.Remove(lease.Path);
            }
            // The record stays until the path is confirmed gone, so the guard keeps retrying a
            // removal that did not hold.
            if (Has(_store.Read(), lease.Path))
            {
                return Result(requestId, "Failed", "The exclusion could not be taken off. It will be tried again.");
            }
            // The record goes last; deleting it first would leave an exclusion the agent can no
            // longer prove it owns.
            Delete(requestId);
            return Result(requestId, "Removed", "The exclusion is off.");
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or
            UnauthorizedAccessException or System.IO.IOException or JsonException or
            System.Runtime.InteropServices.COMException)
        {
            return Result(requestId, "Failed",
                $"The exclusion could not be taken off: {ex.GetType().Name}. It will be tried again.");
        }
    }

    /// <returns>how many had run past their time and were taken off.</returns>
    public int RemoveExpired()
    {
        var removed = 0;
        try
        {
            var now = _time.GetUtcNow();
            // ToList takes a snapshot before Remove deletes record files from the folder being
            // enumerated; records without ExpiresUtc never expire here.
            foreach (var lease in Leases().Where(l => l.ExpiresUtc is { } e && e <= now).ToList())
            {
                // Remove catches its own failures and reports "Failed", so one stuck lease does
                // not stop the rest; this counts only confirmed removals.
                if (Remove(lease.RequestId).Status == "Removed")
                {
                    removed++;
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or JsonException)
        {
            return removed;
        }

        return removed;
    }

    private static AsrExclusionResult Result(Guid id, string status, string detail) =>
        new() { RequestId = id, Status = status, Detail = detail };

    private string PathOf(Guid id) => Path.Combine(_folder, $"{id:N}.json");

    private IEnumerable<Lease> Leases()
    {
        if (!Directory.Exists(_folder))
        {
            yield break;
        }

        // At most 256 record files are read, which bounds the work of one pass over the folder.
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json").Take(256))
        {
            Lease? lease = null;
            try
            {
                // A record that is not valid JSON is skipped rather than failing the whole
                // listing, along with one lacking an id or a path.
                lease = JsonSerializer.Deserialize<Lease>(File.ReadAllText(file), FleetJson.Options);
            }
            catch (JsonException)
            {
            }

            if (lease is not null && lease.RequestId != Guid.Empty && !string.IsNullOrWhiteSpace(lease.Path))
            {
                yield return lease;
            }
        }
    }

    private void Write(Lease lease)
    {
        var path = PathOf(lease.RequestId);
        // Written to a temp file and moved over the target, so a reader never sees a half-written
        // record.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(lease, FleetJson.Options));
        File.Move(temp, path, true);
    }

    private void Delete(Guid id) => File.Delete(PathOf(id));

    private void EnsureFolder()
    {
        if (Directory.Exists(_folder))
        {
            return;
        }

        // Broken inheritance like the rest of the agent's state, so a
        // standard user cannot read which folders a device excludes or
        // add their own across.
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Drops inherited entries so only SYSTEM and Administrators, added below, have access,
        // including to files created inside.
        security.SetAccessRuleProtection(true, preserveInheritance: false);
        foreach (var who in new[]
        {
            System.Security.Principal.WellKnownSidType.LocalSystemSid,
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid
        })
        {
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(who, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        }

        // The ACL is applied at creation; an existing folder is left with whatever ACL it already
        // has.
        new DirectoryInfo(_folder).Create(security);
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ApplyAsrExclusionHandler : IFleetParameterizedOperationHandler
{
    private readonly AsrExclusionEngine _engine;

    public ApplyAsrExclusionHandler(AsrExclusionEngine engine) => _engine = engine;

    public string Operation => "ApplyAsrExclusion";

    public Task<string> ExecuteAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("An exclusion needs its parameters.");

    public Task<string> ExecuteAsync(string? parameters, CancellationToken cancellationToken) =>
        Task.Run(() => JsonSerializer.Serialize(
            _engine.Apply(AsrExclusionHandlers.Parse(parameters)), FleetJson.Options), cancellationToken);
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class RemoveAsrExclusionHandler : IFleetParameterizedOperationHandler
{
    private readonly AsrExclusionEngine _engine;

    public RemoveAsrExclusionHandler(AsrExclusionEngine engine) => _engine = engine;

    public string Operation => "RemoveAsrExclusion";

    public Task<string> ExecuteAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("A removal needs its parameters.");

    public Task<string> ExecuteAsync(string? parameters, CancellationToken cancellationToken) =>
        Task.Run(() => JsonSerializer.Serialize(
            _engine.Remove(AsrExclusionHandlers.Parse(parameters).RequestId), FleetJson.Options), cancellationToken);
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class AsrExclusionHandlers
{
    private static Timer? _guard;

    public static IFleetOperationHandler[] Create()
    {
        var engine = new AsrExclusionEngine(new DefenderAsrExclusionStore(), DefaultFolder, TimeProvider.System);
        // At start, and then on the agent's own clock, not the owner's,
        // so an exclusion left switched on past its time comes back off
        // even on a device that is never asked to do anything.
        engine.RemoveExpired();
        // The ??= keeps a second Create from starting another timer, though the existing timer
        // keeps using the first engine.
        _guard ??= new Timer(_ => engine.RemoveExpired(), null, GuardEvery, GuardEvery);

        return
        [
            new ApplyAsrExclusionHandler(engine),
            new RemoveAsrExclusionHandler(engine)
        ];
    }

    private static readonly TimeSpan GuardEvery = TimeSpan.FromMinutes(5);

    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "AsrExclusion");

    // The required rule id is set empty, which Apply never reads; the empty RequestId refuses it.
    private static AsrExclusionParameters Empty() => new() { RuleId = string.Empty };

    internal static AsrExclusionParameters Parse(string? parameters)
    {
        // Empty, oversized or unparsable input yields default parameters whose empty RequestId
        // makes Apply refuse and Remove find no record.
        if (string.IsNullOrWhiteSpace(parameters) || parameters.Length > 900)
        {
            return Empty();
        }

        try
        {
            return JsonSerializer.Deserialize<AsrExclusionParameters>(parameters, FleetJson.Options)
                   ?? Empty();
        }
        catch (JsonException)
        {
            return Empty();
        }
    }
}
