using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Dalvoza.Services;

/// <summary>
/// An SMB session keyed by the supplied administrator account, torn down as soon as the
/// last scope that is using it is disposed.
/// </summary>
public sealed class RemoteAuthScope : IDisposable
{
    private const int NO_ERROR = 0;
    private const int RESOURCETYPE_ANY = 0;
    private const int CONNECT_TEMPORARY = 0x4;
    private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

    /// <summary>
    /// RefCount is the number of undisposed scopes sharing one IPC$ connection. The connection is
    /// cancelled when it reaches zero.
    /// </summary>
    private sealed class Session
    {
        public int RefCount;
        public string Status = "";
    }

    private static readonly object _gate = new();
    private static readonly Dictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-resource lock objects are never removed, so the table grows by one entry per distinct
    /// host name.
    /// </summary>
    private static readonly Dictionary<string, object> _resourceLocks = new(StringComparer.OrdinalIgnoreCase);

    private readonly string? _resource;
    private bool _disposed;

    public bool Connected { get; }
    public int ErrorCode { get; }
    public string Status { get; }
    private RemoteAuthScope(string? resource, bool connected, int errorCode, string status)
    {
        _resource = resource;
        Connected = connected;
        ErrorCode = errorCode;
        Status = status;
    }

    /// <summary>Authenticates to \\host\IPC$ as the supplied account.</summary>
    public static RemoteAuthScope Create(string host, string? domain, string? user, SecureString? password)
    {
        // Without a host or a user no connection is made. Dispose is then a no-op because the
        // resource is null.
        if (string.IsNullOrWhiteSpace(host))
            return new RemoteAuthScope(null, false, NO_ERROR, "Local target; no remote session needed.");
        if (string.IsNullOrWhiteSpace(user))
            return new RemoteAuthScope(null, false, NO_ERROR, "No credentials supplied; using the current user's identity.");
        // "\\srv" and "srv" both become "\\srv\IPC$". Keys compare case-insensitively, but "srv"
        // and its IP address still count as separate sessions.
        string resource = @"\\" + host.Trim().TrimStart('\\') + @"\IPC$";

        // Fast path: an existing session to this resource keeps serving with whatever
        // identity it was authenticated under, and we join it rather than pile a new
        // connect on top.
        if (TryJoinExisting(resource, out var joined))
            return joined!;

        // Slow path, serialized per resource: another thread may authenticate while we
        // wait, and a second simultaneous WNetAddConnection2 to the same \\host\IPC$ from
        // different identities hits ERROR_SESSION_CREDENTIAL_CONFLICT (1219) and we lose.
        object gate = GetResourceLock(resource);
        lock (gate)
        {
            // This check is repeated inside the lock because another thread may have connected
            // while this one waited.
            if (TryJoinExisting(resource, out var joined2))
                return joined2!;

            int lastCode = NO_ERROR;
            string lastStatus = "";
            foreach (string fullUser in BuildUserNameCandidates(domain, user))
            {
                var (code, status) = Connect(resource, fullUser, password);
                if (code == NO_ERROR)
                {
                    // The session is registered under _gate, not the resource lock, because
                    // TryJoinExisting and Dispose only take _gate.
                    lock (_gate)
                        _sessions[resource] = new Session { RefCount = 1, Status = status };
                    return new RemoteAuthScope(resource, true, NO_ERROR, status);
                }
                lastCode = code;
                lastStatus = status;
                // Wrong-name forms produce these specific errors, so the retry is only taken for them.
                if (!IsWorthRetryingWithAnotherNameForm(code))
                    break;
            }
            // When every name form fails, the last attempt's code and text are what the caller
            // sees.
            return new RemoteAuthScope(null, false, lastCode, lastStatus);
        }
    }

    private static bool TryJoinExisting(string resource, out RemoteAuthScope? scope)
    {
        lock (_gate)
        {
            if (_sessions.TryGetValue(resource, out var existing))
            {
                existing.RefCount++;
                // A joined scope reports the status of the first connection, including the account
                // name it used, not the one passed in now.
                scope = new RemoteAuthScope(resource, true, NO_ERROR, existing.Status);
                return true;
            }
        }
        scope = null;
        return false;
    }

    private static object GetResourceLock(string resource)
    {
        lock (_gate)
        {
            if (!_resourceLocks.TryGetValue(resource, out var gate))
            {
                gate = new object();
                _resourceLocks[resource] = gate;
            }
            return gate;
        }
    }

