using System.Security.Cryptography;

namespace Dalvoza.Fleet.Agent;

/// <summary>Why the device credential could not be obtained or renewed.</summary>
public enum DeviceCredentialFailure
{
    /// <summary>No failure; the credential is ready to use.</summary>
    None,

    /// <summary>The device is not Entra-joined, so it has no identity to renew against.</summary>
    NotJoined,

    /// <summary>The device credential key could not be produced.</summary>
    KeyUnavailable,

    /// <summary>The portal refused the request.</summary>
    Refused,

    /// <summary>The portal could not issue a credential.</summary>
    ServiceUnavailable,

    /// <summary>The device is revoked.</summary>
    Revoked,

    /// <summary>The device already holds a credential whose key does not match this device's key.</summary>
    KeyConflict,

    /// <summary>No connection was available.</summary>
    Unreachable,

    /// <summary>The portal's answer could not be read.</summary>
    InvalidResponse,

    /// <summary>A hardware-bound device credential key is not available right now.</summary>
    KeyTemporarilyUnavailable
}

/// <summary>
///     Where the device credential key is held. A TPM or platform-crypto-provider key when the
///     machine offers one; a software key otherwise.
/// </summary>
public enum DeviceKeyProtection
{
    /// <summary>A software key, available everywhere.</summary>
    Software,

    /// <summary>A key bound to the TPM or platform crypto provider.</summary>
    Tpm
}

/// <summary>
///     The device credential key as a software ECDSA P-256 key in a file the agent alone reads: the
///     key store where no TPM or CNG provider is there to hold it.
/// </summary>
public sealed class ECDsaDeviceKeyStore : IFleetDeviceKeyStore
{
    /// <summary>Key name recorded with the credential.</summary>
    public const string DefaultKeyName = "Dalvoza Fleet Device Key";

    private readonly string _filePath;
    private readonly bool _requireHardwareKey;
    private readonly IFleetLog _log;
    private readonly Lock _gate = new();

    /// <param name="filePath">Where the key is kept; a machine-scoped path when blank.</param>
    /// <param name="requireHardwareKey">Policy FleetRequireHardwareKey: a software key is then refused.</param>
    /// <param name="log">Where a created or unusable key is reported.</param>
    public ECDsaDeviceKeyStore(string? filePath, bool requireHardwareKey, IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        _requireHardwareKey = requireHardwareKey;
        _log = log;
    }

    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "fleet", "device-key.pem");

    public string FilePath => _filePath;

    /// <inheritdoc />
    public FleetDeviceKeyResult OpenOrCreate(DeviceKeyProtection? recordedProtection)
    {
        // A credential bound to a hardware key cannot be served from a file; creating a software
        // key instead would be a key change the service refuses.
        if (recordedProtection is DeviceKeyProtection.Tpm)
        {
            return Unavailable("The stored fleet device credential names a TPM key, which this software key store cannot open.");
        }

        if (_requireHardwareKey)
        {
            return Unavailable("Policy FleetRequireHardwareKey requires a TPM-backed fleet device key, and this device " +
                "offers only a software key store.");
        }

        lock (_gate)
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var key = ECDsa.Create();
                    try
                    {
                        key.ImportFromPem(File.ReadAllText(_filePath));
                    }
                    catch (Exception exception) when (exception is ArgumentException or CryptographicException)
                    {
                        key.Dispose();
                        // Never replaced silently: the service knows this device by that key.
                        return Unavailable($"The fleet device key file '{_filePath}' does not hold a usable key.");
                    }

                    if (key.KeySize != 256)
                    {
                        key.Dispose();
                        return Unavailable($"The fleet device key file '{_filePath}' does not hold an ECDSA P-256 key.");
                    }

                    return FleetDeviceKeyResult.Success(new FleetDeviceKey(DefaultKeyName, DeviceKeyProtection.Software, key));
                }

                if (recordedProtection is DeviceKeyProtection.Software)
                {
                    _log.Write(FleetLogLevel.Warning, "The stored fleet device credential names a software key that no longer " +
                        "exists. A new key is being created; the management service will treat it as a key change.");
                }

                var created = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
                var temporary = _filePath + ".tmp";
                var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                {
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                }

                using (var writer = new StreamWriter(temporary, options))
                {
                    writer.Write(created.ExportPkcs8PrivateKeyPem());
                }

                File.Move(temporary, _filePath, overwrite: true);
                _log.Write(FleetLogLevel.Warning, "Created the fleet device key as a software key: this device has no TPM " +
                    "key store. The key is protected only by the file's permissions.");
                return FleetDeviceKeyResult.Success(new FleetDeviceKey(DefaultKeyName, DeviceKeyProtection.Software, created));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _log.Write(FleetLogLevel.Warning, "The fleet device key file could not be read or written.", exception);
                return FleetDeviceKeyResult.TemporarilyUnavailable($"The fleet device key file could not be read or written ({exception.Message}). Will retry.");
            }
        }
    }

    private FleetDeviceKeyResult Unavailable(string failure)
    {
        _log.Write(FleetLogLevel.Error, failure);
        return FleetDeviceKeyResult.Unavailable(failure);
    }
}
