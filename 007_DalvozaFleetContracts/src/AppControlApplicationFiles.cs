using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>How one leaf rule kind handled the binaries it could permit.</summary>
/// <remarks>
/// This is the "why was that rule kind chosen" a by-rule plan cannot give: a flat rule list
/// says which levels were written but not that Certificate outweighed Hash because it is shorter
/// by twenty bytes per file, or that a plan had to use Path because nothing in a few-megabyte
/// runtime directory is signed by something trusted.
/// </remarks>
public sealed record AppControlFileRuleKind
{
    /// <summary>See <see cref="AppControlFilePlan.Rank" /> - strongest first.</summary>
    public int Rank { get; init; }

    /// <summary>
    /// Which leaf rule kind this row measures; rows are ordered by Rank, not by this value.
    /// </summary>
    public AppControlRuleKind Kind { get; init; }

    /// <summary>Distinct binaries this rule kind permitted BEFORE the dedupe + tier-cap pass.</summary>
    public int Files { get; init; }

    /// <summary>Rules it actually emitted - usually far fewer, because every authorisation it
    /// generates is machine-grade: one publisher line covers all of a company's software.</summary>
    public int Rules { get; init; }

    /// <summary>True when this kind ended up in the emitted rule set; the rest were overridden.</summary>
    public bool UsedInPlan { get; init; }

    /// <summary>
    /// Free-text explanation for the row, such as why the kind was overridden; not initialised, so
    /// it may be null when the agent supplies none.
    /// </summary>
    public string Note { get; init; }
}

/// <summary>
/// One distinct signature found across the scanned binaries, as Publisher and Issuer strings plus
/// the pinned intermediate.
/// </summary>
public sealed record AppControlApplicationSigner
{
    /// <summary>
    /// Subject name of the signing certificate as reported; shown as given, not normalised here.
    /// </summary>
    public string Publisher { get; init; }

    /// <summary>
    /// Issuer DN of the signing certificate; IssuerTbsHash pins the intermediate where this alone
    /// cannot.
    /// </summary>
    public string Issuer { get; init; }

    /// <summary>The signing intermediate CA's fingerprint, so a rule pins the intermediate rather
    /// than only its issuer DN. Empty when nothing could supply it.</summary>
    public string IssuerTbsHash { get; init; }

    /// <summary>How many reported binaries carry this signature.</summary>
    public int Files { get; init; }
}

/// <summary>
/// Agent's scan report for one computer. Every list defaults to empty, so a device that has not
/// scanned serialises as empty arrays rather than nulls.
/// </summary>
public sealed record AppControlApplicationFiles
{
    /// <summary>
    /// Whether signature scanning is switched on at all. This is a durable preference
    /// (<c>GET|PUT /actions/app-control/settings</c>), off by default because scanning reads binaries
    /// off disk and that is work an operator asks for rather than work the agent volunteers - and
    /// it is moot on a computer whose issuer roll-up already covers every signed binary, where the
    /// rules it would emit are identical to the Rapid-level spine's and double nothing up.
    /// </summary>
    public bool ScansEnabled { get; init; }

    /// <summary>Whether this computer could act on the request at all: the agent can WRITE a policy
    /// and it has something to scan. The console greys the control out when this is false rather
    /// than queueing a job that can only refuse. <see cref="ScansEnabled" /> is the preference and
    /// <see cref="CanScan" /> is the capability - they are asked separately because one being off
    /// must not excuse the other.</summary>
    public bool CanScan { get; init; }

    /// <summary>
    /// Count of volumes the agent could scan, kept separate from ScanDevices because that list is
    /// capped at MaxScanDevicesListed and may hold fewer entries.
    /// </summary>
    public int ScannableDevices { get; init; }

    /// <summary>Each volume's identifiers, so the console shows the volume a finding came from by
    /// the label an operator typed rather than a bare GUID. Capped and counted - the same rule as
    /// every other listing on this contract - because the physical drive is enumerated independently
    /// of the filter and its count is routinely the whole-disk number the per-volume list was filtered
    /// down from, so an uncapped listing could outgrow the 256 KiB body limit and break the heartbeat
    /// on every device it scanned successfully.</summary>
    public IReadOnlyList<AppControlScanDevice> ScanDevices { get; init; } = [];

    /// <summary>
    /// Upper bound on ScanDevices entries; ScannableDevices keeps the real count, so a listing cut
    /// at 200 is detectable when that count is larger.
    /// </summary>
    public const int MaxScanDevicesListed = 200;

    /// <summary>
    /// Signers that the reported binaries carry, each with its own file count; empty rather than
    /// null when nothing was found.
    /// </summary>
    public IReadOnlyList<AppControlApplicationSigner> Signers { get; init; } = [];

    /// <summary>Only binaries that carry a valid signature. Unsigned ones are counted, not listed.</summary>
    public IReadOnlyList<AppControlApplicationFile> Files { get; init; } = [];

    /// <summary>Every signable binary on every scanned volume, signed or not, counted before the
    /// signature filter applies.</summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// Binaries left out of Files for want of a valid signature; with Files holding the signed
    /// ones, signed plus unsigned should add up to TotalFiles.
    /// </summary>
    public int UnsignedFiles { get; init; }

    /// <summary>Per-file sign-cert detail. Opt-in - see <see cref="AppControlFileScan" />.</summary>
    public IReadOnlyList<AppControlFileScan> Scans { get; init; } = [];

    /// <summary>How each leaf rule kind fared, strongest first. Opt-in with <see cref="Scans" /> -
    /// the rows that cost a handshake to compute, because answering "why Certificate" means
    /// building a Hash rule and a Path rule and pricing all three in the policy encoding rather
    /// than walking one directory list once.</summary>
    public IReadOnlyList<AppControlFileRuleKind> RuleKinds { get; init; } = [];

    /// <summary>A machine-written preference was found and adopted rather than
    /// <see cref="AppControlScanLevel.Rapid" />'s default. The level is enforced, so a level chosen
    /// somewhere the Default View Applications dialog cannot see is invisible to an operator - and
    /// since the deliberate default is the strongest the roll-up can express, the useful direction
    /// of mistake is toward stronger rules. See prd-038 section 5.3.</summary>
    public bool PreferenceCustomized { get; init; }

    /// <summary>The rules the agent plans from what it scanned, so the console does not have to
    /// reimplement path selection to preview an apply. Advisory: the agent plans again at apply
    /// time with whatever level the operator approves. Per-hash rules already have their source path
    /// attached, so the console can show what each one is about without holding every file's hash.</summary>
    public IReadOnlyList<AppControlFileRule> Plan { get; init; } = [];

    /// <summary>Files the plan did not cover (capacity or a missing path) - caught at the hardest
    /// level instead. Without this count the wizard could report nothing was protected.</summary>
    public int NotCovered { get; init; }

    /// <summary>Why rules or files were dropped or substituted. Surfaced on review, not here.</summary>
    public IReadOnlyList<string> PlanNotes { get; init; } = [];

    /// <summary>Strongest first, so the console shows exactly the choice the agent enforces.</summary>
    public IReadOnlyList<AppControlLevelOption> Levels { get; init; } = [];

    /// <summary>
    /// Defaults to CiPolicyLevels.DefaultOrder, so a payload that omits the order still carries the
    /// shared default rather than an empty list.
    /// </summary>
    public IReadOnlyList<CiPolicyLevel> LevelOrder { get; init; } = CiPolicyLevels.DefaultOrder;

    /// <summary>
    /// Empty string, not null, when no folder applies, so callers can test length without a null
    /// check.
    /// </summary>
    public string ScanFolder { get; init; } = string.Empty;
}
