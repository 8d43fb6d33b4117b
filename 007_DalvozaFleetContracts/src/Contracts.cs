namespace Dalvoza.Fleet.Contracts;

// ---- 1.0d security-model contracts -------------------------------------
//
// Wire DTOs shared with the agent. There is NO behavior here, by design:
// the agent keeps its own copies of the vocabularies (different
// assemblies, no project reference) and `DevicePolicy.Evaluate` encodes
// identical rules independently. Do NOT add logic to these records.

/// <summary>
/// Device-reported kernel security controls and their decisive power for
/// the fleet answer "How is the PC inside the PC secured?"
///
/// <para>All vocabularies are device-reported. Values are forwarded
/// VERBATIM — the server never re-interprets them, and unknown or empty
/// values SHOULD carry no risk penalty. Stale posture is disclosed; a
/// device that stops reporting ages out rather than keeping an old good
/// answer.</para>
/// </summary>
public sealed record KernelControls
{
    /// <summary>Secure Boot enabled, when the device could determine it.</summary>
    public bool? SecureBoot { get; init; }

    /// <summary>TPM present and ready, when determinable.</summary>
    public bool? TpmReady { get; init; }

    /// <summary>TPM specification version as reported, when determinable.</summary>
    public string? TpmVersion { get; init; }

    /// <summary>Virtualization-based Security running, when determinable.</summary>
    public bool? VbsRunning { get; init; }

    /// <summary>Hypervisor-protected Code Integrity running, when determinable.</summary>
    public bool? HvciRunning { get; init; }

    /// <summary>Credential Guard running, when determinable.</summary>
    public bool? CredentialGuardRunning { get; init; }

    /// <summary>
    /// Device-reported kernel code-integrity posture, forwarded verbatim.
    /// Observed vocabularies include "DeviceGuardEnforced" and "Enabled",
    /// but both are forwarded as the device reports them.
    /// </summary>
    public string? KernelCodeIntegrity { get; init; }

    /// <summary>
    /// Microsoft's vulnerable-driver blocklist enabled, when determinable.
    /// </summary>
    public bool? VulnerableDriverBlocklist { get; init; }
}

/// <summary>
/// One loaded kernel driver from the device's kernel module inventory.
/// </summary>
public sealed record KernelDriver
{
    /// <summary>Driver module name as reported by the kernel, e.g. "capcom.sys".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Full on-disk path of the module image, when resolvable.</summary>
    public string? Path { get; init; }

    /// <summary>SHA-256 of the module image, when resolvable.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Embedded file version of the module image, when known.</summary>
    public string? FileVersion { get; init; }

    /// <summary>Embedded company name of the module image, when known.</summary>
    public string? Company { get; init; }

    /// <summary>
    /// Signature vocabulary as reported: "TrustedPublisher", "Unsigned",
    /// or "Unknown".
    /// </summary>
    public string Signature { get; init; } = "Unknown";

    /// <summary>
    /// Where the signature verdict came from when the app enriched it,
    /// e.g. "OsCertChain" or "KnownVulnerable". Optional — older agents
    /// do not send it, and absence is not risk.
    /// </summary>
    public string? SignatureSource { get; init; }

    /// <summary>Signing publisher name as reported, when known.</summary>
    public string? Publisher { get; init; }

    /// <summary>
    /// Whether the signature root is the Microsoft root program, when
    /// determinable from the device cert store.
    /// </summary>
    public bool IsMicrosoft { get; init; }

    /// <summary>
    /// Whether the certificate root is present in the device Root
    /// certificate store, when determinable.
    /// </summary>
    public bool? RootInStore { get; init; }

    /// <summary>Driver installation/first-load time, when the device reports it.</summary>
    public DateTimeOffset? InstalledUtc { get; init; }
}

/// <summary>
/// Device-reported kernel and driver assurance posture. Unavailable data
/// is disclosed, never turned into penalties by the server.
/// </summary>
public sealed record KernelAssuranceResult
{
    /// <summary>Bounded device-side driver inventory cap per POST.</summary>
    public const int MaxDrivers = 500;

    /// <summary>
    /// False when the device could not produce kernel posture (e.g. ESET
    /// tamper protection blocks driver-store reads). Disclosed, not
    /// penalized.
    /// </summary>
    public bool Available { get; init; }

