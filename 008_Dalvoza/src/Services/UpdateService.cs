using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services;

/// <summary>
/// Checks for and installs Client updates.
///
/// **Trust, in the order it is checked.** A tampered update would run with the rights of an
/// administrator, so:
///
/// <list type="number">
///   <item>a policy can switch it off (<c>AllowUpdateCheck</c> / <c>AllowUpdateInstall</c>);</item>
///   <item>the manifest comes from an official Dalvoza URL;</item>
///   <item>the download address itself is checked against the trusted host again, because
///         the manifest is untrusted input even though it is fetched over HTTPS;</item>
///   <item>only a .msi is accepted;</item>
///   <item>the installer's SHA-256 must match the hash the same manifest publishes;</item>
///   <item>the installer must be signed with the same certificate as this build when there is
///         one - an unsigned build simply skips that check, since there is nothing to compare to.</item>
/// </list>
///
/// <para>The signature step is comparative rather than a blind <c>Status == Valid</c>: while the
/// Client is unsigned, a blind check would break every install.</para>
/// </summary>
public sealed class UpdateService
{
    private const string DefaultManifestUrl = "https://www.vendor.example/downloads/releases/latest.json";

    /// <summary>
    /// The UpdateManifestUrl policy value when one is set (an organisation's own mirror), else the
    /// official address. Downloads must come from the same host as the manifest.
    /// </summary>
    private static string ManifestUrl => ReadPolicyString("UpdateManifestUrl") ?? DefaultManifestUrl;

    public static UpdateService Instance { get; } = new();

    // One client for the whole app.
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// 0 when idle, 1 while a check runs; swapped atomically so overlapping CheckAsync calls return
    /// at once instead of racing.
    /// </summary>
    private int _busy;

    /// <summary>
    /// The initialiser calls a static method, so it does not depend on Instance or the Http client
    /// being built first.
    /// </summary>
    public string CurrentVersion { get; } = Instance_Version();

    /// <summary>The release on offer, or null when there is nothing to install.</summary>
    public ReleaseManifest? Available { get; private set; }

