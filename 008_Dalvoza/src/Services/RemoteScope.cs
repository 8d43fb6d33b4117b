using System.Net;
using System.Net.Sockets;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Which machine an agent tool reads: the local API host (null) or the machine the question
/// named. A named machine is read over remote registry and WMI; one whose name does not resolve
/// is refused rather than answered from this machine.
/// </summary>
public static class RemoteScope
{
    /// <summary>The remote machine the request names, or null for this machine.</summary>
    public static string? Target(AgentToolRequest request)
    {
        var name = request?.TargetMachine?.Trim().TrimStart('\\');
        return string.IsNullOrWhiteSpace(name) || WmiConnection.IsLocal(name) ? null : name;
    }

    /// <summary>
    /// True when <paramref name="target"/> is a host name or address that resolves; otherwise
    /// <paramref name="refused"/> says why it cannot be read.
    /// </summary>
    public static bool CanReach(string target, out string refused)
    {
        refused = string.Empty;
        if (string.IsNullOrWhiteSpace(target) || Uri.CheckHostName(target.Trim()) == UriHostNameType.Unknown)
        {
            refused = $"'{target}' is not a valid machine name";
            return false;
        }
        if (IPAddress.TryParse(target, out _))
            return true;
        try
        {
            if (Dns.GetHostAddresses(target).Length > 0)
                return true;
            refused = $"the name '{target}' does not resolve to an address";
        }
        catch (SocketException ex)
        {
            refused = $"the name '{target}' could not be resolved ({ex.Message})";
        }
        return false;
    }

    /// <summary>The answer for a named machine that could not be read: unavailable, never this machine's data.</summary>
    public static AgentToolResult LocalOnly(string target, string what, string refused) =>
        AgentToolResult.Unavailable(
            $"{what} could not be read from **{target}**: {refused}. Nothing from this machine is reported in its place.",
            summary: $"{what} unavailable for {target}");
}
