/*
 * Finds the Entra device certificate on the machine from two sources. Registry join records under
 * JoinInfoKeyPath supply thumbprints and tenant IDs. The LocalMachine personal store is then
 * searched, first for a certificate matching a record's thumbprint, then for any usable one with
 * the latest expiry. Usable means a device ID can be read, a private key is present and the
 * current time lies inside the validity period. A registry read error is logged and just leaves no
 * records. A store read error is logged and ends in the same not-joined failure as finding
 * nothing.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Security.DeviceCredentials;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Locates the Microsoft Entra device certificate without any interaction:
/// first the certificates named by the Entra join registry records, then a
/// scan of LocalMachine\My.
/// </summary>
public sealed class EntraDeviceCertificateLocator : IEntraDeviceCertificateSource
{
    public const string JoinInfoKeyPath = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";
    public const string NotJoinedReason = "device is not Entra joined or hybrid join has not completed";

    private readonly IFleetLog _log;
    private readonly TimeProvider _timeProvider;

    public EntraDeviceCertificateLocator(IFleetLog log, TimeProvider? timeProvider = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public bool TryLocate(out EntraDeviceCertificate? certificate, out string failure)
    {
        certificate = null;
        failure = string.Empty;
        // Taken once so every candidate is judged against the same instant.
        var now = _timeProvider.GetUtcNow();
        var joinRecords = ReadJoinRecords();

        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            // OpenExistingOnly makes a missing store throw CryptographicException rather than
            // create it.
            store.Open(OpenFlags.OpenExistingOnly);
            // The collection's certificate objects belong to this method, so the finally block
            // disposes each one except the certificate handed out.
            var certificates = store.Certificates;
            X509Certificate2? chosen = null;
            try
            {
                // 1. The certificate named by a join record.
                foreach (var (thumbprint, tenant) in joinRecords)
                {
                    foreach (var candidate in certificates)
                    {
                        // Case is ignored when matching the registry key name to the thumbprint; a
                        // matching but unusable certificate is skipped and the next record tried.
                        if (!string.Equals(candidate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!IsUsable(candidate, now, out var deviceId)) continue;
                        chosen = candidate;
                        certificate = new EntraDeviceCertificate(candidate, deviceId, tenant);
                        break;
                    }

                    // The first record with a usable certificate wins, and its tenant goes with
                    // it.
                    if (certificate is not null) break;
                }

                // 2. A matching certificate in LocalMachine\My.
                if (certificate is null)
                {
                    chosen = SelectCandidate(certificates, now);
                    if (chosen is not null)
                    {
                        EntraDeviceCertificateMatcher.TryReadDeviceId(chosen, out var deviceId);
                        // A tenant is attached only when exactly one join record exists; with none
                        // or several it can't be tied to this certificate and stays null. The
                        // device ID read here succeeds, because SelectCandidate only returns
                        // certificates whose ID IsUsable already read.
                        certificate = new EntraDeviceCertificate(chosen, deviceId, joinRecords.Count == 1 ? joinRecords[0].TenantId : null);
                    }
                }
            }
            finally
            {
                // Disposal also runs when a store error is thrown mid-search.
                foreach (var candidate in certificates) if (candidate != chosen) candidate.Dispose();
            }
        }
        catch (Exception exception) when (exception is CryptographicException or UnauthorizedAccessException)
        {
            _log.Write(FleetLogLevel.Warning, "The LocalMachine\\My certificate store could not be read.", exception);
        }

        // A store read error leaves certificate null and lands here, so it reports the not-joined
        // reason too; on success failure stays empty.
        if (certificate is null)
        {
            failure = NotJoinedReason;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Of the usable certificates, the one with the latest expiry.
    /// </summary>
    public static X509Certificate2? SelectCandidate(IEnumerable<X509Certificate2> certificates, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(certificates);
        X509Certificate2? best = null;
        foreach (var candidate in certificates)
        {
            if (!IsUsable(candidate, now, out _)) continue;
            // The strict comparison keeps the earlier certificate on a tie; an empty or wholly
            // unusable input returns null.
            if (best is null || candidate.NotAfter > best.NotAfter) best = candidate;
        }

        return best;
    }

    private static bool IsUsable(X509Certificate2 certificate, DateTimeOffset now, out Guid deviceId)
    {
        deviceId = Guid.Empty;
        if (!EntraDeviceCertificateMatcher.TryReadDeviceId(certificate, out deviceId)) return false;
        if (!certificate.HasPrivateKey) return false;
        var current = now.UtcDateTime;
        // NotBefore is inclusive and NotAfter exclusive, so a certificate expiring exactly at now
        // is unusable; both are converted to UTC before comparing.
        return certificate.NotBefore.ToUniversalTime() <= current && current < certificate.NotAfter.ToUniversalTime();
    }

    /// <summary>The tenant and certificate thumbprint records of the device's domain join.</summary>
    private List<(string Thumbprint, Guid? TenantId)> ReadJoinRecords()
    {
        var records = new List<(string, Guid?)>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(JoinInfoKeyPath);
            // With no JoinInfo key there are no records, and the store scan alone decides.
            if (key is null) return records;
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                // Only names of 40 hex digits, the length of a SHA-1 thumbprint, count as join
                // records; other subkeys are ignored.
                if (subKeyName.Length != 40 || !IsHex(subKeyName)) continue;
                Guid? tenant = null;
                // A missing, unparsable or all-zero TenantId leaves the tenant null while the
                // thumbprint is still recorded.
                using (var subKey = key.OpenSubKey(subKeyName))
                    if (subKey?.GetValue("TenantId") is string tenantText && Guid.TryParse(tenantText, out var parsed) && parsed != Guid.Empty)
                        tenant = parsed;

                records.Add((subKeyName, tenant));
            }
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Records gathered before the error are still returned.
            _log.Write(FleetLogLevel.Warning, "The Entra join information in the registry could not be read.", exception);
        }

        return records;
    }

    /// <summary>
    /// Accepts ASCII hex digits only; an empty string passes, so the caller checks the length
    /// first.
    /// </summary>
    private static bool IsHex(string value)
    {
        foreach (var ch in value)
        {
            if (!char.IsAsciiHexDigit(ch)) return false;
        }

        return true;
    }
}
