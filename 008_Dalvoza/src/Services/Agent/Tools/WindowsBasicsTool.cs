/*
 * Answers plain-language questions about one Windows machine's platform state by picking a single
 * topic from the lowered question text. That topic is OS build, uptime, Secure Boot and TPM,
 * BitLocker, disk, memory, services, join state, drivers or patch age, and a question that matches
 * none gets a combined overview. Each topic method appends a Markdown section to one shared
 * StringBuilder, adds numeric signals to one shared dictionary and returns a one-sentence summary.
 * A null target means the local host; a named target is first checked with RemoteScope and then
 * read through remote registry and WMI. Every reader catches its own failures and returns null,
 * empty or zero, so an unreadable fact becomes a worded "could not read" rather than an exception.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Dalvoza.Models;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Reports on the Windows platform facts the repair agent has no other way to reach: what OS and
/// build is on the machine, when it last booted, whether Secure Boot and the TPM are usable,
/// whether the disk is encrypted, whether a service that should be running has stopped, and how
/// disk and memory are looking. These are all read-only.
///
/// Both explicit scopes are supported: the local API host and any machine the caller named.
/// A named target is read over remote registry and WMI - see <see cref="RemoteScope"/> for
/// which targets may be reached.
/// </summary>
public sealed class WindowsBasicsTool : IAgentTool
{
    /// <summary>
    /// Fixed tool identifier returned unchanged on every call.
    /// </summary>
    public string Name
    {
        get { return "get_windows_basics"; }
    }

    /// <summary>
    /// One fixed sentence listing every fact the topic methods below can report.
    /// </summary>
    public string Description
    {
        get
        {
            return "Windows platform facts for the machine being examined: OS version and build, uptime and last boot, Secure Boot, TPM, BitLocker encryption, disk space, memory pressure, services set to automatic that are not running, domain or Entra join, device drivers reporting errors, and how recently Windows was patched.";
        }
    }

    /// <summary>
    /// Lowercase phrases exposed through the interface; they sit close to the matching terms in
    /// Facet but are a separate list, so adding a topic means editing both places.
    /// </summary>
    public IReadOnlyList<string> Triggers { get; } = new[]
    {
        "bitlocker", "disk encryption", "encrypted", "drive encryption",
        "secure boot", "uefi", "tpm", "trusted platform module",
        "windows version", "windows build", "os build", "os version", "what build", "edition", "version of windows",
        "build of windows", "which windows", "version and build",
        "uptime", "last rebooted", "last reboot", "last boot", "how long has this machine been",
        "disk space", "free space", "disk full", "storage space", "running out of space",
        "memory", "ram", "using the most memory", "memory pressure",
        "services", "service is not running", "automatic but not running", "stopped services",
        "domain joined", "entra joined", "azure ad joined", "hybrid joined", "join type", "workgroup", "domain join",
        "driver", "drivers", "driver problems", "device manager",
        "windows updates", "missing updates", "patched", "patch level", "last patched", "updates last installed",
        "when were updates", "update history", "last update", "hotfix", "installed updates",
        "windows up to date", "windows up-to-date", "fully up to date"
    };

    /// <summary>
    /// Runs synchronously and wraps each result in a completed Task, so the cancellation token is
    /// not consulted anywhere in the work.
    /// </summary>
    public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        // The check comes first because every reader below uses the registry, WMI or Windows
        // process APIs.
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(AgentToolResult.Unavailable("Windows platform facts are only readable on Windows."));

        // Lowercasing once here is what lets Facet match its all-lowercase terms with ordinal
        // comparison; a null question becomes empty and falls through to the overview.
        string q = (request.Question ?? string.Empty).ToLowerInvariant();
        // A null result stands for the local host throughout the class, and each reader branches
        // on that null.
        string target = RemoteScope.Target(request);

        // Explicit scope that cannot be reached: refused rather than answered from this machine.
        if (target != null && !RemoteScope.CanReach(target, out string refused))
            return Task.FromResult(RemoteScope.LocalOnly(target, "Windows platform facts", refused));

        // Only one topic is chosen even when the question names several, because Facet returns at
        // its first match.
        string facet = Facet(q);

        var sb = new StringBuilder();
        string summary = null;
        var signals = new Dictionary<string, double>();

        // Each topic method returns a (summary, read succeeded) pair; only the summary is taken
        // here and becomes the short answer passed alongside the full Markdown.
        switch (facet)
        {
            case "encryption":
                summary = Encryption(target, sb, signals).Item1;
                break;
            case "secureboot":
                summary = SecureBootAndTpm(target, sb, signals).Item1;
                break;
            case "uptime":
                summary = Uptime(target, sb, signals).Item1;
                break;
            case "os":
                summary = OsVersion(target, sb, signals).Item1;
                break;
            case "disk":
                summary = Disk(target, sb, signals).Item1;
                break;
            case "memory":
                summary = Memory(target, sb, signals).Item1;
                break;
            case "services":
                summary = Services(target, sb, signals).Item1;
                break;
            case "join":
                summary = JoinType(target, sb, signals).Item1;
                break;
            case "drivers":
                summary = Drivers(target, sb, signals).Item1;
                break;
            case "updates":
                summary = Updates(target, sb, signals).Item1;
                break;
            default:
                summary = Overview(target, sb, signals);
                break;
        }

        // An empty buffer means no topic wrote anything, and that is reported as unavailable
        // instead of an empty success.
        string answer = sb.ToString().TrimEnd();
        if (answer.Length == 0)
            return Task.FromResult(AgentToolResult.Unavailable($"I could not read the Windows platform facts on {Subject(target)}."));

        // The prefix is added only after the emptiness check, so a remote read that produced
        // nothing still reports as unavailable and not as a header with no body.
        if (target != null)
            answer = $"Read from **{target}**, not from this machine.\n\n" + answer;

        // The same signals dictionary that every topic method filled is handed back, so the keys
        // present depend on which sections ran and which reads succeeded.
        return Task.FromResult(AgentToolResult.Ok(answer, "Windows platform facts", signals: signals, answer: summary));
    }

    /// <summary>
    /// The order of the checks decides ties. "disk encryption" reaches the encryption test before
    /// the disk-space test. "how much memory does this service use" returns memory because memory
    /// is tested before service. "driver service" returns services.
    /// </summary>
    private static string Facet(string q)
    {
        if (Any(q, "bitlocker", "disk encryption", "encrypted", "drive encryption")) return "encryption";
        if (Any(q, "secure boot", "secureboot", "uefi", "tpm", "trusted platform")) return "secureboot";
        if (Any(q, "uptime", "last reboot", "last rebooted", "last boot", "how long has this machine been", "been running for")) return "uptime";
        if (Any(q, "windows version", "windows build", "os build", "os version", "what build", "which build",
            "edition", "what version of windows", "version of windows", "build of windows", "which windows",
            "version and build")) return "os";
        if (Any(q, "disk space", "free space", "disk full", "storage space", "running out of space", "how much space")) return "disk";
        // The leading space in " ram" keeps words such as "program" or "frame" from selecting the
        // memory topic.
        if (Any(q, "memory", " ram", "most memory")) return "memory";
        // The bare "service" term catches "services", "stopped services" and "service is not
        // running" in one test, which is why it sits after the more specific memory terms.
        if (Any(q, "service")) return "services";
        if (Any(q, "domain joined", "entra joined", "azure ad joined", "hybrid joined", "join type", "workgroup", "domain join", "is this machine joined")) return "join";
        if (Any(q, "driver")) return "drivers";
        if (Any(q, "windows update", "missing update", "patched", "patch level", "windows up to date", "windows up-to-date", "fully up to date", "updates last installed", "when were updates", "update history", "last update", "hotfix", "installed updates"))
            return "updates";
        return "overview";
    }

    /// <summary>
    /// True as soon as any phrase is a case-sensitive substring of q; it relies on q already being
    /// lowercased by the caller.
    /// </summary>
    private static bool Any(string q, params string[] p)
    {
        return p.Any(x => q.Contains(x, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the target in Markdown bold, or the phrase used for the local host, so sentences
    /// read the same in both scopes.
    /// </summary>
    private static string Subject(string target)
    {
        return target != null ? $"**{target}**" : "this machine";
    }

    /// <summary>
    /// Uppercases only a leading letter: "this machine" becomes "This machine", while "**pc01**"
    /// starts with an asterisk and comes back unchanged.
    /// </summary>
    private static string Cap(string s)
    {
        if (!string.IsNullOrEmpty(s) && char.IsLetter(s[0]))
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        return s;
    }

    /// <summary>
    /// Shared by every WMI reader; callers wrap the result in a using, and a connection or query
    /// failure surfaces when Get() is enumerated, inside each caller's try.
    /// </summary>
    private static ManagementObjectSearcher Searcher(string target, string wmiNamespace, string query)
    {
        return new ManagementObjectSearcher(
            new ManagementScope(WmiConnection.BuildPath(target, wmiNamespace)),
            new ObjectQuery(query));
    }

    // -- BitLocker / encryption -------------------------------------------------

    private static (string, bool) Encryption(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // Volumes whose BitLocker state is null are left out, so this list holds every volume with
        // a known state, protected or not. With C: on, D: off and E: unknown, the table shows C:
        // and D: and the unprotected count is 1.
        StorageHealth health = StorageHealthService.Get(target);
        var encrypted = health.Volumes.Where(v => v.BitLockerProtected.HasValue).ToList();

        sb.AppendLine("### BitLocker");
        sb.AppendLine();

        // No volume with a readable state is treated as unanswerable rather than as unencrypted,
        // and the false in the returned pair marks the read as failed.
        if (encrypted.Count == 0)
        {
            if (target == null)
            {
                // The local disk-encryption WMI namespace needs elevation, so an unreadable state here
                // is a permission limit and not a finding.
                sb.AppendLine("I could not read the BitLocker volume state. That query needs an elevated process, so this is a permission limit rather than a finding - it does **not** mean the disk is unencrypted.");
                return ("I could not read BitLocker state - that query needs elevation, so I cannot tell you either way rather than guess.", false);
            }

            // Said plainly as unanswerable, and not checked against this host's own drives - that
            // would state a remote machine's encryption as though it were ours.
            sb.AppendLine($"I could not read the BitLocker volume state on **{target}**" +
                          (string.IsNullOrWhiteSpace(health.Error) ? "." : $" ({health.Error}).") +
                          " Reading it needs WMI access to that machine, so this is a reach or permission limit rather than a finding - it does **not** mean the disk is unencrypted, and nothing here describes this machine's own disks.");
            return ($"I could not read BitLocker state on {target}, so I cannot tell you either way rather than guess.", false);
        }

        sb.AppendLine("| Volume | Protection | Method |");
        sb.AppendLine("|---|---|---|");
        foreach (StorageVolume v in encrypted)
        {
            string state = v.BitLockerProtected == true ? "**On**" : "Off";
            sb.AppendLine($"| {v.Letter} | {state} | {v.EncryptionDisplay} |");
        }
        sb.AppendLine();

        // Falls back to the first listed volume when none is flagged as the system volume; the
        // list cannot be empty here because of the earlier return.
        StorageVolume system = encrypted.FirstOrDefault(v => v.IsSystemVolume) ?? encrypted[0];
        var unprotected = encrypted.Where(v => v.BitLockerProtected != true).ToList();
        // The signal counts every known-state volume that is not protected, the system volume
        // included.
        sig["win:bitlocker:unprotected"] = unprotected.Count;

        if (system.BitLockerProtected == true)
        {
            sb.AppendLine($"The operating system volume ({system.Letter}) is protected with {system.EncryptionDisplay}. " +
                          "That is the one that matters most: it is where credentials, cached tokens and the event logs live.");
        }
        else
        {
            sb.AppendLine(
                $"**The operating system volume ({system.Letter}) is not protected.** Anyone with physical access can boot another operating " +
                "system and read everything on it, which bypasses every control on this list - Defender, App Control and Device Control all " +
                "assume Windows is the thing doing the reading.");
        }

        // The extra-volume note is written only when the system volume is protected, because the
        // unprotected-system paragraph above already covers the worse case.
        if (unprotected.Count > 0 && system.BitLockerProtected == true)
        {
            sb.AppendLine();
            sb.AppendLine($"{unprotected.Count} other volume(s) are unprotected: " +
                          string.Join(", ", unprotected.Select(v => v.Letter)) +
                          ". Worth checking whether any of them hold data rather than being removable or recovery volumes.");
        }

        string verdict = system.BitLockerProtected == true
            ? $"Yes - the operating system volume ({system.Letter}) is encrypted with BitLocker using {system.EncryptionDisplay}."
            : $"No - the operating system volume ({system.Letter}) is not protected by BitLocker.";
        return (verdict, true);
    }

    // -- Secure Boot and TPM -----------------------------------------------------

    private static (string, bool) SecureBootAndTpm(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // Secure Boot comes from a registry DWORD and TPM from WMI with a registry fallback, so
        // either one can be unreadable while the other still reports.
        int? secureBoot = ReadDword(target, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
        bool tpm = TpmPresent(target, out string tpmVersion, out bool tpmEnabled);

        sb.AppendLine("### Platform integrity");
        sb.AppendLine();
        sb.AppendLine("| | State |");
        sb.AppendLine("|---|---|");
        // Three states are kept apart: null for a missing or unreadable key, 1 for enabled, and
        // any other value for disabled.
        sb.AppendLine($"| Secure Boot | {(secureBoot == null ? "Unknown (legacy BIOS, or not readable)" : secureBoot == 1 ? "**Enabled**" : "**Disabled**")} |");
        sb.AppendLine($"| TPM present | {(tpm ? "Yes" : "No")} |");
        if (tpm) sb.AppendLine($"| TPM version | {tpmVersion} |");
        if (tpm) sb.AppendLine($"| TPM enabled | {(tpmEnabled ? "Yes" : "No")} |");
        sb.AppendLine();

        if (secureBoot == 1)
        {
            sb.AppendLine("Secure Boot verifies the bootloader and kernel signature before Windows starts. With it on, a bootkit cannot load ahead of Defender - which is what makes the rest of the security stack meaningful, because every control above it assumes the kernel underneath is the real one.");
        }
        else if (secureBoot == 0)
        {
            sb.AppendLine("**Secure Boot is off.** Nothing verifies what loads before Windows does, so code running ahead of the kernel can disable or blind anything above it. This is also a prerequisite for HVCI and for Credential Guard to be meaningful.");
        }
        else
        {
            sb.AppendLine("Secure Boot state is not readable here. On a machine booted in legacy BIOS mode the key does not exist at all, which is itself an answer - Secure Boot requires UEFI.");
        }

        // A missing Secure Boot value is stored as -1 so the signal stays distinct from the
        // disabled value 0.
        sig["win:secureboot"] = secureBoot ?? -1;
        sig["win:tpm"] = tpm ? 1 : 0;

        string verdict = secureBoot switch
        {
            1 => $"Yes - Secure Boot is enabled, and a TPM {tpmVersion} is present.",
            0 => $"No - Secure Boot is disabled on {Subject(target)}.",
            _ => "I cannot read Secure Boot state here - the key is absent, which usually means the machine was booted in legacy BIOS mode rather than UEFI."
        };
        return (verdict, true);
    }

    // -- Uptime and last boot ----------------------------------------------------

    private static (string, bool) Uptime(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // Both values are filled on each path, from the local tick counter or from the remote WMI
        // boot time, and the rest of the method formats them the same way.
        DateTime boot;
        TimeSpan uptime;

        if (target == null)
        {
            // Environment.TickCount64 is this machine's counter only, so it is used for the local
            // host alone; a remote machine's last boot comes from WMI, or is reported as unreadable.
            uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
            // Boot time is back-calculated: a tick count of 3,888,000,000 ms is 45 days, so boot
            // is shown as 45 days before now and the 30-day warning below is chosen.
            boot = DateTime.Now - uptime;
        }
        else
        {
            DateTime? remote = RemoteLastBoot(target);
            // Returns before any signal is written, so a failed remote read leaves no
            // win:uptimedays entry.
            if (remote == null) return ReturnUptimeUnavailable(target, sb);
            boot = remote.Value;
            uptime = DateTime.Now - boot;
        }
        sig["win:uptimedays"] = uptime.TotalDays;

        sb.AppendLine("### Last restart");
        sb.AppendLine();
        sb.AppendLine($"{Cap(Subject(target))} last booted **{boot:yyyy-MM-dd HH:mm}** local time - " +
                      $"**{Describe(uptime)}** ago.");
        sb.AppendLine();
        // Thresholds pick one of three paragraphs: 30 days or more, then 7 days or more, otherwise
        // recent; exactly 7.0 days takes the middle message.
        if (uptime.TotalDays >= 30)
        {
            sb.AppendLine($"That is a long time. Monthly security updates almost always need a restart to take effect, so an uptime this long usually means patches are installed but not yet active - the machine reports itself as patched while still running the old kernel.");
        }
        else if (uptime.TotalDays >= 7)
        {
            sb.AppendLine("Long enough to be worth noting: if a pending restart is outstanding, any Defender platform or signature component waiting on it has not taken effect yet.");
        }
        else
        {
            sb.AppendLine("Recent enough that a pending update is unlikely to be sitting unapplied.");
        }
        sb.AppendLine();
        if (target == null)
        {
            sb.AppendLine("This is measured from the system tick counter, so it is the time since the kernel started. On a laptop with fast startup enabled a *shutdown* does not reset it - only a restart does, which is exactly why \"I turn it off every night\" and a 40-day uptime are not a contradiction.");
        }
        else
        {
            sb.AppendLine("This is taken from the last boot time the machine reports over WMI. Note that with fast startup enabled a *shutdown* does not reset it - only a restart does, which is why a nightly shutdown and a 40-day uptime are not a contradiction.");
        }

        return ($"{Cap(Subject(target))} last booted {boot:yyyy-MM-dd HH:mm} local time, {Describe(uptime)} ago.", true);
    }

    /// <summary>
    /// Writes the same heading as a successful read so the section still appears, and returns false
    /// to mark the uptime as unknown.
    /// </summary>
    private static (string, bool) ReturnUptimeUnavailable(string target, StringBuilder sb)
    {
        sb.AppendLine("### Last restart");
        sb.AppendLine();
        sb.AppendLine($"I could not read the last boot time for **{target}**. The tick counter that gives uptime is local to the process, so for another machine this comes from WMI, and that read did not succeed - most often because remote WMI (DCOM, TCP 135) is blocked or the account lacks rights on the target.");
        return ($"I could not read the last boot time for **{target}**, so I cannot tell you its uptime.", false);
    }

    /// <summary>
    /// Takes the first instance with a non-blank LastBootUpTime and converts it from the WMI
    /// datetime string to a DateTime; any exception, or no usable instance, gives null.
    /// </summary>
    private static DateTime? RemoteLastBoot(string target)
    {
        try
        {
            using var searcher = Searcher(target, @"root\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem");
            foreach (ManagementObject o in searcher.Get())
            {
                string value = o["LastBootUpTime"] as string;
                if (!string.IsNullOrWhiteSpace(value))
                    return ManagementDateTimeConverter.ToDateTime(value);
            }
        }
        catch
        {
        }
        return null;
    }

    // -- OS version --------------------------------------------------------------

    private static (string, bool) OsVersion(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // Every value is read through the same helpers, so on a remote target each one opens its
        // own remote registry connection and any single value can come back null independently.
        string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        string product = ReadString(target, key, "ProductName") ?? "Windows";
        string display = ReadString(target, key, "DisplayVersion"); // e.g. 24H2
        string build = ReadString(target, key, "CurrentBuild");
        int? ubr = ReadDword(target, key, "UBR");
        string edition = ReadString(target, key, "EditionID");
        // InstallDate holds Unix seconds; it is converted further down with FromUnixTimeSeconds
        // and shown as a local date.
        int? installed = ReadDword(target, key, "InstallDate");

        // ProductName still says "Windows 10" on Windows 11 because Microsoft never updated it -
        // build 22000 and later is Eleven.
        if (int.TryParse(build, out int buildNumber) && buildNumber >= 22000 && product.Contains("Windows 10"))
        {
            product = product.Replace("Windows 10", "Windows 11");
        }

        // Joins the build and update revision, for example CurrentBuild "26100" and UBR 2605 give
        // "26100.2605"; a missing UBR gives "26100.?".
        string full = build + "." + (ubr?.ToString() ?? "?");

        sb.AppendLine("### Windows version");
        sb.AppendLine();
        sb.AppendLine("| | |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| Product | {product} |");
        if (display != null) sb.AppendLine($"| Feature update | {display} |");
        if (edition != null) sb.AppendLine($"| Edition | {edition} |");
        sb.AppendLine($"| Build | **{full}** |");
        if (installed.HasValue)
            sb.AppendLine($"| Installed | {DateTimeOffset.FromUnixTimeSeconds(installed.Value).LocalDateTime:yyyy-MM-dd} |");
        // Architecture comes from the runtime of the process running this code, so it describes
        // only the local host and is skipped for a remote target.
        if (target == null) sb.AppendLine($"| Architecture | {RuntimeInformation.OSArchitecture} |");
        sb.AppendLine();
        sb.AppendLine("The number after the dot is the UBR - the monthly cumulative update revision. That is the part that moves on patch Tuesday, and the part worth comparing against the rest of the estate. The build before it only changes on a feature update.");

        // The signal is written only when the build string parses as an integer, so an unreadable
        // build leaves no win:build key.
        if (int.TryParse(build, out int b)) sig["win:build"] = b;

        return ($"{product}{(display != null ? " " + display : "")}{(edition != null ? " (" + edition + ")" : "")}, build {full}.", true);
    }

    // -- Disk space ----------------------------------------------------------------

    private static (string, bool) Disk(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // The drive list comes from the shared storage service for both scopes, and an empty list
        // returns before any heading is written.
        StorageHealth health = StorageHealthService.Get(target);
        if (health.Volumes.Count == 0)
            return ($"I could not read the drive list on {Subject(target)}.", false);

        sb.AppendLine("### Disk space");
        sb.AppendLine();
        sb.AppendLine("| Drive | Free | Total | Used |");
        sb.AppendLine("|---|---|---|---|");
        foreach (StorageVolume v in health.Volumes)
        {
            // Used percent is derived from free percent, so 23% free shows as 77% used; a volume
            // with no free figure shows 0% rather than a blank cell.
            double used = v.FreePercent.HasValue ? 100 - v.FreePercent.Value : 0;
            sb.AppendLine($"| {v.Letter} | {v.FreeDisplay} | {v.TotalDisplay} | {used:F0}% |");
        }
        sb.AppendLine();

        StorageVolume system = health.SystemVolume;
        // An unknown free percentage is taken as 100, so the signal and the sentences read as
        // plenty of space when the figure is missing; the severity switch below still follows
        // CapacitySeverity.
        double freePercent = system.FreePercent ?? 100;
        sig["win:sysfreepct"] = freePercent;

        switch (system.CapacitySeverity)
        {
            case StorageSeverity.Critical:
                sb.AppendLine($"**{system.Letter} has {system.FreeDisplay} free ({freePercent:F0}%), " +
                              "which is a security problem and not only an operational one.** Signature updates fail silently at low disk, scans are skipped, the event logs wrap far sooner than their configured retention, and crash dumps stop being written - so the evidence you would want after an incident is the first thing to disappear.");
                break;
            case StorageSeverity.Warning:
                sb.AppendLine($"{system.Letter} is down to {system.FreeDisplay} ({freePercent:F0}%). " +
                              "Not critical yet, but worth watching - a full disk degrades signature updates and log retention before it degrades anything a user would notice.");
                break;
            default:
                sb.AppendLine($"{system.Letter} has {system.FreeDisplay} free ({freePercent:F0}%), " +
                              "which is comfortable. Nothing here would interfere with signature updates, scanning or log retention.");
                break;
        }

        string judgement = system.CapacitySeverity switch
        {
            StorageSeverity.Critical => "and that is a problem",
            StorageSeverity.Warning => "which is getting tight but is not yet a problem",
            _ => "which is not a problem"
        };
        return ($"{system.Letter} has {system.FreeDisplay} free of {system.TotalDisplay} " +
                $"({freePercent:F0}%), {judgement}.", true);
    }

    // -- Memory pressure ---------------------------------------------------------

    private static (string, bool) Memory(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // For a remote target both the process list and the totals are read from that machine over WMI.
        var processes = TopProcesses(target);
        (long total, long free) = MemoryTotals(target);

        sb.AppendLine("### Memory");
        sb.AppendLine();

        // Both totals are in kilobytes and are multiplied by 1024 before formatting. A total of
        // 16,777,216 KB with 4,194,304 KB free gives 75% used, "16 GB" in total and "4.0 GB"
        // available.
        if (total > 0)
        {
            double usedPercent = 100.0 * (total - free) / total;
            sig["win:memusedpct"] = usedPercent;
            sb.AppendLine($"**{usedPercent:F0}% of {Gb(total * 1024)} in use**, {Gb(free * 1024)} available.");
            sb.AppendLine();
        }

        // The process table and the memory line are independent, so either can appear without the
        // other when one read fails.
        if (processes.Count > 0)
        {
            sb.AppendLine("| Process | Working set |");
            sb.AppendLine("|---|---|");
            foreach ((string name, long ws) in processes)
                sb.AppendLine($"| {name} | {Gb(ws)} |");
            sb.AppendLine();
        }

        sb.AppendLine("Working set is resident memory, summed across all instances of each process - which is why a browser with thirty tabs appears once rather than thirty times. It over-states usage slightly, because shared pages are counted against every process holding them.");
        sb.AppendLine();
        sb.AppendLine("Worth knowing from a security angle: `MsMpEng` (Defender's engine) appearing high is normal during a scan and is not a problem to be excluded away. Adding an exclusion to quieten it trades a temporary CPU and memory cost for a permanent blind spot.");

        // The headline takes the first process because TopProcesses returns the list sorted by
        // summed working set, largest first.
        string headline = processes.Count > 0
            ? $"{processes[0].Name} is using the most memory at {Gb(processes[0].WorkingSet)}"
            : "I could not enumerate processes";
        return (total > 0
            ? $"{headline}, out of {Gb(total * 1024)} total with {Gb(free * 1024)} available."
            : headline + ".", true);
    }

    // -- Services that stopped ----------------------------------------------------

    private static (string, bool) Services(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // A null list means the WMI read failed, while an empty list means every automatic service
        // is running; the two cases give different answers.
        var stopped = AutoNotRunning(target);

        sb.AppendLine("### Services set to automatic that are not running");
        sb.AppendLine();

        if (stopped == null)
        {
            sb.AppendLine($"I could not enumerate services on {Subject(target)}, so I cannot tell you whether any are stopped. This is a read failure, not a clean result.");
            return ("I could not read the service list, so I cannot tell you either way.", false);
        }

        if (stopped.Count == 0)
        {
            sb.AppendLine("Every service configured to start automatically is running.");
            return ("None - every service set to start automatically is running.", true);
        }

        // The count signal is written only when at least one service is stopped, so a clean read
        // leaves the key absent rather than zero.
        sig["win:autostopped"] = stopped.Count;

        // Splits on the exact service short name; Except then removes the security rows by tuple
        // value to leave the remainder.
        var security = stopped.Where(r => IsSecurityService(r.Name)).ToList();
        var other = stopped.Except(security).ToList();

        if (security.Count > 0)
        {
            sb.AppendLine("**Security services:**");
            sb.AppendLine();
            sb.AppendLine("| Service | Display name | State |");
            sb.AppendLine("|---|---|---|");
            foreach ((string name, string display, string state) in security)
                sb.AppendLine($"| **{name}** | {display} | {state} |");
            sb.AppendLine();
            sb.AppendLine("These matter more than the rest of the list: a security service set to start automatically and found stopped means " + Subject(target) + " is reporting a configuration it is not actually running.");
            sb.AppendLine();
        }

        if (other.Count > 0)
        {
            sb.AppendLine($"**Other services ({other.Count}):**");
            sb.AppendLine();
            sb.AppendLine("| Service | Display name | State |");
            sb.AppendLine("|---|---|---|");
            // Only the first 25 other services are listed in name order, and a trailing row gives
            // how many were left out; security services are always listed in full.
            foreach ((string name, string display, string state) in other.Take(25))
                sb.AppendLine($"| {name} | {display} | {state} |");
            if (other.Count > 25)
                sb.AppendLine($"| ... | {other.Count - 25} more | |");
            sb.AppendLine();
        }

        sb.AppendLine("Note that *Automatic (Delayed Start)* and trigger-started services legitimately sit stopped for long periods, so this list is a place to look rather than a list of faults. The security ones are the exception.");

        // The summary names at most three security services even when more are stopped.
        return (security.Count > 0
                    ? $"{stopped.Count} service(s) are set to automatic but not running, and {security.Count} of them " +
                      $"are security services: {string.Join(", ", security.Take(3).Select(s => s.Name))}."
                    : $"{stopped.Count} service(s) are set to automatic but not running. None of them are security services.",
                true);
    }

    // -- Join state ----------------------------------------------------------------

    private static (string, bool) JoinType(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // dsregcmd is the authoritative source, but it has to be run as the interactive user and
        // writes its own report file, so it is slow and awkward from a service process. The join
        // key and the WMI domain membership give the same answer directly, read from the target.
        bool aad = false;
        // Stays null unless a join entry exists and its first child key carries a string TenantId.
        string tenant = null;
        try
        {
            using RegistryKey root = target == null ? Registry.LocalMachine
                                                    : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, target);
            using RegistryKey join = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
            // Any child key under JoinInfo is taken as evidence of an Entra join; when several
            // exist only the first one returned supplies the tenant.
            string child = join?.GetSubKeyNames().FirstOrDefault();
            if (child != null)
            {
                aad = true;
                using RegistryKey k = join.OpenSubKey(child);
                tenant = k?.GetValue("TenantId") as string;
            }
        }
        catch
        {
        }

        (bool domain, string domainName) = DomainMembership(target);
        // A null name on a machine not reported as joined means the membership query failed.
        bool domainKnown = domain || domainName != null;

        // The four outcomes follow the two flags. A workgroup read returns (false, "") and counts
        // as known. A failed read returns (false, null) and becomes Unknown, so a read failure is
        // not shown as a workgroup.
        string type = (domain, aad) switch
        {
            (true, true) => "Hybrid Entra ID joined",
            (false, true) => "Entra ID joined",
            (true, false) => "On-premises Active Directory joined",
            _ => domainKnown ? "Workgroup (not joined)" : "Unknown (domain membership could not be read)"
        };

        sb.AppendLine("### Join state");
        sb.AppendLine();
        sb.AppendLine($"| | |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| Type | **{type}** |");
        if (!string.IsNullOrEmpty(domainName)) sb.AppendLine($"| Domain | {domainName} |");
        if (tenant != null) sb.AppendLine($"| Entra tenant | {tenant} |");
        sb.AppendLine();
        sb.AppendLine("This decides where policy comes from, and therefore where a fix has to be made to survive a rebuild:");
        sb.AppendLine();
        // The guidance test goes hybrid first, then Entra only, then domain only, then workgroup,
        // then unreadable, which matches the order of the type switch above.
        sb.AppendLine(type.StartsWith("Hybrid")
            ? "- Hybrid joined means **both** Group Policy and Intune can configure this device, and they can disagree. When a setting does not match what you configured, the usual cause is the other channel setting it too."
            : aad
                ? "- Entra joined means Intune is the policy authority. A setting made locally with PowerShell will not survive a rebuild and can be removed by anyone with local admin."
                : domain
                    ? "- Domain joined means Group Policy is the policy authority. Check the GPO before changing anything locally, or the next refresh will revert it."
                    : domainKnown
                        ? $"- Not joined, so there is no central policy authority. Everything on {Subject(target)} is configured locally, which means nothing here survives a reimage and anyone with local admin can change it."
                        : $"- I could not read the domain membership on {Subject(target)}, so I cannot tell you where its policy comes from.");

        // Both join signals are written as 0 when the reads failed, so the type text is the only
        // place that separates unknown from not joined.
        sig["win:aadjoined"] = aad ? 1 : 0;
        sig["win:domainjoined"] = domain ? 1 : 0;

        return ($"{Cap(Subject(target))} is **{type}**" +
                (!string.IsNullOrEmpty(domainName) ? $" (domain {domainName})" : "") +
                (tenant != null ? $", Entra tenant {tenant}" : "") + ".", true);
    }

    // -- Device drivers -----------------------------------------------------------

    private static (string, bool) Drivers(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // Win32_PnPEntity's ConfigManagerErrorCode is what Device Manager shows as the yellow
        // triangle. Code 48 and 52 are the ones that matter: a driver Windows has blocked.
        var problem = new List<(string name, int code)>();
        // The WHERE clause leaves only devices with a nonzero error code, so every row read here
        // is already a problem device.
        try
        {
            using var searcher = Searcher(target, @"root\CIMV2",
                "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            foreach (ManagementObject o in searcher.Get())
            {
                string name = o["Name"] as string ?? "(unnamed device)";
                // A missing code is converted to 0; such a row still counts in the total but gets
                // no description from ProblemCode.
                int code = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0, System.Globalization.CultureInfo.InvariantCulture);
                problem.Add((name, code));
            }
        }
        catch (Exception ex)
        {
            // Unlike most readers in this class, a query failure here keeps the exception message
            // and shows it in the section.
            sb.AppendLine("### Device drivers");
            sb.AppendLine();
            sb.AppendLine($"I could not query the device list: {ex.Message}");
            return ("I could not read the device list on " + Subject(target) + ".", false);
        }

        sb.AppendLine("### Device drivers reporting a problem");
        sb.AppendLine();
        sig["win:baddrivers"] = problem.Count;

        if (problem.Count == 0)
        {
            sb.AppendLine("No devices are reporting a Device Manager error code.");
            return ("No - every device is reporting a clean status in Device Manager.", true);
        }

        sb.AppendLine("| Device | Problem |");
        sb.AppendLine("|---|---|");
        // Only the first 20 devices are listed, in WMI return order, and a trailing row gives the
        // number left out; the code-28 and blocked counts below still use the full list.
        foreach ((string name, int code) in problem.Take(20))
            sb.AppendLine($"| {name} | {ProblemCode(code)} |");
        if (problem.Count > 20)
            sb.AppendLine($"| ... | {problem.Count - 20} more |");
        sb.AppendLine();

        // Code 28 is counted separately so the text can present those devices as uninstalled
        // drivers rather than failures.
        int noDriver = problem.Count(p => p.code == 28);
        if (noDriver > 0)
        {
            sb.AppendLine($"{noDriver} of these are code 28 - no driver installed. On a managed device " +
                          "that is usually a disconnected peripheral or a vendor component nobody ever installed, rather than a fault.");
        }

        // Codes 48 and 52 are grouped, and the distinct codes are joined with "/", so the text
        // reads "code 48/52" when both appear.
        var blocked = problem.Where(p => p.code is 48 or 52).ToList();
        if (blocked.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"**{blocked.Count} device(s) are blocked for signing reasons (code " +
                          $"{string.Join("/", blocked.Select(p => p.code).Distinct())}).** That is a security " +
                          "control acting, not a hardware fault - Windows refused to load a driver it could not verify. Worth checking against App Control and HVCI, both of which reject unsigned or incompatible kernel drivers.");
        }

        return ($"{problem.Count} device(s) are reporting a problem in Device Manager" +
                (blocked.Count > 0 ? $", including {blocked.Count} blocked for driver signing reasons" : "") + ".", true);
    }

    // -- Patch state ---------------------------------------------------------------

    private static (string, bool) Updates(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // LastUpdateTime may itself fall back to the hotfix list, so the hotfix WMI query can run
        // twice in one call.
        DateTime? last = LastUpdateTime(target);
        var hotfixes = RecentHotfixes(target);

        sb.AppendLine("### Patch state");
        sb.AppendLine();

        if (last != null)
        {
            DateTime l = last.Value;
            TimeSpan age = DateTime.Now - l;
            double days = age.TotalDays;
            // Patch age in days. At 40 days the 35-day branch is chosen and at 50 days the 45-day
            // branch; exactly 45.0 days still reads as just over a cycle.
            sig["win:patchage"] = days;
            sb.AppendLine($"Windows Update last completed an installation **{l:yyyy-MM-dd HH:mm}** " +
                          $"({(int)days} days ago).");
            sb.AppendLine();
            if (days > 45)
                sb.AppendLine("**That is more than one patch cycle.** Monthly cumulative updates carry the fixes for whatever was being exploited that month, so a machine this far behind is exposed to vulnerabilities that already have public exploit code.");
            else if (days > 35)
                sb.AppendLine("That is just over a cycle - worth checking whether this month's cumulative update has failed rather than simply not being offered yet.");
            else
                sb.AppendLine("That is within the normal monthly cycle.");
        }
        else
        {
            sb.AppendLine("I could not read the last successful update time from the registry.");
        }

        if (hotfixes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Most recently installed updates:");
            sb.AppendLine();
            sb.AppendLine("| Update | Installed |");
            sb.AppendLine("|---|---|");
            // Shows the raw InstalledOn text rather than the parsed date, so a date that would not
            // parse still appears in the table.
            foreach ((string id, string date, _) in hotfixes)
                sb.AppendLine($"| {id} | {date} |");
        }

        sb.AppendLine();
        sb.AppendLine("**What I cannot tell you:** which updates are *missing*. That requires a scan against Windows Update or WSUS, which is a network call I do not make. What I have here is what was installed and when - so I can tell you " +
                      Subject(target) +
                      " is behind, but not precisely what it is behind on. Intune or the Defender vulnerability management page is the authority for that.");

        // Both branches return true, because this section is still answered by stating that
        // missing updates cannot be listed even when no install time was read.
        return (last != null
                    ? $"Windows Update last installed something on {last.Value:yyyy-MM-dd}, {(int)(DateTime.Now - last.Value).TotalDays} days ago - though I cannot enumerate what is still missing, only what has been installed."
                    : "I cannot tell you which updates are missing - that needs a scan against Windows Update, which I do not perform. I can only see what has already been installed.",
                true);
    }

    // -- Overview ------------------------------------------------------------------

    /// <summary>
    /// Used when nothing in the question picks out a single facet: version, uptime, platform
    /// integrity, encryption and join state, one after another.
    /// </summary>
    private static string Overview(string target, StringBuilder sb, Dictionary<string, double> sig)
    {
        // Runs five topic methods in a fixed order into the same buffer and signals and discards
        // their summaries; each one writes its own heading, so blank lines are enough between
        // them.
        OsVersion(target, sb, sig);
        sb.AppendLine();
        Uptime(target, sb, sig);
        sb.AppendLine();
        SecureBootAndTpm(target, sb, sig);
        sb.AppendLine();
        Encryption(target, sb, sig);
        sb.AppendLine();
        JoinType(target, sb, sig);

        return $"Here are the Windows platform facts for {Subject(target)} - version, uptime, platform integrity, encryption and join state.";
    }

    // -- Readers -------------------------------------------------------------------

    private static bool TpmPresent(string target, out string version, out bool enabled)
    {
        // The defaults are what a caller sees when neither WMI nor the registry shows a TPM.
        version = "unknown";
        enabled = false;

        try
        {
            using var searcher = Searcher(target, @"root\CIMV2\Security\MicrosoftTpm",
                "SELECT IsEnabled_InitialValue, SpecVersion FROM Win32_Tpm");
            foreach (ManagementObject o in searcher.Get())
            {
                enabled = Convert.ToBoolean(o["IsEnabled_InitialValue"] ?? false, System.Globalization.CultureInfo.InvariantCulture);
                string v = o["SpecVersion"] as string;
                if (!string.IsNullOrWhiteSpace(v))
                {
                    // SpecVersion comes back as "2.0, 0, 1.38" - the 2.0 is the one that matters.
                    version = v.Split(',')[0].Trim();
                }
                // Returns on the first Win32_Tpm instance. When the query succeeds but returns no
                // instance, control falls through to the registry fallback, just as it does after
                // an exception.
                return true;
            }
        }
        catch
        {
            // The WMI class is absent when there is no TPM at all; fall through to the driver key.
        }

        // Where WMI is unavailable, the TPM service registry entry exists on every install, so
        // presence is taken only from a recorded SpecVersion. Start = 0 means it loads at boot.
        int? start = ReadDword(target, @"SYSTEM\CurrentControlSet\Services\TPM", "Start");
        // The registry path is used only when both the service Start value and a SpecVersion
        // string can be read.
        string spec = ReadString(target, @"SOFTWARE\Microsoft\Tpm", "SpecVersion");
        if (start != null && spec != null)
        {
            enabled = start <= 3;
            version = spec.Split(',')[0].Trim();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Local processes come from the Process API and remote ones from Win32_Process; both paths
    /// feed the same grouping so the table looks the same in either scope.
    /// </summary>
    private static List<(string Name, long WorkingSet)> TopProcesses(string target)
    {
        var list = new List<(string Name, long WorkingSet)>();
        try
        {
            if (target == null)
            {
                list = Process.GetProcesses().Select(ProcessWorkingSet).Where(x => x.WorkingSet > 0).ToList();
            }
            else
            {
                using var searcher = Searcher(target, @"root\cimv2", "SELECT Name, WorkingSetSize FROM Win32_Process");
                foreach (ManagementObject o in searcher.Get())
                {
                    string name = o["Name"] as string ?? "?";
                    // WMI process names carry ".exe" while Process.ProcessName does not, so
                    // stripping it keeps the names and grouping the same across both scopes.
                    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        name = name.Substring(0, name.Length - 4);
                    long ws = Convert.ToInt64(o["WorkingSetSize"] ?? 0L, System.Globalization.CultureInfo.InvariantCulture);
                    if (ws > 0)
                        list.Add((name, ws));
                }
            }
        }
        catch
        {
        }

        // Groups by name case-insensitively and sums working sets, then keeps the eight largest.
        // Three chrome instances at 300, 200 and 100 MB become one 600 MB row. On the remote path,
        // rows read before a failure are still kept.
        return list
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.Key, WorkingSet: g.Sum(x => x.WorkingSet)))
            .OrderByDescending(x => x.WorkingSet)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Reading WorkingSet64 can throw for a process that has exited or cannot be accessed; a 0 is
    /// returned instead, and TopProcesses drops it through its greater-than-zero filter.
    /// </summary>
    private static (string Name, long WorkingSet) ProcessWorkingSet(Process p)
    {
        try
        {
            return (p.ProcessName, p.WorkingSet64);
        }
        catch
        {
            return (p.ProcessName, 0L);
        }
    }

    /// <summary>
    /// Values are in kilobytes as WMI reports them; the first instance is returned, and (0, 0)
    /// signals a failed read, which Memory checks with total greater than zero.
    /// </summary>
    private static (long Total, long Free) MemoryTotals(string target)
    {
        try
        {
            using var searcher = Searcher(target, @"root\cimv2", "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (ManagementObject o in searcher.Get())
            {
                return (Convert.ToInt64(o["TotalVisibleMemorySize"] ?? 0L, System.Globalization.CultureInfo.InvariantCulture),
                        Convert.ToInt64(o["FreePhysicalMemory"] ?? 0L, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        catch
        {
        }
        return (0L, 0L);
    }

    /// <summary>
    /// The three outcomes carry meaning for JoinType: (true, name) when joined, (false, "") for a
    /// successful workgroup read, and (false, null) when the query failed or returned nothing.
    /// </summary>
    private static (bool Joined, string Domain) DomainMembership(string target)
    {
        try
        {
            using var searcher = Searcher(target, @"root\cimv2", "SELECT PartOfDomain, Domain FROM Win32_ComputerSystem");
            foreach (ManagementObject o in searcher.Get())
            {
                bool joined = Convert.ToBoolean(o["PartOfDomain"] ?? false, System.Globalization.CultureInfo.InvariantCulture);
                // The domain name is returned only when joined, because for a workgroup machine
                // the Domain property holds the workgroup name; a workgroup read gives an empty name.
                return (joined, joined ? o["Domain"] as string : string.Empty);
            }
        }
        catch
        {
        }
        return (false, null);
    }

    /// <summary>
    /// The WMI filter keeps only services whose start mode is Auto, and rows in any state other
    /// than Running are collected, including Unknown when State is missing.
    /// </summary>
    private static List<(string Name, string DisplayName, string State)> AutoNotRunning(string target)
    {
        var list = new List<(string Name, string DisplayName, string State)>();
        try
        {
            using var searcher = Searcher(target, @"root\cimv2", "SELECT Name, DisplayName, State, StartMode FROM Win32_Service WHERE StartMode = 'Auto'");
            foreach (ManagementObject o in searcher.Get())
            {
                string state = o["State"] as string ?? "Unknown";
                if (!state.Equals("Running", StringComparison.OrdinalIgnoreCase))
                    list.Add((o["Name"] as string ?? "?", o["DisplayName"] as string ?? "", state));
            }
        }
        catch
        {
            // Returning null instead of the partial list lets Services report a read failure
            // rather than a misleadingly short list.
            return null;
        }
        // Sorted by short name case-insensitively, so the tables and the three names in the
        // summary come out in a stable order.
        return list.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Matches the exact service short name with case-sensitive comparison; any name not in this
    /// set goes to the other-services table.
    /// </summary>
    private static bool IsSecurityService(string name)
    {
        switch (name)
        {
            case "WinDefend":
            case "Sense":
            case "SecurityHealthService":
            case "wscsvc":
            case "mpssvc":
            case "WdNisSvc":
            case "EventLog":
            case "AppIDSvc":
            case "CryptSvc":
            case "BFE":
            case "SgrmBroker":
                return true;
            default:
                return false;
        }
    }

    private static DateTime? LastUpdateTime(string target)
    {
        // Read from the registry, and the result is null when the key or value is missing or
        // cannot be reached.
        string value = ReadString(target, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install", "LastSuccessTime");
        // The stored text is parsed as UTC and then converted to local time, so it can be compared
        // with DateTime.Now in Updates.
        if (value != null && DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsed))
        {
            return parsed.ToLocalTime();
        }
        // Without a registry time, the newest hotfix date is used; an empty hotfix list gives the
        // default tuple, whose Installed is null.
        return RecentHotfixes(target).FirstOrDefault().Installed;
    }

    /// <summary>
    /// Reads every QuickFixEngineering row and returns the five newest by parsed install date; a
    /// failed query gives an empty list.
    /// </summary>
    private static List<(string Id, string Date, DateTime? Installed)> RecentHotfixes(string target)
    {
        var list = new List<(string Id, string Date, DateTime? Installed)>();
        try
        {
            using var searcher = Searcher(target, @"root\cimv2", "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering");
            foreach (ManagementObject o in searcher.Get())
            {
                string date = o["InstalledOn"] as string ?? "";
                DateTime? installed = DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime d) ? d : null;
                list.Add((o["HotFixID"] as string ?? "?", date, installed));
            }
        }
        catch
        {
        }
        // Rows whose date does not parse sort as DateTime.MinValue, which puts them after every
        // dated row.
        return list.OrderByDescending(x => x.Installed ?? DateTime.MinValue).Take(5).ToList();
    }

    private static List<DriveInfo> SafeDrives(string target)
    {
        if (target != null)
            return new List<DriveInfo>();

        try
        {
            return DriveInfo.GetDrives().Where(d =>
            {
                try
                {
                    return d.IsReady && d.DriveType == DriveType.Fixed && d.TotalSize > 0;
                }
                catch
                {
                    return false;
                }
            }).ToList();
        }
        catch
        {
            return new List<DriveInfo>();
        }
    }

    /// <summary>
    /// Returns the value only when it is stored as a string; a missing key, another value type or
    /// any exception gives null.
    /// </summary>
    private static string ReadString(string target, string key, string name)
    {
        try
        {
            RegistryKey root = target == null ? Registry.LocalMachine
                                              : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, target);
            try
            {
                using RegistryKey k = root.OpenSubKey(key);
                return k?.GetValue(name) as string;
            }
            finally
            {
                // Only a remote base key is disposed; the local Registry.LocalMachine is a shared
                // static and stays open.
                if (target != null) root.Dispose();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The same open-and-dispose pattern as ReadString, with the result narrowed to integer values.
    /// </summary>
    private static int? ReadDword(string target, string key, string name)
    {
        try
        {
            RegistryKey root = target == null ? Registry.LocalMachine
                                              : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, target);
            try
            {
                using RegistryKey k = root.OpenSubKey(key);
                // A REG_DWORD comes back boxed as int, so this pattern returns its value; strings,
                // QWORDs and missing values all give null.
                return k?.GetValue(name) is int value ? value : null;
            }
            finally
            {
                if (target != null) root.Dispose();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses binary units and three formats: 12 GiB prints "12 GB", 5 GiB prints "5.0 GB", and 512
    /// MiB falls below 1 GB and prints "512 MB".
    /// </summary>
    private static string Gb(long bytes)
    {
        double gb = bytes / 1024d / 1024d / 1024d;
        if (gb >= 10) return $"{gb:F0} GB";
        if (gb >= 1) return $"{gb:F1} GB";
        return $"{bytes / 1024d / 1024d:F0} MB";
    }

    /// <summary>
    /// Picks the coarsest unit that reads naturally: 2.5 days gives "2 days, 12 hours", 3 hours 20
    /// minutes gives "3 hours", and 90 minutes stays "90 minutes" because it is under 2 hours.
    /// </summary>
    private static string Describe(TimeSpan t)
    {
        if (t.TotalDays >= 2) return $"{(int)t.TotalDays} days, {t.Hours} hours";
        if (t.TotalHours >= 2) return $"{(int)t.TotalHours} hours";
        return $"{(int)t.TotalMinutes} minutes";
    }

    /// <summary>
    /// Known codes get a short description, 48 and 52 in bold because they mean a blocked driver,
    /// and any other code is shown as the bare number.
    /// </summary>
    private static string ProblemCode(int code)
    {
        return code switch
        {
            1 => "1 - not configured correctly",
            3 => "3 - driver may be corrupted, or the system is low on memory",
            10 => "10 - cannot start",
            12 => "12 - not enough free resources",
            14 => "14 - needs a restart",
            18 => "18 - drivers need reinstalling",
            19 => "19 - registry configuration is damaged",
            22 => "22 - disabled",
            24 => "24 - not present, not working properly, or missing drivers",
            28 => "28 - no driver installed",
            31 => "31 - Windows cannot load the required drivers",
            37 => "37 - driver returned a failure from DriverEntry",
            39 => "39 - driver is corrupted or missing",
            43 => "43 - stopped by the driver reporting a problem",
            45 => "45 - not currently connected",
            48 => "48 - **blocked: the driver is known to have problems**",
            52 => "52 - **blocked: the driver signature could not be verified**",
            _ => $"{code}"
        };
    }
}
