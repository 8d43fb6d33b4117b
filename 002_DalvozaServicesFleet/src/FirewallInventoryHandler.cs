using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The firewall as the OS actually enforces it — every effective rule, whether a human wrote
/// it, the installer did, or a package brought it along, grouped so an operator sees one
/// program at a time rather than 1,500 rows. Read-only; it never opens, closes or edits
/// anything, and never asks why.
/// </summary>
/// <remarks>
/// Reads <c>root\StandardCimv2</c> with <c>PolicyStore=ActiveStore</c>.
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class FirewallInventoryHandler : IFleetOperationHandler
{
    // ~55,000 characters is roughly 13,800 tokens; anything larger would cost the assistant a
    // large block of its context window, so this is the budget for one reply.
    internal const int MaxResultCharacters = 55000;

    private const string StandardCimScope = "root\\StandardCimv2";
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(40);
    /// <summary>
    /// Each read and write of _cursor is locked on its own. Collect holds no lock between
    /// TakeCursor and SaveCursor.
    /// </summary>
    private static readonly object CursorLock = new();

    /// <summary>
    /// Where the reader stopped last, so the next call resumes instead of replaying the start.
    /// </summary>
    private static int _cursor;

    public string Operation => "GetFirewallInventory";

    public static FirewallInventoryHandler Create() => new();

    /// <summary>
    /// If the token is already cancelled, Task.Run returns a cancelled task without collecting
    /// anything.
    /// </summary>
    public Task<string> ExecuteAsync(CancellationToken cancellationToken) =>
        Task.Run(
            () => JsonSerializer.Serialize(Collect(DateTimeOffset.UtcNow, cancellationToken), FleetJson.Options),
            cancellationToken);

    /// <summary>
    /// Reads the store under <see cref="Budget"/> and keeps the wire reply under the budget
    /// <see cref="MaxResultCharacters"/> whatever else may run first. Any instance the clock
    /// has not reached is simply omitted, and the result says so rather than pretending.
    /// </summary>
    internal static FirewallInventoryResult Collect(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // The clock starts before profiles are read, so time spent on profiles counts against the
        // rules' 40-second Budget as well.
        var clock = Stopwatch.StartNew();
        var notes = new List<string>();
        var profiles = ReadProfiles(notes);
        // Profiles are read even when rules fail, and each failure only adds a note, so a partial
        // answer still comes back.
        var rules = ReadRules(clock, cancellationToken, notes, out var effective);
        var active = ActiveProfiles();

        for (var index = 0; index < rules.Count; index++)
        {
            // Each rule gets its Fingerprint before slicing, so the length Slice measures already
            // includes that field.
            rules[index] = rules[index] with { Fingerprint = FirewallFingerprint.Of(rules[index]) };
        }

        var activeSet = new HashSet<string>(active, StringComparer.OrdinalIgnoreCase);
        // When no connection profile could be read, every profile gets Active = null, so "unknown"
        // is not shown as "inactive".
        profiles = profiles.Select(p => p with { Active = activeSet.Count == 0 ? null : activeSet.Contains(p.Name) }).ToList();
        // Offsets mean the same rows from one call to the next only because the list is sorted by
        // Id with an ordinal comparison. Store order is not relied on, because a different order
        // would make the cursor skip or repeat rules.
        rules.Sort(static (x, y) => string.CompareOrdinal(x.Id, y.Id));

        var offset = TakeCursor(rules.Count);
        // 12,000 of the 55,000 characters are held back for profiles, notes, audits and listeners,
        // so rules get at most 43,000.
        var rest = Slice(rules, offset, MaxResultCharacters - 12000);
        var next = offset + rest.Count;
        // Null when the slice reaches the end. For example, with 1,500 rules, offset 1,200 and 300
        // taken, next is 1,500 and more is null.
        var more = next >= rules.Count ? (int?)null : next;

        // Truncated is true on every slice after the first, including the last one. Listening is
        // only filled when offset is 0.
        var result = new FirewallInventoryResult
        {
            Available = profiles.Count > 0 || rules.Count > 0,
            CollectedAtUtc = now,
            ServiceRunning = ServiceRunning("MpsSvc"),
            FilteringEngineRunning = ServiceRunning("BFE"),
            Profiles = profiles,
            ActiveProfiles = active,
            Rules = rest,
            TotalRules = rules.Count,
            Truncated = more is not null || offset > 0,
            Offset = offset,
            NextOffset = more,
            Source = "ActiveStore",
            EffectiveStateKnown = effective,
            Notes = notes,
            RuleAudits = FirewallRuleAuditReader.Read(now.AddHours(-48), cancellationToken),
            // What is actually bound to the network — only on the first slice, since the
            // answer cannot meaningfully exist twice in one sitting.
            Listening = offset == 0 ? ReadListening() : null,
        };

        // The reply has its own hard limit; if one rule turned out unusually large the slice
        // is split and the next call continues from there rather than losing it.
        var shrunk = Shrink(result);
        // The cursor is saved after Shrink, so the next call starts at the first rule Shrink
        // dropped. When nothing remains it is 0, and the following call starts over.
        SaveCursor(shrunk.NextOffset ?? 0);
        return shrunk;
    }

    /// <summary>
    /// What this computer is listening on right now. Loopback is marked because a "broad"
    /// claim about localhost has nothing to attack with.
    /// </summary>
    internal static IReadOnlyList<FirewallListeningEndpoint>? ReadListening()
    {
        try
        {
            var ip = IPGlobalProperties.GetIPGlobalProperties();
            var result = new HashSet<FirewallListeningEndpoint>();
            foreach (var listener in ip.GetActiveTcpListeners())
            {
                result.Add(new FirewallListeningEndpoint
                {
                    Protocol = "TCP",
                    Port = listener.Port,
                    Scope = ScopeOf(listener.Address),
                });
            }

            // UDP has no listen state: anything bound can be answered, so it is listed too.
            foreach (var listener in ip.GetActiveUdpListeners())
            {
                result.Add(new FirewallListeningEndpoint
                {
                    Protocol = "UDP",
                    Port = listener.Port,
                    Scope = ScopeOf(listener.Address),
                });
            }

            // false sorts before true, so non-loopback listeners come first, then by port. At most
            // 300 entries are returned.
            return [.. result.OrderBy(f => f.Scope == "Loopback").ThenBy(f => f.Port).Take(300)];
        }
        catch (Exception exception) when (exception is NetworkInformationException or InvalidOperationException)
        {
            // Null tells the caller the listeners could not be read, as distinct from an empty
            // list.
            return null;
        }
    }

    internal static string ScopeOf(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return "Loopback";
        }

        // Both the IPv4 and IPv6 wildcards count as "Any".
        return address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) ? "Any" : "Specific";
    }

    private static int TakeCursor(int total)
    {
        lock (CursorLock)
        {
            // A cursor outside 0 to total-1, for example because the rule count shrank since the
            // last call, restarts at 0 rather than giving an empty slice.
            return _cursor >= 0 && _cursor < total ? _cursor : 0;
        }
    }

    private static void SaveCursor(int value)
    {
        lock (CursorLock)
        {
            _cursor = value;
        }
    }

    /// <summary>
    /// Takes rules in order until the characters budget or the row limit is reached, always
    /// at least one so a single very large rule cannot stall forever behind it.
    /// </summary>
    internal static List<FirewallRuleInfo> Slice(IReadOnlyList<FirewallRuleInfo> sorted, int offset, int characters)
    {
        var result = new List<FirewallRuleInfo>();
        var budget = characters;
        // At most 600 rows are taken, whatever characters remain.
        for (var index = offset; index < sorted.Count && result.Count < 600; index++)
        {
            // Plus one for the comma that separates array elements.
            var cost = JsonSerializer.Serialize(sorted[index], FleetJson.Options).Length + 1;
            // The first rule is always taken, even when it alone is over budget; budget then goes
            // negative and the next rule stops the loop.
            if (cost > budget && result.Count > 0)
            {
                break;
            }

            budget -= cost;
            result.Add(sorted[index]);
        }

        return result;
    }

    private static FirewallInventoryResult Shrink(FirewallInventoryResult result)
    {
        var rules = result.Rules.ToList();
        // Each pass drops about a tenth from the end, and at least one rule; for example 600
        // becomes 540. It stops at zero rules even if the reply is still too long.
        while (rules.Count > 0 && JsonSerializer.Serialize(result with { Rules = rules }, FleetJson.Options).Length > MaxResultCharacters)
        {
            rules.RemoveRange(rules.Count - Math.Max(1, rules.Count / 10), Math.Max(1, rules.Count / 10));
        }

        // When nothing was dropped, NextOffset keeps the value Slice produced.
        if (rules.Count == result.Rules.Count)
        {
            return result;
        }

        // NextOffset is recomputed from Offset plus the rules kept, so the dropped ones come first
        // in the next call.
        return result with
        {
            Rules = rules,
            Truncated = true,
            NextOffset = result.Offset + rules.Count,
        };
    }

    /// <summary>
    /// Every active-store rule, for the assistant's own arithmetic rather than its reading of
    /// prose. Not budgeted to 600: the cursor and its bounded replies belong to the dashboard,
    /// and this caller wants the whole set whole so its counts cannot disagree with the rules.
    /// </summary>
    internal static List<FirewallRuleInfo> ReadRuleList(CancellationToken cancellationToken)
    {
        // A fresh clock still bounds this read by Budget. Notes and the effective flag are
        // discarded.
        return ReadRules(Stopwatch.StartNew(), cancellationToken, new List<string>(), out _);
    }

    private static List<FirewallRuleInfo> ReadRules(Stopwatch clock, CancellationToken cancellationToken, List<string> notes, out bool effective)
    {
        effective = false;
        var rules = new List<FirewallRuleInfo>();
        try
        {
            // All six filter classes are read before any rule and share the rule clock. A class
            // cut off by the time limit leaves a partial dictionary, and rules without an entry
            // get "Any" or null for that filter.
            var ports = ByInstance("MSFT_NetProtocolPortFilter", clock, cancellationToken);
            var addresses = ByInstance("MSFT_NetAddressFilter", clock, cancellationToken);
            var applications = ByInstance("MSFT_NetApplicationFilter", clock, cancellationToken);
            var services = ByInstance("MSFT_NetServiceFilter", clock, cancellationToken);
            var interfaces = ByInstance("MSFT_NetInterfaceTypeFilter", clock, cancellationToken);
            var security = ByInstance("MSFT_NetNetworkLayerSecurityFilter", clock, cancellationToken);

            using var searcher = ActiveStoreSearcher("SELECT * FROM MSFT_NetFirewallRule");
            foreach (ManagementBaseObject row in searcher.Get())
            {
                // Cancellation is rethrown by the handler below rather than turned into a note.
                cancellationToken.ThrowIfCancellationRequested();
                if (clock.Elapsed > Budget)
                {
                    notes.Add("Reading rules stopped at the time limit.");
                    break;
                }

                using (row)
                {
                    var id = Text(row, "InstanceID");
                    if (id is null)
                    {
                        // A row without an InstanceID cannot be matched to filters and is skipped.
                        continue;
                    }

                    ports.TryGetValue(id, out var port);
                    addresses.TryGetValue(id, out var address);
                    applications.TryGetValue(id, out var application);
                    services.TryGetValue(id, out var service);
                    interfaces.TryGetValue(id, out var iface);
                    security.TryGetValue(id, out var protection);
                    rules.Add(BuildRule(row, id, port, address, application, service, iface, protection));
                }
            }

            // The active store can return several rows for one rule id. Two panels reading
            // one store must not give different truths, so one copy stands for the rule.
            var unique = OnePerRuleId(rules);
            rules.Clear();
            rules.AddRange(unique);

            // True only when at least one rule survived. A failed or empty read leaves it false.
            effective = rules.Count > 0;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            notes.Add($"Rules could not be read: {exception.GetType().Name}");
        }

        return rules;
    }

    /// <summary>
    /// One copy of each rule id cannot be a guess: rules are keyed by name in the store, so
    /// two rows standing for one id would be the same rule, and keeping either changes
    /// nothing an operator could act on. When there is a choice, a copy whose source is not
    /// <c>Local</c> is kept.
    /// </summary>
    internal static List<FirewallRuleInfo> OnePerRuleId(IEnumerable<FirewallRuleInfo> rules)
    {
        // OrderBy is stable, so among several non-Local copies the one read first is kept.
        return rules.GroupBy(r => r.Id, StringComparer.Ordinal)
            .Select(g => g.OrderBy(r => string.Equals(r.PolicySourceType, "Local", StringComparison.Ordinal) ? 1 : 0).First())
            .ToList();
    }

    private static FirewallRuleInfo BuildRule(
        ManagementBaseObject row,
        string id,
        Dictionary<string, object?>? port,
        Dictionary<string, object?>? address,
        Dictionary<string, object?>? app,
        Dictionary<string, object?>? service,
        Dictionary<string, object?>? iface,
        Dictionary<string, object?>? security)
    {
        // A rule without a DisplayName shows its id.
        var displayName = Text(row, "DisplayName") ?? id;
        var protocol = Value(port, "Protocol");
        var authentication = SecurityText(Number(security, "Authentication"), Number(security, "Encryption"));

        // Direction 2 is Outbound and anything else, missing included, is Inbound. Action 4 is
        // Block and anything else is Allow.
        return new FirewallRuleInfo
        {
            Id = id.Length <= 160 ? id : id[..160],
            DisplayName = Short(Resolve(displayName), 160),
            Description = Short(Clean(Text(row, "Description")), 200),
            Group = Short(Clean(Resolve(Text(row, "DisplayGroup") ?? string.Empty)), 160),
            Enabled = Number(row, "Enabled") == 1,
            Direction = Number(row, "Direction") == 2 ? "Outbound" : "Inbound",
            Action = Number(row, "Action") == 4 ? "Block" : "Allow",
            Protocol = ProtocolText(protocol),
            LocalPorts = Short(List(port, "LocalPort"), 240),
            RemotePorts = Short(List(port, "RemotePort"), 240),
            LocalAddresses = Short(List(address, "LocalAddress"), 300),
            RemoteAddresses = Short(List(address, "RemoteAddress"), 300),
            Application = Short(Clean(Value(app, "AppPath")), 260),
            Service = Short(Clean(Value(service, "ServiceName")), 120),
            PackageId = Short(Clean(Value(app, "Package")) ?? Clean(Text(row, "PackageFamilyName")), 200),
            Profiles = ProfileScope((int)(Number(row, "Profiles") ?? 0)),
            InterfaceTypes = InterfaceTypeText(Number(iface, "InterfaceType")),
            EdgeTraversal = Number(row, "EdgeTraversalPolicy") == 1,
            Security = authentication,
            PolicySource = Short(Clean(Text(row, "PolicyStoreSource")), 160),
            PolicySourceType = SourceType(Number(row, "PolicyStoreSourceType")),
            PrimaryStatus = PrimaryStatus(Number(row, "PrimaryStatus")),
            EnforcementStatus = EnforcementStatus(Numbers(row, "EnforcementStatus")),
            Owner = Short(Clean(Text(row, "Owner")), 120),
        };
    }

    private static Dictionary<string, Dictionary<string, object?>> ByInstance(string className, Stopwatch clock, CancellationToken cancellationToken)
    {
        // Ids match case-insensitively here, and TryAdd keeps the first row per id.
        var result = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        using var searcher = ActiveStoreSearcher($"SELECT * FROM {className}");
        foreach (ManagementBaseObject row in searcher.Get())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (clock.Elapsed > Budget)
            {
                break;
            }

            using (row)
            {
                var id = Text(row, "InstanceID");
                if (id is null)
                {
                    continue;
                }

                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyData property in row.Properties)
                {
                    // Null properties are left out, so the readers below treat them the same as
                    // absent ones.
                    if (property.Value is not null)
                    {
                        values[property.Name] = property.Value;
                    }
                }

                result.TryAdd(id, values);
            }
        }

        return result;
    }

    /// <summary>
    /// Which profiles currently underlie this computer, so a rule that applies nowhere is
    /// distinguishable at a glance from one reported for everything.
    /// </summary>
    private static List<string> ActiveProfiles()
    {
        var result = new List<string>(3);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                StandardCimScope,
                "SELECT NetworkCategory FROM MSFT_NetConnectionProfile");
            foreach (ManagementBaseObject row in searcher.Get())
            {
                using (row)
                {
                    // Several connections can share a category, so each name is listed once.
                    // Categories other than 0, 1 and 2 are ignored.
                    var name = Number(row, "NetworkCategory") switch
                    {
                        0 => "Public",
                        1 => "Private",
                        2 => "Domain",
                        _ => null,
                    };
                    if (name is not null && !result.Contains(name))
                    {
                        result.Add(name);
                    }
                }
            }
        }
        catch (Exception)
        {
            // An empty set means "not known", which the dashboard says plainly.
        }

        return result;
    }

    private static string? Value(Dictionary<string, object?>? values, string name) =>
        values is not null && values.TryGetValue(name, out var value)
            ? Convert.ToString(value, CultureInfo.InvariantCulture)
            : null;

    private static long? Number(Dictionary<string, object?>? values, string name)
    {
        try
        {
            // A value that cannot be converted becomes null instead of throwing.
            return values is not null && values.TryGetValue(name, out var value) && value is not null
                ? Convert.ToInt64(value, CultureInfo.InvariantCulture)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Filter values are often arrays; joining keeps them in one cell rather than splitting a
    /// rule into invisible parts.
    /// </summary>
    private static string? List(Dictionary<string, object?>? values, string name)
    {
        if (values is null || !values.TryGetValue(name, out var value) || value is null)
        {
            // Missing filter data is still "Any".
            return "Any";
        }

        // Array elements are joined with commas and blanks dropped, then Scope turns empty or "*"
        // into "Any". For example, ["80", "", "443"] gives "80,443".
        return Scope(value is Array array
            ? string.Join(",", array.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).Where(s => !string.IsNullOrWhiteSpace(s)))
            : Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    internal static string? ProtocolText(string? value)
    {
        // A numeric protocol is named through ProtocolName, so "6" gives "TCP". Other text is only
        // trimmed.
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "Any", StringComparison.OrdinalIgnoreCase))
        {
            return "Any";
        }

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? ProtocolName(number)
            : value.Trim();
    }

    private static string InterfaceTypeText(long? value) => value switch
    {
        null or 0 => "Any",
        1 => "Wired",
        2 => "Wireless",
        4 => "RemoteAccess",
        _ => $"Type{value.Value.ToString(CultureInfo.InvariantCulture)}",
    };

    /// <summary>
    /// Authentication and encryption requirements, kept out of the rule's action so an
    /// "Allow" is not read as covering them.
    /// </summary>
    private static string? SecurityText(long? authentication, long? encryption)
    {
        var parts = new List<string>(2);
        // Null or zero adds nothing, and the result is null when neither requirement is set.
        if (authentication is > 0)
        {
            parts.Add(authentication == 2 ? "NoEncapsulation" : "Authentication required");
        }

        if (encryption is > 0)
        {
            parts.Add(encryption == 2 ? "Encryption dynamic" : "Encryption required");
        }

        return parts.Count == 0 ? null : string.Join("; ", parts);
    }

    /// <summary>
    /// The three networking profiles, straight from the GPO-aware store: name, default
    /// inbound and outbound behavior, whether local rules may add to Group Policy, logging,
    /// and notification.
    /// </summary>
    private static List<FirewallProfileInfo> ReadProfiles(List<string> notes)
    {
        var profiles = new List<FirewallProfileInfo>();
        try
        {
            using var searcher = ActiveStoreSearcher("SELECT * FROM MSFT_NetFirewallProfile");
            foreach (ManagementBaseObject row in searcher.Get())
            {
                using (row)
                {
                    var name = Text(row, "Name");
                    if (name is null)
                    {
                        continue;
                    }

                    // Log sizes outside 0 to int.MaxValue become null rather than overflowing the
                    // cast.
                    profiles.Add(new FirewallProfileInfo
                    {
                        Name = name,
                        Enabled = Gpo(Number(row, "Enabled")),
                        DefaultInbound = Action(Number(row, "DefaultInboundAction")),
                        DefaultOutbound = Action(Number(row, "DefaultOutboundAction")),
                        AllowLocalFirewallRules = Gpo(Number(row, "AllowLocalFirewallRules")),
                        AllowLocalIpsecRules = Gpo(Number(row, "AllowLocalIPsecRules")),
                        LogAllowed = Gpo(Number(row, "LogAllowed")),
                        LogBlocked = Gpo(Number(row, "LogBlocked")),
                        LogFileName = Short(Clean(Text(row, "LogFileName")), 260),
                        LogMaxSizeKb = Number(row, "LogMaxSizeKilobytes") is >= 0 and <= int.MaxValue
                            ? (int)Number(row, "LogMaxSizeKilobytes")!.Value
                            : null,
                        NotifyOnListen = Gpo(Number(row, "NotifyOnListen")),
                        DisabledInterfaces = Strings(row, "DisabledInterfaceAliases"),
                    });
                }
            }
        }
        catch (Exception exception)
        {
            notes.Add($"Profiles could not be read: {exception.GetType().Name}");
        }

        return profiles;
    }

    private static ManagementObjectSearcher ActiveStoreSearcher(string query)
    {
        var scope = new ManagementScope(StandardCimScope);
        // Connecting here makes a missing namespace throw into the caller's catch, where it
        // becomes a note.
        scope.Connect();

        // ActiveStore exposes the merged rules the engine currently holds, which is the view
        // an administrator means by "this machine's firewall".
        var context = new ManagementNamedValueCollection { { "PolicyStore", "ActiveStore" } };
        var options = new System.Management.EnumerationOptions { Context = context, ReturnImmediately = false };
        return new ManagementObjectSearcher(scope, new ObjectQuery(query), options);
    }

    /// <summary>
    /// Service state through WMI; null when it cannot be read.
    /// </summary>
    private static bool? ServiceRunning(string name)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT State FROM Win32_Service WHERE Name='{name}'");
            foreach (ManagementBaseObject row in searcher.Get())
            {
                using (row)
                {
                    // The first matching row decides. When there is no row the result is null, as
                    // on failure.
                    return string.Equals(Text(row, "State"), "Running", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    internal static string ProtocolName(int protocol) => protocol switch
    {
        6 => "TCP",
        17 => "UDP",
        1 => "ICMPv4",
        58 => "ICMPv6",
        2 => "IGMP",
        256 => "Any",
        41 => "IPv6",
        47 => "GRE",
        50 => "ESP",
        51 => "AH",
        _ => protocol.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Where <see cref="ProfileScope(int)"/>'s mask says the rule applies.
    /// </summary>
    internal static IReadOnlyList<string> ProfileNames(int mask)
    {
        var names = new List<string>(3);
        if ((mask & 1) != 0)
        {
            names.Add("Domain");
        }

        if ((mask & 2) != 0)
        {
            names.Add("Private");
        }

        if ((mask & 4) != 0)
        {
            names.Add("Public");
        }

        return names;
    }

    internal static string ProfileScope(int mask)
    {
        // 0 (also what a missing value becomes) and 2,147,483,647 are Windows's own two spellings of "every profile".
        if (mask is 0 or 2147483647 || (mask & 7) == 7 || mask == -1)
        {
            return "All";
        }

        var names = ProfileNames(mask);
        // A mask carrying only bits above the low three names no profile, so it is also reported
        // as "All". For example, 8 gives "All", while 5 gives "Domain,Public".
        return names.Count == 0 ? "All" : string.Join(",", names);
    }

    internal static string? SourceType(long? value) => value switch
    {
        1 => "Local",
        2 => "GroupPolicy",
        6 => "Mdm",
        null => null,
        _ => "Other",
    };

    internal static string? PrimaryStatus(long? value) => value switch
    {
        1 => "OK",
        2 => "Inactive",
        3 => "Error",
        null => null,
        _ => "Unknown",
    };

    internal static string? EnforcementStatus(IReadOnlyList<long> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        var reasons = new List<string>(values.Count);
        foreach (var value in values)
        {
            reasons.Add(value switch
            {
                1 => "Enforced",
                2 => "DisabledInProfile",
                4 => "Disabled",
                5 => "ProfileInactive",
                7 => "NoRemoteAddress",
                8 => "NoLocalPort",
                19 => "OptimizedOut",
                23 => "NoDynamicTransport",
                _ => $"Code" + value.ToString(CultureInfo.InvariantCulture),
            });
        }

        // Codes are space-separated, and unknown ones keep their number; for example, 9 gives
        // "Code9".
        return string.Join(" ", reasons);
    }

    private static bool? Gpo(long? value) => value switch
    {
        0 => false,
        1 => true,
        _ => null,
    };

    internal static string? Action(long? value) => value switch
    {
        2 => "Allow",
        4 or 3 => "Block",
        0 => "NotConfigured",
        _ => null,
    };

    private static string? Scope(string? value)
    {
        value = Clean(value);
        return value is null || value == "*" ? "Any" : value;
    }

    /// <summary>
    /// Windows stores display names behind resource pointers for package rules; resolving them
    /// here saves one lookup per rule on the assistant side while leaving plain names
    /// untouched.
    /// </summary>
    internal static string Resolve(string value)
    {
        // Only values starting with '@' and at least three characters long are looked up. A
        // nonzero result or empty output keeps the original text.
        if (value.Length < 3 || value[0] != '@')
        {
            return value;
        }

        try
        {
            var buffer = new StringBuilder(260);
            return SHLoadIndirectString(value, buffer, (uint)buffer.Capacity, nint.Zero) == 0 && buffer.Length > 0
                ? buffer.ToString()
                : value;
        }
        catch (Exception)
        {
            return value;
        }
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, StringBuilder output, uint capacity, nint reserved);

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Short(string? value, int max) => value is null ? null : value.Length <= max ? value : value[..max];

    private static string? Text(ManagementBaseObject row, string name)
    {
        try
        {
            return row[name]?.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static long? Number(ManagementBaseObject row, string name)
    {
        try
        {
            var value = row[name];
            return value is null ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static IReadOnlyList<long> Numbers(ManagementBaseObject row, string name)
    {
        try
        {
            var value = row[name];
            // One element that fails conversion empties the whole list.
            return value is Array array
                ? array.Cast<object>().Select(v => Convert.ToInt64(v, CultureInfo.InvariantCulture)).ToList()
                : value is null ? [] : [Convert.ToInt64(value, CultureInfo.InvariantCulture)];
        }
        catch (Exception)
        {
            return [];
        }
    }

    private static IReadOnlyList<string> Strings(ManagementBaseObject row, string name)
    {
        try
        {
            // Blanks are dropped, and at most 32 entries of up to 120 characters each are kept.
            return row[name] is string[] array
                ? array.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => Short(v.Trim(), 120)!).Take(32).ToList()
                : [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    private static T Safe<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return fallback;
        }
    }
}
