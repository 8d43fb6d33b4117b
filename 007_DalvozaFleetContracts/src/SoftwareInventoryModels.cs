namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Response from <see cref="FleetConstants.InstalledApplicationsCommand"/> — installed-app
/// inventory (v3.9 F1), produced by the one-shot remote probe: the registry Uninstall keys +
/// the Store/MSIX fan-out, deduplicated and name-sorted.
/// </summary>
public sealed record InstalledApplicationsResult
{
    /// <summary>
    /// Hard cap on <see cref="Applications"/>. A developer box's union (registry + every
    /// per-user MSIX profile) is typically 80–120 rows; 400 covers that without risking the
    /// ~2 MB command-output cap on a server with thousands of headless service accounts.
    /// </summary>
    public const int MaxEntries = 400;

    /// <summary>
    /// False when the probe itself could not run (e.g. PowerShell missing from PATH, or a
    /// pre-v3.9 agent that predates this command). The host renders an explicit sentence
    /// rather than an empty table for this case — "we couldn't ask" is not "nothing's installed".
    /// </summary>
    public bool Available { get; init; }

    /// <summary>
    /// Real count before <see cref="MaxEntries"/> clipped the list. Only meaningful when
    /// <see cref="Truncated"/> — otherwise it mirrors <c>Applications.Count</c> after the
    /// host's defensive clamp.
    /// </summary>
    public int Total { get; init; }

    /// <summary>True when the probe found more than <see cref="MaxEntries"/> rows.</summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a result built without a list, such as an unavailable probe,
    /// still exposes zero rows rather than null. The list holds at most MaxEntries rows,
    /// deduplicated and sorted by name; when Truncated is set, Total is the larger, real count.
    /// </summary>
    public IReadOnlyList<InstalledApplicationEntry> Applications { get; init; } =
        Array.Empty<InstalledApplicationEntry>();
}

/// <summary>
/// One installed application (v3.9 F1).
/// </summary>
public sealed record InstalledApplicationEntry
{
    /// <summary>
    /// Required because the inventory is sorted and deduplicated by name; a row without a name has
    /// no place in that order.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Null when the source reports no publisher. The host must handle a missing value rather than
    /// expect an empty string.
    /// </summary>
    public string? Publisher { get; init; }

    /// <summary>
    /// Kept as a string because registry and MSIX sources report versions in differing formats, and
    /// the value may be null.
    /// </summary>
    public string? Version { get; init; }

    /// <summary><c>"Machine"</c> or <c>"User:&lt;SID&gt;"</c>.</summary>
    public string? Scope { get; init; } = "Machine";

    /// <summary><c>"Msi"</c>, <c>"Exe"</c> or <c>"Msix"</c>.</summary>
    public string? Source { get; init; } = "Exe";

    /// <summary><c>x64</c> / <c>arm64</c> / <c>x86</c>, or null when not reported.</summary>
    public string? Architecture { get; init; }

    /// <summary>MSI GUID (braces INCLUDED) — the feed's identity key; null for EXE/MSIX.</summary>
    public string? ProductCode { get; init; }

    /// <summary>
    /// MSIX only — the family (<c>Name_hash</c>) key <c>winget upgrade --fix-package-family-name</c>
    /// matches on (v3.9 F3); null for Msi/Exe. (v3.9.1.2 F3 — the inventory now deduplicates
    /// per-user MSIX by family when building a patch, so this no longer means one row per
    /// profile; the upgrade the agent runs is still per-user, and so is the optimistic
    /// patch-state the host applies.)
    /// </summary>
    public string? PackageFamilyName { get; init; }
}

/// <summary>
/// Response from <see cref="FleetConstants.AppControlEventsCommand"/> (v3.9 Transparency 2): the
/// machine's own App Control policy activity over a <see cref="WindowDays"/> lookback, already
/// correlated across the three channels it fires on, and de-duplicated client-side — the raw
/// stream is bursty (one blocked run can land as ships + blocked + failed-to-load inside the
/// same second) and the host must not inherit that noise.
/// </summary>
public sealed record AppControlEventsResult
{
    /// <summary>
    /// Hard cap on <see cref="Groups"/> (v3.9 Transparency 2) — on the wire and in the host's
    /// persisted cache. Deliberately smaller than <see cref="InstalledApplicationsResult.MaxEntries"/>
    /// (400): event rows are larger and the value is per-machine telemetry, not a list the
    /// operator browses exhaustively. The probe sends this plus one spare row so
    /// <see cref="Truncated"/> is knowable without a separate count query.
    /// </summary>
    public const int MaxGroups = 250;

    /// <summary>How far back the probe looks, in days.</summary>
    public const int WindowDays = 2;

    /// <summary>False when the event log could not be read at all (channel absent / access denied).</summary>
    public bool Available { get; init; }

    /// <summary>Start of the probed window, in UTC.</summary>
    public DateTimeOffset WindowStartUtc { get; init; }

    /// <summary>Raw events examined before correlation and de-duplication; 0 when nothing was read.</summary>
    public int EventsRead { get; init; }

    /// <summary>True when <see cref="Groups"/> was clipped at <see cref="MaxGroups"/>.</summary>
    public bool Truncated { get; init; }

    /// <summary>Newest group first (<see cref="AppControlEventGroup.LastSeenUtc"/> descending).</summary>
    public IReadOnlyList<AppControlEventGroup> Groups { get; init; } = Array.Empty<AppControlEventGroup>();
}

