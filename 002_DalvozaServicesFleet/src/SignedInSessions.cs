using System.Runtime.InteropServices;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The account signed in at the console session right now, as DOMAIN\user, through the Remote
/// Desktop Services session API. Null when no one is signed in there or the session cannot be
/// asked.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class SignedInSessions
{
    // WTS_INFO_CLASS members.
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    // WTSGetActiveConsoleSessionId's answer when no session is attached to the console.
    private const uint NoConsoleSession = 0xFFFFFFFF;

    internal static string? Current()
    {
        try
        {
            var session = WTSGetActiveConsoleSessionId();
            if (session == NoConsoleSession)
                return null;

            var user = Query(session, WtsUserName);
            // A console session at the sign-in screen has no user.
            if (string.IsNullOrWhiteSpace(user))
                return null;

            var domain = Query(session, WtsDomainName);
            return string.IsNullOrWhiteSpace(domain) ? user : $@"{domain}\{user}";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static string? Query(uint session, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out var buffer, out _))
            return null;

        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass,
        out IntPtr buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
