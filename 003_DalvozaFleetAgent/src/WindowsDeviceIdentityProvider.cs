/*
 * Builds a DeviceIdentity for a Windows machine from registry values, the IP global properties and
 * Environment. GetDeviceIdentity calls each reader once, derives the join type from whether an
 * Entra tenant and a domain join were found, and picks the device id by a fixed order of
 * preference. Each reader catches its own registry, access or IO errors, logs them and returns
 * null or false. A missing or unreadable source therefore leaves only that field empty rather than
 * failing the whole identity. The instance keeps no state beyond the log, so repeated calls read
 * everything afresh.
 */
using System.Net.NetworkInformation;
using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

namespace Dalvoza.Fleet.Agent;

/// <summary>Reads the device reference and join facts from the registry, taking each only when the device proves it.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsDeviceIdentityProvider : IDeviceIdentityProvider
{
    private const string CloudDomainJoinKey = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";
    private const string NetlogonParametersKey = @"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters";
    private const string AtpKey = @"SOFTWARE\Microsoft\Windows Advanced Threat Protection";
    private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
    private const string ProductOptionsKey = @"SYSTEM\CurrentControlSet\Control\ProductOptions";
    private const string PolicyKey = @"SOFTWARE\Policies\Dalvoza";
    private const string LegacyPolicyKey = @"SOFTWARE\Policies\MDE-Toolkit";
    private readonly IFleetLog _log;

    /// <param name="log">Used to report a registry source that could not be read.</param>
    public WindowsDeviceIdentityProvider(IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        _log = log;
    }

    /// <summary>Reads whatever the device proves about itself; an absent source is simply not reported.</summary>
    public DeviceIdentity GetDeviceIdentity()
    {
        // Tenant and Entra device id come from the same join record, so a device id is only
        // reported alongside the tenant it belongs to.
        var (tenantId, entraDeviceId) = ReadEntraJoinInfo();
        var senseId = ReadMdeSenseId();
        var domainJoined = IsDomainJoined();
        var dnsDomain = ReadDnsDomain();
        // Depends on the domain-join result read just above; with no join this yields null without
        // touching Environment.UserDomainName.
        var activeDirectoryDomain = ReadActiveDirectoryDomain(domainJoined);
        var forestName = ReadForestName();

        // Entra registers a device as Hybrid when Active Directory sees it as well.
        var joinType = tenantId is not null && domainJoined
            ? DeviceJoinType.Hybrid
            : tenantId is not null
                ? DeviceJoinType.EntraId
                : domainJoined
                    ? DeviceJoinType.ActiveDirectory
                    : DeviceJoinType.Workgroup;

        return new DeviceIdentity
        {
            DeviceId = ResolveDeviceId(entraDeviceId, senseId),
            DeviceName = Environment.MachineName,
            DeviceFqdn = ResolveFqdn(dnsDomain),
            EntraTenantId = tenantId,
            EntraDeviceId = entraDeviceId,
            MdeSenseId = senseId,
            ActiveDirectoryDomain = activeDirectoryDomain,
            DnsDomain = dnsDomain,
            ForestName = forestName,
            JoinType = joinType,
            OperatingSystem = Environment.OSVersion.VersionString,
            DeviceTag = DeviceClassTags.Combine(
                ReadPolicyTag("DeviceTag"),
                DeviceClassTags.FromProductType(ReadString(
                    Registry.LocalMachine, ProductOptionsKey, "ProductType"))),
            OrgUnit = ReadPolicyTag("OrgUnit"),
            Environment = ReadPolicyTag("Environment")
        };
    }

    /// <summary>
    /// Preference runs Entra device id, then the Defender sense id, then the Cryptography
    /// MachineGuid, then the machine name. For example, a workgroup device with no Entra join but a
    /// sense id gets the sense id. A machine with none of the three falls through to the machine
    /// name and a logged warning.
    /// </summary>
    private string? ResolveDeviceId(string? entraDeviceId, string? mdeSenseId)
    {
        if (!string.IsNullOrWhiteSpace(entraDeviceId))
            return entraDeviceId;
        if (!string.IsNullOrWhiteSpace(mdeSenseId))
            return mdeSenseId;

        var machineGuid = ReadString(Registry.LocalMachine, CryptographyKey, "MachineGuid");
        if (!string.IsNullOrWhiteSpace(machineGuid))
            return machineGuid;

        // No durable reference could be read, but a registration needs one.
        _log.Write(FleetLogLevel.Warning,
            "No durable device identifier was available; falling back to the machine name.");
        return Environment.MachineName;
    }

    /// <summary>
    /// The first subkey whose TenantId parses to a non-empty GUID wins, in the order GetSubKeyNames
    /// returns them. With several tenant records, only that first match is reported. No usable
    /// record, no JoinInfo key, or a read error all yield (null, null).
    /// </summary>
    private (Guid? TenantId, string? DeviceId) ReadEntraJoinInfo()
    {
        try
        {
            using var joinInfo = Registry.LocalMachine.OpenSubKey(CloudDomainJoinKey);
            if (joinInfo is null)
                return (null, null);

            // A device has one join record per Entra tenant it has been enrolled into.
            foreach (var child in joinInfo.GetSubKeyNames())
            {
                using var record = joinInfo.OpenSubKey(child);
                if (record is null)
                    continue;

                var tenantValue = record.GetValue("TenantId")?.ToString();
                var deviceValue = record.GetValue("DeviceId")?.ToString();
                // A record with a missing, unparseable or all-zero tenant is skipped and the loop
                // moves on. A blank DeviceId still returns the tenant, with the device id as null;
                // otherwise the id is trimmed.
                if (Guid.TryParse(tenantValue, out var tenantId) && tenantId != Guid.Empty)
                    return (tenantId, string.IsNullOrWhiteSpace(deviceValue) ? null : deviceValue.Trim());
            }

            return (null, null);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or
                                       UnauthorizedAccessException or IOException)
        {
            _log.Write(FleetLogLevel.Warning, "Could not read Entra join state.", ex);
            return (null, null);
        }
    }

    private string? ReadMdeSenseId() => ReadString(Registry.LocalMachine, AtpKey, "senseId");

    /// <summary>
    /// Counted as domain-joined when the Netlogon parameters hold a non-blank DynamicSiteName or
    /// DcName. A missing key or a read error counts as not joined, which also pushes the join type
    /// towards EntraId or Workgroup.
    /// </summary>
    private bool IsDomainJoined()
    {
        try
        {
            using var parameters = Registry.LocalMachine.OpenSubKey(NetlogonParametersKey);
            if (parameters is null)
                return false;

            var site = parameters.GetValue("DynamicSiteName")?.ToString();
            var dc = parameters.GetValue("DcName")?.ToString();
            return !string.IsNullOrWhiteSpace(site) || !string.IsNullOrWhiteSpace(dc);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or
                                       UnauthorizedAccessException or IOException)
        {
            _log.Write(FleetLogLevel.Warning, "Could not read domain join state.", ex);
            return false;
        }
    }

    /// <summary>
    /// Reads the machine's primary DNS suffix. A blank value becomes null, which in turn leaves the
    /// FQDN unset.
    /// </summary>
    private string? ReadDnsDomain()
    {
        try
        {
            var value = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (NetworkInformationException ex)
        {
            _log.Write(FleetLogLevel.Verbose, "Could not read the DNS domain suffix.", ex);
            return null;
        }
    }

    private string? ReadActiveDirectoryDomain(bool domainJoined)
    {
        if (!domainJoined)
            return null;

        try
        {
            // Can return the local machine name instead of a domain, which the check below turns
            // into null.
            var value = Environment.UserDomainName;
            // A workgroup device reports its own computer name as its "domain".
            return string.IsNullOrWhiteSpace(value) ||
                   string.Equals(value, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                ? null
                : value.Trim();
        }
        catch (InvalidOperationException ex)
        {
            _log.Write(FleetLogLevel.Verbose, "Could not read the Active Directory domain.", ex);
            return null;
        }
    }

    private string? ReadForestName() => ReadString(Registry.LocalMachine, NetlogonParametersKey, "DnsForestName");

    /// <summary>
    /// The current policy key is consulted first. The legacy key is read only when that yields
    /// null, either because the value is absent or blank. The chosen value is then passed through
    /// FleetTags.Normalize.
    /// </summary>
    private string? ReadPolicyTag(string valueName) =>
        FleetTags.Normalize(ReadString(Registry.LocalMachine, PolicyKey, valueName) ??
                            ReadString(Registry.LocalMachine, LegacyPolicyKey, valueName));

    /// <summary>
    /// The FQDN is the machine name, a dot, then the DNS suffix; with no suffix it is null rather
    /// than a bare name.
    /// </summary>
    private string? ResolveFqdn(string? dnsDomain)
    {
        if (string.IsNullOrWhiteSpace(dnsDomain))
            return null;

        var name = Environment.MachineName;
        return name + "." + dnsDomain;
    }

    /// <summary>
    /// Returns null for a missing key, a missing value, or one that is empty or whitespace. Any
    /// other value is converted with ToString and trimmed. Read failures are logged only at
    /// Verbose, since an absent optional value is normal here.
    /// </summary>
    private string? ReadString(RegistryKey hive, string path, string valueName)
    {
        try
        {
            using var key = hive.OpenSubKey(path);
            var value = key?.GetValue(valueName)?.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or
                                       UnauthorizedAccessException or IOException)
        {
            _log.Write(FleetLogLevel.Verbose, $"Could not read registry value '{valueName}'.", ex);
            return null;
        }
    }
}