    internal static List<string> BuildUserNameCandidates(string? domain, string user)
    {
        user = user.Trim();
        var result = new List<string>();
        if (user.Contains('\\') || user.Contains('@'))
        {
            // Already qualified - use it exactly as supplied.
            result.Add(user);
            return result;
        }
        domain = domain?.Trim();
        if (string.IsNullOrWhiteSpace(domain))
        {
            result.Add(user);
            return result;
        }
        // DOMAIN\user and user@domain are accepted by different layers; try one form
        // first and the alternates only if the SMB server rejects the name.
        if (domain.Contains('.'))
        {
            result.Add($"{user}@{domain}");
            // The first label of a dotted domain is tried as the short domain prefix.
            result.Add($"{domain.Split('.')[0]}\\{user}");
            result.Add($"{domain}\\{user}");
        }
        else
        {
            result.Add($"{domain}\\{user}");
            result.Add($"{user}@{domain}");
        }
        return result;
    }

    /// <summary>
    /// Only errors that point at the name form lead to trying the next candidate. A wrong password
    /// stops the loop at once.
    /// </summary>
    private static bool IsWorthRetryingWithAnotherNameForm(int code) => code switch
    {
        67 => true,     // ERROR_BAD_NET_NAME: the server did not recognize IPC$ via this name form
        1396 => true,   // logon failure described as an incorrect account name
        1783 => true,
        _ => false,
    };

    private static (int Code, string Status) Connect(string resource, string fullUser, SecureString? password)
    {
        IntPtr passwordPtr = IntPtr.Zero;
        try
        {
            // The password is copied to unmanaged memory only for the call and is zeroed in
            // finally, even when the connect throws.
            passwordPtr = password is null ? IntPtr.Zero : Marshal.SecureStringToGlobalAllocUnicode(password);
            var netResource = new NETRESOURCE
            {
                dwType = RESOURCETYPE_ANY,
                lpRemoteName = resource,
            };
            int result = WNetAddConnection2(netResource, passwordPtr, fullUser, CONNECT_TEMPORARY);
            if (result == ERROR_SESSION_CREDENTIAL_CONFLICT)
            {
                // A session to this resource exists under different credentials. Drop it and
                // connect again with the supplied account.
                WNetCancelConnection2(resource, 0, true);
                result = WNetAddConnection2(netResource, passwordPtr, fullUser, CONNECT_TEMPORARY);
            }
            return result == NO_ERROR
                ? (0, $"Authenticated to {resource} as {fullUser}.")
                : (result, $"Could not authenticate to {resource} as {fullUser}: {DescribeError(result)}");
        }
        catch (Exception ex)
        {
            return (-1, $"Could not authenticate to {resource}: {ex.Message}");
        }
        finally
        {
            if (passwordPtr != IntPtr.Zero)
                Marshal.ZeroFreeGlobalAllocUnicode(passwordPtr);
        }
    }

    /// <summary>
    /// Dispose is idempotent per scope, so disposing twice can never decrement the shared count
    /// twice.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_resource is null)
            return;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(_resource, out var session))
                return;
            if (--session.RefCount > 0)
                return;
            _sessions.Remove(_resource);
            // Cancellation runs inside _gate so that a concurrent join cannot pick up a session
            // that is being torn down.
            try { WNetCancelConnection2(_resource, 0, true); }
            catch { /* best effort */ }
        }
    }

    /// <summary>Maps the Win32 error codes WNetAddConnection2 actually returns, rather
    /// than the generic .NET message.</summary>
    public static string DescribeError(int code) => code switch
    {
        NO_ERROR => "Success",
        5 => "Access denied (5) - the account is not permitted to connect to this machine.",
        51 => "Remote network not reachable (51).",
        53 => "Network path not found (53) - the name resolved but no SMB server answered. Check the host is up and reachable on TCP 445.",
        67 => "Network name not found (67) - the host rejected the IPC$ share name. Usually the name resolves to the wrong machine (stale DNS), File and Printer Sharing is off, or SMB is blocked. Try the IP address or the short NetBIOS name.",
        86 => "The specified network password is not correct (86).",
        1219 => "Credential conflict (1219) - an existing session to this machine uses different credentials.",
        1326 => "Logon failure (1326) - bad user name or password.",
        1327 => "Logon failure (1327) - account restriction (blank passwords are not allowed).",
        1385 => "Logon type not granted (1385).",
        1396 => "The target account name is incorrect (1396).",
        1450 => "Insufficient system resources (1450).",
        1789 => "Trust relationship failure (1789).",
        _ => $"{new Win32Exception(code).Message} ({code})",
    };

    [DllImport("mpr.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NETRESOURCE netResource, IntPtr password, string? username, int flags);

    [DllImport("mpr.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    /// <summary>
    /// Field order and types follow the Win32 NETRESOURCE layout. Reordering the fields breaks the
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }
}