    /// <summary>A human sentence describing the last check, for the UI and the log.</summary>
    public string? Status { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// False when policy has turned update checks off. Reported rather than silent, so "I cannot
    /// see updates" is answerable.
    /// </summary>
    public static bool CheckAllowed => ReadPolicy("AllowUpdateCheck");
    public static bool InstallAllowed => ReadPolicy("AllowUpdateInstall");

    /// <summary>Fetches the manifest and decides whether a newer Client is available.</summary>
    public async Task CheckAsync(CancellationToken cancel = default)
    {
        // The policy is read before the busy flag is taken, so a switched-off check never holds
        // the flag.
        if (!CheckAllowed)
        {
            Set("Update checks are turned off by policy.", null);
            return;
        }
        // A second caller returns without touching Status, so the UI keeps showing the check
        // already under way.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;

        try
        {
            Set("Checking for updates…", null);

            var json     = await Http.GetStringAsync(ManifestUrl, cancel).ConfigureAwait(false);
            var manifest = ReleaseManifest.TryParse(json);

            if (manifest is null)
            {
                Set("The update information was not readable.", null);
                return;
            }

            if (manifest.IsNewerThan(CurrentVersion))
                Set($"Version {manifest.Version} is available (you have {CurrentVersion}).", manifest);
            else
                Set($"✓ You have the latest version ({CurrentVersion}). Checked {DateTime.Now:HH:mm}.", null);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Only cancellation the caller asked for propagates; a timeout from HttpClient falls
            // through to the general catch.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception type name is shown, keeping server text and paths out of the
            // status sentence.
            Set("Could not reach the update site ("
              + ex.GetType().Name + ").", null);
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>
    /// Downloads and verifies the installer. Returns the verified path, or throws
    /// <see cref="UpdateException"/> with a sentence that is safe to show a customer.
    ///
    /// <para><b>Nothing is installed here</b> - the caller decides when, because the Client is
    /// the process holding the lock.</para>
    /// </summary>
    public async Task<string> DownloadAsync(ReleaseManifest manifest,
                                            IProgress<int>? progress = null,
                                            CancellationToken cancel = default)
    {
        // Each early refusal below happens before anything is written to disk, so there is nothing
        // to delete.
        var file = manifest.Client ?? throw new UpdateException("This release has no client installer.");

        // Re-check the address against the trusted host even though the manifest is fetched over
        // HTTPS: the address comes from the JSON, so it is untrusted input each time it is used.
        if (!ReleaseManifest.IsTrustedUrl(file.Url, ManifestUrl))
            throw new UpdateException("The download address is not on the Dalvoza website, so it was refused.");

        // Only ever a .msi - never an arbitrary executable the manifest happens to name.
        var name = Path.GetFileName(file.File);
        // GetFileName strips any directory part the manifest supplies, so the file always lands
        // inside the update folder.
        if (string.IsNullOrEmpty(name) || !name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("The installer name in the update information is not valid.");

        var dir  = Path.Combine(Path.GetTempPath(), "Dalvoza-update");
        Directory.CreateDirectory(dir);
        // An earlier download with the same name is overwritten by FileMode.Create.
        var dest = Path.Combine(dir, name);

        try
        {
            using (var response = await Http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // The server's length is preferred over the manifest size; when neither is
                // positive no progress is reported.
                var total = response.Content.Headers.ContentLength ?? file.Size;

                await using var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
                await using var target = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                var buffer = new byte[81920];
                long done  = 0;
                int read;

                while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    done += read;
                    // Clamped to 100 because the body may run longer than the advertised length;
                    // e.g. 60 MB of 50 MB would report 120.
                    if (total > 0) progress?.Report((int)Math.Min(100, done * 100 / total));
                }
            }

            // Hash first: it is the check that proves the file is the one Dalvoza published.
            if (!ReleaseManifest.HashMatches(dest, file.Sha256))
                throw new UpdateException(
                    "The download does not match its published hash (SHA-256), so it was deleted "
                  + "and not installed.");

            // Then the signer. There is nothing to compare against an unsigned Client build, so
            // this step quietly steps back rather than failing every update.
            if (!SignerMatchesThisBuild(dest))
                throw new UpdateException(
                    "The installer is not signed by the same publisher as this app, so it was "
                  + "deleted and not installed.");

            // The verified file is left in the temp folder for StartInstall; only failures delete
            // it.
            return dest;
        }
        catch
        {
            // Any failure, including cancellation or a refused check, removes the partial or
            // rejected file before rethrowing.
            TryDelete(dest);
            throw;
        }
    }

    /// <summary>
    /// Hands a verified installer to msiexec. Returns once msiexec has been started; the caller
    /// should then close, so the files are unlocked.
    /// </summary>
    public bool StartInstall(string msiPath)
    {
        // The path is quoted because the temp folder may contain spaces.
        var psi = new ProcessStartInfo("msiexec.exe", $"/i \"{msiPath}\" /passive /norestart")
        {
            UseShellExecute = true,
            Verb            = "runas"   // elevate: the Client MSI is a per-machine install
        };

        try
        {
            // Verb "runas" needs UseShellExecute, which is why it is set above.
            return Process.Start(psi) is not null;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 = user dismissed the UAC prompt. Not an error worth reporting.
            return false;
        }
    }

    // -------- signer comparison --------

    /// <summary>
    /// True when the installer is signed by the same publisher as the running app.
    ///
    /// <para><b>Why this is not a plain "is it signed".</b> While the running app is unsigned
    /// there is nothing to match against - a blind check would refuse every update. So: step
    /// back when there is nothing to compare it to, and verify strictly once there is.</para>
    /// </summary>
    internal static bool SignerMatchesThisBuild(string msiPath)
    {
        var self = Environment.ProcessPath;
        // If our own signature cannot be read, every installer is accepted; the hash check is then
        // the only guard.
        if (string.IsNullOrEmpty(self) || !TrySubject(self, out var ourPublisher))
            return true;   // running unsigned (development builds), nothing to compare

        // Requires a valid, trusted signature on the installer, then compares certificate subject
        // strings case-insensitively.
        return SignatureTrusted(msiPath)
            && TrySubject(msiPath, out var installerPublisher)
            && string.Equals(ourPublisher, installerPublisher, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TrySubject(string path, out string subject)
    {
        try
        {
            using var cert = X509Certificate.CreateFromSignedFile(path);
            subject = cert.Subject;
            return true;
        }
        catch
        {
            // Any failure to read a signature, unsigned file or otherwise, counts as no signer.
            subject = string.Empty;
            return false;
        }
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>True when the file's signature is intact and chains to a trusted root.</summary>
    private static bool SignatureTrusted(string path)
    {
        try
        {
            var info  = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
            var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(info, pFile, false);
                var data = new WinTrustData
                {
                    cbStruct      = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice    = 2,   // no UI
                    dwUnionChoice = 1,   // file
                    pFile         = pFile
                };
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
        catch { return false; }
    }

    private void Set(string status, ReleaseManifest? available)
    {
        Status    = status;
        Available = available;
        // Raised on whichever thread called Set, which after ConfigureAwait(false) may not be the
        // UI thread.
        Changed?.Invoke();
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    private static bool ReadPolicy(string name)
    {
        try
        {
            using var key = PolicyKey.Open();
            // A missing value and anything other than a number or numeric string count as allowed;
            // only an explicit 0 switches off.
            return key.GetValue(name) switch
            {
                int i    => i != 0,
                string s => int.TryParse(s, out var n) ? n != 0 : true,
                _        => true
            };
        }
        catch { return true; }   // unreadable policy is the default, not a switch-off
    }

    private static string? ReadPolicyString(string name)
    {
        try
        {
            using var key = PolicyKey.Open();
            return key.GetValue(name) is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
        }
        catch { return null; }
    }

    private static HttpClient CreateClient()
    {
        // HttpClient's default timeout is 100 seconds, which is too short for the installer
        // download on an ordinary connection, so it is raised to ten minutes.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // Built once, so the version in the user agent is the one at start-up.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Dalvoza-Client/" + Instance_Version());
        return client;
    }

    private static string Instance_Version()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        return v?.ToString(3) ?? "0";
    }
}

public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
}
