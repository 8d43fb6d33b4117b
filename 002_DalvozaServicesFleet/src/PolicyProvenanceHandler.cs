/*
 * Reads the local machine registry to report where Defender, firewall and DeviceGuard policy
 * settings come from. ExecuteAsync runs Collect on a thread-pool task and serializes its result
 * with the shared FleetJson options. Collect probes each fixed location and keeps only the keys
 * that open. It then counts MDM enrollments and Group Policy history subkeys, and checks for the
 * CCM key, to build three channel entries. Each registry helper catches every exception and
 * returns its empty value, so an unreadable key looks the same as a missing one.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Attributes effective Defender/firewall settings to their source. Registry settings reach an
/// endpoint through Group Policy (applied-policy extension history), MDM/Intune (enrollment
/// area stores) or Configuration Manager; the area stores below carry the effective values,
/// and the channel signals say which mechanisms are present.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class PolicyProvenanceHandler : IFleetOperationHandler
{
    private const string RegistryClientSideExtension = @"{35378EAC-683F-11D2-A89A-00C04FBBCFA2}";

    /// <summary>
    /// Each area has a GroupPolicy and an Mdm store, and this order is the order of Stores in the
    /// result.
    /// </summary>
    private static readonly (string Area, string Store, string Key)[] Locations =
    [
        ("defender", "GroupPolicy", @"SOFTWARE\Policies\Microsoft\Windows Defender"),
        ("defender", "Mdm", @"SOFTWARE\Microsoft\PolicyManager\current\device\Defender"),
        ("firewall", "GroupPolicy", @"SOFTWARE\Policies\Microsoft\WindowsFirewall"),
        ("firewall", "Mdm", @"SOFTWARE\Microsoft\PolicyManager\current\device\Firewall"),
        ("deviceguard", "GroupPolicy", @"SOFTWARE\Policies\Microsoft\Windows\DeviceGuard"),
        ("deviceguard", "Mdm", @"SOFTWARE\Microsoft\PolicyManager\current\device\DeviceGuard"),
    ];

    public string Operation => "GetPolicyProvenance";

    public static PolicyProvenanceHandler Create() => new();

    /// <summary>
    /// The token can cancel the task only before it starts, because Collect never checks it.
    /// </summary>
    public Task<string> ExecuteAsync(CancellationToken cancellationToken) =>
        Task.Run(() => JsonSerializer.Serialize(Collect(), FleetJson.Options), cancellationToken);

    internal static PolicyProvenanceResult Collect()
    {
        var stores = new List<PolicyAreaStore>();
        foreach (var (area, store, key) in Locations)
        {
            // A null count means the key is missing or unreadable, so that store is left out; an
            // existing empty key still appears with a count of 0.
            if (ValueCount(key) is { } count)
            {
                stores.Add(new PolicyAreaStore { Area = area, Store = store, Key = key, ValueCount = count });
            }
        }

        var mdmEnrollments = MdmEnrollmentCount();
        // The constant names the subkey under the Group Policy history; each subkey counts as one
        // applied object, so 2 subkeys gives Present true with "2 applied Group Policy object(s)".
        var gpoExtensions = SubKeyCount($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\History\{RegistryClientSideExtension}");
        var configMgr = KeyExists(@"SOFTWARE\Microsoft\CCM");
        // Available is always true here, because helper failures surface as zero counts or false
        // rather than as an error.
        return new PolicyProvenanceResult
        {
            Available = true,
            Channels =
            [
                new PolicyChannel { Name = "Intune", Present = mdmEnrollments > 0, Evidence = $"{mdmEnrollments} MDM enrollment(s) with the \"MS DM Server\" provider" },
                new PolicyChannel { Name = "GroupPolicy", Present = gpoExtensions > 0, Evidence = $"{gpoExtensions} applied Group Policy object(s) in the registry extension history" },
                new PolicyChannel { Name = "ConfigurationManager", Present = configMgr, Evidence = configMgr ? "the Configuration Manager client key exists" : "no Configuration Manager client key" },
            ],
            Stores = stores,
        };
    }

    private static int? ValueCount(string subKey)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // The count sums values and subkeys, so a key with 3 values and 1 subkey reports 4.
            return key is null ? null : key.GetValueNames().Length + key.GetSubKeyNames().Length;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static int SubKeyCount(string subKey)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // A missing key and an unreadable key both report 0.
            return key?.GetSubKeyNames().Length ?? 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static bool KeyExists(string subKey)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            return key is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>MDM-provider enrollments only — registered-only and user enrollments do not manage policy.</summary>
    private static int MdmEnrollmentCount()
    {
        try
        {
            using var enrollments = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
            if (enrollments is null)
            {
                return 0;
            }

            var count = 0;
            foreach (var name in enrollments.GetSubKeyNames())
            {
                using var enrollment = enrollments.OpenSubKey(name);
                // A subkey that fails to open gives null, and so does a non-string ProviderID;
                // both fail the case-insensitive match and are not counted.
                if (string.Equals(enrollment?.GetValue("ProviderID") as string, "MS DM Server", StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }

            return count;
        }
        catch (Exception)
        {
            // An exception partway through the loop discards the partial count and reports 0.
            return 0;
        }
    }
}
