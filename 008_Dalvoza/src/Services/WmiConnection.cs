using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace Dalvoza.Services
{
    /// <summary>
    /// Builds WMI monitoring scopes.
    /// <para>
    /// A scope without an explicit timeout blocks on DCOM for its full apartment
    /// timeout when the target is powered off or firewalled, so every scope built
    /// here carries one.
    /// </para>
    /// <para>
    /// Centralised so new call sites cannot forget the options, and so the credential
    /// and packet-privacy logic lives in exactly one place.
    /// </para>
    /// </summary>
    public static class WmiConnection
    {
        /// <summary>True when the address refers to the machine this process runs on.</summary>
        public static bool IsLocal(string machine)
        {
            // Null or blank means the local machine, which keeps the path unprefixed and supplies
            // no credentials.
            if (string.IsNullOrWhiteSpace(machine)) return true;
            return machine.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || machine.Equals(".", StringComparison.OrdinalIgnoreCase)
                || machine.Equals("127.0.0.1", StringComparison.Ordinal)
                || machine.Equals("::1", StringComparison.Ordinal)
                // The NetBIOS name counts as local, otherwise a query by machine
                // name falls into the remote branch and supplies credentials.
                || machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        public static string BuildPath(string machine, string wmiNamespace)
        {
            // Leading backslashes are stripped so both "root\cimv2" and "\\root\cimv2" build the
            // same path.
            string path = wmiNamespace.TrimStart('\\');
            return IsLocal(machine)
                ? path
                : $@"\\{machine.Trim().TrimStart('\\')}\{path}";
        }

        /// <summary>
        /// Options for a single WMI connection. For a remote host this enables
        /// privileges and applies any explicit domain credentials.
        /// </summary>
        public static ConnectionOptions BuildOptions(
            string machine,
            TimeSpan timeout,
            string domain,
            string user,
            SecureString password)
        {
            var options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy,
                EnablePrivileges = true
            };
            // Zero or negative timeouts fall back to 15 seconds; Connect applies the same fallback
            // to its own wait budget.
            options.Timeout = timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(15) : timeout;

            // Local connections return before credentials are touched; WMI rejects user
            // credentials on local connections.
            if (IsLocal(machine)) return options;

            SecureString ownPassword = null;
            try
            {
                // Without explicit credentials, fall back to the stored domain
                // account for this host.
                if (string.IsNullOrWhiteSpace(user))
                {
                    (domain, user, ownPassword) = RemoteCredentialContext.ForHost(machine);
                    // The fetched password is owned here and disposed in finally, so only a copy
                    // is handed to the options.
                    password = ownPassword;
                }

                // With no stored account either, the connection proceeds as the current process
                // identity.
                if (string.IsNullOrWhiteSpace(user)) return options;

                // Only the first user-name candidate is used here.
                options.Username = RemoteAuthScope.BuildUserNameCandidates(domain, user)[0];
                if (password != null)
                    options.SecurePassword = password.Copy();
                return options;
            }
            finally
            {
                ownPassword?.Dispose();
            }
        }

        /// <summary>
        /// Connects a scope. Connect() is only bounded by the DCOM apartment
        /// timeout, so a remote connect runs on a background task that the caller
        /// bounds with its OWN wait; on breach the caller moves on while the
        /// orphaned task completes or eventually gives up, its late result
        /// discarded. Local connects stay inline - Windows Management is loopback RPC.
        /// </summary>
        public static ManagementScope Connect(
            string machine,
            string wmiNamespace,
            TimeSpan timeout,
            string domain = null,
            string user = null,
            SecureString password = null,
            CancellationToken ct = default)
        {
            var scope = new ManagementScope(
                BuildPath(machine, wmiNamespace),
                BuildOptions(machine, timeout, domain, user, password));
            if (IsLocal(machine))
            {
                scope.Connect();
                return scope;
            }

            // CancellationToken.None lets Connect start regardless; ct only cancels the wait, not
            // the connect itself.
            var connecting = System.Threading.Tasks.Task.Run(scope.Connect, CancellationToken.None);
            var budget = timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(15) : timeout;
            // The cast to int truncates; budgets over about 24.8 days would overflow.
            if (!connecting.Wait((int)budget.TotalMilliseconds, ct))
            {
                // Observe a late fault so it does not surface as an
                // UnobservedTaskException on a random GC.
                connecting.ContinueWith(
                    static t => t.Exception,
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

                throw new TimeoutException(
                    $"WMI connect to {BuildPath(machine, wmiNamespace)} did not complete within " +
                    $"{budget.TotalSeconds:0.#}s.");
            }

            // Rethrows a connect fault unwrapped, so callers see the COMException rather than an
            // AggregateException.
            connecting.GetAwaiter().GetResult();
            return scope;
        }

        /// <summary>
        /// Connect that reports failure as a string instead of throwing, for callers
        /// where an unreachable or cancelled host is an expected outcome to be
        /// recorded rather than a fault. A cancellation is reported as "Cancelled".
        /// </summary>
        public static bool TryConnect(
            string machine,
            string wmiNamespace,
            TimeSpan timeout,
            out ManagementScope scope,
            out string error,
            string domain = null,
            string user = null,
            SecureString password = null,
            CancellationToken ct = default)
        {
            try
            {
                scope = Connect(machine, wmiNamespace, timeout, domain, user, password, ct);
                error = "";
                return true;
            }
            catch (OperationCanceledException)
            {
                scope = null;
                error = "Cancelled";
                return false;
            }
            catch (COMException ex)
            {
                scope = null;
                error = DescribeComError(ex);
                return false;
            }
            catch (Exception ex)
            {
                scope = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps a WMI COM failure to an operator-meaningful explanation. The HRESULT
        /// alone hides which subsystem failed.
        /// </summary>
        public static string DescribeComError(COMException ex)
        {
            // The cast lets negative HRESULTs match the unsigned literals; unlisted codes keep the
            // COM message.
            return ((uint)ex.ErrorCode) switch
            {
                0x80070005u => "Access denied - the account lacks remote WMI (DCOM) rights on the target.",
                0x800706BAu => "RPC server unavailable - the host is unreachable or Windows Management Instrumentation is not listening (TCP 135).",
                0x80041064u => "User credentials cannot be used for local connections.",
                0x80041003u => "Access denied to the requested WMI namespace.",
                0x8004100Au => "WMI critical error on the target.",
                0x8004100Eu => "Invalid WMI namespace on the target.",
                _ => ex.Message
            };
        }
    }
}
