/*
 * Collects a read-only view of Windows security posture: Defender, attack surface reduction, App
 * Control, device control, firewall, compliance checks, installed software and the agent's own
 * policy. Each view is returned as a JSON string by a fleet operation handler. Create wraps each
 * collector in a CollectorHandler, whose ExecuteAsync runs it on the thread pool under a 45-second
 * limit and serialises the anonymous object it returns. Collectors read WMI through ForEach and
 * small typed accessors, the registry through OpenLocalMachine and DwordValue, and CiTool's JSON
 * through ParseCiToolPolicies. Each reader turns the exception types it catches into null, false
 * or "Unknown", so one unreadable source leaves the rest of a report intact.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Read-only device-security collectors for the Dalvoza fleet agent.
/// </summary>
public static class WindowsSecurityOperationHandlers
{
    /// <summary>
    /// Upper bound on entries returned by CollectSoftwareInventorySummary; totalPrograms still
    /// reports the full count, and truncated is set when this cap was hit.
    /// </summary>
    internal const int MaxSoftwareEntries = 150;
    /// <summary>
    /// How long CollectorHandler.ExecuteAsync waits for one collector before it stops waiting with
    /// a TimeoutException.
    /// </summary>
    internal static readonly TimeSpan CollectionTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Timeout for each WMI enumeration in ForEach; a collector that runs several queries can spend
    /// several of these within one CollectionTimeout.
    /// </summary>
    private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// How long ReadCiToolPolicies waits for CiTool to exit before killing it and reporting no
    /// policy list.
    /// </summary>
    private static readonly TimeSpan CiToolTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Case-insensitive substrings of a policy value name that make DescribePolicyValue report only
    /// "(configured)" for a string value; matching is by substring, so any name containing one of
    /// these anywhere is hidden.
    /// </summary>
    private static readonly string[] SensitiveNameFragments =
    [
        "secret",
        "password",
        "pwd",
        "key",
        "token",
        "connection",
        "credential",
        "sas",
        "signature",
        "thumbprint"
    ];
    /// <summary>
    /// Second set of name substrings checked the same way, so values whose names mention paths,
    /// folders or files are also reduced to "(configured)".
    /// </summary>
    private static readonly string[] PathNameFragments = ["path", "folder", "directory", "file"];
    /// <summary>
    /// Maps each known attack surface reduction rule id to its display name, ignoring case;
    /// CollectAsrStatus counts these 19 ids to derive missingRules, and ReadPreference labels any
    /// id absent from it "Unrecognised rule".
    /// </summary>
    internal static readonly Dictionary<string, string> AsrRuleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["56a863a9-875e-4185-98a7-b882c64b5ce5"] = "Block abuse of exploited vulnerable signed drivers",
        ["7674ba52-37eb-4a4f-a9a1-f0f9a1619a2c"] = "Block Adobe Reader from creating child processes",
        ["d4f940ab-401b-4efc-aadc-ad5f3c50688a"] = "Block all Office applications from creating child processes",
        ["9e6c4e1f-7d60-472f-ba1a-a39ef669e4b2"] = "Block credential stealing from LSASS",
        ["be9ba2d9-53ea-4cdc-84e5-9b1eeee46550"] = "Block executable content from email client and webmail",
        ["01443614-cd74-433a-b99e-2ecdc07bfc25"] = "Block executable files unless they meet a prevalence, age, or trusted list criterion",
        ["5beb7efe-fd9a-4556-801d-275e5ffc04cc"] = "Block execution of potentially obfuscated scripts",
        ["d3e037e1-3eb8-44c8-a917-57927947596d"] = "Block JavaScript or VBScript from launching downloaded executable content",
        ["3b576869-a4ec-4529-8536-b80a7769e899"] = "Block Office applications from creating executable content",
        ["75668c1f-73b5-4cf0-bb93-3ecf5cb7cc84"] = "Block Office applications from injecting code into other processes",
        ["26190899-1602-49e8-8b27-eb1d0a1ce869"] = "Block Office communication application from creating child processes",
        ["e6db77e5-3df2-4cf1-b95a-636979351e5b"] = "Block persistence through WMI event subscription",
        ["d1e49aac-8f56-4280-b9ba-993a6d77406c"] = "Block process creations originating from PSExec and WMI commands",
        ["33ddedf1-c6e0-47cb-833e-de6133960387"] = "Block rebooting machine in Safe Mode",
        ["b2b3f03d-6a65-4f7b-a9c7-1c7ef74a9ba4"] = "Block untrusted and unsigned processes that run from USB",
        ["c0033c00-d16d-4114-a5a0-dc9b3a7d2ceb"] = "Block use of copied or impersonated system tools",
        ["a8f5898e-1dc8-49a9-9878-85004b8a61e6"] = "Block Webshell creation for Servers",
        ["92e97fa1-2edf-4476-bdd6-9dd0b4dddc7b"] = "Block Win32 API calls from Office macros",
        ["c1db55ab-c21a-4637-bb3f-a12568109d35"] = "Use advanced protection against ransomware"
    };
    /// <summary>
    /// WMI namespaces queried by the collectors below; each is passed to a new ManagementScope
    /// inside ForEach.
    /// </summary>
    private const string DefenderScope = @"root\Microsoft\Windows\Defender";
    private const string DeviceGuardScope = @"root\Microsoft\Windows\DeviceGuard";
    private const string StandardCimScope = @"root\StandardCimv2";
    private const string BitLockerScope = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
    /// <summary>
    /// Placeholder returned instead of a policy value that is present but withheld from the report.
    /// </summary>
    private const string Configured = "(configured)";

    /// <summary>
    /// Builds the eight handlers the agent exposes. Each operation name is checked against the
    /// fleet allowlist in the CollectorHandler constructor, so an unapproved name makes this call
    /// throw. agentVersion and reportLastLoggedOnUser are captured by the lambdas and used on every
    /// later execution.
    /// </summary>
    public static IReadOnlyList<IFleetOperationHandler> Create(string agentVersion, bool reportLastLoggedOnUser = true)
    {
        // A blank version is rejected here instead of being reported later in the configuration
        // summary.
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);
        return
        [
            new CollectorHandler("GetDefenderStatus", CollectDefenderStatus),
            new CollectorHandler("GetAsrStatus", CollectAsrStatus),
            new CollectorHandler("GetWdacStatus", CollectAppControlStatus),
            new CollectorHandler("GetDeviceControlStatus", CollectDeviceControlStatus),
            new CollectorHandler("GetFirewallStatus", CollectFirewallStatus),
            new CollectorHandler("GetComplianceSummary", () => CollectComplianceSummary(reportLastLoggedOnUser)),
            new CollectorHandler("GetSoftwareInventorySummary", CollectSoftwareInventorySummary),
            new CollectorHandler("GetDalvozaConfigurationSummary", () => CollectDalvozaConfiguration(agentVersion))
        ];
    }

    /// <summary>
    /// Returns the Defender status flattened together with the preference fields; when only the
    /// preferences are unreadable, their fields serialise as null while the status fields still
    /// appear.
    /// </summary>
    internal static object CollectDefenderStatus()
    {
        var defender = ReadDefender();
        // A null status means the Defender WMI class could not be queried or returned no instance.
        if (defender is null)
        {
            return Unavailable("Microsoft Defender Antivirus status is not available on this device.");
        }

        var preference = ReadPreference();
        return new
        {
            available = true,
            defender.RunningMode,
            defender.AntivirusEnabled,
            defender.AntispywareEnabled,
            defender.RealTimeProtectionEnabled,
            defender.BehaviorMonitorEnabled,
            defender.IoavProtectionEnabled,
            defender.OnAccessProtectionEnabled,
            defender.NisEnabled,
            defender.TamperProtected,
            defender.ProductVersion,
            defender.EngineVersion,
            defender.SignatureVersion,
            defender.SignatureLastUpdatedUtc,
            defender.SignatureAgeDays,
            defender.SignaturesOutOfDate,
            defender.QuickScanAgeDays,
            defender.FullScanAgeDays,
            defender.ComputerState,
            preference?.CloudProtection,
            preference?.CloudBlockLevel,
            preference?.SampleSubmission,
            preference?.PuaProtection,
            preference?.NetworkProtection,
            preference?.AiAgentProtection,
            preference?.AiAgentNetworkInspection,
            preference?.ControlledFolderAccess
        };
    }

    /// <summary>
    /// Summarises ASR rules by mode. Rules whose mode is "Not configured" or "Unknown" count in
    /// configuredRules but in none of the per-mode totals, so those totals can sum to less than
    /// configuredRules.
    /// </summary>
    internal static object CollectAsrStatus()
    {
        var preference = ReadPreference();
        if (preference is null)
        {
            return Unavailable("Attack surface reduction settings are not available on this device.");
        }

        var rules = preference.AsrRules;
        // missingRules counts known ids that have no reported entry in any mode: if the device
        // reports 5 of the 19 known ids, missingRules is 14, even if all 5 are Off.
        return new
        {
            available = true,
            configuredRules = rules.Count,
            blockRules = rules.Count(r => r.Mode == "Block"),
            auditRules = rules.Count(r => r.Mode == "Audit"),
            warnRules = rules.Count(r => r.Mode == "Warn"),
            offRules = rules.Count(r => r.Mode == "Off"),
            missingRules = AsrRuleNames.Keys.Count(id => !rules.Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase))),
            preference.AsrExclusionCount,
            rules = rules.Select(r => new { r.Id, r.Name, r.Mode }).ToArray()
        };
    }

    /// <summary>
    /// Combines three independent App Control sources: Device Guard WMI status, the CiTool policy
    /// list and the count of active policy files. The result is available when any one of them
    /// answered, and fields from a source that failed are null.
    /// </summary>
    internal static object CollectAppControlStatus()
    {
        var deviceGuard = ReadDeviceGuard();
        var policies = ReadCiToolPolicies();
        var legacyCount = CountActivePolicyFiles();
        var available = deviceGuard is not null || policies is not null || legacyCount.HasValue;
        // Policies are listed non-system first (false orders before true), then by friendly name,
        // and capped at 50, while the counts cover every reported policy. supplementalPolicyCount
        // counts non-system policies whose base id is set and differs from their own id. Each
        // listed policy also carries the hash of its active .cip file.
        return new
        {
            available,
            kernelEnforcement = deviceGuard?.KernelEnforcement,
            userModeEnforcement = deviceGuard?.UserModeEnforcement,
            virtualizationBasedSecurity = deviceGuard?.VbsStatus,
            servicesConfigured = deviceGuard?.ServicesConfigured,
            servicesRunning = deviceGuard?.ServicesRunning,
            activePolicyFileCount = legacyCount,
            basePolicyPresent = File.Exists(Path.Combine(Environment.SystemDirectory, "CodeIntegrity", "SiPolicy.p7b")),
            systemCurrentBuild = ReadCurrentBuild(),
            reportedPolicyCount = policies?.Count,
            enforcedPolicyCount = policies?.Count(p => p.IsEnforced == true),
            supplementalPolicyCount = policies?.Count(p => p.IsSystemPolicy != true && p.BasePolicyId is not null && !string.Equals(p.PolicyId, p.BasePolicyId, StringComparison.OrdinalIgnoreCase)),
            policies = policies?.OrderBy(p => p.IsSystemPolicy == true).ThenBy(p => p.FriendlyName, StringComparer.OrdinalIgnoreCase).Take(50).Select(p =>
                new
                {
                    policyId = p.PolicyId,
                    basePolicyId = p.BasePolicyId,
                    friendlyName = p.FriendlyName,
                    version = p.Version,
                    isEnforced = p.IsEnforced,
                    isSystemPolicy = p.IsSystemPolicy,
                    isSigned = p.IsSigned,
                    isOnDisk = p.IsOnDisk,
                    isAuthorized = p.IsAuthorized,
                    options = p.Options,
                    activePolicyHash = ActivePolicyHash(p.PolicyId)
                }).ToArray()
        };
    }

    /// <summary>
    /// Reports Defender device control from WMI state fields when they are readable and from
    /// registry policy values in every case. available is always true, because registry reads that
    /// fail only yield nulls or false.
    /// </summary>
    internal static object CollectDeviceControlStatus()
    {
        string? state = null;
        string? enforcement = null;
        DateTimeOffset? lastUpdated = null;
        // If several instances are returned, the last one's values win; if the query fails, all
        // three values stay null.
        ForEach(DefenderScope, "SELECT * FROM MSFT_MpComputerStatus", o =>
        {
            state = Text(o, "DeviceControlState");
            enforcement = Text(o, "DeviceControlDefaultEnforcement");
            lastUpdated = Date(o, "DeviceControlPoliciesLastUpdated");
        });

        using var defenderPolicy = OpenLocalMachine(@"SOFTWARE\Policies\Microsoft\Windows Defender\Policy Manager");
        using var removableStorage = OpenLocalMachine(@"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices");
        using var installRestrictions = OpenLocalMachine(@"SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions");
        var configured = DwordValue(defenderPolicy, "DeviceControlEnabled");
        // The WMI enforcement value is preferred below; this registry DefaultEnforcement DWORD is
        // the fallback, mapping 1 to Allow, 2 to Deny and anything else, including absence, to
        // null.
        var policyDefault = DwordValue(defenderPolicy, "DefaultEnforcement") switch
        {
            1 => "Allow",
            2 => "Deny",
            _ => null
        };

        // configuredByPolicy stays null when DeviceControlEnabled is absent, but each deny flag
        // reports false when its DWORD is missing or not 1. Events come from
        // DeviceControlEvents.Collect, given the current UTC time.
        return new
        {
            available = true,
            state,
            defaultEnforcement = enforcement ?? policyDefault,
            policiesLastUpdated = lastUpdated,
            configuredByPolicy = configured.HasValue ? configured.Value == 1 : (bool?)null,
            policyGroupsPresent = HasValue(defenderPolicy, "PolicyGroups"),
            policyRulesPresent = HasValue(defenderPolicy, "PolicyRules"),
            denyAllRemovable = DwordValue(removableStorage, "Deny_All") == 1,
            denyRemovableDevices = DwordValue(installRestrictions, "DenyRemovableDevices") == 1,
            denyDeviceIds = DwordValue(installRestrictions, "DenyDeviceIDs") == 1,
            denyDeviceClasses = DwordValue(installRestrictions, "DenyDeviceClasses") == 1,
            events = DeviceControlEvents.Collect(DateTimeOffset.UtcNow)
        };
    }

    /// <summary>
    /// Reports firewall profiles from the active policy store plus the network categories of
    /// current connections.
    /// </summary>
    internal static object CollectFirewallStatus()
    {
        var profiles = ReadFirewallProfiles();
        var categories = new List<string>();
        ForEach(StandardCimScope, "SELECT NetworkCategory FROM MSFT_NetConnectionProfile", o =>
        {
            // NetworkCategory values 0, 1 and 2 map to Public, Private and Domain; any other or
            // missing value is skipped, and each category is added once however many connections
            // share it.
            string? category = Number(o, "NetworkCategory") is { } value && value is >= 0 and <= 2
                ? value switch
                {
                    0 => "Public",
                    1 => "Private",
                    2 => "Domain",
                    _ => null
                }
                : null;
            if (category is not null && !categories.Contains(category)) categories.Add(category);
        });

        // available reflects only the profile query. allProfilesEnabled is false, not null, when
        // profiles are unreadable or none were returned, and a single profile whose Enabled is
        // unknown also makes it false.
        return new
        {
            available = profiles is not null,
            serviceRunning = ServiceRunning("mpssvc"),
            allProfilesEnabled = profiles is { Count: > 0 } && profiles.All(p => p.Enabled == true),
            networkCategories = categories.ToArray(),
            profiles = profiles?.Select(p => new
            {
                p.Name,
                p.Enabled,
                p.DefaultInbound,
                p.DefaultOutbound
            }).ToArray()
        };
    }

    /// <summary>
    /// Overload that includes the last logged-on user.
    /// </summary>
    internal static object CollectComplianceSummary() => CollectComplianceSummary(reportLastLoggedOnUser: true);

    /// <summary>
    /// Runs fourteen pass/fail checks using the Defender, preference, firewall, Device Guard,
    /// Secure Boot and BitLocker readers. A check whose source is unreadable is "Unknown" and is
    /// left out of passed, failed and the percentage.
    /// </summary>
    internal static object CollectComplianceSummary(bool reportLastLoggedOnUser)
    {
        var defender = ReadDefender();
        var preference = ReadPreference();
        var profiles = ReadFirewallProfiles();
        var guard = ReadDeviceGuard();
        // Signature freshness passes only when the age is known and at most 3 days and the
        // out-of-date flag is not true, so a readable status with no age value fails. The firewall
        // check is Unknown when no profiles were returned.
        var checks = new List<ComplianceCheck>
        {
            Check("Antivirus enabled", defender?.AntivirusEnabled),
            Check("Real-time protection", defender?.RealTimeProtectionEnabled),
            Check("Tamper protection", defender?.TamperProtected),
            Check("Security intelligence current (3 days or less)", defender is null
                ? null
                : defender.SignaturesOutOfDate != true && defender.SignatureAgeDays <= 3),
            Check("Cloud-delivered protection", preference is null ? null : preference.CloudProtection != "Disabled"),
            Check("Network protection in block mode", preference is null ? null : preference.NetworkProtection == "Block"),
            Check("At least one ASR rule in block mode", preference is null ? null : preference.AsrRules.Any(r => r.Mode == "Block")),
            Check("Firewall on for every profile", profiles is { Count: > 0 } ? profiles.All(p => p.Enabled == true) : null),
            Check("Secure Boot", ReadSecureBoot()),
            Check("BitLocker protecting the OS volume", ReadOsVolumeProtected()),
            Check("Virtualization-based security running", guard is null ? null : guard.VbsStatus == "Running"),
            Check("Credential Guard running", guard is null ? null : guard.ServicesRunning.Contains("Credential Guard")),
            Check("Memory integrity (HVCI) running", guard is null ? null : guard.ServicesRunning.Contains("Memory integrity (HVCI)")),
            Check("App Control policy enforced", guard is null ? null : guard.KernelEnforcement == "Enforced" || guard.UserModeEnforcement == "Enforced")
        };
        // Example: 14 checks with 3 Unknown leave 11 evaluated; 7 passes give 100 × 7 / 11 = 63.6,
        // rounded to 64. Math.Round uses banker's rounding, so an exact .5 goes to the even
        // integer. With nothing evaluated the percentage is 0.
        var evaluated = checks.Where(c => c.Result != "Unknown").ToList();
        var pass = evaluated.Count(c => c.Result == "Pass");
        // When reportLastLoggedOnUser is false, no logon data is read and an entry with Reported
        // false is sent, unlike a read that found nothing, which still carries Reported true.
        return new
        {
            available = true,
            passed = pass,
            failed = evaluated.Count(c => c.Result == "Fail"),
            unknown = checks.Count - evaluated.Count,
            percentPassed = evaluated.Count == 0 ? 0 : (int)Math.Round(100d * pass / evaluated.Count),
            operatingSystem = ReadOperatingSystem(),
            // Who logged on and whether a restart is pending are supporting context,
            // never findings of their own.
            lastLoggedOnUser = reportLastLoggedOnUser ? ReadLastLoggedOnUser() : new LastLoggedOnUser(null, null, false),
            pendingRestart = PendingRestartReader.Read(),
            // Every individual check with its result.
            checks = checks.Select(c => new { c.Name, c.Result }).ToArray()
        };
    }

    /// <summary>
    /// Lists machine-wide installed programs from the Uninstall key in both the 64-bit and the
    /// 32-bit registry views.
    /// </summary>
    internal static object CollectSoftwareInventorySummary()
    {
        var software = new Dictionary<string, SoftwareEntry>(StringComparer.OrdinalIgnoreCase);
        // The 64-bit view is read first, so when both views hold the same name and version, TryAdd
        // keeps the 64-bit entry.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null) continue;
                foreach (var child in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(child);
                    // Entries without a display name, marked SystemComponent 1, or naming a
                    // ParentKeyName are skipped, which leaves out hidden components and entries
                    // attached to another product.
                    if (key?.GetValue("DisplayName") is not string name || string.IsNullOrWhiteSpace(name)) continue;
                    if (key.GetValue("SystemComponent") is int hidden && hidden == 1) continue;
                    if (key.GetValue("ParentKeyName") is string parent && parent.Length > 0) continue;

                    var version = Clip(key.GetValue("DisplayVersion") as string, 64);
                    var entry = new SoftwareEntry(
                        Clip(name.Trim(), 128)!,
                        version,
                        Clip(key.GetValue("Publisher") as string, 96));
                    // The key is the clipped name plus "|" plus the version, compared ignoring
                    // case, so "App|1.0" and "APP|1.0" merge, while the same name with versions
                    // 1.0 and 2.0 gives two entries; a null version leaves just "App|".
                    software.TryAdd(entry.Name + "|" + version, entry);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // One registry view failing does not remove the other from the report.
            }
        }

        // Sorting happens before the cap, so the 150 entries kept are the alphabetically first
        // ones.
        var entries = software.Values.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return new
        {
            available = true,
            scope = "Machine-wide installed programs (per-user installs are not included).",
            totalPrograms = entries.Count,
            entryCount = Math.Min(entries.Count, MaxSoftwareEntries),
            truncated = entries.Count > MaxSoftwareEntries,
            operatingSystem = ReadOperatingSystem(),
            entries = entries.Take(MaxSoftwareEntries).Select(e => new { e.Name, e.Version, e.Publisher }).ToArray()
        };
    }

    /// <summary>
    /// Reports the agent's own policy values, redacted by DescribePolicyValue, together with the
    /// running state of the DalvozaFleetAgent service.
    /// </summary>
    internal static object CollectDalvozaConfiguration(string agentVersion)
    {
        // Sorted and compared case-insensitively, so setting names differing only by case collapse
        // into one entry and the report order is stable.
        var agentSettings = new SortedDictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        bool policyPresent;
        bool legacyFallback;
        using (var policy = PolicyKey.Open())
        {
            policyPresent = !policy.IsEmpty;
            // At most 200 value names are described, so totalSettings never exceeds 200.
            foreach (var name in policy.GetValueNames().Take(200))
            {
                agentSettings[name] = DescribePolicyValue(name, policy.GetValue(name));
            }

            // Read inside the using block, before the policy object is disposed.
            legacyFallback = policy.UsedLegacyFallback;
        }

        return new
        {
            available = true,
            agentVersion,
            policyPresent,
            policyIsLegacyFallback = legacyFallback,
            serviceRunning = ServiceRunning("DalvozaFleetAgent"),
            totalSettings = agentSettings.Count,
            agentSettings
        };
    }

    /// <summary>
    /// Turns one raw policy value into what may be reported. Numbers pass through unchanged, even
    /// under a sensitive name, because the type switch runs first; multi-string values become an
    /// entry count and binary values a fixed marker. Remaining values are hidden when the name
    /// matches a sensitive or path fragment and are otherwise screened by DescribePolicyString.
    /// Example: a string named "ApiToken" or "LogFolder" becomes "(configured)".
    /// </summary>
    internal static object? DescribePolicyValue(string name, object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case int number:
                return number;
            case long number:
                return number;
            case string[] list:
                return $"({list.Length} entries)";
            case byte[] bytes:
                return "(binary)";
        }

        if (SensitiveNameFragments.Any(fragment => name.Contains(fragment, StringComparison.OrdinalIgnoreCase)) ||
            PathNameFragments.Any(fragment => name.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
        {
            return Configured;
        }

        return DescribePolicyString(Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Screens free text: a URL keeps only its scheme, host, non-default port and path; paths,
    /// inline settings and long opaque strings become "(configured)"; anything else is trimmed and
    /// clipped to 256 characters. Null, empty and whitespace input is returned as it came.
    /// </summary>
    internal static string? DescribePolicyString(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        var value = text.Trim();

        // Keep a policy URL's static origin for operator audits, but discard user
        // info, query and fragment because they may contain tenant or enrollment
        // material.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            !uri.IsFile &&
            !uri.IsUnc &&
            value.Contains("://", StringComparison.Ordinal))
        {
            // Example: an https value with user info, port 8443, path /p, a query and a fragment
            // keeps https, the host, :8443 and /p; with the default port and root path only scheme
            // and host remain. The "://" test keeps scheme-only forms without that separator out
            // of this branch.
            var safe = $"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture))}{(uri.AbsolutePath == "/" ? string.Empty : uri.AbsolutePath)}";
            return Clip(safe, 256);
        }

        // Paths and inline settings can identify a subscription, tenant, internal
        // share or other material that is not needed for service health.
        var isLocalOrUncPath = value.StartsWith("\\\\", StringComparison.Ordinal) ||
                               (value.Length > 2 && value[1] == ':' && (value[2] == '\\' || value[2] == '/')) ||
                               value.StartsWith('%');
        // Inline settings are any text holding both '=' and ';', such as A=1;B=2. Local paths are
        // drive-letter paths, UNC paths and values starting with '%', such as an unexpanded
        // %ProgramData% path.
        var looksLikeInlineSettings = value.Contains('=') && value.Contains(';');
        var hostname = value.Contains('.') && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.');
        // An opaque identity is 24 or more characters with no space that is neither a dotted host
        // name nor a GUID, so a 36-character GUID and a long name of letters, digits, dots and
        // hyphens are kept, while a 40-character token without dots is hidden.
        var looksLikeIdentity = value.Length >= 24 && !value.Contains(' ') && !hostname && !Guid.TryParse(value, out _);
        return isLocalOrUncPath || looksLikeInlineSettings || looksLikeIdentity
            ? Configured
            : Clip(value, 256);
    }

    /// <summary>
    /// Reads MSFT_MpComputerStatus into a DefenderStatus, returning null when the query fails or
    /// returns nothing and keeping the last instance if several come back. ComputerState codes 0,
    /// 1, 2, 4, 8 and 16 get names; any other value, such as 3, is reported as its decimal text.
    /// </summary>
    private static DefenderStatus? ReadDefender()
    {
        DefenderStatus? result = null;
        ForEach(DefenderScope, "SELECT * FROM MSFT_MpComputerStatus", o => result = new DefenderStatus
        {
            RunningMode = Text(o, "AMRunningMode"),
            AntivirusEnabled = Bool(o, "AntivirusEnabled"),
            AntispywareEnabled = Bool(o, "AntispywareEnabled"),
            RealTimeProtectionEnabled = Bool(o, "RealTimeProtectionEnabled"),
            BehaviorMonitorEnabled = Bool(o, "BehaviorMonitorEnabled"),
            IoavProtectionEnabled = Bool(o, "IoavProtectionEnabled"),
            OnAccessProtectionEnabled = Bool(o, "OnAccessProtectionEnabled"),
            NisEnabled = Bool(o, "NISEnabled"),
            TamperProtected = Bool(o, "IsTamperProtected"),
            ProductVersion = Text(o, "AMProductVersion"),
            EngineVersion = Text(o, "AMEngineVersion"),
            SignatureVersion = Text(o, "AntivirusSignatureVersion"),
            SignatureLastUpdatedUtc = Date(o, "AntivirusSignatureLastUpdated"),
            SignatureAgeDays = Number(o, "AntivirusSignatureAge"),
            SignaturesOutOfDate = Bool(o, "DefenderSignaturesOutOfDate"),
            QuickScanAgeDays = ScanAge(o, "QuickScanAge"),
            FullScanAgeDays = ScanAge(o, "FullScanAge"),
            ComputerState = Number(o, "ComputerState") is var state and not null
                ? state switch
                {
                    0 => "Clean",
                    1 => "Pending full scan",
                    2 => "Pending reboot",
                    4 => "Pending manual steps",
                    8 => "Pending offline scan",
                    16 => "Critical failure",
                    _ => state.Value.ToString(CultureInfo.InvariantCulture)
                }
                : null
        });
        return result;
    }

    /// <summary>
    /// Reads MSFT_MpPreference into a DefenderPreference; ASR rules come from two parallel arrays,
    /// the ids and their action codes, matched by position.
    /// </summary>
    private static DefenderPreference? ReadPreference()
    {
        DefenderPreference? result = null;
        ForEach(DefenderScope, "SELECT * FROM MSFT_MpPreference", o =>
        {
            var ids = Value(o, "AttackSurfaceReductionRules_Ids") as string[] ?? [];
            // The action codes may arrive as a byte array or as another numeric array, and both
            // become longs. An id with no action at its position gets -1 and so the mode
            // "Unknown".
            var actions = Value(o, "AttackSurfaceReductionRules_Actions") is byte[] bytes
                ? bytes.Select(b => (long)b).ToArray()
                : Value(o, "AttackSurfaceReductionRules_Actions") is Array array
                    ? array.Cast<object>().Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture)).ToArray()
                    : Array.Empty<long>();
            var rules = new List<AsrRule>();
            for (var i = 0; i < ids.Length; i++)
            {
                // Ids are trimmed and lowercased, so reported ids are uniform however the device
                // stored them.
                var id = ids[i].Trim().ToLowerInvariant();
                var mode = (i < actions.Length ? actions[i] : -1) switch
                {
                    0 => "Off",
                    1 => "Block",
                    2 => "Audit",
                    5 => "Not configured",
                    6 => "Warn",
                    _ => "Unknown"
                };
                rules.Add(new AsrRule(
                    id,
                    AsrRuleNames.TryGetValue(id, out var name) ? name : "Unrecognised rule",
                    mode));
            }

            // Exclusions are only counted, never listed; a missing value or one that is not a
            // string array counts as 0.
            result = new DefenderPreference
            {
                AsrRules = rules,
                AsrExclusionCount = (Value(o, "AttackSurfaceReductionOnlyExclusions") as string[])?.Length ?? 0,
                // Each numeric MDM value has one meaning; do not collapse similar names
                // into a generic enabled/disabled field.
                CloudProtection = Number(o, "MAPSReporting") switch
                {
                    0 => "Disabled",
                    1 => "Basic",
                    2 => "Advanced",
                    _ => null
                },
                CloudBlockLevel = Number(o, "CloudBlockLevel") switch
                {
                    0 => "Default",
                    1 => "Moderate",
                    2 => "High",
                    4 => "High plus",
                    6 => "Zero tolerance",
                    _ => null
                },
                SampleSubmission = Number(o, "SubmitSamplesConsent") switch
                {
                    0 => "Always prompt",
                    1 => "Send safe samples",
                    2 => "Never send",
                    3 => "Send all samples",
                    _ => null
                },
                PuaProtection = OffBlockAudit(Number(o, "PUAProtection")),
                NetworkProtection = OffBlockAudit(Number(o, "EnableNetworkProtection")),
                AiAgentProtection = OffBlockAudit(Number(o, "AiAgentProtection")),
                AiAgentNetworkInspection = OffBlockAudit(Number(o, "AiAgentNetworkInspection")),
                ControlledFolderAccess = Number(o, "EnableControlledFolderAccess") switch
                {
                    0 => "Off",
                    1 => "Block",
                    2 => "Audit",
                    3 => "Block disk modification only",
                    4 => "Audit disk modification only",
                    _ => null
                }
            };
        });
        return result;
    }

    /// <summary>
    /// Reads Win32_DeviceGuard; enforcement codes map through Enforcement and the two service
    /// arrays through SecurityServices, so a missing array becomes an empty list rather than null.
    /// </summary>
    private static DeviceGuardStatus? ReadDeviceGuard()
    {
        DeviceGuardStatus? result = null;
        ForEach(DeviceGuardScope, "SELECT * FROM Win32_DeviceGuard", o => result = new DeviceGuardStatus
        {
            KernelEnforcement = Enforcement(Number(o, "CodeIntegrityPolicyEnforcementStatus")),
            UserModeEnforcement = Enforcement(Number(o, "UsermodeCodeIntegrityPolicyEnforcementStatus")),
            VbsStatus = Number(o, "VirtualizationBasedSecurityStatus") switch
            {
                0 => "Not enabled",
                1 => "Enabled, not running",
                2 => "Running",
                _ => null
            },
            ServicesConfigured = SecurityServices(Value(o, "SecurityServicesConfigured")),
            ServicesRunning = SecurityServices(Value(o, "SecurityServicesRunning"))
        });
        return result;
    }

    /// <summary>
    /// Returns null only when the WMI query fails; a successful query with no profiles gives an
    /// empty list, which callers treat as available but not all-enabled.
    /// </summary>
    private static List<FirewallProfile>? ReadFirewallProfiles()
    {
        var profiles = new List<FirewallProfile>();
        // The PolicyStore context entry set to ActiveStore is sent with the query so the provider
        // reports the settings in effect. Enabled maps 1 to true and 0 to false, leaving other
        // values null.
        var context = new ManagementNamedValueCollection { { "PolicyStore", "ActiveStore" } };
        if (!ForEach(StandardCimScope,
            "SELECT Name, Enabled, DefaultInboundAction, DefaultOutboundAction FROM MSFT_NetFirewallProfile",
            o => profiles.Add(new FirewallProfile(
                Text(o, "Name") ?? "Unknown",
                Number(o, "Enabled") switch
                {
                    0 => false,
                    1 => true,
                    _ => null
                },
                FirewallAction(Number(o, "DefaultInboundAction")),
                FirewallAction(Number(o, "DefaultOutboundAction")))),
            context))
        {
            return null;
        }

        return profiles;
    }

    /// <summary>
    /// Runs CiTool from the system directory with --list-policies --json and parses its output;
    /// returns null when the tool is absent, cannot start, times out or prints nothing usable.
    /// </summary>
    private static List<CiPolicy>? ReadCiToolPolicies()
    {
        var path = Path.Combine(Environment.SystemDirectory, "CiTool.exe");
        if (!File.Exists(path)) return null;
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(path)
                {
                    ArgumentList = { "--list-policies", "--json" },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                }
            };
            process.Start();
            // Both streams are drained asynchronously before waiting, so the child cannot stall on
            // a full pipe; standard error is read only to be discarded.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed; InvalidOperationException there means
            // the process had already exited.
            if (!process.WaitForExit(CiToolTimeout))
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { /* Already gone. */ }
                return null;
            }

            // The exit code is not checked; whatever reached standard output is parsed.
            return ParseCiToolPolicies(output.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses CiTool's JSON from the first '{', skipping any text printed before it. The root must
    /// hold a Policies array; otherwise, or when the JSON is malformed or followed by extra text,
    /// the result is null. An empty array gives an empty list, not null.
    /// </summary>
    internal static List<CiPolicy>? ParseCiToolPolicies(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;
        var start = output.IndexOf('{', StringComparison.Ordinal);
        if (start < 0) return null;
        try
        {
            using var document = JsonDocument.Parse(output.AsMemory(start));
            if (!document.RootElement.TryGetProperty("Policies", out var policies) ||
                policies.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var result = new List<CiPolicy>();
            foreach (var item in policies.EnumerateArray())
            {
                // Version prefers VersionString and falls back to Version; JsonText also accepts
                // numbers, keeping their raw JSON text.
                result.Add(new CiPolicy(
                    JsonText(item, "PolicyID"),
                    JsonText(item, "BasePolicyID"),
                    Clip(JsonText(item, "FriendlyName"), 128),
                    JsonText(item, "VersionString") ?? JsonText(item, "Version"),
                    JsonBool(item, "IsEnforced"),
                    JsonBool(item, "IsSystemPolicy"),
                    JsonBool(item, "IsSignedPolicy"),
                    JsonBool(item, "IsOnDisk"),
                    JsonBool(item, "IsAuthorized"),
                    JsonOptions(item)));
            }

            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Normalises PolicyOptions, which may be a JSON array or one delimited string. Example: "A,
    /// b;a|" splits into A, " b" and a, trims to A, b and a, and de-duplicates ignoring case to A
    /// and b. Non-string array items are dropped, each option is clipped to 64 characters, and at
    /// most 32 are kept. A missing property gives null; any other JSON kind gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string>? JsonOptions(JsonElement item)
    {
        if (!item.TryGetProperty("PolicyOptions", out var options)) return null;
        var values = options.ValueKind switch
        {
            JsonValueKind.Array => options.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null),
            JsonValueKind.String => (options.GetString() ?? string.Empty).Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries),
            _ => Array.Empty<string?>()
        };
        return values.Select(n => Clip(n?.Trim(), 64)).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).Distinct(StringComparer.OrdinalIgnoreCase).Take(32).ToList();
    }

    /// <summary>
    /// Uses the system CodeIntegrity\CiPolicies\Active folder; the two-argument overload takes the
    /// folder explicitly.
    /// </summary>
    internal static string? ActivePolicyHash(string? policyId) => ActivePolicyHash(
        policyId,
        Path.Combine(Environment.SystemDirectory, "CodeIntegrity", "CiPolicies", "Active"));

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the active policy file named after the policy id, or
    /// null when the id is not a GUID or the file is missing, larger than 4 MiB (4,194,304 bytes)
    /// or unreadable.
    /// </summary>
    internal static string? ActivePolicyHash(string? policyId, string folder)
    {
        // Braces are trimmed before parsing and restored by the "B" format, so an id given with or
        // without braces finds the same braced file name, written with lowercase hex digits.
        if (!Guid.TryParse(policyId?.Trim().Trim('{', '}'), out var id)) return null;
        try
        {
            var path = Path.Combine(folder, id.ToString("B", CultureInfo.InvariantCulture) + ".cip");
            var file = new FileInfo(path);
            // Policy binaries can be large, but never hash an unexpectedly enormous file.
            if (!file.Exists || file.Length > 4 * 1024 * 1024) return null;
            using var stream = file.OpenRead();
            return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// CurrentBuild clipped to 16 characters, or null when the key or a string value is missing.
    /// </summary>
    private static string? ReadCurrentBuild()
    {
        using var key = OpenLocalMachine(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return Clip(key?.GetValue("CurrentBuild") as string, 16);
    }

    /// <summary>
    /// Counts .cip files in the active policy folder: 0 when the folder does not exist, null only
    /// when listing it fails.
    /// </summary>
    private static int? CountActivePolicyFiles()
    {
        try
        {
            var folder = Path.Combine(Environment.SystemDirectory, "CodeIntegrity", "CiPolicies", "Active");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.cip").Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A UEFISecureBootEnabled DWORD of 1 means true, any other DWORD false, and a missing key or
    /// value null, which the compliance check reports as Unknown.
    /// </summary>
    private static bool? ReadSecureBoot()
    {
        using var key = OpenLocalMachine(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
        return DwordValue(key, "UEFISecureBootEnabled") is { } value ? value == 1 : null;
    }

    /// <summary>
    /// Finds the system drive (for example C:\ trimmed to C:) and asks BitLocker WMI for its
    /// ProtectionStatus: 1 is true, 0 false, and anything else or no matching volume null.
    /// </summary>
    private static bool? ReadOsVolumeProtected()
    {
        var drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        if (string.IsNullOrEmpty(drive)) return null;

        bool? result = null;
        // Backslashes and single quotes are escaped for the WQL string literal that the drive
        // letter is placed in.
        ForEach(BitLockerScope,
            "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '" + drive.Replace("\\", "\\\\").Replace("'", "\\'") + "'",
            o => result = Number(o, "ProtectionStatus") switch
            {
                0 => false,
                1 => true,
                _ => null
            });
        return result;
    }

    /// <summary>
    /// Builds the OS description from the CurrentVersion key. When CurrentBuild parses to 22000 or
    /// more, "Windows 10" in ProductName becomes "Windows 11": build 22631 with "Windows 10 Pro"
    /// yields "Windows 11 Pro". The build gains the UBR DWORD when present, so 22631 with UBR 4317
    /// gives "22631.4317".
    /// </summary>
    private static object ReadOperatingSystem()
    {
        using var key = OpenLocalMachine(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var build = key?.GetValue("CurrentBuild") as string;
        var product = key?.GetValue("ProductName") as string;
        if (product is not null && int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= 22000)
        {
            product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
        }

        return new
        {
            product,
            edition = key?.GetValue("EditionID") as string,
            displayVersion = key?.GetValue("DisplayVersion") as string,
            build = build is null ? null : key?.GetValue("UBR") is int ubr ? $"{build}.{ubr}" : build
        };
    }

    /// <summary>
    /// Starts from the remembered LogonUI values, then asks SignedInSessions for the current user
    /// and, if that returns null, Win32_ComputerSystem.UserName; PreferCurrentUser decides which of
    /// them to report.
    /// </summary>
    internal static LastLoggedOnUser ReadLastLoggedOnUser()
    {
        using var key = OpenLocalMachine(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI");
        var remembered = LastLoggedOnUserFrom(
            key?.GetValue("LastLoggedOnSAMUser") as string,
            key?.GetValue("LastLoggedOnUser") as string,
            key?.GetValue("LastLoggedOnDisplayName") as string);

        // The logon registry value is the **last** account to log on, not necessarily
        // the person using the device now. Prefer the actual signed-in session when
        // one is available.
        var currentUser = SignedInSessions.Current();
        if (currentUser is null)
        {
            // If several instances answer, the last UserName wins; a failed query leaves
            // currentUser null.
            ForEach(@"root\CIMV2", "SELECT UserName FROM Win32_ComputerSystem", o => currentUser = Text(o, "UserName"));
        }

        return PreferCurrentUser(currentUser, remembered);
    }

    /// <summary>Report an actually-signed-in account before Windows' stale logon-UI value.</summary>
    internal static LastLoggedOnUser PreferCurrentUser(string? currentUser, LastLoggedOnUser remembered)
    {
        var current = currentUser?.Trim();
        if (string.IsNullOrEmpty(current)) return remembered;

        var sameAccount = string.Equals(current, remembered.Account, StringComparison.OrdinalIgnoreCase);
        return new LastLoggedOnUser(current, sameAccount ? remembered.DisplayName : null, Reported: true);
    }

    /// <summary>
    /// Prefers the SAM account name over the plain user value; a local ".\name" form is rewritten
    /// with the machine name, so ".\admin" on machine PC01 becomes "PC01\admin". Each part is
    /// trimmed and capped at 256 characters with blanks as null, and Reported is true here even
    /// when every part is null.
    /// </summary>
    internal static LastLoggedOnUser LastLoggedOnUserFrom(string? samUser, string? user, string? displayName)
    {
        var account = Clean(samUser) ?? Clean(user);
        if (account is not null && account.StartsWith(@".\", StringComparison.Ordinal))
            account = Environment.MachineName + account[1..];
        return new LastLoggedOnUser(account, Clean(displayName), Reported: true);
    }

    /// <summary>
    /// Result shape for a collector whose source is unreadable: available false with a readable
    /// reason.
    /// </summary>
    private static object Unavailable(string reason) => new { available = false, reason };

    /// <summary>
    /// Maps true to Pass, false to Fail and null to Unknown; CollectComplianceSummary counts
    /// results by these exact strings.
    /// </summary>
    private static ComplianceCheck Check(string name, bool? passed) => new(
        name,
        passed switch
        {
            true => "Pass",
            false => "Fail",
            _ => "Unknown"
        });

    /// <summary>
    /// Runs one WQL query in a namespace and calls read for each returned object, applying the
    /// optional context first. Returns true when the query ran, even with zero results, and false
    /// only for the caught WMI, COM, access and timeout exceptions; other exceptions reach the
    /// caller. Callers that keep a single result therefore see the last instance.
    /// </summary>
    private static bool ForEach(string scope, string wql, Action<ManagementBaseObject> read, ManagementNamedValueCollection? context = null)
    {
        try
        {
            // CIM/WMI gives typed data without parsing human text.
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(scope),
                new ObjectQuery(wql),
                new System.Management.EnumerationOptions { Timeout = WmiTimeout, ReturnImmediately = true, Rewindable = false });
            if (context is not null) searcher.Options.Context = context;
            using var results = searcher.Get();
            foreach (var item in results)
            {
                // Dispose each returned object; disposing the collection does not
                // dispose the objects it handed out.
                using var owned = item;
                read(item);
            }

            return true;
        }
        catch (Exception ex) when (
            ex is ManagementException or COMException or UnauthorizedAccessException or System.TimeoutException)
        {
            // WMI can be legitimately unavailable (for example on versions of Windows
            // that do not expose Defender or Device Guard CIM classes).
            return false;
        }
    }

    /// <summary>
    /// Reads a property by name, giving null instead of throwing when the object lacks that
    /// property.
    /// </summary>
    private static object? Value(ManagementBaseObject item, string name)
    {
        try
        {
            return item[name];
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a boxed bool is accepted; any other type, such as a number, gives null.
    /// </summary>
    private static bool? Bool(ManagementBaseObject item, string name) => Value(item, name) as bool?;

    /// <summary>
    /// Any non-null value is converted with the invariant culture and clipped to 128 characters.
    /// </summary>
    private static string? Text(ManagementBaseObject item, string name) =>
        Value(item, name) is { } value
            ? Clip(Convert.ToString(value, CultureInfo.InvariantCulture), 128)
            : null;

    /// <summary>
    /// Values at or above uint.MaxValue are returned as null, as is a missing age, because
    /// comparing null with a number is false.
    /// </summary>
    private static long? ScanAge(ManagementBaseObject item, string name)
    {
        var age = Number(item, name);
        return age < uint.MaxValue ? age : null;
    }

    /// <summary>
    /// Converts any IConvertible except string to long; text, arrays and failed conversions give
    /// null, so a numeric string is not parsed.
    /// </summary>
    private static long? Number(ManagementBaseObject item, string name)
    {
        try
        {
            return Value(item, name) is IConvertible value and not string
                ? Convert.ToInt64(value, CultureInfo.InvariantCulture)
                : null;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    private static DateTimeOffset? Date(ManagementBaseObject item, string name)
    {
        // CIM datetimes are strings that carry their own UTC offset.
        var text = Value(item, name) as string;
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            // The converter yields a local DateTime; wrapping it with its local offset before
            // ToUniversalTime keeps the instant and reports it in UTC.
            return new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(text)).ToUniversalTime();
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shared mapping for preference settings whose codes 0, 1 and 2 mean Off, Block and Audit; any
    /// other code gives null.
    /// </summary>
    private static string? OffBlockAudit(long? value) => value switch
    {
        0 => "Off",
        1 => "Block",
        2 => "Audit",
        _ => null
    };

    /// <summary>
    /// Code integrity enforcement codes: 0 Off, 1 Audit, 2 Enforced, anything else null.
    /// </summary>
    private static string? Enforcement(long? value) => value switch
    {
        0 => "Off",
        1 => "Audit",
        2 => "Enforced",
        _ => null
    };

    /// <summary>
    /// Firewall default actions use 2 for Allow and 4 for Block rather than consecutive codes; 0 is
    /// reported as Not configured.
    /// </summary>
    private static string? FirewallAction(long? value) => value switch
    {
        2 => "Allow",
        4 => "Block",
        0 => "Not configured",
        _ => null
    };

    /// <summary>
    /// Maps Device Guard service codes 1 to 7 to names, drops 0 and names any other code "Service
    /// N", so [0, 2, 9] becomes Memory integrity (HVCI) and Service 9. The compliance checks look
    /// for the exact Credential Guard and HVCI strings produced here.
    /// </summary>
    private static string[] SecurityServices(object? value)
    {
        if (value is not Array array)
        {
            return Array.Empty<string>();
        }

        return array.Cast<object>()
            .Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture) switch
            {
                1 => "Credential Guard",
                2 => "Memory integrity (HVCI)",
                3 => "System Guard Secure Launch",
                4 => "SMM firmware measurement",
                5 => "Kernel-mode hardware-enforced stack protection",
                6 => "Kernel-mode hardware-enforced stack protection (audit)",
                7 => "Hypervisor-enforced paging translation",
                _ => Convert.ToInt64(x, CultureInfo.InvariantCulture) is 0 ? null : "Service " + Convert.ToInt64(x, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
            })
            .OfType<string>()
            .ToArray();
    }

    /// <summary>
    /// Opens an HKLM subkey read-only, or returns null when it is missing or access fails; callers
    /// dispose it and may pass null on to the readers below.
    /// </summary>
    private static RegistryKey? OpenLocalMachine(string path)
    {
        try
        {
            return Registry.LocalMachine.OpenSubKey(path);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only REG_DWORD values, which arrive as int, count; strings and QWORDs give null.
    /// </summary>
    private static int? DwordValue(RegistryKey? key, string name)
    {
        try
        {
            return key?.GetValue(name) is int value ? value : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when the value exists with any type; a null key or a failed read gives false.
    /// </summary>
    private static bool HasValue(RegistryKey? key, string name)
    {
        try
        {
            return key?.GetValue(name) is not null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null when the service is not installed or its status cannot be read, so a missing service
    /// stays distinct from a stopped one.
    /// </summary>
    private static bool? ServiceRunning(string name)
    {
        try
        {
            using var service = new ServiceController(name);
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Strings and numbers come back as text; other kinds and missing properties give null.
    /// </summary>
    private static string? JsonText(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : null;

    /// <summary>
    /// Only JSON true or false count; a string "true" gives null.
    /// </summary>
    private static bool? JsonBool(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Truncates to the first max characters with no marker; null stays null.
    /// </summary>
    private static string? Clip(string? value, int max) => value is null ? null : value.Length <= max ? value : value[..max];

    /// <summary>
    /// Trims and caps at 256 characters; empty or whitespace-only input becomes null.
    /// </summary>
    internal static string? Clean(string? value)
    {
        var text = value?.Trim();
        return string.IsNullOrEmpty(text) ? null : text.Length <= 256 ? text : text[..256];
    }

    /// <summary>
    /// Logon details as serialised into the compliance summary under explicit JSON names; Reported
    /// is false only when reporting was turned off.
    /// </summary>
    internal sealed record LastLoggedOnUser(
        [property: System.Text.Json.Serialization.JsonPropertyName("account")] string? Account,
        [property: System.Text.Json.Serialization.JsonPropertyName("displayName")] string? DisplayName,
        [property: System.Text.Json.Serialization.JsonPropertyName("reported")] bool Reported);

    /// <summary>
    /// Adapts one collector to the fleet handler interface; the operation name is validated once,
    /// at construction, so an unapproved name throws before any handler list exists.
    /// </summary>
    private sealed class CollectorHandler(string operation, Func<object> collect) : IFleetOperationHandler
    {
        private readonly Func<object> _collect = collect;

        public string Operation { get; } = FleetOperations.IsApproved(operation)
            ? operation
            : throw new ArgumentOutOfRangeException(nameof(operation), "Operation is not in the Dalvoza fleet allowlist.");

        /// <summary>
        /// Runs the collector on the thread pool and serialises its result with FleetJson.Options.
        /// The token only stops a collector that has not started; WaitAsync stops waiting by
        /// throwing after CollectionTimeout or on cancellation, while a collector already running
        /// carries on in the background.
        /// </summary>
        public async Task<string> ExecuteAsync(CancellationToken cancellationToken)
        {
            var result = await Task.Run(_collect, cancellationToken).WaitAsync(CollectionTimeout, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Serialize(result, FleetJson.Options);
        }
    }

    /// <summary>
    /// Nullable fields keep unknown apart from false or zero when WMI omits a property or returns
    /// an unexpected type.
    /// </summary>
    private sealed class DefenderStatus
    {
        public string? RunningMode { get; init; }
        public bool? AntivirusEnabled { get; init; }
        public bool? AntispywareEnabled { get; init; }
        public bool? RealTimeProtectionEnabled { get; init; }
        public bool? BehaviorMonitorEnabled { get; init; }
        public bool? IoavProtectionEnabled { get; init; }
        public bool? OnAccessProtectionEnabled { get; init; }
        public bool? NisEnabled { get; init; }
        public bool? TamperProtected { get; init; }
        public string? ProductVersion { get; init; }
        public string? EngineVersion { get; init; }
        public string? SignatureVersion { get; init; }
        public DateTimeOffset? SignatureLastUpdatedUtc { get; init; }
        public long? SignatureAgeDays { get; init; }
        public bool? SignaturesOutOfDate { get; init; }
        public long? QuickScanAgeDays { get; init; }
        public long? FullScanAgeDays { get; init; }
        public string? ComputerState { get; init; }
    }

    /// <summary>
    /// Preference values decoded from their numeric codes; a code outside a known mapping becomes
    /// null, and AsrRules defaults to empty.
    /// </summary>
    private sealed class DefenderPreference
    {
        public IReadOnlyList<AsrRule> AsrRules { get; init; } = [];
        public int AsrExclusionCount { get; init; }
        public string? CloudProtection { get; init; }
        public string? CloudBlockLevel { get; init; }
        public string? SampleSubmission { get; init; }
        public string? PuaProtection { get; init; }
        public string? NetworkProtection { get; init; }
        public string? AiAgentProtection { get; init; }
        public string? AiAgentNetworkInspection { get; init; }
        public string? ControlledFolderAccess { get; init; }
    }

    /// <summary>
    /// Service arrays default to empty, and SecurityServices never returns null, so the compliance
    /// checks can call Contains without a null test.
    /// </summary>
    private sealed class DeviceGuardStatus
    {
        public string? KernelEnforcement { get; init; }
        public string? UserModeEnforcement { get; init; }
        public string? VbsStatus { get; init; }
        public string[] ServicesConfigured { get; init; } = [];
        public string[] ServicesRunning { get; init; } = [];
    }
    /// <summary>
    /// Small records used only while building the report objects above.
    /// </summary>
    private sealed record AsrRule(string Id, string Name, string Mode);
    private sealed record FirewallProfile(string Name, bool? Enabled, string? DefaultInbound, string? DefaultOutbound);
    private sealed record ComplianceCheck(string Name, string Result);
    private sealed record SoftwareEntry(string Name, string? Version, string? Publisher);

    /// <summary>
    /// One policy as parsed from CiTool output; every field is nullable because any JSON property
    /// may be missing, and the last two have defaults so they may be omitted when constructing one.
    /// </summary>
    internal sealed record CiPolicy(
        string? PolicyId,
        string? BasePolicyId,
        string? FriendlyName,
        string? Version,
        bool? IsEnforced,
        bool? IsSystemPolicy,
        bool? IsSigned,
        bool? IsOnDisk,
        bool? IsAuthorized = null,
        IReadOnlyList<string>? Options = null);
}
