namespace Dalvoza.Services;

using Microsoft.Win32;

/// <summary>
/// Where the agent's policy reads go.  Client principle: the agent runs on the client and
/// reads the machine's applied policy — registry, GPO, and VPN profile — which the OS
/// reconstructs as Local → GPO-managed scopes → user-writable scopes (see the arrival model
/// in Get-EffectiveConfigObservations.ps1).  Every reader in the agent routes registry access
/// through <see cref="DalvozaFleetPolicyReader"/> and its VPN twin, so the read side of the
/// neutral rename has exactly one seam.
///
/// The seam opens the neutral <c>SOFTWARE\Policies\Dalvoza</c> key and, per value name,
/// falls back to <c>SOFTWARE\Policies\MDE-Toolkit</c>.  Two modes of use:
///   * Enumerating readers (<see cref="DalvozaFleetPolicyBase.Load"/>, the VPN profile scan)
///     take the union of both keys' value names and read each through this seam, so old
///     installer images and new ones both drive the agent during the transition.
///   * Point getters (<c>ClientId()</c>, <c>Scope()</c>) consult the primary first and use the
///     legacy value only when the primary has none.
/// Writes are never fallbacks — arrivals (MDM / PSADT) own their names deliberately.
/// </summary>
public sealed class PolicyKey : IDisposable
{
    /// <summary>The principle's policy key: primary = neutral <c>Dalvoza</c> name.</summary>
    public const string CurrentPath = @"SOFTWARE\Policies\Dalvoza";

    /// <summary>Legacy key, read only as a per-value fallback.  The arrival-era name retires in B4.</summary>
    public const string LegacyPath = @"SOFTWARE\Policies\MDE-Toolkit";

    private readonly RegistryKey? _current;
    private readonly RegistryKey? _legacy;

    private PolicyKey(RegistryKey? current, RegistryKey? legacy)
    {
        _current = current;
        _legacy = legacy;
    }

    /// <summary>Neither key exists.</summary>
    public bool IsEmpty => _current is null && _legacy is null;

    /// <summary>The legacy key exists at all — lets readers count a legacy-named stage dir even if its manifest is bad.</summary>
    public bool LegacyKeyPresent => _legacy is not null;

    /// <summary>A value was satisfied from the legacy key since this instance was opened — the transition is live.</summary>
    public bool UsedLegacyFallback { get; private set; }

    /// <summary>Opens both keys; a missing or unreadable key is logged once by the caller via <see cref="IsEmpty"/>.</summary>
    public static PolicyKey Open()
    {
        RegistryKey? current = null;
        RegistryKey? legacy = null;

        try
        {
            current = Registry.LocalMachine.OpenSubKey(CurrentPath);
        }
        catch
        {
        }

        try
        {
            legacy = Registry.LocalMachine.OpenSubKey(LegacyPath);
        }
        catch
        {
        }

        return new PolicyKey(current, legacy);
    }

    /// <summary>Primary first; legacy only when the primary has none.  Never throws.</summary>
    public object? GetValue(string name)
    {
        object? value = null;

        try
        {
            value = _current?.GetValue(name);
        }
        catch
        {
        }

        if (value is not null)
        {
            return value;
        }

        try
        {
            value = _legacy?.GetValue(name);
        }
        catch
        {
            return null;
        }

        if (value is not null)
        {
            UsedLegacyFallback = true;
        }

        return value;
    }

    /// <summary>Union of both keys' value names, first-seen order, case-insensitive.  Never throws.</summary>
    public string[] GetValueNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var n in _current?.GetValueNames() ?? [])
            {
                if (!string.IsNullOrEmpty(n))
                {
                    names.Add(n);
                }
            }
        }
        catch
        {
        }

        try
        {
            foreach (var n in _legacy?.GetValueNames() ?? [])
            {
                if (!string.IsNullOrEmpty(n))
                {
                    names.Add(n);
                }
            }
        }
        catch
        {
        }

        var result = new string[names.Count];
        names.CopyTo(result);
        return result;
    }

    public void Dispose()
    {
        _current?.Dispose();
        _legacy?.Dispose();
    }
}
