using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>A security change kept safe: the old setting is remembered down on the machine itself,
/// so undoing the change and the machine reading the change for itself do not depend on the
/// server that made it.</summary>
[SupportedOSPlatform("windows")]
internal sealed partial class LabChangeEngine
{
    /// <summary>ConfigurationManagementException.NotConfigured, used when a rule has never been set.</summary>
    private const int NotConfigured = 5;

    /// <summary>Longest change the agent will accept on its own, so a hand that never brings it back
    /// cannot leave a lab machine weakened.</summary>
    public static readonly TimeSpan MaxLease = TimeSpan.FromDays(8);

    private readonly IAsrRuleStore _store;
    private readonly string _folder;
    private readonly Func<string> _deviceClass;
    private readonly TimeProvider _time;

    public LabChangeEngine(IAsrRuleStore store, string folder, Func<string> deviceClass, TimeProvider time)
    {
        _store = store; _folder = folder; _deviceClass = deviceClass; _time = time;
    }

    /// <summary>
    /// Any action other than Block or Audit maps to 6 (warn). Apply has already rejected actions
    /// outside LabChangeActions.All, so only the listed actions reach here.
    /// </summary>
    private static int Code(string action) => action switch
    {
        "Block" => 1,
        "Audit" => 2,
        _ => 6
    };

    /// <summary>
    /// Both null and NotConfigured read as "not set". A value no case lists reads as "unknown"
    /// rather than throwing.
    /// </summary>
    private static string Words(int? action) => action switch
    {
        null or NotConfigured => "not set",
        0 => "off",
        1 => "block",
        2 => "audit",
        6 => "warn",
        _ => "unknown"
    };

    /// <summary>Applies the change once and remembers what it replaced. Asking again with the same
    /// lease does nothing, so a change is never applied twice.</summary>
    public LabChangeResult Apply(LabChangeParameters p)
    {
        var now = _time.GetUtcNow();
        // The rule id is trimmed and lower-cased before the name lookup and the per-rule check, so
        // " ABC " and "abc" count as one rule. A null id becomes empty and is refused.
        var rule = p.RuleId?.Trim().ToLowerInvariant() ?? string.Empty;
        if (p.LeaseId == Guid.Empty || p.Handler != "AsrRule" ||
            !WindowsSecurityOperationHandlers.AsrRuleNames.ContainsKey(rule) ||
            !LabChangeActions.All.Contains(p.Action))
            return Result(p.LeaseId, "Refused", null, "This is not a change the agent can make.");
        // The expiry must be strictly in the future and no further than MaxLease from now. If now
        // is day 0, an expiry at day 8 is accepted and day 8 plus one second is refused.
        if (p.ExpiresUtc <= now || p.ExpiresUtc > now + MaxLease)
            return Result(p.LeaseId, "Refused", null, "The time limit of the change is not acceptable.");
        // The device class is read again on every call, so a retag takes effect without a restart.
        if (!DeviceClasses.IsLabSafe(_deviceClass()))
            return Result(p.LeaseId, "Refused", null, "This machine is not tagged Lab or Test, so it will not be changed.");

        try
        {
            EnsureFolder();
            var leases = Leases().ToList();
            // A lease file with this id means the request is a repeat. The original setting is
            // reported from the file, because the live value has already been changed.
            var done = leases.FirstOrDefault(l => l.LeaseId == p.LeaseId);
            if (done is not null)
                return Result(p.LeaseId, "Applied", Words(done.Original), "Already applied.");
            // Only one lease per rule is allowed. A second lease would record the first lease's
            // applied value as its original, and restoring it would not return the rule to its
            // real first setting.
            if (leases.Any(l => l.RuleId == rule))
                return Result(p.LeaseId, "Refused", null, "Another lab change on this rule is still active.");

            var original = _store.Read(rule);
            var applied = Code(p.Action);
            // When the rule already holds the requested value, no lease is written, because there
            // would be nothing to undo.
            if (original == applied)
                return Result(p.LeaseId, "Refused", Words(original), "The rule already has this setting.");

            var lease = new Lease
            {
                LeaseId = p.LeaseId,
                RuleId = rule,
                Original = original == NotConfigured ? null : original,
                Applied = applied,
                ExpiresUtc = p.ExpiresUtc
            };
            // Remembered before the change is made, so a reboot between the two still puts it back.
            Write(lease);
            _store.Set(rule, applied);

            // The value is read back because a policy can override the local write. A mismatch is
            // treated as failure and rolled back rather than left half-applied.
            var now2 = _store.Read(rule);
            if (now2 != applied)
            {
                Undo(lease);
                // The lease file is deleted only after Undo returns. If Undo throws, the file
                // stays and the change can still be restored later.
                Delete(lease.LeaseId);
                return Result(p.LeaseId, "Failed", Words(original),
                    "The setting did not stay. It may be managed by policy, which overrides a local change.");
            }
            return Result(p.LeaseId, "Applied", Words(original), "The rule was changed and read back.");
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or
                                       UnauthorizedAccessException or IOException or JsonException or
                                       System.Runtime.InteropServices.COMException)
        {
            // Only the type name is reported, never the message. Exceptions not listed in the
            // filter propagate to the caller.
            return Result(p.LeaseId, "Failed", null, "The change could not be made: " + ex.GetType().Name + ".");
        }
    }

