using System.Security.Cryptography;

namespace Dalvoza.Fleet.Agent;

/// <summary>The device credential key as a key store opened it. Owns the key.</summary>
public sealed class FleetDeviceKey : IDisposable
{
    public FleetDeviceKey(string keyName, DeviceKeyProtection protection, ECDsa key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyName);
        ArgumentNullException.ThrowIfNull(key);
        KeyName = keyName;
        Protection = protection;
        Key = key;
    }

    /// <summary>The name the key is held under, recorded with the credential.</summary>
    public string KeyName { get; }

    /// <summary>How the key is held at rest.</summary>
    public DeviceKeyProtection Protection { get; }

    /// <summary>The P-256 signing key.</summary>
    public ECDsa Key { get; }

    public void Dispose() => Key.Dispose();
}

/// <summary>
/// What opening the device key gave: the key, or why not and whether trying again later may help.
/// </summary>
public sealed class FleetDeviceKeyResult
{
    private FleetDeviceKeyResult(FleetDeviceKey? key, string? failure, bool isTemporary)
    {
        Key = key;
        Failure = failure;
        IsTemporary = isTemporary;
    }

    /// <summary>The key; null on failure.</summary>
    public FleetDeviceKey? Key { get; }

    /// <summary>Why no key was had; null on success.</summary>
    public string? Failure { get; }

    /// <summary>The key store may answer on a later try (a provider that did not respond).</summary>
    public bool IsTemporary { get; }

    public static FleetDeviceKeyResult Success(FleetDeviceKey key) =>
        new(key ?? throw new ArgumentNullException(nameof(key)), null, false);

    /// <summary>No key can be had here as configured.</summary>
    public static FleetDeviceKeyResult Unavailable(string failure) => new(null, failure, false);

    /// <summary>No key now; retry later rather than create one elsewhere.</summary>
    public static FleetDeviceKeyResult TemporarilyUnavailable(string failure) => new(null, failure, true);
}
