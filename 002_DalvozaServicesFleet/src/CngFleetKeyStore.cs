using System.Globalization;
using System.Security.Cryptography;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Long-term device signing key, held with the Microsoft Platform Crypto Provider (the TPM) and, on
/// a device without a usable TPM, with the Microsoft Software Key Storage Provider.
/// </summary>
/// <remarks>
/// The hardware provider is tried first; a software key is used only when the TPM is absent or
/// unusable and policy permits it.
/// </remarks>
public sealed class CngFleetKeyStore : IFleetDeviceKeyStore
{
    /// <summary>The provider that fronts the TPM on every supported Windows release.</summary>
    public static readonly CngProvider PlatformProvider = new("Microsoft Platform Crypto Provider");

    /// <summary>Key name used when none is configured.</summary>
    public const string DefaultKeyName = "Dalvoza Fleet Device Key";

    private readonly string _keyName;
    private readonly bool _machineKey;
    private readonly bool _tryHardware;
    private readonly bool _requireHardwareKey;
    private readonly IFleetLog _log;
    private readonly ICngKeyOperations _cng;

    /// <summary>
    /// Uses <see cref="DefaultKeyName"/>, the LocalMachine key store, and tries the TPM first.
    /// </summary>
    public CngFleetKeyStore(bool requireHardwareKey, IFleetLog log)
        : this(DefaultKeyName, machineKey: true, tryHardware: true, requireHardwareKey, log)
    {
    }

    public CngFleetKeyStore(string keyName, bool machineKey, bool tryHardware,
        bool requireHardwareKey, IFleetLog log)
        : this(keyName, machineKey, tryHardware, requireHardwareKey, log, SystemCngKeyOperations.Instance)
    {
    }

