using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvoza.Services;

/// <summary>
/// Last-resort handling for render-device loss:
/// <c>UCEERR_RENDERTHREADFAILURE</c> (0x88980406) and <c>D3DDDIERR_DEVICEREMOVED</c> (0x88760870).
///
/// The exception surfaces inside WPF's rendering, far from anything we called, so it has
/// no try/catch to land in and, unhandled, kills the process. The recovery below marks it
/// handled and, after repeated failures, switches the process to software rendering.
/// </summary>
public static class AppDiagnostics
{
    private const int UCEERR_RENDERTHREADFAILURE = unchecked((int)0x88980406);
    private const int D3DDDIERR_DEVICEREMOVED    = unchecked((int)0x88760870);
    private const int SoftwareFallbackThreshold  = 3;

    private static readonly object LogGate = new();
    private static int _renderFailureCount;
    private static bool _softwareFallbackApplied;

    /// <summary>How many render-device losses have been recovered from this session.</summary>
    public static int RenderFailureCount => Volatile.Read(ref _renderFailureCount);

    /// <summary>True once the process has switched itself to software rendering.</summary>
    public static bool IsSoftwareRenderingFallbackActive => Volatile.Read(ref _softwareFallbackApplied);

    /// <summary>
    /// Install the process-wide handling. Call once at startup.
    /// </summary>
    public static void Install(System.Windows.Application app)
    {
        if (app is null) return;

        app.DispatcherUnhandledException += OnDispatcherUnhandledException;

        // This event cannot stop termination; it only gets the fatal exception into the log first.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log("FATAL", args.ExceptionObject as Exception, "AppDomain.UnhandledException");

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log("WARN", args.Exception, "TaskScheduler.UnobservedTaskException");
            // Marking observed keeps an unobserved task fault from escalating, after it has been
            // logged.
            args.SetObserved();
        };
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        if (IsRenderThreadFailure(e.Exception))
        {
            HandleRenderThreadFailure(e);
            return;
        }

        Log("ERROR", e.Exception, "DispatcherUnhandledException (not handled)");
        // Left unhandled deliberately: an unexpected crash with a clear stack is still better
        // than silently continuing in an undefined state.
    }

    private static void HandleRenderThreadFailure(System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Interlocked because the counter is also read from other threads via RenderFailureCount.
        int count = Interlocked.Increment(ref _renderFailureCount);
        string detail;

        // The third failure (count 3) switches to software rendering; the flag keeps later
        // failures from setting it again.
        if (count >= SoftwareFallbackThreshold && !_softwareFallbackApplied)
        {
            try
            {
                // Repeated loss points to a render-device / driver problem on this machine,
                // so stop asking for that device entirely.
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                _softwareFallbackApplied = true;
                detail = $"recovered; after {count} failures the process was switched to software rendering";
            }
            catch (Exception ex)
            {
                detail = "recovered; software-rendering fallback could not be applied: " + ex.Message;
            }
        }
        else
        {
            detail = $"recovered (failure #{count}); hardware rendering retained";
        }

        Log("RENDER", e.Exception, detail);
        // Marked handled only after logging, so the exception that kept the app alive is always
        // recorded.
        e.Handled = true;
    }

    /// <summary>Whether this exception, or one it wraps, is a render-device loss.</summary>
    public static bool IsRenderThreadFailure(Exception? ex)
    {
        // Walks the InnerException chain because the device loss is often wrapped by the exception
        // WPF raises.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is COMException com)
            {
                if (com.ErrorCode == UCEERR_RENDERTHREADFAILURE) return true;
                if (com.ErrorCode == D3DDDIERR_DEVICEREMOVED) return true;
                // any other code of the UCEERR render-thread family
                if ((com.ErrorCode & unchecked((int)0xFFFFFF00)) == unchecked((int)0x88980400)) return true;
            }
        }
        return false;
    }

    // ── logging ───────────────────────────────────────────────────────────
    // Local application data. Fail-silent: logging a crash must never
    // itself become one.
    public static void Log(string level, Exception? ex, string? context = null)
    {
        try
        {
            var sb = new StringBuilder();
            // UTC with the invariant culture keeps timestamps comparable regardless of machine
            // locale.
            sb.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture))
              .Append("  [").Append(level).Append("]  ").Append(context ?? "").AppendLine();
            if (ex != null)
            {
                if (ex is COMException com)
                    sb.Append("    HRESULT 0x").Append(com.ErrorCode.ToString("X8", CultureInfo.InvariantCulture)).AppendLine();
                sb.Append("    ").AppendLine(ex.ToString());
            }

            var path = LogPath;
            // The folder may not exist on first run; CreateDirectory does nothing if it already
            // does.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // One lock spans rotation and append, so two writers cannot both rotate or write into
            // a file being moved.
            lock (LogGate)
            {
                try
                {
                    var fi = new FileInfo(path);
                    // Above 2 MiB (2,097,152 bytes) the log becomes diagnostics.log.1, replacing
                    // any older copy, so at most two files exist.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024)
                        File.Move(path, path + ".1", overwrite: true);
                }
                catch { /* rotation is best-effort */ }
                // The entry still goes to the main file even when rotation failed.
                File.AppendAllText(path, sb.ToString());
            }
        }
        catch { /* never let logging throw */ }
    }

    public static string LogPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "diagnostics.log");
}
