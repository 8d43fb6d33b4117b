/*
 * Gathers the device's machine-wide policy and security settings from the registry and reports
 * which enrollment, Group Policy object or local source most likely wrote each value, as a
 * compressed JSON result that fits a size limit. ExecuteAsync runs Collect. Collect reads the MDM
 * enrollments and the Resultant Set of Policy winners once, then walks the Policy Manager store,
 * the Policies tree and the LocalRoots in that order, appending to one shared list. Each walk gets
 * a limit counted from the list's size when it starts and returns true when it hits that limit,
 * which Collect turns into the Truncated flag. Encode then serialises, gzips and trims the result.
 * Registry and WMI failures are swallowed, so a key that cannot be read simply yields fewer rows.
 */
using System.Globalization;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
namespace Dalvoza.Services.Fleet;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class PolicySettingsHandler : IFleetOperationHandler
{
    // Depth limit and an absolute ceiling on settings: a policy hive is not huge, but a planted one could be.
    internal const int MaxDepth = 12;

    /// <summary>
    /// Counted in characters after rendering; a multi-string is measured after its entries are
    /// joined with " | ".
    /// </summary>
    private const int MaxValueChars = 300;   // long lists and certificates are summarised, not relayed

    /// <summary>
    /// 32 bytes render as 64 hex digits after the "hex:" prefix; at 33 bytes the value switches to
    /// a shortened SHA-256 and its length.
    /// </summary>
    private const int MaxBinaryBytes = 32;   // byte arrays up to this are hex; beyond that, a hash

    // Security settings that Windows and Defender keep outside the policy roots, each with its own budget.
    internal static readonly (string Root, string Store, int Budget)[] LocalRoots =
    [
        (@"SOFTWARE\Microsoft\Windows Defender", "Local", 800),
        (@"SOFTWARE\Microsoft\Windows Advanced Threat Protection", "Local", 200),
        (@"SYSTEM\CurrentControlSet\Control\DeviceGuard", "Local", 100),
        (@"SYSTEM\CurrentControlSet\Control\Lsa", "Local", 200),
        (@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "Local", 20)
    ];