    /// <summary>Puts back every change whose time has run out and returns how many were restored.</summary>
    public int RestoreExpired()
    {
        var n = 0;
        try
        {
            var now = _time.GetUtcNow();
            // The list is copied with ToList before restoring, because Restore deletes lease files
            // while the folder is being enumerated.
            foreach (var lease in Leases().Where(l => l.ExpiresUtc <= now).ToList())
                if (Restore(lease.LeaseId).Status == "Restored") n++;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or JsonException) { return n; }
        return n;
    }

    private void Undo(Lease lease)
    {
        if (lease.Original is null) _store.Remove(lease.RuleId);
        else _store.Set(lease.RuleId, lease.Original.Value);
    }

    private static LabChangeResult Result(Guid id, string status, string? original, string detail) =>
        new() { LeaseId = id, Status = status, Original = original, Detail = detail };

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so one lease id always maps to the same
    /// file name.
    /// </summary>
    private string PathOf(Guid id) => Path.Combine(_folder, id.ToString("N", CultureInfo.InvariantCulture) + ".json");

    private IEnumerable<Lease> Leases()
    {
        if (!Directory.Exists(_folder)) yield break;
        // Only the first 64 files are read. A lease file beyond that limit is invisible to the
        // duplicate check, the per-rule check and the expiry check.
        foreach (var path in Directory.EnumerateFiles(_folder, "*.json").Take(64))
        {
            Lease? l = null;
            try { l = JsonSerializer.Deserialize<Lease>(File.ReadAllText(path), FleetJson.Options); }
            catch (JsonException) { continue; }
            if (l is not null && l.LeaseId != Guid.Empty) yield return l;
        }
    }

    /// <summary>One change being remembered for undoing. The agent does not trust the server to say
    /// what a rule was before it was weakened, so it writes this down itself first.</summary>
    internal sealed class Lease
    {
        public Guid LeaseId { get; init; }
        public string RuleId { get; init; } = string.Empty;
        public int? Original { get; init; }
        public int Applied { get; init; }
        public DateTimeOffset ExpiresUtc { get; init; }
    }

    private void Write(Lease lease)
    {
        var path = PathOf(lease.LeaseId);
        // The lease is written to a temporary file and then moved over the real name. A crash
        // mid-write therefore leaves a *.tmp file, which the "*.json" scan ignores, and never a
        // half-written lease.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(lease, FleetJson.Options));
        File.Move(tmp, path, overwrite: true);
    }

    private void Delete(Guid id) => File.Delete(PathOf(id));