    /// <summary>Kernel security controls.</summary>
    public KernelControls Controls { get; init; } = new();

    /// <summary>
    /// Bounded inventory of loaded kernel drivers — at most
    /// <see cref="MaxDrivers"/> per POST.
    /// </summary>
    public IReadOnlyList<KernelDriver> Drivers { get; init; } = [];

    /// <summary>
    /// Total driver count on the device at collection time, even when
    /// <see cref="Drivers"/> is bounded.
    /// </summary>
    public int Found { get; init; }

    /// <summary>True when <see cref="Drivers"/> was cut to the bound.</summary>
    public bool Truncated { get; init; }
}

/// <summary>One retained device assessment finding contributed by the kernel law.</summary>
public sealed class KernelDeduction
{
    /// <summary>Signed deduction points, negative or zero.</summary>
    public int Points { get; init; }

    /// <summary>Short finding title.</summary>
    public string Finding { get; init; } = string.Empty;

    /// <summary>
    /// Observed evidence string from the device posture (e.g. driver
    /// directory path). Never <c>null</c> — a present deduction names
    /// what was seen.
    /// </summary>
    public string Evidence { get; init; } = string.Empty;

    /// <summary>Why this deduction applies.</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>Concrete remediation guidance.</summary>
    public string Recommendation { get; init; } = string.Empty;

    /// <summary>Severity vocabulary shared with policy: "High"/"Medium"/"Low".</summary>
    public string Severity { get; init; } = "Medium";
}

/// <summary>
/// One kernel driver as the FleetKernelLaw deduces over — folded with
/// its agent-emitted deltas. The law reads only this; it never parses
/// posture JSON.
/// </summary>
public sealed class FleetKernelDriver
{
    /// <summary>
    /// SHA-256 of the module image. Blocklist / novel-driver lookup key.
    /// <c>null</c> when the agent could not hash the image.
    /// </summary>
    public string? Sha256 { get; init; }

    /// <summary>Module name as the device reported it, e.g. "capcom.sys".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Full on-disk path of the module image. The shadow-driver and
    /// masquerade heuristics run over this; <c>null</c> or empty stops
    /// the heuristic, never the Critical-on-blocklist-hit path.
    /// </summary>
    public string? Path { get; init; } = string.Empty;

    /// <summary>Embedded file version of the module image. Informational.</summary>
    public string? FileVersion { get; init; }

    /// <summary>
    /// Signing publisher name as the device reported it. Informational
    /// (dossier text) — <c>IsMicrosoft</c> / <c>RootInStore</c> are the
    /// decision inputs.
    /// </summary>
    public string? Publisher { get; init; }

    /// <summary>
    /// Whether the signature chain terminates at the Microsoft root
    /// program, when determinable. Load-bearing for the LOLDrivers
    /// allowed-list decision.
    /// </summary>
    public bool IsMicrosoft { get; init; }

    /// <summary>
    /// Whether the certificate root is in the device Root store, when
    /// determinable. Load-bearing for the allowed-list root-store gate;
    /// <c>null</c> (unknown) fails closed when the project requires it.
    /// </summary>
    public bool? RootInStore { get; init; }

    /// <summary>
    /// Signature vocabulary as the device reported it:
    /// "TrustedPublisher", "Unsigned", or "Unknown". Wire-compatible
    /// with the posture vocabulary.
    /// </summary>
    public string Signature { get; init; } = "Unknown";

    /// <summary>
    /// Driver installation / first-load time, when the agent reported it
    /// and the upsert persisted it. A later snapshot only backfills a
    /// null here — it never overwrites a known install time, so the
    /// shadow-driver window does not reset on every later report.
    /// </summary>
    public DateTimeOffset? InstalledUtc { get; init; }

    /// <summary>
    /// Server stamp: the moment this device was first observed carrying
    /// this (hash, name) driver. Drives the shadow-driver window.
    /// Forwarded by backend `KernelFleetStore.ListKernel` /
    /// `GetKernel`.
    /// </summary>
    public DateTimeOffset FirstSeenUtc { get; init; }

