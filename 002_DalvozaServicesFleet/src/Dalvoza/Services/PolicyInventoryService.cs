namespace Dalvoza.Services;

using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

using Microsoft.Win32;

/// <summary>
/// Reads the local policy/config registry hives and returns a flat map of
/// <c>hklm-path\value-name</c> -&gt; rendered data.  This is the raw material for the
/// "What Changed?" drawer: the same collection runs on the integrity harness's snapshots
/// (pulled from the fleet raw-file store) and on a single device's snapshot, and
/// <see cref="Analysis.ConfigDiff"/> turns two such maps into a diff.
///
/// Design notes:
///
///  * <b>What is collected</b> is the union of every registry root the reconstructed GPO
///    cascade reads (LocalPolicy, GpoValue, GpoCloudValue, GpoCloudApplied, VpnCollector) —
///    the same family of bugs (the older CSP flow leaves stale <c>PolicyManager\default</c>
///    values behind, the on-prem →cloud migration leaves stale <c>…\cloud</c> scope values, a
///    scope can be empty while the DM tree in <c>…\current\device\knobs</c> carries ADMX
///    equivalents) only shows when the diff compares the <i>same</i> roots on both sides.  No
///    interpretation happens here — the drawer's job is to show the raw evidence.
///  * <b>What is skipped</b> is registry that cannot be configuration drift: signature/engine
///    version stamps and scan bookkeeping under the Defender roots (they change on every
///    signature update, every hour), MDE heartbeat/telemetry timestamps, and subtrees that
///    are pure noise or can contain
///    secrets/credentials (browser policy keys, Group Policy client history,
///    SystemCertificates blobs, Terminal Services printer/port maps, …).  Timestamp-named
///    values are skipped everywhere since a wall-clock value can never match between two
///    snapshots.
///  * <b>Ceilings, not silent caps.</b> Each root has a value budget; when one is hit the
///    result is flagged <see cref="PolicyInventory.Truncated"/> and the drawer says so — a
///    drawer that quietly elides registry is its own honesty failure.
/// </summary>
public static class PolicyInventoryService
{
    public const int MaxValues = 10000;
    private const int MaxDepth = 12;
    private const int MaxValueChars = 512;
    private const int MaxBinaryBytes = 48;

    /// <summary>
    /// <c>path</c> is HKLM-relative.  <c>budget</c> is the per-root sub-ceiling inside
    /// <see cref="MaxValues"/>; 0 = bounded only by the global ceiling.
    /// </summary>
    private static readonly (string path, string area, int budget)[] Roots =
    [
        (@"SOFTWARE\Policies\Microsoft\Windows Defender", "Defender", 1500),
        (@"SOFTWARE\Microsoft\Windows Defender", "Defender", 1500),
        (@"SOFTWARE\Policies\Microsoft\Windows Advanced Threat Protection", "MDE", 200),
        (@"SOFTWARE\Microsoft\Windows Advanced Threat Protection", "MDE", 200),
        (@"SOFTWARE\Microsoft\Windows Defender Security Center", "Defender", 200),
        (@"SOFTWARE\Microsoft\PolicyManager\current\device", "Intune", 2000),
        (@"SYSTEM\CurrentControlSet\Control\DeviceGuard", "Local", 100),
        (@"SYSTEM\CurrentControlSet\Control\CI\Policy", "Local", 100),
        (@"SYSTEM\CurrentControlSet\Control\Lsa", "Local", 200),
        (@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "Local", 20),
        (@"SYSTEM\CurrentControlSet\Control\Terminal Server", "Local", 400),
        (@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy", "Local", 400),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies", "Local", 300),
        (@"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell", "Local", 20),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Winlogon", "Local", 100),
        (@"SOFTWARE\Policies\Microsoft\FVE", "Local", 100),
        (@"SOFTWARE\Policies\Microsoft\Windows\DeviceGuard", "Local", 100),
        (@"SOFTWARE\Policies\Microsoft\Windows\WindowsFirewall", "Local", 300),
        (@"SOFTWARE\Policies\Microsoft\Windows\PowerShell", "Local", 100),
        (@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "Local", 200),
        (@"SOFTWARE\Policies\Microsoft\Windows\System", "Local", 200),
        (@"SOFTWARE\Policies\Microsoft\Windows\SrpV2", "Local", 300),
        // the broad bucket: any other policy key under SOFTWARE\Policies (server policies live here, e.g.
        // MicrosoftDefenderCore for cloud-protection levels, MicrosoftDefenderForEndpoint for reporting
        // intervals, plus Pester test keys). Skip subtrees still protect against noise and secrets; the
        // trailing budget keeps one chatty key from eating the whole map.
        (@"SOFTWARE\Policies", "GPO", 0),
    ];