    /// <summary>Kept down in the program's own data, where the account that runs the agent can write
    /// and nobody else needs to.</summary>
    private void EnsureFolder()
    {
        if (Directory.Exists(_folder)) return;
        var sec = new DirectorySecurity();
        // Inherited permissions are turned off and none are copied. Only SYSTEM and Administrators
        // get access, and only when this call creates the folder. An existing folder keeps
        // whatever permissions it already has.
        sec.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(_folder).Create(sec);
    }
}

/// <summary>The operations the server names by the string Handler "ApplyLabChange" and "RestoreLabChange". Both name
/// the change the agent is allowed to make, never the command it runs.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ApplyLabChangeHandler(LabChangeEngine engine) : IFleetParameterizedOperationHandler
{
    public string Operation => "ApplyLabChange";
    public Task<string> ExecuteAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("A lab change needs its parameters.");
    /// <summary>
    /// The parameters are parsed leniently. Bad input becomes an empty request, which Apply refuses
    /// because its lease id is Guid.Empty.
    /// </summary>
    public Task<string> ExecuteAsync(string parameters, CancellationToken cancellationToken) =>
        Task.Run(() => JsonSerializer.Serialize(engine.Apply(LabChangeHandlers.Parse(parameters)), FleetJson.Options), cancellationToken);
}

[SupportedOSPlatform("windows")]
internal sealed class RestoreLabChangeHandler(LabChangeEngine engine) : IFleetParameterizedOperationHandler
{
    public string Operation => "RestoreLabChange";
    public Task<string> ExecuteAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("A restore needs its parameters.");
    public Task<string> ExecuteAsync(string parameters, CancellationToken cancellationToken) =>
        Task.Run(() => JsonSerializer.Serialize(engine.Restore(LabChangeHandlers.Parse(parameters).LeaseId), FleetJson.Options), cancellationToken);
}

[SupportedOSPlatform("windows")]
internal static class LabChangeHandlers
{
    /// <summary>The server can ask for this exact change: one named rule, and only toward block,
    /// audit or warn. There is no parameter to disable a filter, turn off ASR, or run anything.</summary>
    public static IFleetOperationHandler[] Create()
    {
        var engine = new LabChangeEngine(new DefenderAsrRuleStore(), DefaultFolder, LocalClass, TimeProvider.System);
        // This runs once at start-up, before any handler is returned, so leases that ran out while
        // the agent was down are restored first.
        engine.RestoreExpired();   // a lease that ran out while the agent was not there
        // And again every few minutes, so a lease that runs out while the agent keeps running is
        // put back too.
        if (_guard is null)
            _guard = new System.Threading.Timer(_ => engine.RestoreExpired(), null, GuardEvery, GuardEvery);
        return [new ApplyLabChangeHandler(engine), new RestoreLabChangeHandler(engine)];
    }

    /// <summary>Where leases are kept. Under ProgramData, which the account the agent runs as can
    /// write and which nobody else needs to.</summary>
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "LabChange");

    private static readonly TimeSpan GuardEvery = TimeSpan.FromMinutes(5);

    private static System.Threading.Timer? _guard;

    // Every required member empty: the empty LeaseId makes Apply refuse it.
    private static LabChangeParameters Empty() => new()
    {
        LeaseId = Guid.Empty, ExpiresUtc = default, Handler = string.Empty, RuleId = string.Empty, Action = string.Empty
    };

    internal static LabChangeParameters Parse(string? parameters)
    {
        // Input that is empty or longer than 512 characters is not deserialized at all. It yields
        // default parameters, which Apply refuses.
        if (string.IsNullOrWhiteSpace(parameters) || parameters.Length > 512) return Empty();
        try { return JsonSerializer.Deserialize<LabChangeParameters>(parameters, FleetJson.Options) ?? Empty(); }
        catch (JsonException) { return Empty(); }
    }

    private static string LocalClass()
    {
        using var reader = new DalvozaFleetPolicyReader();
        return DeviceClasses.Classify(reader.GetString("DeviceTag"), reader.GetString("OrgUnit"), reader.GetString("Environment"));
    }
}
