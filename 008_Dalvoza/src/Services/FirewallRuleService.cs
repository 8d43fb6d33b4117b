using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Linq;
using System.Threading;
using Dalvoza.Models;
using Microsoft.Win32;

namespace Dalvoza.Services;

/// <summary>
/// Service for firewall rule operations including:
/// - Querying rules from Windows Firewall via WMI (root\StandardCimv2)
/// - Parsing netsh advfirewall output as fallback
/// - PolicyStore source detection (GPO vs MDM vs Local)
/// - Translation of numeric enum values to readable names
///
/// Uses both WMI/CIM queries (primary) and netsh commands (fallback)
/// for maximum compatibility across Windows versions.
/// </summary>
public sealed class FirewallRuleService
{
    /// <summary>
    /// Get firewall rules via WMI, with netsh, GPO PolicyStore and registry fallbacks,
    /// enriched with protocol, port, address, program and interface type data.
    /// </summary>
    public System.Collections.Generic.List<FirewallRule> GetRules(
        string? targetMachine = null,
        System.Threading.CancellationToken ct = default,
        string? policyStore = null)
    {
        // Primary: WMI via root\StandardCimv2
        var rules = LoadRulesViaWmi(targetMachine, policyStore, ct);

        // Fallback: Parse netsh output if WMI found nothing
        if (rules.Count == 0)
        {
            try
            {
                rules = ParseNetshRules(targetMachine, ct);
            }
            catch { /* fallback, ignore errors */ }
        }

        // Check PolicyStore for GPO rules if WMI didn't find any
        // NOTE: Skip this when the caller already requested a specific store,
        // because it would mix in PolicyStore-resolved rules that don't
        // match what the user selected.
        var hasGpoRules = rules.Any(r =>
            r.PolicyStoreSourceType.Equals("GroupPolicy", StringComparison.OrdinalIgnoreCase));

        // The group-policy merge runs only when no rule is already tagged GroupPolicy and no store
        // was requested. It is only meant to fill a gap, not to run on every call.
        if (!hasGpoRules && policyStore == null)
        {
            try
            {
                var gpoRules = GetRulesFromPolicyStore(targetMachine, "GroupPolicy", ct);
                if (gpoRules.Count > 0)
                {
                    // Merge GPO rules, avoiding duplicates by name
                    var existingNames = new HashSet<string>(
                        rules.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
                    // Rules are matched by Name without regard to case. On a clash, the rule
                    // already in the list is kept and the group-policy copy is dropped.
                    foreach (var rule in gpoRules)
                    {
                        if (!existingNames.Contains(rule.Name))
                        {
                            // The source type is forced to GroupPolicy whatever the CSV reported,
                            // because the rule came from the GroupPolicy store.
                            rule.PolicyStoreSourceType = "GroupPolicy";
                            rules.Add(rule);
                        }
                    }
                }
            }
            catch { /* GPO query is optional */ }
        }

        // Registry fallback
        if (policyStore == null)
        {
            try
            {
                // Registry rules are merged only when no store was requested, because they are not
                // tied to one.
                var registryRules = LoadFirewallRulesFromAllRegistryStores(targetMachine);
                if (registryRules.Count > 0)
                {
                    var existing = new Dictionary<string, FirewallRule>(StringComparer.OrdinalIgnoreCase);
                    // TryAdd keeps the first rule for a given Name, so a duplicate name in the
                    // list does not throw here.
                    foreach (var r in rules) existing.TryAdd(r.Name, r);

                    int addedFromRegistry = 0, updatedFromRegistry = 0;
                    foreach (var rr in registryRules)
                    {
                        if (existing.TryGetValue(rr.Name, out var found))
                        {
                            // Registry rule exists in WMI — upgrade PolicyStore source if registry shows GPO/MDM
                            if (found.PolicyStoreSourceType is "" or "Local" or "Unknown" &&
                                rr.PolicyStoreSourceType is "GroupPolicy" or "MDM")
                            {
                                found.PolicyStoreSourceType = rr.PolicyStoreSourceType;
                                found.PolicyStoreSource = rr.PolicyStoreSource;
                                updatedFromRegistry++;
                            }
                        }
                        else
                        {
                            rules.Add(rr);
                            // The new rule is added to the map as well, so that a second registry
                            // value with the same name updates this rule and is not added twice.
                            // Registry rules use the value name as Name, and this name is used for
                            // matching.
                            existing[rr.Name] = rr;
                            addedFromRegistry++;
                        }
                    }

                }
            }
            catch (Exception) { /* registry fallback is optional, silently ignore */ }
        }

        // Enrichment: fill empty Protocol/Port/Address from detailed WMI queries
        // WMI MSFT_NetFirewallRule often omits these; dedicated filter classes have them
        EnrichWithFilterData(rules, targetMachine);

        return rules;
    }

    /// <summary>
    /// Query rules with filters using PowerShell Get-NetFirewallRule + Get-NetFirewallPortFilter etc.
    /// This is more comprehensive than WMI for rule filter data.
    /// </summary>
    private static List<FirewallRule> LoadRulesWithFiltersViaPS(string? targetMachine, string? policyStore, CancellationToken ct)
    {
        // A single quote is doubled because the store name sits inside a PowerShell single-quoted
        // string. A double quote is removed because the whole script is wrapped in double quotes
        // on the powershell.exe command line. For example, O'Brien becomes 'O''Brien'.
        var store = (policyStore ?? "ActiveStore").Replace("'", "''").Replace("\"", "");
        // The column order of this object fixes the indexes read below, from DN at 0 through IT at
        // 16. Adding, removing or moving a property shifts every later index. Multi-valued ports
        // and addresses are joined with ',' so each one fits in a single CSV cell.
        var psCmd = $"$ErrorActionPreference='SilentlyContinue'; Get-NetFirewallRule -PolicyStore '{store}' | ForEach-Object {{ try {{ $r = $_; $p = $_ | Get-NetFirewallPortFilter; $a = $_ | Get-NetFirewallAddressFilter; $app = $_ | Get-NetFirewallApplicationFilter; $ift = $_ | Get-NetFirewallInterfaceTypeFilter; [PSCustomObject]@{{ DN = [string]$r.DisplayName; ID = [string]$r.InstanceID; Dir = [string]$r.Direction; Act = [string]$r.Action; En = [string]$r.Enabled; Prof = [string]$r.Profile; Desc = [string]$r.Description; Grp = [string]$r.DisplayGroup; PSS = [string]$r.PolicyStoreSource; PSST = [string]$r.PolicyStoreSourceType; Proto = [string]$p.Protocol; LP = ($p.LocalPort -join ','); RP = ($p.RemotePort -join ','); LA = ($a.LocalAddress -join ','); RA = ($a.RemoteAddress -join ','); Prog = [string]$app.Program; IT = [string]$ift.InterfaceType }} }} catch {{}} }} | ConvertTo-Csv -NoTypeInformation";

        var psi = new ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -Command \"{psCmd}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var rules = new List<FirewallRule>();
        try
        {
            using var proc = Process.Start(psi);
            if (proc is null) return rules;

            // Cancellation kills the child process, which unblocks the ReadToEnd calls. If the
            // process has already exited, Kill throws, and that exception is discarded.
            using var ctReg = ct.Register(() => { try { proc.Kill(); } catch { } });

            string output, error;
            try
            {
                output = proc.StandardOutput.ReadToEnd();
                error = proc.StandardError.ReadToEnd();
                // Both streams are read to the end first, so the process has normally exited by
                // now. The 120 s wait only limits how long the exit takes to be recorded.
                proc.WaitForExit(120_000);
                // A Kill triggered by cancellation closes the pipes early, and the reads return
                // partial output. This check turns that case into OperationCanceledException and
                // stops the partial text from being parsed.
                ct.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(output)) return rules;

                var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                for (int i = 1; i < lines.Length; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var cols = ParseCsvLine(lines[i].Trim());
                    // Rows with fewer than 17 columns are dropped. This mainly catches a line cut
                    // off by a field that contains a newline, since the output is split on '\n'
                    // before the CSV is parsed.
                    if (cols.Count >= 17)
                    {
                        rules.Add(new FirewallRule
                        {
                            DisplayName = cols[0],
                            Name = cols[1],
                            Direction = MapDirectionInt(cols[2]),
                            Action = MapActionInt(cols[3]),
                            Enabled = cols[4] == "1" || cols[4].Equals("True", StringComparison.OrdinalIgnoreCase),
                            Profile = MapProfileInt(cols[5]),
                            Description = cols[6],
                            Group = cols[7],
                            PolicyStoreSource = cols[8],
                            PolicyStoreSourceType = MapPolicyStoreSourceTypeInt(cols[9]),
                            Protocol = NormalizeProtocol(cols[10]),
                            LocalPort = NormalizePort(cols[11]),
                            RemotePort = NormalizePort(cols[12]),
                            LocalAddress = NormalizeAddress(cols[13]),
                            RemoteAddress = NormalizeAddress(cols[14]),
                            Program = NormalizeProgram(cols[15]),
                            InterfaceType = cols[16]
                        });
                    }
                }
            }
            finally { }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { }

        return rules;
    }

    /// <summary>
    /// Load rules via WMI query against root\StandardCimv2, namespace MSFT_NetFirewallRule.
    /// </summary>
    private static List<FirewallRule> LoadRulesViaWmi(string? targetMachine, string? policyStore, CancellationToken ct)
    {
        var rules = new List<FirewallRule>();
        try
        {
            ct.ThrowIfCancellationRequested();
            var remote = IsRemote(targetMachine);
            // A remote connection gets 25 s and a local one 10 s.
            var scope = WmiConnection.Connect(
                targetMachine,
                @"root\StandardCimv2",
                TimeSpan.FromSeconds(remote ? 25 : 10),
                null,
                null,
                null,
                ct);

            // A forward-only, immediately returning enumeration streams the rule objects instead
            // of buffering the whole set. The trade-off is that the collection can be walked only
            // once.
            var options = new System.Management.EnumerationOptions
            {
                ReturnImmediately = true,
                Rewindable = false
            };
            if (policyStore != null)
                options.Context.Add("PolicyStore", policyStore);

            // Query all rules from the firewall
            var query = new ObjectQuery("SELECT * FROM MSFT_NetFirewallRule");
            using var searcher = new ManagementObjectSearcher(scope, query, options);
            using var collection = searcher.Get();

            foreach (ManagementObject obj in collection)
            {
                ct.ThrowIfCancellationRequested();

                // Display strings may be indirect resource references. They are resolved to text
                // here and left as they are if resolution fails.
                var displayName = MuiStringResolver.ResolveOrOriginal(Str(obj, "DisplayName"));
                // InstanceID becomes Name and serves as the key for every later merge and
                // enrichment lookup.
                var instanceName = Str(obj, "InstanceID");

                rules.Add(new FirewallRule
                {
                    DisplayName = displayName,
                    Name = instanceName,
                    Direction = MapDirection(obj["Direction"]),
                    Action = MapAction(obj["Action"]),
                    Enabled = MapEnabled(obj["Enabled"]),
                    Profile = MapProfile(obj["Profile"]),
                    Description = MuiStringResolver.ResolveOrOriginal(Str(obj, "Description")),
                    Group = MuiStringResolver.ResolveOrOriginal(Str(obj, "DisplayGroup")),
                    PolicyStoreSource = Str(obj, "PolicyStoreSource"),
                    PolicyStoreSourceType = MapPolicyStoreSourceType(obj["PolicyStoreSourceType"])
                    // Protocol, ports, addresses, program, ICMP types are populated
                    // in batch enrichment from dedicated MSFT_NetFirewall*Filter classes
                });
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* WMI query failed, caller should try netsh fallback */ }

        return rules;
    }

    /// <summary>
    /// Get rules from a specific PolicyStore via PowerShell command.
    /// </summary>
    private static List<FirewallRule> GetRulesFromPolicyStore(string? targetMachine, string storeName, CancellationToken ct)
    {
        var rules = new List<FirewallRule>();

        // Use Get-NetFirewallRule -PolicyStore which supports -CimSession
        var psCmd = $"Get-NetFirewallRule -PolicyStore {storeName} | Select-Object DisplayName,InstanceID,Direction,Action,Enabled,Profile,Description,DisplayGroup,PolicyStoreSource,PolicyStoreSourceType | ConvertTo-Csv -NoTypeInformation";
        if (IsRemote(targetMachine))
        {
            if (!IsSafeHostName(targetMachine!)) return rules;
            var idx = psCmd.IndexOf(" | ", StringComparison.Ordinal);
            psCmd = $"$s = New-CimSession -ComputerName '{targetMachine}' -ErrorAction Stop; {psCmd[..idx]} -CimSession $s{psCmd[idx..]}; Remove-CimSession $s";
        }
        var psi = new ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -Command \"{psCmd}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var proc = Process.Start(psi);
        if (proc is null) return rules;

        using var ctReg = ct.Register(() => { try { proc.Kill(); } catch { } });

        try
        {
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(30_000);
            ct.ThrowIfCancellationRequested();

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Fewer than two lines means there is only a header or nothing at all, so no rules are
            // returned.
            if (lines.Length < 2) return rules;

            for (int i = 1; i < lines.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Simple CSV parse (fields are quoted)
                var cols = ParseCsvLine(lines[i].Trim());
                if (cols.Count >= 10)
                {
                    rules.Add(new FirewallRule
                    {
                        DisplayName = cols[0],
                        Name = cols[1],
                        Direction = MapDirectionString(cols[2]),
                        Action = MapActionString(cols[3]),
                        Enabled = cols[4].Equals("True", StringComparison.OrdinalIgnoreCase),
                        Profile = cols[5],
                        Description = cols[6],
                        Group = cols[7],
                        PolicyStoreSource = cols[8],
                        PolicyStoreSourceType = cols[9]
                    });
                }
            }

            return rules;
        }
        finally { }
    }

    /// <summary>
    /// Fallback: Parse firewall rules from netsh output.
    /// This works on all Windows versions without deep CIM connections.
    /// </summary>
    private static List<FirewallRule> ParseNetshRules(string? targetMachine, CancellationToken ct)
    {
        var rules = new List<FirewallRule>();
        // netsh here only reads the local computer, so it has nothing to offer for a remote one.
        if (IsRemote(targetMachine)) return rules;

        // Build the netsh command
        var cmd = "advfirewall firewall show rule name=all verbose";

        var psi = new ProcessStartInfo("netsh", cmd)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var proc = Process.Start(psi);
        if (proc is null) return rules;

        using var ctReg = ct.Register(() => { try { proc.Kill(); } catch { } });

        try
        {
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            ct.ThrowIfCancellationRequested();

            FirewallRule? current = null;
            // Zero-allocation line iteration via ReadOnlySpan<char>
            foreach (var line in output.AsSpan().EnumerateLines())
            {
                ct.ThrowIfCancellationRequested();
                var trimmed = line.Trim();
                if (trimmed.IsEmpty) continue;

                // New rule block starts with "Rule Name:"
                var colonIdx = trimmed.IndexOf(':');
                // Only lines that contain a colon after at least one character count as key/value
                // lines. Separator rows and text without a key are skipped.
                if (colonIdx > 0)
                {
                    var key = trimmed[..colonIdx].TrimEnd();
                    // The value is everything after the first colon, so values that contain
                    // colons, such as program paths, stay whole.
                    var val = trimmed[(colonIdx + 1)..].Trim();

                    // "Rule Name" closes the previous rule and starts a new one. Key lines that
                    // come before the first rule name are ignored.
                    if (key.Equals("Rule Name", StringComparison.OrdinalIgnoreCase))
                    {
                        if (current is not null) rules.Add(current);
                        // netsh gives no instance ID, so Name stays empty. Such rules cannot match
                        // by name during enrichment.
                        current = new FirewallRule { DisplayName = val.ToString() };
                    }
                    else if (current is not null)
                    {
                        SetField(current, key, val);
                    }
                }
            }

            // The last block has no following "Rule Name" to close it, so it is added here.
            if (current is not null) rules.Add(current);
            return rules;
        }
        finally { }
    }

    /// <summary>
    /// Set a field on a rule from netsh output key/value.
    /// </summary>
    private static void SetField(FirewallRule rule, ReadOnlySpan<char> key, ReadOnlySpan<char> value)
    {
        if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
        {
            // Only "Yes" means enabled. Any other value, including an empty one, leaves the rule
            // disabled.
            rule.Enabled = value.Equals("Yes", StringComparison.OrdinalIgnoreCase);
        }
        else if (key.Equals("Direction", StringComparison.OrdinalIgnoreCase))
        {
            rule.Direction = NormalizeDirection(value.ToString());
        }
        else if (key.Equals("Profiles", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("Profile", StringComparison.OrdinalIgnoreCase))
        {
            rule.Profile = value.ToString();
        }
        else if (key.Equals("Grouping", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("Group", StringComparison.OrdinalIgnoreCase))
        {
            rule.Group = value.ToString();
        }
        else if (key.Equals("LocalIP", StringComparison.OrdinalIgnoreCase))
        {
            rule.LocalAddress = value.ToString();
        }
        else if (key.Equals("RemoteIP", StringComparison.OrdinalIgnoreCase))
        {
            rule.RemoteAddress = value.ToString();
        }
        else if (key.Equals("Protocol", StringComparison.OrdinalIgnoreCase))
        {
            rule.Protocol = value.ToString();
        }
        else if (key.Equals("LocalPort", StringComparison.OrdinalIgnoreCase))
        {
            rule.LocalPort = value.ToString();
        }
        else if (key.Equals("RemotePort", StringComparison.OrdinalIgnoreCase))
        {
            rule.RemotePort = value.ToString();
        }
        else if (key.Equals("Action", StringComparison.OrdinalIgnoreCase))
        {
            rule.Action = value.ToString();
        }
        else if (key.Equals("Program", StringComparison.OrdinalIgnoreCase))
        {
            rule.Program = value.ToString();
        }
        else if (key.Equals("Description", StringComparison.OrdinalIgnoreCase))
        {
            rule.Description = value.ToString();
        }
        else if (key.Equals("InterfaceTypes", StringComparison.OrdinalIgnoreCase))
        {
            rule.InterfaceType = value.ToString();
        }
    }

    /// <summary>
    /// Check if a line starts with a prefix, and extract the value.
    /// </summary>
    private static bool TryParse(string line, string prefix, out string value)
    {
        if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            value = line[prefix.Length..].Trim();
            return true;
        }
        value = "";
        return false;
    }

    /// <summary>
    /// Safely get a string property from a WMI object.
    /// </summary>
    private static string Str(ManagementObject obj, string prop)
    {
        try { return obj[prop]?.ToString() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Map numeric Direction value to readable string.
    /// 1 = Inbound, 2 = Outbound
    /// </summary>
    private static string MapDirection(object? val)
    {
        // A value that is not a ushort is passed on as text, or as "" when it is null. An unmapped
        // number is returned as its digits.
        if (val is not ushort u)
            return val?.ToString() ?? "";
        return u switch
        {
            1 => "Inbound",
            2 => "Outbound",
            _ => u.ToString()
        };
    }

    /// <summary>
    /// Map numeric Action value to readable string.
    /// 2 = Allow, 4 = Block
    /// </summary>
    private static string MapAction(object? val)
    {
        if (val is not ushort u)
            return val?.ToString() ?? "";
        return u switch
        {
            2 => "Allow",
            4 => "Block",
            _ => u.ToString()
        };
    }

    /// <summary>
    /// Map Enabled bool stored as ushort (1=true,2=false) to bool.
    /// </summary>
    private static bool MapEnabled(object? val)
    {
        // Enabled uses 1 for true and 2 for false. Anything other than the ushort 1, including
        // null, counts as disabled.
        if (val is ushort u)
            return u == 1;
        return false;
    }

    /// <summary>
    /// Map Profile bitmask to readable string.
    /// Domain=1, Private=2, Public=4; no bits set yields "Any".
    /// </summary>
    private static string MapProfile(object? val)
    {
        if (val is not ushort u)
            return val?.ToString() ?? "";

        var profiles = new List<string>();
        if ((u & 0x01) != 0) profiles.Add("Domain");
        if ((u & 0x02) != 0) profiles.Add("Private");
        if ((u & 0x04) != 0) profiles.Add("Public");

        // A value of 0 sets no bits and comes out as "Any". For example, 5 comes out as "Domain,
        // Public".
        return profiles.Count > 0 ? string.Join(", ", profiles) : "Any";
    }

    /// <summary>
    /// Map PolicyStoreSourceType numeric value to readable string.
    /// </summary>
    private static string MapPolicyStoreSourceType(object? val)
    {
        if (val is not ushort u)
            return val?.ToString() ?? "";
        return u switch
        {
            0 => "Unknown",
            1 => "Local",
            2 => "GroupPolicy",
            3 => "Dynamic",
            4 => "Generated",
            5 => "Hardcoded",
            6 => "MDM",
            7 => "HostFirewallLocal",
            8 => "HostFirewallGroupPolicy",
            _ => $"Unknown({u})"
        };
    }

    /// <summary>
    /// Normalize direction string from netsh output.
    /// </summary>
    private static string NormalizeDirection(string val)
    {
        var trimmed = val.Trim();
        if (trimmed.Equals("In", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Inbound", StringComparison.OrdinalIgnoreCase))
            return "Inbound";
        if (trimmed.Equals("Out", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Outbound", StringComparison.OrdinalIgnoreCase))
            return "Outbound";
        return trimmed;
    }

    private static string MapDirectionString(string val)
    {
        return val.Trim() switch
        {
            "1" => "Inbound",
            "2" => "Outbound",
            _ => NormalizeDirection(val)
        };
    }

    private static string MapActionString(string val)
    {
        return val.Trim() switch
        {
            "2" => "Allow",
            "4" => "Block",
            "Allow" => "Allow",
            "Block" => "Block",
            _ => val.Trim()
        };
    }

    private static string MapDirectionInt(string val)
    {
        var v = val.Trim();
        return v switch
        {
            "1" => "Inbound",
            "2" => "Outbound",
            _ => NormalizeDirection(v)
        };
    }

    private static string MapActionInt(string val)
    {
        var v = val.Trim();
        return v switch
        {
            "2" => "Allow",
            "4" => "Block",
            _ when v.Equals("Allow", StringComparison.OrdinalIgnoreCase) => "Allow",
            _ when v.Equals("Block", StringComparison.OrdinalIgnoreCase) => "Block",
            _ => v
        };
    }

    private static string MapProfileInt(string val)
    {
        var v = val.Trim();
        // If the text already names a profile, it is passed through, so output that is already
        // readable is not reparsed.
        if (v.Contains("Domain", StringComparison.OrdinalIgnoreCase) ||
            v.Contains("Private", StringComparison.OrdinalIgnoreCase) ||
            v.Contains("Public", StringComparison.OrdinalIgnoreCase) ||
            v.Equals("Any", StringComparison.OrdinalIgnoreCase))
            return v;

        if (!int.TryParse(v, out int u)) return v;
        var profiles = new List<string>();
        if ((u & 0x01) != 0) profiles.Add("Domain");
        if ((u & 0x02) != 0) profiles.Add("Private");
        if ((u & 0x04) != 0) profiles.Add("Public");
        // 0 and a value with all 31 low bits set both mean every profile. For example, 3 gives
        // "Domain, Private", while 8 sets no known bit and is returned as "8".
        if (u == 0 || (u & 0x7FFFFFFF) == 0x7FFFFFFF)
            return "Domain, Private, Public";
        return profiles.Count > 0 ? string.Join(", ", profiles) : v;
    }

    private static string MapPolicyStoreSourceTypeInt(string val)
    {
        var v = val.Trim();
        // Non-numeric names are matched without regard to case. Other text is returned unchanged.
        if (!int.TryParse(v, out int u))
        {
            if (v.Equals("Local", StringComparison.OrdinalIgnoreCase)) return "Local";
            if (v.Equals("GroupPolicy", StringComparison.OrdinalIgnoreCase)) return "GroupPolicy";
            if (v.Equals("Dynamic", StringComparison.OrdinalIgnoreCase)) return "Dynamic";
            if (v.Equals("MDM", StringComparison.OrdinalIgnoreCase)) return "MDM";
            return v;
        }
        return u switch
        {
            0 => "Unknown",
            1 => "Local",
            2 => "GroupPolicy",
            3 => "Dynamic",
            4 => "Generated",
            5 => "Hardcoded",
            6 => "MDM",
            7 => "HostFirewallLocal",
            8 => "HostFirewallGroupPolicy",
            _ => $"Unknown({u})"
        };
    }

    private static string NormalizeAddress(string val)
    {
        var trimmed = val.Trim();
        return trimmed.Equals("Any", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("LocalSubnet", StringComparison.OrdinalIgnoreCase)
               ? trimmed : trimmed;
    }

    /// <summary>
    /// Parse a CSV line respecting quoted fields.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        var inQuotes = false;
        var current = new StringBuilder();

        // Quotes only toggle quoted mode and are never copied. An escaped "" pair therefore
        // toggles twice and leaves no quote in the value. For example, a,"b,c" gives [a, b,c].
        foreach (var c in line)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // The last field is always added, so an empty line gives a single empty field.
        result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Determine if the computer name refers to a remote machine.
    /// </summary>
    private static bool IsRemote(string? host) =>
        !string.IsNullOrWhiteSpace(host) &&
        !host.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
        !host.Equals(".", StringComparison.OrdinalIgnoreCase) &&
        !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validate a remote machine name to prevent PowerShell/command injection.
    /// Allows alphanumeric, dots, hyphens, underscores and colons (for IPv6).
    /// </summary>
    private static bool IsSafeHostName(string host)
    {
        // 255 characters is the upper limit. An empty name is rejected.
        if (host.Length == 0 || host.Length > 255) return false;
        // Block shell metacharacters and quotes
        return host.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == ':');
    }

    /// <summary>
    /// Enrich rules with protocol, port, address, program and interface type from dedicated
    /// filter classes (MSFT_NetFirewall*Filter). WMI MSFT_NetFirewallRule class omits these
    /// fields, so we query each filter class separately and merge by rule name.
    /// </summary>
    private static void EnrichWithFilterData(List<FirewallRule> rules, string? targetMachine)
    {
        // With no rules there is nothing to match, so no queries are started.
        if (rules.Count == 0) return;

        // Build lookup by rule Name (InstanceID for WMI-sourced rules)
        var lookup = new Dictionary<string, FirewallRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rules)
        {
            // Rules with an empty Name cannot be matched by key and are left out of the lookup.
            // With duplicate names, the first rule wins.
            if (!string.IsNullOrEmpty(r.Name)) lookup.TryAdd(r.Name, r);
        }

        // Port Filter - Protocol, Ports
        RunBulkEnrichment("Get-NetFirewallPortFilter | Select-Object InstanceName,Protocol,LocalPort,RemotePort | ConvertTo-Csv -NoTypeInformation", lookup, (rule, fields) =>
        {
            if (fields.Count >= 4)
            {
                // Filter values fill a field only when it is still empty. "Any" becomes "", so the
                // field stays fillable by a later step.
                if (string.IsNullOrEmpty(rule.Protocol)) rule.Protocol = NormalizeProtocol(fields[1]);
                if (string.IsNullOrEmpty(rule.LocalPort)) rule.LocalPort = NormalizePort(fields[2]);
                if (string.IsNullOrEmpty(rule.RemotePort)) rule.RemotePort = NormalizePort(fields[3]);
            }
        }, targetMachine: targetMachine);

        // Address Filter - Local/Remote IP
        RunBulkEnrichment("Get-NetFirewallAddressFilter | Select-Object InstanceName,LocalAddress,RemoteAddress | ConvertTo-Csv -NoTypeInformation", lookup, (rule, fields) =>
        {
            if (fields.Count >= 3)
            {
                if (string.IsNullOrEmpty(rule.LocalAddress)) rule.LocalAddress = fields[1];
                if (string.IsNullOrEmpty(rule.RemoteAddress)) rule.RemoteAddress = fields[2];
            }
        }, targetMachine: targetMachine);

        // Application Filter - Program path
        RunBulkEnrichment("Get-NetFirewallApplicationFilter | Select-Object InstanceName,Program | ConvertTo-Csv -NoTypeInformation", lookup, (rule, fields) =>
        {
            if (fields.Count >= 2)
                if (string.IsNullOrEmpty(rule.Program)) rule.Program = NormalizeProgram(fields[1]);
        }, targetMachine: targetMachine);

        // InterfaceType — MSFT_NetFirewallInterfaceTypeFilter has only InstanceID, PartComponent, GroupComponent
        // Must query per-instance: GroupComponent references MSFT_NetFirewallRule by InstanceID
        EnrichInterfaceTypesViaWmi(rules, lookup, targetMachine);
    }

    /// <summary>
    /// Populate InterfaceType from MSFT_NetFirewallInterfaceTypeFilter WMI class.
    /// This class only has InstanceID (extrinsic), PartComponent, and GroupComponent references.
    /// We query all association instances and use GroupComponent to match to our rules.
    /// </summary>
    private static void EnrichInterfaceTypesViaWmi(List<FirewallRule> rules,
        Dictionary<string, FirewallRule> lookup, string? targetMachine)
    {
        try
        {
            // No cancellation token is passed here, so this connection only stops at its timeout.
            var scope = WmiConnection.Connect(
                targetMachine,
                @"root\StandardCimv2",
                IsRemote(targetMachine) ? TimeSpan.FromSeconds(25) : TimeSpan.FromSeconds(10));

            var query = new ObjectQuery("SELECT * FROM MSFT_NetFirewallRuleFilterByInterfaceType");
            using var searcher = new ManagementObjectSearcher(scope, query);

            using var collection = searcher.Get();

            int enriched = 0;
            foreach (ManagementObject mo in collection)
            {
                try
                {
                    // Get the PartComponent (reference to MSFT_NetFirewallInterfaceTypeFilter)
                    var partPath = mo["PartComponent"]?.ToString() ?? "";
                    // Get the GroupComponent (reference to the firewall rule)
                    var groupPath = mo["GroupComponent"]?.ToString() ?? "";

                    // Extract InstanceID from the GroupComponent path
                    // Format: \\.\root\StandardCimv2:MSFT_NetFirewallRule.InstanceID="xxx"
                    var ruleInstanceId = ExtractInstanceIdFromPath(groupPath);
                    // Associations whose rule ID cannot be extracted, or that belong to a rule not
                    // in the list, are skipped before the costly per-filter fetch.
                    if (string.IsNullOrEmpty(ruleInstanceId) || !lookup.TryGetValue(ruleInstanceId, out var rule))
                        continue;
                    if (!string.IsNullOrEmpty(rule.InterfaceType))
                        continue; // Already set

                    // Query the actual InterfaceTypeFilter object to get InterfaceType
                    using var filterObj = new ManagementObject(scope, new ManagementPath(partPath), null);
                    // Get() fetches the referenced filter object, one round trip per rule. A
                    // failure skips only this association.
                    filterObj.Get();
                    var itVal = filterObj["InterfaceType"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(itVal))
                    {
                        rule.InterfaceType = itVal;
                        enriched++;
                    }
                }
                catch { /* skip individual failures */ }
            }
        }
        catch (Exception)
        {
            // Fallback: try PowerShell bulk query on MSFT_NetFirewallInterfaceTypeFilter
            RunBulkEnrichment("Get-NetFirewallInterfaceTypeFilter | Select-Object InstanceID,InstanceName,InterfaceType | ConvertTo-Csv -NoTypeInformation", lookup, (rule, fields) =>
            {
                if (fields.Count >= 3 && string.IsNullOrEmpty(rule.InterfaceType))
                    rule.InterfaceType = fields[2];
            }, targetMachine: targetMachine, tryAlternateKey: true);
        }
    }

    /// <summary>
    /// Extract InstanceID from a WMI path like:
    /// \\.\root\StandardCimv2:MSFT_NetFirewallRule.InstanceID="{rule-id}"
    /// </summary>
    private static string ExtractInstanceIdFromPath(string path)
    {
        var idx = path.IndexOf("InstanceID=\"", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        // For example, for ...InstanceID="{abc}" the start points at '{' and the result is
        // "{abc}".
        var start = idx + "InstanceID=\"".Length;
        var end = path.IndexOf('"', start);
        // A missing closing quote, or an empty ID, gives "".
        if (end <= start) return "";
        return path[start..end];
    }

    /// <summary>
    /// Load firewall rules from all registry stores in one pass.
    /// </summary>
    private static List<FirewallRule> LoadFirewallRulesFromAllRegistryStores(string? targetMachine)
    {
        var storePaths = new[]
        {
            (path: @"SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules", store: "GroupPolicy", desc: "GPO Registry"),
            (path: @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\Mdm\FirewallRules", store: "MDM", desc: "MDM Registry"),
        };

        var allRules = new List<FirewallRule>();

        try
        {
            // A remote computer is reached through the remote registry API and a local one through
            // HKLM directly. A failure to open the remote hive skips all stores.
            using var hklm = IsRemote(targetMachine)
                ? RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, targetMachine!)
                : Registry.LocalMachine;

            foreach (var (storePath, storeName, desc) in storePaths)
            {
                try
                {
                    using var key = hklm.OpenSubKey(storePath);
                    // A store key that does not exist simply means there are no rules of that
                    // kind.
                    if (key is null)
                    {
                        continue;
                    }

                    // Each value is a pipe-delimited rule string.
                    var totalRawValues = 0;
                    foreach (var rawValueName in key.GetValueNames())
                    {
                        var rawVal = key.GetValue(rawValueName)?.ToString();
                        // Blank values, and values whose data is null, are skipped.
                        if (string.IsNullOrWhiteSpace(rawVal)) continue;
                        var rule = ParseRegistryRule(rawValueName, rawVal, storeName, desc);
                        if (rule is not null)
                        {
                            allRules.Add(rule);
                            totalRawValues++;
                        }
                    }
                }
                catch (System.Security.SecurityException)
                {
                    continue;
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }
        catch (Exception)
        {
            // HKLM access failed entirely, silently continue
        }

        return allRules;
    }

    /// <summary>
    /// Parse a single registry firewall rule entry into a FirewallRule object.
    /// The registry value data is a pipe-delimited string of key=value pairs.
    /// Keys include: Action, Active, Profile, Dir, Protocol, LPort (local port), RPort (remote port),
    /// App (program path), LA4/LA6 (local IPv4/v6), RA4/RA6 (remote IPv4/v6), IFType, Name, Desc, EmbedCtxt.
    /// </summary>
    private static FirewallRule? ParseRegistryRule(string registryValueName, string rawValue, string policyStoreSourceType, string policyStoreSource)
    {
        if (string.IsNullOrWhiteSpace(rawValue)) return null;

        // Parse pipe-delimited key=value pairs into a dictionary for easy access
        var parts = rawValue.Split('|', StringSplitOptions.RemoveEmptyEntries);
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var part in parts)
        {
            var eqIdx = part.IndexOf('=');
            if (eqIdx > 0)
            {
                var key = part[..eqIdx].Trim();
                var val = part[(eqIdx + 1)..].Trim();
                // A repeated key keeps its last value.
                fields[key] = val;
            }
        }

        // Extract rule name — try Name, then the registry value name
        var name = fields.GetValueOrDefault("Name", "");
        if (string.IsNullOrWhiteSpace(name))
            name = registryValueName; // Use the registry value name as last resort

        // Resolve MUI placeholders BEFORE using as primary identifier
        name = MuiStringResolver.ResolveOrOriginal(name);
        var desc = MuiStringResolver.ResolveOrOriginal(fields.GetValueOrDefault("Desc", ""));
        var group = MuiStringResolver.ResolveOrOriginal(fields.GetValueOrDefault("EmbedCtxt", ""));

        var rule = new FirewallRule
        {
            Name = registryValueName, // Keep original registry value name as unique ID
            DisplayName = name,
            Description = desc,
            Group = group,
            PolicyStoreSourceType = policyStoreSourceType,
            PolicyStoreSource = policyStoreSource
        };

        // Parse direction
        if (fields.TryGetValue("Dir", out var dirVal))
            rule.Direction = NormalizeDirection(dirVal);

        // Parse action  
        if (fields.TryGetValue("Action", out var actionVal))
            rule.Action = actionVal.Equals("Allow", StringComparison.OrdinalIgnoreCase) ? "Allow" :
                          actionVal.Equals("Block", StringComparison.OrdinalIgnoreCase) ? "Block" : actionVal;

        // Parse enabled state (Active = TRUE/FALSE)
        if (fields.TryGetValue("Active", out var activeVal))
            rule.Enabled = activeVal.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        else
            rule.Enabled = true; // Default to enabled

        // Parse protocol — GPO values are numeric IP protocol numbers
        if (fields.TryGetValue("Protocol", out var protoVal))
            rule.Protocol = MapGpoProtocol(protoVal);

        // Parse profile — GPO values are numeric bitmasks (Domain=1, Private=2, Public=4)
        if (fields.TryGetValue("Profile", out var profileVal))
            rule.Profile = MapGpoProfile(profileVal);
        else
            rule.Profile = "Domain, Private, Public"; // Default when not specified

        // Parse ports — can be single port or comma-separated ranges
        rule.LocalPort = BuildGpoPortString(fields, "LPort", "LPort2_10");
        // A missing port, or "*", gives "", which leaves the field open for later enrichment.
        rule.RemotePort = BuildGpoPortString(fields, "RPort", "RPort2_10");

        // Parse addresses
        rule.LocalAddress = BuildGpoAddressString(fields, "LA4", "LA6");
        // A missing address, or "*", gives "" for the same reason.
        rule.RemoteAddress = BuildGpoAddressString(fields, "RA4", "RA6");

        // Parse program
        if (fields.TryGetValue("App", out var appVal) && !string.IsNullOrWhiteSpace(appVal))
            rule.Program = appVal;

        // Parse interface type
        if (fields.TryGetValue("IFType", out var ifVal) && !string.IsNullOrWhiteSpace(ifVal))
            rule.InterfaceType = ifVal;

        return rule;
    }

    /// <summary>
    /// Map GPO numeric protocol value to readable string.
    /// GPO stores IANA IP protocol numbers as strings (e.g., "6" = TCP, "17" = UDP).
    /// </summary>
    private static string MapGpoProtocol(string val)
    {
        var trimmed = val.Trim();
        if (int.TryParse(trimmed, out int proto))
        {
            return proto switch
            {
                6 => "TCP",      // IP Protocol 6
                17 => "UDP",    // IP Protocol 17
                1 => "ICMPv4",   // ICMP
                58 => "ICMPv6",  // ICMPv6
                47 => "GRE",     // GRE
                _ => trimmed      // Return as-is for other protocols
            };
        }
        return trimmed;
    }

    /// <summary>
    /// Map GPO numeric profile bitmask to readable string.
    /// GPO stores Profile as decimal: 0 = All, otherwise bitmask of 1=Domain, 2=Private, 4=Public
    /// </summary>
    private static string MapGpoProfile(string val)
    {
        var trimmed = val.Trim();
        if (int.TryParse(trimmed, out int pf))
        {
            // 0 and int.MaxValue both mean all profiles.
            if (pf == 0 || pf == int.MaxValue) return "Domain, Private, Public"; // Any/All
            
            var profiles = new List<string>();
            if ((pf & 1) != 0) profiles.Add("Domain");
            if ((pf & 2) != 0) profiles.Add("Private");
            if ((pf & 4) != 0) profiles.Add("Public");
            
            // A number that sets none of the three bits, such as 8, also gives all profiles.
            return profiles.Count > 0 ? string.Join(", ", profiles) : "Domain, Private, Public";
        }
        // A value that is not a number is returned trimmed and unchanged.
        return trimmed;
    }

    /// <summary>
    /// Build port string from GPO fields. Primary value and comma-separated ranges.
    /// Example: {LPort: "80", LPort2_10: "80-90,443-445,100-200"} → "80,80-90,443-445,100-200"
    /// </summary>
    private static string BuildGpoPortString(Dictionary<string, string> fields, string primaryKey, string rangeKey)
    {
        var ports = new List<string>();

        if (fields.TryGetValue(primaryKey, out var single) && !string.IsNullOrWhiteSpace(single) && single != "*")
            ports.Add(single);

        if (fields.TryGetValue(rangeKey, out var range) && !string.IsNullOrWhiteSpace(range) && range != "*")
        {
            // Ranges are comma-separated, may include duplicates of the primary
            foreach (var r in range.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Duplicates are dropped in a case-insensitive way, and the first position is
                // kept. For example, LPort 80 with 80,443 gives "80,443".
                if (!ports.Contains(r, StringComparer.OrdinalIgnoreCase))
                    ports.Add(r);
            }
        }

        return ports.Count > 0 ? string.Join(",", ports) : "";
    }

    /// <summary>
    /// Build address string from GPO IPv4/IPv6 fields.
    /// Combines LA4 (IPv4) and LA6 (IPv6) into a comma-separated list.
    /// Empty or "*" (any) results in empty string.
    /// </summary>
    private static string BuildGpoAddressString(Dictionary<string, string> fields, string ipv4Key, string ipv6Key)
    {
        // Because this is a HashSet, an address listed in both the IPv4 and IPv6 fields shows up
        // once.
        var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // IPv4
        if (fields.TryGetValue(ipv4Key, out var ipv4) && !string.IsNullOrWhiteSpace(ipv4) && ipv4 != "*")
        {
            foreach (var addr in ipv4.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                addresses.Add(addr);
        }

        // IPv6
        if (fields.TryGetValue(ipv6Key, out var ipv6) && !string.IsNullOrWhiteSpace(ipv6) && ipv6 != "*")
        {
            foreach (var addr in ipv6.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                addresses.Add(addr);
        }

        return addresses.Count > 0 ? string.Join(",", addresses) : "";
    }

    /// <summary>
    /// Run a bulk PowerShell query and enrich rules using the provided field-applying action.
    /// The dictionary maps rule identifier (InstanceName or InstanceID) to a pre-populated rule
    /// from the WMI base query. The applyFields action takes (rule, csvFields) and applies only
    /// missing values from the WMI data.
    /// </summary>
    private static void RunBulkEnrichment(
        string psCommand, 
        Dictionary<string, FirewallRule> lookup,
        Action<FirewallRule, List<string>> applyFields,
        string? targetMachine = null,
        bool tryAlternateKey = false)
    {
        try
        {
            // Remote enrichment: inject -CimSession parameter with the computer name
            // Filter cmdlets use -CimSession (not -ComputerName) which has type [CimSession[]]
            if (IsRemote(targetMachine))
            {
                // Validate hostname to prevent command injection
                if (!IsSafeHostName(targetMachine!))
                    return; // skip enrichment — hostname contains dangerous chars

                var idx = psCommand.IndexOf(" | ", StringComparison.Ordinal);
                // Each command passed in has the form "cmdlet | Select-Object ... |
                // ConvertTo-Csv". If a command has no pipe, there is no place to insert the
                // session, so it is skipped and never run against the local computer by mistake.
                if (idx < 0)
                    return;

                // Create CIM session, use it, then clean it up
                psCommand = $"$s = New-CimSession -ComputerName '{targetMachine}' -ErrorAction Stop; {psCommand[..idx]} -CimSession $s{psCommand[idx..]}; Remove-CimSession $s";
            }

            var psi = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -Command \"{psCommand}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc is null) return;

            // Read streams BEFORE WaitForExit to prevent deadlock
            var stderrTask = proc.StandardError.ReadToEndAsync();
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();

            // Give enrichment queries 60s timeout per query
            if (!proc.WaitForExit(60_000))
            {
                // Killing the whole tree also stops anything the shell started for the query. A
                // timed-out query adds nothing, and the rules keep whatever values they already
                // had.
                try { proc.Kill(entireProcessTree: true); } catch { }
                return;
            }

            var output = stdoutTask.GetAwaiter().GetResult();
            var error = stderrTask.GetAwaiter().GetResult();

            if (string.IsNullOrWhiteSpace(output)) return;

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            // Row 0 is the CSV header, so data starts at index 1. Rows with fewer than two columns
            // cannot carry both a key and a value.
            for (int i = 1; i < lines.Length; i++)
            {
                var cols = ParseCsvLine(lines[i].Trim());
                if (cols.Count >= 2)
                {
                    FirewallRule? rule = null;

                    // Primary lookup: first column (InstanceName or InstanceID)
                    var primaryId = cols[0];
                    // Column 0 is the lookup key, matched case-insensitively against
                    // FirewallRule.Name. Rows for rules that are not in the list are ignored.
                    if (!string.IsNullOrWhiteSpace(primaryId))
                        lookup.TryGetValue(primaryId, out rule);

                    // Alternative lookup: if requested and primary failed, try the second column
                    if (rule is null && tryAlternateKey && cols.Count >= 3)
                    {
                        // With tryAlternateKey, column 1 is tried when column 0 does not match.
                        // The interface-type fallback selects InstanceID and then InstanceName, so
                        // either one can match a rule's Name.
                        var altId = cols[1];
                        if (!string.IsNullOrWhiteSpace(altId))
                            lookup.TryGetValue(altId, out rule);
                    }

                    if (rule is not null)
                    {
                        // Each applier only writes fields that are still empty. A value that is
                        // already set, from WMI, netsh or the registry, is never overwritten.
                        applyFields(rule, cols);
                    }
                }
            }
        }
        catch { /* enrichment is optional; silently skip on failure */ }
    }

    /// <summary>
    /// Normalize protocol values: filter out "Any".
    /// </summary>
    private static string NormalizeProtocol(string val)
    {
        var trimmed = val.Trim();
        // "Any" becomes "", so an unset value can still be filled in by enrichment.
        if (trimmed.Equals("Any", StringComparison.OrdinalIgnoreCase)) return "";
        return trimmed;
    }

    /// <summary>
    /// Normalize port values: filter out "Any" and strip surrounding braces.
    /// </summary>
    private static string NormalizePort(string val)
    {
        var trimmed = val.Trim();
        if (trimmed.Equals("Any", StringComparison.OrdinalIgnoreCase)) return "";
        // Ports can be {80-80} or {80,443} format from PowerShell CSV - clean braces
        if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
            trimmed = trimmed.Trim('{', '}', ' ');
        return trimmed;
    }

    /// <summary>
    /// Normalize program path values: filter out "Any".
    /// </summary>
    private static string NormalizeProgram(string val)
    {
        var trimmed = val.Trim();
        // "Any" becomes "" here as well, so "no program filter" looks the same as a missing value.
        if (trimmed.Equals("Any", StringComparison.OrdinalIgnoreCase)) return "";
        return trimmed;
    }
}