    /// <summary>Subtrees that are noise OR can hold credentials — never collected.</summary>
    private static readonly string[] SkipSubtrees =
    [
        @"\Windows Defender\Signature Updates",
        @"\Windows Defender\Scan\History",
        @"\Windows Defender\Miscellaneous Configuration\ProductStatus",
        // DefenderHealthStatus: LastUpdate stamp + a live ThreatIds blob — health telemetry, not policy.
        @"\Windows Defender\Reporting\Notification",
        // TlsFingerprints/HttpReferrerHeaders: telemetry stores, churn with every session.
        @"\Windows Defender\DLP Configs",
        // ExclusionDetailsItem* — per-path exclusion-hit telemetry, rewritten with every AV scan.
        @"\Windows Defender\CoreService\Diagnostics",
        @"\Windows Defender\Diagnostics",
        @"\Windows Defender\CoreService\Remediations",
        @"\Windows Advanced Threat Protection\Diagnostics",
        @"\Windows Advanced Threat Protection\CyberDataPipeline",
        @"\Windows Advanced Threat Protection\AadAccountCache",
        @"\Windows Advanced Threat Protection\ColdDataScanUserInfo",
        @"\Windows Advanced Threat Protection\Backup",
        @"\Windows Advanced Threat Protection\Status\EvaluationIds",
        @"\Windows Advanced Threat Protection\Task",
        @"\Windows Advanced Threat Protection\ConfigurationModules\Backup",
        @"\Windows Advanced Threat Protection\48A68F11-7A16-4180-B32C-7F974C7BD783",
        @"\Windows Advanced Threat Protection\TelLib",
        @"\Policies\Microsoft\Windows\Group Policy",
        @"\Policies\Microsoft\SystemCertificates",
        // Cryptography\Cache\PolicyOIDs\* holds the machine's client-certificate thumbprint
        // (EnrollmentPolicyServerURL\Cert) — same secret-identity reason as SystemCertificates,
        // and the not_after\cert_issuer blobs are high-CV date material on top of that.
        @"\Policies\Microsoft\Cryptography",
        @"\Policies\Microsoft\Edge",
        @"\Policies\Google",
        @"\Policies\Mozilla",
        @"\Policies\Chromium",
        @"\FirewallPolicy\RestrictedServices",
        @"\FirewallPolicy\FirewallRules",
        @"\FirewallPolicy\Configurable",
        @"\Terminal Server\KeyboardType Mapping",
        @"\Terminal Server\TerminalTypes",
        @"\Terminal Server\Wds",
        @"\Terminal Server\ConnectionHandler",
        @"\Terminal Server\Utilities",
        @"\Terminal Server\AddIns",
        @"\Terminal Server\SysProcs",
        @"\Terminal Server\VIDEO",
        @"\PolicyManager\current\device\knobs",
        @"\PolicyManager\providers",
    ];