    /// <summary>
    /// Server stamp reconciled from the device's most recent reported
    /// snapshot: true while the module is still loaded, false once an
    /// agent's <c>DriverUnloaded</c> delta has flipped it. Drives the
    /// "present" evidence tag and gates the loaded-driver path heuristics.
    /// Forwarded by backend `KernelFleetStore.ListKernel` /
    /// `GetKernel`.
    /// </summary>
    public bool Present { get; init; }

    /// <summary>
    /// One of seven server-computed indicators drawn from agent-emitted
    /// deltas:
    /// <list type="bullet">
    /// <item><description><c>VulnerableKernelDriver</c> — hash on the blocklist.</description></item>
    /// <item><description><c>NovelKernelDriver</c> — hash not on any baseline or vendored list.</description></item>
    /// <item><description><c>ShadowDriver</c> — first observed outside the install-shadow window.</description></item>
    /// <item><description><c>RiskyControl</c> — the driver class is a known attack surface (network filter, mini-filter, proxy, etc.).</description></item>
    /// <item><description><c>DriverSigningChange</c> — the signature class flipped from what the device reported previously.</description></item>
    /// <item><description><c>ImageHijack</c> — an Image File Execution Options <c>Debugger</c> value redirects a module.</description></item>
    /// <item><description><c>BootExecuteChange</c> — the Session Manager <c>BootExecute</c> list changed.</description></item>
    /// </list>
    /// Forwarded by backend `KernelFleetStore.ListKernel` /
    /// `GetKernel`.
    /// </summary>
    public string? Indicator { get; init; }
}

/// <summary>
/// Latest kernel snapshot of one device, deduced server-side and returned to
/// Almanac for fleet-wide kernel review. Wire-compatible with the record the
/// backend returns from GET /api/api/v1/fleet/kernel.
/// </summary>
public sealed class FleetDeviceKernel
{
    /// <summary>
    /// Device identity, shared with the summary rows.
    /// </summary>
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public KernelControls Controls { get; init; } = new();
    /// <summary>
    /// Findings that make up Score. It is empty when nothing was deducted.
    /// </summary>
    public IReadOnlyList<KernelDeduction> Deductions { get; init; } = [];
    public IReadOnlyList<FleetKernelDriver> Drivers { get; init; } = [];
    /// <summary>
    /// Score after deductions. Each KernelDeduction.Points is zero or negative.
    /// </summary>
    public int Score { get; init; }
    /// <summary>
    /// Time of the snapshot these results came from, which lets stale posture show.
    /// </summary>
    public DateTimeOffset ReportedUtc { get; init; }
}

/// <summary>One row in the fleet-wide kernel summary list.</summary>
public sealed class FleetKernelSummary
{
    /// <summary>
    /// Same identity as FleetDeviceKernel.AgentId, so a row can fetch its detail.
    /// </summary>
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public int Score { get; init; }
    /// <summary>
    /// Null when the device has no deductions.
    /// </summary>
    public string? TopFinding { get; init; }
    /// <summary>
    /// Number of deductions behind Score. Zero goes with a null TopFinding.
    /// </summary>
    public int DeductionCount { get; init; }
    public DateTimeOffset ReportedUtc { get; init; }
}

/// <summary>Paged fleet-wide kernel summary (the old 200-device ceiling is gone).</summary>
public sealed class FleetKernelList
{
    /// <summary>
    /// Only the current page. Healthy, Review and Weak count the whole filtered set.
    /// </summary>
    public IReadOnlyList<FleetKernelSummary> Devices { get; init; } = [];
    /// <summary>
    /// True when more filtered devices follow after Skip plus this page's count.
    /// </summary>
    public bool HasMore { get; init; }
    /// <summary>
    /// Offset of this page into the filtered set. Send Skip plus Devices.Count to get the next
    /// page.
    /// </summary>
    public int Skip { get; init; }
    /// <summary>Devices matching the active filters, before the page.</summary>
    public int Total { get; init; }
    /// <summary>Counts over that filtered set, not just this page.</summary>
    public int Healthy { get; init; }
    /// <summary>
    /// Filtered devices in the middle score band, counted across all pages.
    /// </summary>
    public int Review { get; init; }
    /// <summary>
    /// Filtered devices in the lowest score band, counted across all pages.
    /// </summary>
    public int Weak { get; init; }
    /// <summary>
    /// Mean score over the filtered set, as a whole number.
    /// </summary>
    public int AverageScore { get; init; }
}