    /// <summary>
    /// Matched anywhere in a value name, ignoring case, so a name such as "ProxyPassword" or
    /// "DisableTokenBinding" counts as secret-looking and its value is replaced by "(hidden)".
    /// </summary>
    [GeneratedRegex(@"pass(word|wd)|secret|token|credential|private.?key|api.?key|connectionstring|pwd",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SecretName();

    // Noise inside the walked roots: Defender's own bookkeeping, not policy, and megabytes of it.
    private static readonly string[] SkipSubtrees =
    [
        @"\Windows Defender\Signature Updates", @"\Windows Defender\Scan\History",
        @"\Windows Defender\Miscellaneous Configuration\ProductStatus", @"\Windows Defender\Reporting",
        @"\Windows Defender\DLP Configs", @"\Windows Defender\CoreService", @"\Windows Defender\Diagnostics",
        @"\Windows Advanced Threat Protection\Diagnostics", @"\Windows Advanced Threat Protection\CyberDataPipeline",
        @"\Windows Advanced Threat Protection\AadAccountCache", @"\Windows Advanced Threat Protection\ColdDataScanUserInfo",
        @"\Windows Advanced Threat Protection\Backup", @"\Windows Advanced Threat Protection\Status\EvaluationIds",
        @"\Windows Advanced Threat Protection\Task", @"\Windows Advanced Threat Protection\TelLib",
        @"\Windows Advanced Threat Protection\ConfigurationModules\Backup",
        @"\Windows Advanced Threat Protection\48A68F11-7A16-4180-B32C-7F974C7BD783",
        // Group Policy's own bookkeeping, certificates and browser templates: large, and not security policy.
        @"\Policies\Microsoft\Windows\Group Policy", @"\Policies\Microsoft\SystemCertificates",
        @"\Policies\Microsoft\Cryptography", @"\Policies\Microsoft\Edge", @"\Policies\Google",
        @"\Policies\Mozilla", @"\Policies\Chromium", @"\Policies\Dalvoza", @"\Policies\MDE-Toolkit",
        @"\PolicyManager\current\device\knobs",
    ];

    /// <summary>
    /// Compared with the folded setting name in the Policy Manager walk, and with the displayed
    /// name ("(Default)" for the unnamed value) in the other walks. A match is dropped before the
    /// budget check, so it costs nothing.
    /// </summary>
    internal static readonly HashSet<string> SkipValueNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "LastUpdateTime", "LastWriteTime", "Timestamp", "LastConnected", "LastQuickScanID", "LastFullScanID",
        "AVSignatureVersion", "ASSignatureVersion", "NISSignatureVersion", "EngineVersion", "SignaturesLastUpdated",
        "LastRunTime", "LastSuccessTime", "ProductStatus", "SessionId", "LastSeen", "LastTelemetryUploadTime",
        "LastCncError", "ConfigurationVersion", "PoliciesVersions", "InstallTime", "MdLastHeartbeat",
        "MdEcsSettingsTimeStamp", "PoliciesLastUpdated", "LastScanRun", "LastQuickScanResourceCount",
        "LastAggressiveCheck", "LastMAPSSuccessTime", "WdConfigHash", "ToastOrSsoTrigger", "DlpPolicy",
        "DlpWebsitesPolicy", "DlpSensitiveInfoTypesPolicy", "RiskAssessmentPolicy", "LastUpdate", "AuditPolicySD",
        "LatestEngineVersionOnDevice", "CloudBadListVersion", "LastSignatureUpdateResult"
    };

    // Policy Manager's own companion values, folded into the setting's row rather than reported separately.
    private static readonly string[] MdmSuffixes =
    [
        "_WinningProvider", "_ProviderSet", "_ADMXInstanceData", "_LastWrite", "_ADMXBackedPolicyVersion"
    ];

    /// <summary>
    /// Also the base that AreaOf and ProviderValue cut from a walked path, so every Policy Manager
    /// path handed to them must start with it.
    /// </summary>
    internal const string MdmRoot = @"SOFTWARE\Microsoft\PolicyManager\current\device";
    /// <summary>
    /// Walked by CollectGroupPolicy; under it AreaOf skips the Microsoft and Windows folders when
    /// naming an area.
    /// </summary>
    internal const string PolicyRoot = @"SOFTWARE\Policies";

    /// <summary>
    /// Character budget for the final envelope, fixed at construction and handed to Encode on each
    /// run.
    /// </summary>
    private readonly int _resultLimit;

    /// <summary>
    /// Instances come only from Create, which passes the limit through unchanged.
    /// </summary>
    private PolicySettingsHandler(int resultLimit) => _resultLimit = resultLimit;

    public string Operation => "GetPolicySettings";

    public static PolicySettingsHandler Create(int maxResultCharacters) => new(maxResultCharacters);

    /// <summary>
    /// The token only stops the work from being scheduled; once Task.Run has started the delegate,
    /// collection and encoding run to the end.
    /// </summary>
    public Task<string> ExecuteAsync(CancellationToken cancellationToken)
        => Task.Run(() => Encode(Collect(), _resultLimit), cancellationToken);

    // The whole result is serialised, gzipped and carried base64-encoded in an envelope, and it is trimmed
    // until the envelope fits under the result limit.
    internal static string Encode(PolicySettingsResult result, int resultLimit)
    {
        // Leave headroom for the wrapper around this JSON.
        var ceiling = Math.Max(4000, (int)(resultLimit * 0.9));

        // Normally this runs once. A result that is still too large earns a proportional cut and a further attempt,
        // and is marked truncated.
        var keep = result.Settings.Count;
        // With a limit of 100000 the ceiling is 90000; limits under 4445 still get the 4000 floor.
        // Each attempt cuts from the full original list, not from the previous attempt, so the
        // kept entries are always the first ones in collection order.
        var trimmed = result;
        while (true)
        {
            var wrapped = Wrap(trimmed);
            // keep reaching zero ends the loop even if the envelope is still over the ceiling, so
            // the method always returns.
            if (wrapped.Length <= ceiling || keep == 0)
                return wrapped;

            // Scales keep by how far the envelope overshoots, with 5% extra margin; the factor is
            // below 0.95, so keep strictly falls each round. Example: 5000 entries, a ceiling of
            // 90000 and an envelope of 180000 give 5000 × 0.5 × 0.95 = 2375.
            keep = (int)(keep * (ceiling / (double)wrapped.Length) * 0.95);
            trimmed = result with { Settings = result.Settings.Take(keep).ToList(), Truncated = true };
        }
    }

    /// <summary>
    /// Produces the text whose length Encode measures: the settings JSON as UTF-8, gzipped,
    /// base64-encoded and wrapped together with the entry count.
    /// </summary>
    private static string Wrap(PolicySettingsResult result)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(result, FleetJson.Options);
        // The GZipStream is closed in its own block before ToArray so its last block and footer
        // reach the buffer; leaveOpen keeps the MemoryStream usable after that.
        using var compressed = new MemoryStream();
        using (var gzip = new GZipStream(compressed, CompressionLevel.SmallestSize, leaveOpen: true))
            gzip.Write(json);

        // Count is the number of settings actually inside Data, so after trimming it is smaller
        // than the collected total.
        return JsonSerializer.Serialize(
            new PolicySettingsEnvelope { Data = Convert.ToBase64String(compressed.ToArray()), Count = result.Settings.Count },
            FleetJson.Options);
    }