    /// <summary>Value-name segments that are bookkeeping, not configuration.</summary>
    private static readonly HashSet<string> SkipValueNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "LastUpdateTime", "LastWriteTime", "Timestamp", "LastConnected",
        "LastQuickScanID", "LastFullScanID", "AVSignatureVersion", "ASSignatureVersion",
        "NISSignatureVersion", "EngineVersion", "SignaturesLastUpdated",
        "LastRunTime", "LastSuccessTime", "ProductStatus", "SessionId", "LastSeen",
        "LastTelemetryUploadTime", "LastCncError", "SenseResourceManagerState",
        "MsSenseDllVersion", "ConfigurationVersion", "PoliciesVersions", "InstallLocation",
        "InstallTime", "MdLastHeartbeat", "MdEcsSettingsTimeStamp", "LastHeartbeatSystime",
        "PoliciesLastUpdated", "LastSuccessfulUploadTime",
        "LastSuccessfulRealtimeUploadTime", "LatestEngineVersionOnDevice",
        "CloudBadListVersion", "LastSignatureUpdateResult",
        "LastHeartbeatReportTime", "LastESUHeartbeatReportTime",
        "LastPaidHeartbeatReportTime", "LastRtpHeartbeatReportTime",
        "LastExclusionsHeartbeatReportTime", "LastRtpAndScanConfigsCollectedInHeartbeatTime",
        "LastRecapTime", "ScansSinceLastRecap", "SigUpdateTimestampsSinceLastHB",
        "LastRebootTime",
        // MpEngine scan bookkeeping — a last-scan stamp and a per-path resource count that move every scan.
        "LastScanRun", "LastQuickScanResourceCount", "LastAggressiveCheck",
        // Defender core-service: cloud-check bookkeeping, a toast-trigger stamp,
        // and base64 cloud DLP policy blobs (noise + can carry connector/URL configuration verbatim).
        "LastMAPSSuccessTime", "WdConfigHash", "ToastOrSsoTrigger", "DlpPolicy", "DlpWebsitesPolicy",
        "DlpSensitiveInfoTypesPolicy", "RiskAssessmentPolicy", "DlpPolicyLastSuccessfulSyncTime",
        "DlpServiceConfigSyncTime", "ScopedVersionedSensitiveInfoTypesHashes",
        // ATP per-user(S-1-5-21)\policies\default\PolicyChanges\<n>\cloud|device cache: base64 policy JSON + clock stamps
        "LastUpdate",
        // MDE\Analytics\AuditPolicySD: the SACL SD, reassigned with a fresh header on every Advanced Hunting query.
        "AuditPolicySD",
    };

    /// <summary>
    /// One device's registry picture: <c>HKLM\path\value-name</c> -&gt; rendered data.
    /// </summary>
    public sealed class PolicyInventory
    {
        public Dictionary<string, string> Values { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, int> CountsByArea { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Unreadable { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);

        public List<string> TruncatedRoots { get; init; } = new();

        /// <summary>Global ceiling or per-root budget hit — the diff is a sample.</summary>
        public bool Truncated { get; set; }

        public bool Elevated { get; init; }

        public int Count => Values.Count;
    }

    /// <summary>
    /// Collects the inventory from the local hives.  Never throws — an unreadable root is
    /// recorded in <see cref="PolicyInventory.Unreadable"/> and the drawer shows the gap.
    /// </summary>
    public static PolicyInventory Collect(int maxValues = MaxValues)
    {
        var inv = new PolicyInventory { Elevated = IsElevated() };

        foreach (var (path, area, budget) in Roots)
        {
            if (inv.Values.Count >= maxValues)
            {
                inv.Truncated = true;
                break;
            }

            // per-root ceiling: whichever comes first of the root budget and the global one
            var rootCeiling = budget > 0
                ? Math.Min(maxValues, inv.Values.Count + budget)
                : maxValues;

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key is null)
                {
                    continue;
                }

                var beforeRoot = inv.Values.Count;
                var truncatedRoot = Walk(key, @"HKLM\" + path, inv, rootCeiling, 0);

                Add(inv.CountsByArea, area, inv.Values.Count - beforeRoot);
                if (truncatedRoot)
                {
                    inv.Truncated = true;
                    inv.TruncatedRoots.Add(@"HKLM\" + path);
                }
            }
            catch (Exception ex)
            {
                inv.Unreadable[@"HKLM\" + path] = ex.GetType().Name + ": " + ex.Message;
            }
        }

        return inv;
    }

    private static bool Walk(
        RegistryKey key,
        string path,
        PolicyInventory inv,
        int ceiling,
        int depth)
    {
        if (depth > MaxDepth)
        {
            return false;
        }

        if (Skip(path))
        {
            return false;
        }

        // own values first
        try
        {
            foreach (var name in key.GetValueNames())
            {
                if (inv.Values.Count >= ceiling)
                {
                    return true;
                }

                var valueName = string.IsNullOrEmpty(name) ? "(Default)" : name;
                if (SkipValueNames.Contains(valueName))
                {
                    continue;
                }

                try
                {
                    inv.Values[path + "\\" + valueName] = Render(
                        key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                        key.GetValueKind(name));
                }
                catch
                {
                    // a single unreadable value must not sink the rest of the root
                }
            }
        }
        catch
        {
            return false;
        }

        // then subkeys
        string[] subKeys;
        try
        {
            subKeys = key.GetSubKeyNames();
        }
        catch
        {
            return false;
        }

        foreach (var subName in subKeys)
        {
            if (inv.Values.Count >= ceiling)
            {
                return true;
            }

            try
            {
                using var sub = key.OpenSubKey(subName);
                if (sub is null)
                {
                    continue;
                }

                if (Walk(sub, path + "\\" + subName, inv, ceiling, depth + 1))
                {
                    return true;
                }
            }
            catch
            {
                // an unreadable subkey (ACL) is skipped; the parent's own values were kept
            }
        }

        return false;
    }

    private static bool Skip(string path)
    {
        foreach (var skip in SkipSubtrees)
        {
            if (path.Contains(skip, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string Render(object? value, RegistryValueKind kind)
    {
        if (value is null)
        {
            return "";
        }

        if (value is byte[] bytes)
        {
            return bytes.Length > MaxBinaryBytes
                ? $"sha256:{Hash(bytes)} ({bytes.Length} bytes)"
                : "hex:" + Convert.ToHexString(bytes);
        }

        switch (kind)
        {
            case RegistryValueKind.MultiString:
            {
                var joined = string.Join(" | ", (string[])value);
                return joined.Length > MaxValueChars
                    ? $"sha256:{Hash(Encoding.UTF8.GetBytes(joined))} ({((string[])value).Length} entries)"
                    : joined;
            }

            case RegistryValueKind.DWord:
            case RegistryValueKind.QWord:
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

            default:
            {
                var text = value.ToString() ?? "";
                return text.Length > MaxValueChars
                    ? $"sha256:{Hash(Encoding.UTF8.GetBytes(text))} ({text.Length} chars)"
                    : text;
            }
        }
    }

    private static string Hash(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data))[..16];

    private static void Add(Dictionary<string, int> counts, string area, int n)
    {
        counts.TryGetValue(area, out var current);
        counts[area] = current + n;
    }

    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(
                WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
