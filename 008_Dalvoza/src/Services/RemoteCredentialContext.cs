/*
 * Keeps one remote host and the domain, user and password to use for it in static fields shared by
 * the whole process, guarded by a single lock. Set replaces all four together. ForHost and
 * HasCredentialsFor give them back only when the requested host, cleaned the same way, matches the
 * stored one case-insensitively.
 */
using System.Security;

namespace Dalvoza.Services;

/// <summary>
/// Process-wide remote sign-in for the current Dalvoza run.
/// </summary>
public static class RemoteCredentialContext
{
    private static readonly object _gate = new();
    private static string? _host;
    private static string? _domain;
    private static string? _user;
    private static SecureString? _password;

    public static void Set(string? host, string? domain, string? user, SecureString? password)
    {
        lock (_gate)
        {
            // The stored password is a private copy, so disposing it here never touches a caller's
            // instance.
            _password?.Dispose();
            _host = string.IsNullOrWhiteSpace(host) ? null : host.Trim().TrimStart('\\');
            _domain = domain;
            _user = user;
            // Stores a copy, so the caller keeps ownership of the SecureString it passed in.
            _password = password?.Copy();
        }
    }

    public static void Clear() => Set(null, null, null, null);

    /// <summary>The stored identity for <paramref name="host"/>, or all-null when none applies.</summary>
    public static (string? domain, string? user, SecureString? password) ForHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return (null, null, null);

        var wanted = host.Trim().TrimStart('\\');

        lock (_gate)
        {
            // Without a stored user nothing applies, even if the host matches.
            if (_host is null || _user is null)
                return (null, null, null);
            if (!string.Equals(_host, wanted, StringComparison.OrdinalIgnoreCase))
                return (null, null, null);
            // Each call returns a fresh password copy, owned by the caller.
            return (_domain, _user, _password?.Copy());
        }
    }

    public static bool HasCredentialsFor(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        var wanted = host.Trim().TrimStart('\\');

        lock (_gate)
        {
            // Unlike ForHost, this also requires the user to be non-empty, so an empty user reads
            // as no credentials here.
            return _user is { Length: > 0 }
                && _host is not null
                && string.Equals(_host, wanted, StringComparison.OrdinalIgnoreCase);
        }
    }
}
