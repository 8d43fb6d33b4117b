using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Windows certificate source for live fleet communication.
///
/// This is deliberately fail-closed. If no valid certificate is available, none is returned.
/// </summary>
public sealed class MachineStoreFleetCertificateProvider : IFleetClientCertificateProvider
{
    private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";
    private readonly FleetAgentOptions _options;
    private readonly IFleetLog _log;

    public MachineStoreFleetCertificateProvider(FleetAgentOptions options, IFleetLog log)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public X509Certificate2? GetClientCertificate()
    {
        if (_options.AuthenticationMode != FleetAuthenticationMode.ClientCertificate)
            return null;

        var storeName = _options.ClientCertificateStoreName;
        var storeLocation = _options.UseMachineCertificateStore
            ? StoreLocation.LocalMachine
            : StoreLocation.CurrentUser;

        try
        {
            using var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.OpenExistingOnly);

            var usableCertificates = new List<X509Certificate2>();
            // Local time is used because NotBefore and NotAfter on X509Certificate2 are also in
            // local time.
            var now = DateTime.Now;

            // X509Store.Certificates returns copies. Dispose candidates we do not select.
            foreach (var certificate in store.Certificates)
            {
                if (IsUsable(certificate, now))
                    usableCertificates.Add(certificate);
                else
                    certificate.Dispose();
            }

            if (usableCertificates.Count == 0)
            {
                _log.Write(FleetLogLevel.Warning,
                    $"No usable fleet client certificate was found in {storeLocation}\\{storeName}. " +
                    "Check FleetClientCertificateThumbprint or FleetClientCertificateSubject, that the certificate has not expired, and that the private key is readable by the account the agent runs as.");
                return null;
            }

            X509Certificate2? selected = null;

            // Of the usable certificates, the one that expires last is kept, and every other one
            // is disposed. With expiries of March and June, June is chosen and the March copy is
            // disposed.
            foreach (var candidate in usableCertificates)
            {
                // The comparison is strict, so on equal expiry the first one in store order wins.
                if (selected is null || candidate.NotAfter > selected.NotAfter)
                {
                    selected?.Dispose();
                    selected = candidate;
                }
                else
                {
                    candidate.Dispose();
                }
            }

            if (selected is not null)
            {
                _log.Write(FleetLogLevel.Info,
                    $"Fleet client certificate selected: {selected.Thumbprint}, expires {selected.NotAfter.ToUniversalTime():u}.");
            }

            return selected;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Write(FleetLogLevel.Warning,
                "Could not read the fleet client certificate store.",
                ex);

            return null;
        }
    }

    private bool IsUsable(X509Certificate2 certificate, DateTime now)
    {
        // Both ends of the validity window count as inside it.
        if (now < certificate.NotBefore || now > certificate.NotAfter)
            return false;

        if (!certificate.HasPrivateKey)
            return false;

        if (!MatchesSelector(certificate))
            return false;

        return HasClientAuthentication(certificate);
    }

    private bool MatchesSelector(X509Certificate2 certificate)
    {
        // When a thumbprint is configured, it alone decides the match and the subject is ignored.
        // A thumbprint that normalizes to empty matches nothing.
        var configuredThumbprint = _options.ClientCertificateThumbprint;

        if (!string.IsNullOrWhiteSpace(configuredThumbprint))
        {
            var normalizedConfigured = FleetCertificateTrustEvaluator.Normalize(configuredThumbprint);

            if (normalizedConfigured.Length == 0)
                return false;

            var candidateThumbprint = FleetCertificateReader.ComputeThumbprint(certificate);

            return string.Equals(
                normalizedConfigured,
                candidateThumbprint,
                StringComparison.Ordinal);
        }

        var configuredSubject = _options.ClientCertificateSubject;

        // When neither a thumbprint nor a subject is configured, nothing matches, so no
        // certificate is chosen.
        if (string.IsNullOrWhiteSpace(configuredSubject))
            return false;

        // This is a substring test that ignores case. "CN=lab" also matches "CN=lab-old".
        return certificate.Subject.Contains(
            configuredSubject.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasClientAuthentication(X509Certificate2 certificate)
    {
        // A certificate may carry several EKU extensions. It passes if any of them lists client
        // authentication.
        bool sawEnhancedKeyUsage = false;

        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsage)
            {
                sawEnhancedKeyUsage = true;

                foreach (var oid in enhancedKeyUsage.EnhancedKeyUsages)
                {
                    if (string.Equals(
                        oid.Value,
                        ClientAuthenticationOid,
                        StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
        }

        // A certificate without an EKU extension is accepted.
        return !sawEnhancedKeyUsage;
    }
}