    /// <summary>
    /// Builds the complete, untrimmed result; size trimming for transport happens later in Encode.
    /// </summary>
    internal static PolicySettingsResult Collect()
    {
        var providers = ReadProviders();
        // Read once up front and shared by every Group Policy row. On WMI failure, attributed is
        // false and every such row says the writer cannot be known.
        var (winners, gpos, attributed) = ReadGroupPolicyResults();

        var settings = new List<PolicySettingEntry>();
        var truncated = false;

        // MDM first, then Group Policy, then the local security roots, each within its own budget.
        truncated |= CollectMdm(settings, providers, budget: 2500);

        // Intune enrollment only changes the explanation text of unattributed Group Policy rows.
        truncated |= CollectGroupPolicy(settings, winners, attributed, providers.Values.Any(p => p.Kind == "Intune"), budget: 2500);

        // The five roots' budgets add up to 1320. Each is measured from the list size when that
        // root starts, so budget one root leaves unused is not passed on to the next.
        foreach (var (root, store, budget) in LocalRoots)
            truncated |= CollectLocal(settings, root, store, budget);

        // The stores can together add 6320 entries (2500 + 2500 + 1320), so this cap can still
        // remove rows; the list is in collection order, so local roots lose rows first.
        const int ceiling = 6000;
        // Runs on the full list, so a kept row can inherit attribution from a row that the cap
        // below then removes.
        AttributeFromSiblings(settings);

        if (settings.Count > ceiling)
        {
            settings.RemoveRange(ceiling, settings.Count - ceiling);
            truncated = true;
        }

        // Available is set true whenever collection returns, even if every source failed and the
        // lists are empty.
        return new()
        {
            Available = true,
            Elevated = IsElevated(),
            Truncated = truncated,
            GroupPolicyAttribution = attributed,
            Providers = providers.Values.ToList(),
            Gpos = gpos,
            Settings = settings
        };
    }

    // An unattributed setting whose area, name and value match an attributed setting in another store takes over
    // that sibling's attribution, with an explanation and "Likely" rather than "Confirmed", since it is inferred.
    internal static void AttributeFromSiblings(List<PolicySettingEntry> settings)
    {
        // Only rows with a concrete writer can lend attribution; in rows from Collect that leaves
        // Intune, Provisioning package, Group Policy and Local Group Policy.
        var named = settings.Where(e => e.Source is not ("Not attributed" or "Unknown provider" or "Local setting"));
        // Names are compared ignoring case through ToUpperInvariant, while Area and Value must
        // match exactly. First keeps the earliest row, so in Collect's order an MDM row is
        // preferred to a Group Policy one.
        var byAnswer = named.GroupBy(e => (e.Area, Name: e.Name.ToUpperInvariant(), e.Value))
            .ToDictionary(g => g.Key, g => g.First());

        for (var i = 0; i < settings.Count; i++)
        {
            var entry = settings[i];
            // Only "Not attributed" rows change, and a sibling in the same store is ignored.
            // Example: a Group Policy row with no GPO, area "defender", name
            // "DisableRealtimeMonitoring" and value "1" takes over Intune from an MDM row with the
            // same area, name and value.
            if (entry.Source != "Not attributed"
                || !byAnswer.TryGetValue((entry.Area, entry.Name.ToUpperInvariant(), entry.Value), out var sibling)
                || sibling.Store == entry.Store)
                continue;

            // The detail names the sibling's store and its label or GPO name, falling back to the
            // sibling's source when that detail is blank.
            settings[i] = entry with
            {
                Source = sibling.Source,
                SourceDetail = $"Same value as the {sibling.Store} setting set by {(string.IsNullOrWhiteSpace(sibling.SourceDetail) ? sibling.Source : sibling.SourceDetail)}. Inferred, not read from Windows.",
                Confidence = "Likely"
            };
        }
    }

