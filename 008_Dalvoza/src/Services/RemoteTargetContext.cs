namespace Dalvoza.Services;

/// <summary>
/// Process-wide record of the machine the app is currently pointed at (the target selector).
/// Host is null for this machine; services that read machine state pass it on, and services that
/// write local state refuse while IsRemote is true.
/// </summary>
public static class RemoteTargetContext
{
    private static readonly object _gate = new();
    private static string? _host;

    /// <summary>Raised after the target changes, on the thread that changed it.</summary>
    public static event EventHandler? Changed;

    /// <summary>The remote host name, or null when the target is this machine.</summary>
    public static string? Host
    {
        get { lock (_gate) return _host; }
    }

    public static bool IsRemote => Host is not null;

    /// <summary>
    /// Points the app at <paramref name="host"/>; blank, "localhost", "." and this machine's own
    /// name all mean the local machine.
    /// </summary>
    public static void Set(string? host)
    {
        var normalized = string.IsNullOrWhiteSpace(host) || WmiConnection.IsLocal(host.Trim().TrimStart('\\'))
            ? null
            : host.Trim().TrimStart('\\');
        lock (_gate)
        {
            if (string.Equals(_host, normalized, StringComparison.OrdinalIgnoreCase))
                return;
            _host = normalized;
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Banner text for a feature that only acts on this machine, or "" when the target is local.</summary>
    public static string LocalOnlyNotice(string feature)
    {
        var host = Host;
        return host is null
            ? string.Empty
            : $"{feature} act on this machine only. The current target is {host}, so these actions are disabled; set the target back to localhost to use them.";
    }
}