/// <summary>
/// One logical App Control event. Correlated events merge every field the channels report, so an
/// Intune audit line, an MDE identifier line and a code-integrity verdict all land in one group —
/// each contributes whatever it carries.
///
/// Every field is cooked identity/meta *on the wire and in the host's persisted cache* (v3.9
/// AppControlAudit Q16/Q18) — the queried-file identity (name, path, <c>FileName</c>,
/// Issuer/PublisherTbsHash, Authenticode SHA256), signer Subject DNs, policy GUIDs/names and the
/// per-device Intune <c>Id</c> are exactly what a leaked <c>fleet.db</c> or log line must not
/// arrive with, and they ride the <c>as-meta:…/as-cached:…</c> seam (PR 46) rather than the
/// payload chain. The *cleartext* <c>Sha256</c> above is the x31 carve-out: the inventory
/// already displays it for every program, so withholding it from the Applocker page's unknown
/// hash would have no information-security upside.
/// </summary>
public sealed record AppControlEventGroup
{
    /// <summary>Local calendar day *of the first event* (the event's own timestamp when present,
    /// else its record ID) in the probed lookback window: <c>yyyy-MM-dd</c>.</summary>
    public required string Day { get; init; }

    /// <summary>
    /// <c>"Blocked"</c> (an active block or its App Identity audit twin) or
    /// <c>"AttackSurfaceReduction"</c> (the same Microsoft Defender ASR rule showed up in
    /// audit mode rather than actively blocking). (v3.9.1 CA8 F10: re-derived by the probe from the
    /// final merged state — an <c>AuditBlock</c> that is the identity twin of a same-run
    /// <c>Block</c> is filtered out before this is set, so a run never reads as both Blocked
    /// and Audited on the same row.)
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// <c>"MDE"</c>, <c>"Intune"</c>, <c>"Both"</c>, <c>"CodeIntegrity"</c>, or a
    /// combination ending in <c>CodeIntegrity</c> — the kernel verdict is merged into the same
    /// (file, second) group whenever it lands within this two-second window, so an Applocker
    /// block still reads as one group (v3.9.1).
    /// </summary>
    public required string Channel { get; init; }

    /// <summary>
    /// Identity of the queried file and therefore redaction-seam meta, never cleartext in the
    /// cache. It may be null when the contributing channel does not carry it.
    /// </summary>
    public string? FileName { get; init; }

    /// <summary>
    /// Redaction-seam meta like FileName. It is set only when one of the merged channels reports a
    /// path.
    /// </summary>
    public string? Path { get; init; }

    /// <summary>
    /// Cleartext SHA-256 of the blocked file (v3.9.1) — the program's own content identity.
    /// Lowercase hex; the agent upper-cases it before comparing against the inventory so the
    /// comparison is case-insensitive. (x31 carve-out: the cleartext hash is deliberately NOT in
    /// the RedactCodec seam above — the inventory the UI already renders names the same program
    /// with the same hash in cleartext, so withholding it from this page would protect nothing.)
    /// </summary>
    public string? Sha256 { get; init; }

    /// <summary>Signer Subject DN — Intune events for MSIX/appx blocks only. Redaction-seam meta.</summary>
    public string? Publisher { get; init; }

    /// <summary>Issuer of the *queried* file's own signature (v3.9.1) — the CA that issued it.
    /// Redaction-seam meta: doubles as the MDE installation-key attribution when the kernel
    /// line supplies it.</summary>
    public string? Issuer { get; init; }

    /// <summary>SHA-256 TBS hash of <see cref="Issuer"/> (v3.9.1) — stable across certificate
    /// renewals, so this is what correlates the same CA across devices.</summary>
    public string? IssuerTbsHash { get; init; }

    /// <summary>SHA-256 TBS hash of the file's own signing certificate (v3.9.1) — the
    /// renewal-stable analogue of the Subject DN.</summary>
    public string? PublisherTbsHash { get; init; }

    /// <summary>Authenticode file hash (v3.9.1) — distinct from <see cref="Sha256"/>.
    /// Redaction-seam meta.</summary>
    public string? AuthenticodeSha256 { get; init; }

    /// <summary>
    /// Merged from whichever channel reports it; null when none of the correlated events carries
    /// version resources.
    /// </summary>
    public string? Product { get; init; }

    /// <summary>
    /// Compared against FileName, a mismatch shows that the blocked file was renamed. Either value
    /// may be null on its own.
    /// </summary>
    public string? OriginalFileName { get; init; }

    /// <summary>
    /// A free-form string as reported by the file's version resource, not a parsed version. It may
    /// be null.
    /// </summary>
    public string? FileVersion { get; init; }

    /// <summary>Intune AppLocker audit/block events only. Redaction-seam meta.</summary>
    public string? PolicyId { get; init; }

    /// <summary>Intune AppLocker audit/block events only. Redaction-seam meta.</summary>
    public string? PolicyName { get; init; }

    /// <summary>The named Microsoft Defender ASR rule (Intune) or a brief description of a
    /// Microsoft Defender alert/XDR id line (MDE) — ending in the kernel line's "signing level
    /// is not allowed" when a code-integrity verdict merges into the same group (v3.9.1).</summary>
    public string? Process { get; init; }

    /// <summary>
    /// Each group merges correlated events from up to three channels, so this can exceed one for a
    /// single logical run. It is not the same as EventsRead, which counts raw events before
    /// correlation and de-duplication.
    /// </summary>
    public int Count { get; init; }

    /// <summary>
    /// Day is taken from the first event, so it follows this value in local time, not LastSeenUtc.
    /// A group that spans local midnight is filed under the earlier day.
    /// </summary>
    public DateTimeOffset FirstSeenUtc { get; init; }

    /// <summary>
    /// Groups are ordered by this value, newest first, so any change to how it is computed also
    /// changes the order the host displays and which rows survive the MaxGroups clip.
    /// </summary>
    public DateTimeOffset LastSeenUtc { get; init; }
}