    /// <summary>
    /// Maps each enrollment ID to its kind and label. Keys compare ignoring case, so
    /// SourceOfProvider can match a winning-provider string however it is cased.
    /// </summary>
    private static Dictionary<string, PolicyProviderInfo> ReadProviders()
    {
        var providers = new Dictionary<string, PolicyProviderInfo>(StringComparer.OrdinalIgnoreCase);
        // A failure part way through keeps the enrollments already read rather than discarding
        // them.
        try
        {
            using var enrollments = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
            foreach (var name in enrollments?.GetSubKeyNames() ?? [])
            {
                // Only GUID-named subkeys are treated as enrollments; any other subkey is ignored.
                if (!Guid.TryParse(name, out _))
                    continue;

                using var key = enrollments!.OpenSubKey(name);
                var providerId = key?.GetValue("ProviderID") as string ?? string.Empty;
                // A missing or non-DWORD type becomes 0, which falls to the generic branch of
                // ClassifyEnrollment.
                var enrollmentType = key?.GetValue("EnrollmentType") is int t ? t : 0;
                var (kind, label) = ClassifyEnrollment(providerId, enrollmentType);
                providers[name] = new PolicyProviderInfo { Id = name, Kind = kind, Label = label };
            }
        }
        catch (Exception) { }
        return providers;
    }

    /// <summary>
    /// The provider ID takes precedence over the enrollment type: an ID containing "dm server" or
    /// "intune", in any case, is Intune whatever the type.
    /// </summary>
    internal static (string Kind, string Label) ClassifyEnrollment(string providerId, int enrollmentType)
    {
        var pid = providerId.ToLowerInvariant();
        if (pid.Contains("dm server", StringComparison.Ordinal) || pid.Contains("intune", StringComparison.Ordinal))
            return ("Intune", "Intune (MDM enrollment)");
        // Other IDs are classified by type, and the ID, clipped to 40 characters, appears only in
        // the labels built from it. Example: type 2 with ID "ABC" gives ("MDM (other)", "MDM
        // enrollment (ABC)"), and type 0 with no ID gives "Enrollment type 0".
        return enrollmentType switch
        {
            13 => ("Provisioning package", "Provisioning package"),
            2 or 6 => ("MDM (other)", string.IsNullOrWhiteSpace(providerId) ? "MDM enrollment" : $"MDM enrollment ({Clip(providerId, 40)})"),
            8 => ("Entra join", "Entra join"),
            11 => ("Entra registration", "Entra registration"),
            _ => ("Other enrollment", string.IsNullOrWhiteSpace(providerId) ? $"Enrollment type {enrollmentType}" : Clip(providerId, 40))
        };
    }

    // Which GPO wrote a given value, from Resultant Set of Policy through WMI. The namespace is large on a
    // managed device, so it is enumerated once, not per setting.
    private static (Dictionary<string, string> Winners, List<PolicyGpoInfo> Gpos, bool Attributed) ReadGroupPolicyResults()
    {
        // Keyed by registry key and value name joined with a backslash, ignoring case, so
        // WalkPolicies can look up a value by its walked path.
        var winners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var gpos = new List<PolicyGpoInfo>();
        try
        {
            // Connecting waits at most 15 seconds before throwing into the catch below.
            var scope = new ManagementScope(@"\\.\root\rsop\computer", new ConnectionOptions { Timeout = TimeSpan.FromSeconds(15) });
            scope.Connect();

            // With ReturnImmediately off, each enumeration below is read in blocks of 500 with a
            // 30 second timeout.
            var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(30), BlockSize = 500, ReturnImmediately = false };

            // Seeded so LocalGPO resolves to a readable name even when RSOP_GPO does not list it,
            // and a listed entry with that id overwrites it. SourceOfPolicyValue recognises the
            // local policy by exactly this name.
            var gpoNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["LocalGPO"] = "Local Group Policy"   // the device's own policy, not a domain or tenant object
            };