    internal CngFleetKeyStore(string keyName, bool machineKey, bool tryHardware,
        bool requireHardwareKey, IFleetLog log, ICngKeyOperations cng)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyName);
        _keyName = keyName;
        _machineKey = machineKey;
        _tryHardware = tryHardware;
        _requireHardwareKey = requireHardwareKey;
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _cng = cng ?? throw new ArgumentNullException(nameof(cng));
    }

    public string KeyName => _keyName;

    private CngKeyOpenOptions OpenOptions =>
        _machineKey ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;

    private CngKeyCreationOptions CreationOptions =>
        _machineKey ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None;

    /// <inheritdoc />
    public bool TryOpenOrCreate(out FleetDeviceKey? key, out string? failure)
    {
        // Passing no recorded protection means a stored credential's provider is never consulted
        // here, so a recorded software key may be passed over for a TPM key.
        FleetDeviceKeyResult result = OpenOrCreate(default);
        key = result.Key;
        failure = result.Failure;
        // Success is judged by the key alone; a permanent and a retryable failure look the same to
        // this caller apart from the message.
        return key is not null;
    }

    /// <inheritdoc />
    public FleetDeviceKeyResult OpenOrCreate(DeviceKeyProtection? recordedProtection)
    {
        // A null protection means no credential records a provider yet, so the first-use search
        // runs; TryOpenOrCreate always takes this path.
        if (recordedProtection is not { } recorded)
        {
            return OpenOrCreateFirstUse();
        }

        // A recorded TPM key is always reopened from the TPM even when policy later allows
        // software; only a software record is overridden here.
        if (recorded is DeviceKeyProtection.Software && _requireHardwareKey)
        {
            // Policy has changed since the key was created. Honour it for new keys rather than
            // searching for or keeping the software one.
            _log.Write(FleetLogLevel.Warning,
                "The stored fleet device credential names a software key but policy " +
                "FleetRequireHardwareKey forbids it. A TPM key will be used " +
                "instead; the management service will refuse it as a key change until an " +
                "administrator reinstates this device.");
            return OpenOrCreateFirstUse();
        }

        // From here the recorded provider is final: OpenRecorded never tries another provider, so
        // a provider outage yields a retry, not a key change.
        return OpenRecorded(recorded);
    }

    /// <summary>Removes the fleet device key from every provider that holds one.</summary>
    public void Delete()
    {
        // The TPM is visited before the software provider, and a failure in one is logged and
        // never stops the other.
        foreach (CngProvider provider in new[] { PlatformProvider, CngProvider.MicrosoftSoftwareKeyStorageProvider })
        {
            try
            {
                if (!_cng.Exists(_keyName, provider, OpenOptions))
                {
                    continue;
                }

                using CngKey cng = _cng.Open(_keyName, provider, OpenOptions);
                cng.Delete();
            }
            catch (CryptographicException e)
            {
                _log.Write(FleetLogLevel.Warning,
                    $"Could not delete the fleet device key from {provider.Provider}.", e);
            }
        }
    }

    /// <summary>The key that lives in the provider the credential names, nowhere else.</summary>
    private FleetDeviceKeyResult OpenRecorded(DeviceKeyProtection recorded)
    {
        CngProvider provider = ProviderFor(recorded);
        Probe found = Open(provider, recorded);

        // ProviderUnavailable and Failed both reach the default case: once a provider is recorded,
        // neither justifies creating a key elsewhere.
        switch (found.Status)
        {
            case ProbeStatus.Found:
                return FleetDeviceKeyResult.Success(found.Key!);

            case ProbeStatus.Unusable:
                // foreign algorithm or wrong key size: the right key cannot be built from this.
                return Unavailable(found.Detail);

            case ProbeStatus.Absent:
                _log.Write(FleetLogLevel.Warning,
                    $"The stored fleet device credential names a key in {provider.Provider} that no " +
                    $"longer exists. A new key is being created there; the management service will " +
                    $"treat it as a key change.");
                // The replacement keeps the recorded protection, so a software record stays
                // software even if a TPM has since appeared.
                Probe created = Create(provider, recorded);
                if (created.Status == ProbeStatus.Found)
                {
                    _log.Write(FleetLogLevel.Info,
                        $"Created a replacement fleet device key in {provider.Provider}.");
                    return FleetDeviceKeyResult.Success(created.Key!);
                }

                if (created.Status == ProbeStatus.Unusable)
                {
                    return Unavailable(created.Detail);
                }

                // never fall through to another provider: whatever is wrong now is worth a retry
                // rather than a key change.
                return Transient(
                    $"The fleet device key could not be created in {provider.Provider} " +
                    $"({created.Detail}). Will retry; no key is created in any other provider.");

            default:
                return Transient(
                    $"The fleet device key in {provider.Provider}, which the stored credential " +
                    $"names, could not be opened ({found.Detail}). Will retry; no key is created " +
                    $"in any other provider.");
        }
    }

    /// <summary>No recorded provider: pick one, preferring hardware, leaving nothing behind.</summary>
    private FleetDeviceKeyResult OpenOrCreateFirstUse()
    {
        // With hardware disabled the probe reads as ProviderUnavailable, which skips the TPM
        // creation step and goes straight to the software path.
        Probe hardware = _tryHardware ? Open(PlatformProvider, DeviceKeyProtection.Tpm)
            : new Probe(ProbeStatus.ProviderUnavailable, null, "not attempted");

        // Absent and ProviderUnavailable fall out of this switch; every other status ends the call
        // here.
        switch (hardware.Status)
        {
            case ProbeStatus.Found:
                return FleetDeviceKeyResult.Success(hardware.Key!);

            case ProbeStatus.Unusable:
                return Unavailable(hardware.Detail);

            case ProbeStatus.Failed:
                return Transient($"The TPM key storage provider is present but did not respond " +
                    $"({hardware.Detail}). The agent will retry rather than fall back to a software key.");
        }

        // The TPM is absent. Only now may a pre-existing software key claim this identity, and only
        // where policy still permits software keys.
        if (!_requireHardwareKey)
        {
            // A software key is found only by name, so one left from an earlier hardware-less run
            // is reused instead of replaced.
            Probe existingSoftware = Open(CngProvider.MicrosoftSoftwareKeyStorageProvider, DeviceKeyProtection.Software);
            switch (existingSoftware.Status)
            {
                case ProbeStatus.Found:
                    return FleetDeviceKeyResult.Success(existingSoftware.Key!);

                case ProbeStatus.Unusable:
                    return Unavailable(existingSoftware.Detail);

                // Reaching here with Absent falls through to try creating a TPM key first, even
                // though a software key is allowed.
                case ProbeStatus.ProviderUnavailable:
                case ProbeStatus.Failed:
                    // Cannot tell an absent key from a broken query: creating one might duplicate, so
                    // say so rather than call the device hardware-less.
                    return Transient(
                        $"The software key storage provider could not be queried for the fleet device " +
                        $"key ({existingSoftware.Detail}). Will retry.");
            }
        }
        else if (SoftwareKeyExists())
        {
            _log.Write(FleetLogLevel.Warning,
                "A software fleet device key exists but policy " +
                "FleetRequireHardwareKey forbids it. A TPM key will be " +
                "created; the management service will refuse it as a key change until an " +
                "administrator reinstates this device.");
        }

        // Only an answered "no key" leads to creating in the TPM; ProviderUnavailable goes on to
        // the policy check with its original detail.
        if (hardware.Status == ProbeStatus.Absent)
        {
            Probe createdHardware = Create(PlatformProvider, DeviceKeyProtection.Tpm);
            switch (createdHardware.Status)
            {
                case ProbeStatus.Found:
                    _log.Write(FleetLogLevel.Info, "Created the fleet device key in the TPM.");
                    return FleetDeviceKeyResult.Success(createdHardware.Key!);

                case ProbeStatus.Unusable:
                    return Unavailable(createdHardware.Detail);

                case ProbeStatus.Failed:
                    // A TPM is present but could not create the key. Retry; do not abandon a
                    // hardware-backed identity because of a transient failure.
                    return Transient(
                        $"The TPM is present but could not create the fleet device key " +
                        $"({createdHardware.Detail}). The agent will retry rather than fall back " +
                        $"to a software key.");
            }

            // Only ProviderUnavailable reaches here, such as a create that reports no provider;
            // its detail then feeds the messages below.
            hardware = createdHardware;
        }

        if (_requireHardwareKey)
        {
            return Unavailable(
                $"Policy FleetRequireHardwareKey requires a TPM-backed fleet device " +
                $"key, and none could be opened or created ({hardware.Detail}). Check that the " +
                $"device has a working TPM 2.0 (tpm.msc) and that the agent runs as LocalSystem.");
        }

        Probe createdSoftware = Create(CngProvider.MicrosoftSoftwareKeyStorageProvider, DeviceKeyProtection.Software);
        switch (createdSoftware.Status)
        {
            case ProbeStatus.Found:
                _log.Write(FleetLogLevel.Warning,
                    $"Created the fleet device key in the software key storage provider because this " +
                    $"device has no TPM able to hold it ({hardware.Detail}). The key is " +
                    $"non-exportable but not hardware-protected.");
                return FleetDeviceKeyResult.Success(createdSoftware.Key!);

            case ProbeStatus.Failed:
                // Distinct from "no TPM": do not tell the administrator this device sits on a
                // weaker store when the machine may well have one.
                return Transient(
                    $"The fleet device key could not be created in the software key storage provider " +
                    $"({createdSoftware.Detail}). Will retry.");

            // Absent is mapped to Failed by Create, so this covers Unusable and
            // ProviderUnavailable from the software provider.
            default:
                return Unavailable(
                    $"The fleet device key could not be opened or created in any key storage provider.");
        }
    }

    private FleetDeviceKeyResult Unavailable(string failure)
    {
        _log.Write(FleetLogLevel.Error, failure);
        return FleetDeviceKeyResult.Unavailable(failure);
    }

    private FleetDeviceKeyResult Transient(string failure)
    {
        _log.Write(FleetLogLevel.Warning, failure);
        return FleetDeviceKeyResult.TemporarilyUnavailable(failure);
    }

    private static CngProvider ProviderFor(DeviceKeyProtection protection) =>
        protection == DeviceKeyProtection.Tpm
            ? PlatformProvider
            : CngProvider.MicrosoftSoftwareKeyStorageProvider;

    /// <summary>
    /// Whether a key with this name exists in the software provider, without raising.
    /// </summary>
    private bool SoftwareKeyExists()
    {
        try
        {
            return _cng.Exists(_keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, OpenOptions);
        }
        catch (CryptographicException)
        {
            // Any query failure reads as "no key"; callers use this only to decide whether to log
            // a warning.
            return false;
        }
    }

    private Probe Open(CngProvider provider, DeviceKeyProtection protection)
    {
        bool exists;
        try
        {
            exists = _cng.Exists(_keyName, provider, OpenOptions);
        }
        catch (CryptographicException e)
        {
            return Failure(e, provider, creating: false, "query");
        }

        if (!exists)
        {
            return new Probe(ProbeStatus.Absent, null, $"no key in {provider.Provider}");
        }

        try
        {
            using CngKey cng = _cng.Open(_keyName, provider, OpenOptions);
            return Wrap(cng, protection);
        }
        catch (CryptographicException e)
        {
            // The provider already answered Exists, so an unavailable code on open is treated as
            // retryable rather than as a missing TPM, which would allow a software fallback.
            Probe failed = Failure(e, provider, creating: false, "open");
            return failed.Status == ProbeStatus.ProviderUnavailable
                ? failed with { Status = ProbeStatus.Failed }
                : failed;
        }
    }

    private Probe Create(CngProvider provider, DeviceKeyProtection protection)
    {
        CngKeyCreationParameters parameters = new()
        {
            Provider = provider,
            KeyCreationOptions = CreationOptions,
            KeyUsage = CngKeyUsages.Signing,
        };
        // TPM keys get no export policy; only the software path sets one explicitly.
        if (protection == DeviceKeyProtection.Software)
        {
            // Software keys are made non-exportable explicitly.
            parameters.ExportPolicy = CngExportPolicies.None;
        }

        try
        {
            using CngKey cng = _cng.Create(CngAlgorithm.ECDsaP256, _keyName, parameters);
            return Wrap(cng, protection);
        }
        catch (CryptographicException e)
        {
            Probe failed = Failure(e, provider, creating: true, "create");
            // A create cannot miss the key it is making, so a key-missing code is treated as a
            // retryable failure.
            return failed.Status == ProbeStatus.Absent ? failed with { Status = ProbeStatus.Failed } : failed;
        }
    }

    private Probe Failure(CryptographicException ex, CngProvider provider, bool creating, string operation)
    {
        CngFailureKind kind = Classify(ex.HResult, creating);
        // For example, HResult -2146893802 prints as "0x80090016" after the unsigned hex format.
        string description =
            $"{operation} in {provider.Provider} failed with 0x{ex.HResult.ToString("X8", CultureInfo.InvariantCulture)}";
        // Key-missing and provider-unavailable outcomes are expected during the search, so only
        // retryable ones are logged as warnings.
        _log.Write(kind is CngFailureKind.Transient ? FleetLogLevel.Warning : FleetLogLevel.Info,
            $"Fleet device key {description} ({kind}).", ex);

        return kind switch
        {
            CngFailureKind.KeyMissing => new Probe(ProbeStatus.Absent, null, description),
            CngFailureKind.ProviderUnavailable => new Probe(ProbeStatus.ProviderUnavailable, null, description),
            _ => new Probe(ProbeStatus.Failed, null, description),
        };
    }

    /// <summary>
    /// What a CNG failure means, as distinct from what the caller assumed was going wrong.
    /// </summary>
    internal enum CngFailureKind
    {
        /// <summary>The provider is reachable and gave a real answer; retrying might succeed.</summary>
        Transient,

        /// <summary>The provider answered and the key is not in it. Not an error.</summary>
        KeyMissing,

        /// <summary>There is no working provider of this kind on the device.</summary>
        ProviderUnavailable,
    }

    /// <summary>
    /// The HResult is reinterpreted as unsigned so the 0x8... literals match; any unlisted code
    /// counts as transient.
    /// </summary>
    internal static CngFailureKind Classify(int hresult, bool creating) => unchecked((uint)hresult) switch
    {
        0x8009000D
        or 0x80090016
            => CngFailureKind.KeyMissing,

        0x80090013
        or 0x80090017
        or 0x8009001E
        or 0x80090029
        or 0x80090035
        or 0x8028400F
        or 0x80284010
            => CngFailureKind.ProviderUnavailable,

        // Only an operation that creates a key reads this as a missing provider.
        0x80090008 when creating => CngFailureKind.ProviderUnavailable,

        _ => CngFailureKind.Transient,
    };

    private Probe Wrap(CngKey cng, DeviceKeyProtection protection)
    {
        // CngKey.Open cannot know what it is looking at. A key called "Dalvoza Fleet Device Key" in
        // the wrong provider, or with a different algorithm, parses happily and then signs nothing
        // the cloud side will ever recognise - which would surface much later as an opaque
        // signature failure rather than here, where the cause is still visible.
        if (cng.AlgorithmGroup != CngAlgorithmGroup.ECDsa || cng.KeySize != 256)
        {
            return new Probe(ProbeStatus.Unusable, null,
                $"A key named '{_keyName}' exists in {cng.Provider?.Provider} but is not an ECDSA " +
                $"P-256 key. It was not created by Dalvoza and will not be used.");
        }

        // The returned ECDsa wraps the CngKey that the caller's using disposes after this returns.
        ECDsa ecdsa = new ECDsaCng(cng);
        return new Probe(ProbeStatus.Found,
            new FleetDeviceKey(_keyName, protection, ecdsa), string.Empty);
    }

    private enum ProbeStatus
    {
        Found,
        Absent,
        ProviderUnavailable,
        Failed,
        Unusable,
    }

    /// <summary>
    /// Key is set only when Status is Found; Detail is empty in that case and describes the outcome
    /// otherwise.
    /// </summary>
    private readonly record struct Probe(ProbeStatus Status, FleetDeviceKey? Key, string Detail);
}