            using (var gpoSearcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT id, name FROM RSOP_GPO"), options))
            {
                foreach (ManagementBaseObject gpo in gpoSearcher.Get())
                {
                    using (gpo)
                    {
                        // GPOs with a blank id are left out; a missing name falls back to the id.
                        if (gpo["id"] is string gpoId && !string.IsNullOrWhiteSpace(gpoId))
                            gpoNames[gpoId] = gpo["name"] as string ?? gpoId;
                    }
                }
            }

            // The reported list includes the seeded local entry; ids are clipped to 200 characters
            // and names to 120.
            foreach (var (id, name) in gpoNames)
                gpos.Add(new() { Id = Clip(id, 200), Name = Clip(name, 120) });

            // Precedence 1 is the winning copy of a setting; losing copies carry a higher number.
            using var resultant = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT registryKey, valueName, GPOID FROM RSOP_RegistryPolicySetting WHERE precedence = 1"), options);
            foreach (ManagementBaseObject entry in resultant.Get())
            {
                using (entry)
                {
                    // Leading and trailing backslashes are trimmed so the key can equal a path
                    // built by the walk, which has neither.
                    var key = (entry["registryKey"] as string)?.Trim('\\');
                    var valueName = entry["valueName"] as string;
                    var gpoId = entry["GPOID"] as string;
                    if (key is null || valueName is null || gpoId is null || valueName.StartsWith("**", StringComparison.Ordinal))
                        continue;   // **DelVals markers and sub-key presence flags

                    // A GPO id absent from RSOP_GPO is reported by its id; for a duplicate key and
                    // value name, the last one enumerated wins.
                    winners[$@"{key}\{valueName}"] = gpoNames.TryGetValue(gpoId, out var name) ? name : gpoId;
                }
            }

            return (winners, gpos, true);
        }
        catch (Exception)
        {
            // Any failure, including one mid-enumeration, discards partial winners and GPOs, so
            // attribution is all or nothing.
            return (new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new List<PolicyGpoInfo>(), false);
        }
    }

    private static bool CollectMdm(List<PolicySettingEntry> into, IReadOnlyDictionary<string, PolicyProviderInfo> providers, int budget)
    {
        // The limit is absolute: the current list size plus this store's budget, so rows from
        // earlier stores do not count against it.
        var limit = into.Count + budget;
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(MdmRoot);
            // A missing root adds nothing and reports no truncation; true means the budget ran
            // out.
            return root is not null && WalkMdm(root, MdmRoot, into, providers, limit, 0);
        }
        catch (Exception) { return false; }
    }

    private static bool WalkMdm(RegistryKey key, string path, List<PolicySettingEntry> into,
        IReadOnlyDictionary<string, PolicyProviderInfo> providers, int limit, int depth)
    {
        // The root is depth 0, so at most 13 levels are read; a skipped path drops its whole
        // subtree.
        if (depth > MaxDepth || Skip(path)) return false;
        try
        {
            // The winning provider and provider set sit beside the values they describe, with a suffix.
            var rows = new Dictionary<string, (string Value, string Winning, bool? ProviderSet)>(StringComparer.OrdinalIgnoreCase);
            var keyName = path[(path.LastIndexOf('\\') + 1)..];   // the default value's row is named after its key

            foreach (var name in key.GetValueNames())
            {
                // A companion name such as "AllowCamera_WinningProvider" folds into the row
                // "AllowCamera"; suffix matching ignores case.
                var suffix = MdmSuffixes.FirstOrDefault(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
                var setting = suffix is null ? name : name[..^suffix.Length];
                if (suffix is null && string.IsNullOrEmpty(name)) setting = keyName;
                // Rows are value tuples, so TryGetValue hands back a copy (all nulls for a new
                // name). The changed copy must be written back below, or the update is lost.
                rows.TryGetValue(setting, out var row);

                // Only the value, winning provider and provider set are kept. The other suffixes
                // still create the row, so a setting known only through its _LastWrite value is
                // still reported.
                switch (suffix)
                {
                    case null:
                        // Hiding is decided on the folded setting name, while the default value is
                        // read under its real empty name.
                        row.Value = Hidden(setting) ? "(hidden)" : Render(key, name);
                        break;
                    case "_WinningProvider":
                        row.Winning = Clip(Convert.ToString(key.GetValue(name), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, 80);
                        break;
                    case "_ProviderSet":
                        // A provider set that is not a DWORD leaves the flag null.
                        row.ProviderSet = key.GetValue(name) is int i ? i != 0 : null;
                        break;
                }
                rows[setting] = row;
            }

            // Ordinal name order makes the row order, and so which rows a budget cut keeps, the
            // same for the same names.
            foreach (var (name, row) in rows.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                // Skipped names are tested before the limit, so they never end a walk.
                if (SkipValueNames.Contains(name)) continue;
                // Returning true here ends every level of the walk, not just this key.
                if (into.Count >= limit) return true;

                var (source, detail, confidence) = SourceOfProvider(row.Winning, providers);
                // Value falls back in this order: the key's own value, the winning provider's
                // copy, the provider-set flag as "(set)" or "(not set)", then an empty string. A
                // value that renders as an empty string is not null, so it does not trigger the
                // fallback.
                into.Add(new()
                {
                    Area = AreaOf("Mdm", path), Store = "Mdm", Key = path, Name = Clip(name, 200),
                    Value = row.Value ?? ProviderValue(path, row.Winning, name) ?? (row.ProviderSet is null ? string.Empty : row.ProviderSet.Value ? "(set)" : "(not set)"),
                    Provider = row.Winning ?? string.Empty,
                    Source = source, SourceDetail = detail, Confidence = confidence
                });
            }

            // Subkeys are visited after this key's values, in the order the registry returns them.
            foreach (var subKey in key.GetSubKeyNames())
            {
                using var child = key.OpenSubKey(subKey);
                if (child is not null && WalkMdm(child, $@"{path}\{subKey}", into, providers, limit, depth + 1))
                    return true;
            }
        }
        catch (Exception) { }
        // An exception inside a key keeps the rows already added and lets the parent carry on with
        // its next subkey.
        return false;
    }

    // Where Policy Manager lists a setting without a value, the winning provider's own copy of it is read instead.
    private static string? ProviderValue(string path, string? winning, string setting)
    {
        // Nothing is looked up without a provider, for the root key itself, or for a
        // secret-looking name.
        if (string.IsNullOrWhiteSpace(winning) || path.Length <= MdmRoot.Length + 1 || Hidden(setting))
            return null;

        var relative = path[(MdmRoot.Length + 1)..];
        // Example: winning "{1234}" under MdmRoot\Defender tries
        // providers\1234\default\Device\Defender, then providers\{1234}\default\Device\Defender,
        // and returns the first one that holds the value.
        var provider = winning.Trim().Trim('{', '}');
        try
        {
            foreach (var id in new[] { provider, "{" + provider + "}" })
            {
                using var providerKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\PolicyManager\providers\{id}\default\Device\{relative}");
                if (providerKey?.GetValue(setting) is not null)
                    return Render(providerKey, setting);
            }
        }
        catch (Exception) { }
        return null;
    }

    internal static (string Source, string? Detail, string Confidence) SourceOfProvider(string? winning, IReadOnlyDictionary<string, PolicyProviderInfo> providers)
    {
        if (string.IsNullOrWhiteSpace(winning))
            return ("Not attributed", $@"Windows records no winning provider for this setting.", "Unknown");
        // Tries the brace-stripped id first, then the trimmed string as given. A known enrollment
        // is always Confirmed, but only the Intune and Provisioning package kinds become the
        // source; Entra and other kinds show as Unknown provider with their label as detail.
        if (providers.TryGetValue(winning.Trim().Trim('{', '}'), out var provider) || providers.TryGetValue(winning.Trim(), out provider))
            return (provider.Kind is "Intune" or "Provisioning package" ? provider.Kind : "Unknown provider", provider.Label, "Confirmed");
        return ("Unknown provider", $"Provider {winning} is not an enrollment on this device.", "Unknown");
    }

    private static bool CollectGroupPolicy(List<PolicySettingEntry> into, Dictionary<string, string> winners, bool attributed, bool intuneEnrolled, int budget)
    {
        var limit = into.Count + budget;
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(PolicyRoot);
            // Same contract as CollectMdm: true only when this store's budget ran out.
            return root is not null && WalkPolicies(root, PolicyRoot, into, winners, attributed, intuneEnrolled, limit, 0);
        }
        catch (Exception) { return false; }
    }

    private static bool WalkPolicies(RegistryKey key, string path, List<PolicySettingEntry> into,
        Dictionary<string, string> winners, bool attributed, bool intuneEnrolled, int limit, int depth)
    {
        if (depth > MaxDepth || Skip(path)) return false;
        try
        {
            foreach (var valueName in key.GetValueNames())
            {
                // The unnamed default value is shown and looked up in winners as "(Default)", but
                // read with its real empty name.
                var name = string.IsNullOrEmpty(valueName) ? "(Default)" : valueName;
                if (SkipValueNames.Contains(name)) continue;
                if (into.Count >= limit) return true;

                var (source, detail, confidence) = SourceOfPolicyValue(path, name, winners, attributed, intuneEnrolled);
                into.Add(new()
                {
                    Area = AreaOf("GroupPolicy", path), Store = "GroupPolicy", Key = path, Name = Clip(name, 200),
                    Value = Hidden(name) ? "(hidden)" : Render(key, valueName),
                    Source = source, SourceDetail = detail, Confidence = confidence
                });
            }

            foreach (var subKey in key.GetSubKeyNames())
            {
                using var child = key.OpenSubKey(subKey);
                if (child is not null && WalkPolicies(child, $@"{path}\{subKey}", into, winners, attributed, intuneEnrolled, limit, depth + 1))
                    return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    internal static (string Source, string Detail, string Confidence) SourceOfPolicyValue(string path, string valueName,
        IReadOnlyDictionary<string, string> winners, bool attributed, bool intuneEnrolled)
    {
        // The lookup uses the displayed name, so the default value matches only a winner recorded
        // under "(Default)".
        if (attributed && winners.TryGetValue($@"{path}\{valueName}", out var gpo))
        {
            return string.Equals(gpo, "Local Group Policy", StringComparison.Ordinal)
                ? ("Local Group Policy", "The device's own local policy", "Confirmed")
                : ("Group Policy", gpo, "Confirmed");
        }

        // Without RSoP data, an unmatched row cannot be told apart from one no GPO sets, so the
        // detail says the writer is unknown.
        if (!attributed)
            return ("Not attributed", "Group Policy results could not be read on this device, so the writer is unknown.", "Unknown");

        // Confidence stays Unknown here; AttributeFromSiblings may later raise such a row to
        // Likely.
        return ("Not attributed", intuneEnrolled
            ? "No Group Policy object sets this value. It may be Intune (ADMX-backed policy writes here), a script or an administrator."
            : "No Group Policy object sets this value. It may be a script, software or an administrator.", "Unknown");
    }

    private static bool CollectLocal(List<PolicySettingEntry> into, string path, string store, int budget)
    {
        var limit = into.Count + budget;
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(path);
            return root is not null && WalkLocal(root, path, store, into, limit, 0);
        }
        catch (Exception) { return false; }
    }

    private static bool WalkLocal(RegistryKey key, string path, string store, List<PolicySettingEntry> into, int limit, int depth)
    {
        if (depth > MaxDepth || Skip(path)) return false;
        try
        {
            // Defender's "Policy Manager" key is its merged copy of received policy, not a local setting.
            var merged = path.Contains(@"\Policy Manager", StringComparison.OrdinalIgnoreCase);
            foreach (var valueName in key.GetValueNames())
            {
                var name = string.IsNullOrEmpty(valueName) ? "(Default)" : valueName;
                if (SkipValueNames.Contains(name)) continue;
                if (into.Count >= limit) return true;

                // Rows under Defender's merged copy are "Not attributed", so AttributeFromSiblings
                // can give them a writer. Other local rows are "Local setting", which neither
                // lends nor receives attribution.
                into.Add(new()
                {
                    Area = AreaOf(store, path), Store = store, Key = path, Name = Clip(name, 200),
                    Value = Hidden(name) ? "(hidden)" : Render(key, valueName),
                    Source = merged ? "Not attributed" : "Local setting",
                    SourceDetail = merged
                        ? "Defender's merged copy of the policy it received from Intune and Group Policy."
                        : "A product or local setting, not a policy.",
                    Confidence = merged ? "Unknown" : "Likely"
                });
            }

            foreach (var subKey in key.GetSubKeyNames())
            {
                using var child = key.OpenSubKey(subKey);
                if (child is not null && WalkLocal(child, $@"{path}\{subKey}", store, into, limit, depth + 1))
                    return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    internal static string AreaOf(string store, string path)
    {
        // These checks run in order and in every store, before the store root is considered, so a
        // Defender path containing "Firewall" is still "defender".
        if (path.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) || path.Contains(@"\Defender", StringComparison.OrdinalIgnoreCase))
            return "defender";
        if (path.Contains("Advanced Threat Protection", StringComparison.OrdinalIgnoreCase))
            return "mde";
        if (path.Contains("Firewall", StringComparison.OrdinalIgnoreCase))
            return "firewall";
        if (path.Contains("DeviceGuard", StringComparison.OrdinalIgnoreCase) || path.Contains(@"\Control\CI", StringComparison.OrdinalIgnoreCase))
            return "deviceguard";

        // Only the Mdm and GroupPolicy stores are split by folder; a local row not caught above,
        // such as one under the Lsa or WDigest roots, is "security".
        var root = store == "Mdm" ? MdmRoot : store == "GroupPolicy" ? PolicyRoot : null;
        if (root is null || path.Length <= root.Length)
            return store == "Local" ? "security" : "other";

        // The walked path starts with the root, so cutting the root and its backslash leaves the
        // folders beneath it.
        var parts = path[(root.Length + 1)..].Split('\\', StringSplitOptions.RemoveEmptyEntries);

        // Under the Group Policy root the Microsoft and Windows folders say nothing about the area.
        var index = store == "GroupPolicy" && parts.Length > 2
                    && string.Equals(parts[0], "Microsoft", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(parts[1], "Windows", StringComparison.OrdinalIgnoreCase) ? 2
            : store == "GroupPolicy" && parts.Length > 1
                    && string.Equals(parts[0], "Microsoft", StringComparison.OrdinalIgnoreCase) ? 1
            : 0;

        // Example: SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU gives index 2 and
        // "windowsupdate"; SOFTWARE\Policies\Microsoft\Windows alone gives index 1 and "windows";
        // MdmRoot\Camera gives "camera".
        return parts.Length == 0
            ? "other"
            : Clip(parts[index].ToLowerInvariant().Replace(" ", string.Empty, StringComparison.Ordinal), 32);
    }

    /// <summary>
    /// Matching is by substring, ignoring case, so a key is skipped together with everything
    /// beneath it, wherever in the path the entry appears.
    /// </summary>
    internal static bool Skip(string path) => SkipSubtrees.Any(s => path.Contains(s, StringComparison.OrdinalIgnoreCase));

    // A value whose name suggests a credential is named; its content is not printed into a fleet-wide report.
    internal static bool Hidden(string name) => SecretName().IsMatch(name);

    /// <summary>
    /// Any read or conversion failure yields an empty string, the same as a missing value.
    /// </summary>
    internal static string Render(RegistryKey key, string name)
    {
        try
        {
            // Expandable strings keep their %VARIABLE% references instead of being expanded for
            // this account.
            var raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (raw is null) return string.Empty;

            string text;
            switch (raw)
            {
                case byte[] bytes:
                    text = bytes.Length <= MaxBinaryBytes
                        ? "hex:" + Convert.ToHexString(bytes)
                        : $"sha256:{Hash(bytes)} ({bytes.Length} bytes)";   // certificates, EFS blobs
                    break;
                case string[] multi:
                    var joined = string.Join(" | ", multi);
                    // A list over the limit shows the hash of the joined text and its entry count.
                    text = joined.Length <= MaxValueChars ? joined : $"sha256:{Hash(Encoding.UTF8.GetBytes(joined))} ({multi.Length} entries)";
                    break;
                default:
                    // Example: a DWORD of 1 renders "1"; invariant culture keeps number formatting
                    // independent of the agent's locale.
                    var s = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;   // strings, doublewords and qwords
                    text = s.Length <= MaxValueChars ? s : $"sha256:{Hash(Encoding.UTF8.GetBytes(s))} ({s.Length} chars)";
                    break;
            }

            return text;
        }
        catch (Exception) { return string.Empty; }
    }

    /// <summary>
    /// Keeps only the first 16 hex digits, the first 8 bytes of the digest, in upper case.
    /// </summary>
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data))[..16];

    /// <summary>
    /// Cuts to the first max characters, with no marker that the text was shortened.
    /// </summary>
    internal static string Clip(string value, int max) => value.Length <= max ? value : value[..max];

    internal static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // True for a member of the Administrators role or for the SYSTEM account; any failure
            // reports false.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) || identity.IsSystem;
        }
        catch (Exception) { return false; }
    }
}
