namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The device classes. Kept as strings rather than an enum because they
/// travel as strings inside a <c>DeviceSelector</c> and must survive
/// being stored, logged, and sent between projects that share no
/// assembly.
/// </summary>
public static class DeviceClasses
{
    /// <summary>Enrolled for validation. Lab runs target this class by default.</summary>
    public const string Lab = "Lab";

    /// <summary>For testing generally.</summary>
    public const string Test = "Test";

    /// <summary>The first production ring. Changes roll here before Production.</summary>
    public const string Canary = "Canary";

    /// <summary>Normal production devices.</summary>
    public const string Production = "Production";

    /// <summary>
    /// Devices where a change must never be pushed automatically — an
    /// executive's, or anything safety-relevant. The feature refuses to
    /// target these.
    /// </summary>
    public const string Critical = "Critical";

    /// <summary>
    /// No class tags say anything. The deliberate default:
    /// a device is <em>not assumed</em> to be a test machine.
    /// </summary>
    public const string Unclassified = "Unclassified";

    /// <summary>
    /// Whether a class is lab-safe — i.e. whether it is appropriate to
    /// select when no devices were enrolled into a validation.
    /// </summary>
    public static bool IsLabSafe(string? deviceClass)
        => deviceClass == Lab || deviceClass == Test;

    /// <summary>
    /// Classifies a device from its tag, org unit and environment, and
    /// returns <see cref="Unclassified"/> otherwise.
    ///
    /// <para><b>This is advisory.</b> It suggests a class; it never sets
    /// one.</para>
    ///
    /// <para>Trimmed from the old `FleetPolicyRingFallback` after the
    /// Policy Rings drawer was deleted — <see cref="Lab"/> devices are
    /// now selected through the explicit enrollment list and
    /// LAB-enroll-* tags, not by the ring heuristic.</para>
    ///
    /// <para>Exact words only, never substrings: "test" must not match
    /// "protection", "prod" must not match "product", or the
    /// whole point of the advice is lost.</para>
    /// </summary>
    public static string Classify(string? deviceTag, string? orgUnit, string? environment)
    {
        // Every source is folded into one lowercased list, so tag, org unit and environment count
        // equally and a match is case-insensitive. "Prod-East" and "PROD" both classify the same.
        var tags = FleetTags.AllOf(deviceTag, orgUnit, environment)
                            .Select(t => t.ToLowerInvariant()).ToList();
        // Each tag is cut into words on spaces and common separators, so "eu-prod-01" yields "eu",
        // "prod" and "01" and matches on "prod". A word is only ever compared whole, so "product"
        // never matches "prod".
        var words = tags.SelectMany(t =>
                            t.Split([' ', '-', '_', '/', '\\', '.', ':', ','], StringSplitOptions.RemoveEmptyEntries))
                        .ToHashSet(StringComparer.Ordinal);

        // The whole-tag check lets hyphenated entries such as "tier-0" and "ring-1" match.
        // Splitting would cut them into "tier" and "0", so the word check alone could never see
        // them.
        static bool any(HashSet<string> words, List<string> tags, string[] set)
            => set.Any(w => words.Contains(w) || tags.Contains(w, StringComparer.Ordinal));

        // Most restrictive first: a device matching more than one set is
        // treated as the more restricted one, never the less.
        if (any(words, tags, CriticalWords))   return Critical;
        // Production outranks Canary, Lab and Test, so a device tagged both "prod" and "test" is
        // classified Production and never offered as lab-safe.
        if (any(words, tags, ProductionWords)) return Production;
        // Canary comes before the lab classes, so a pilot device that also carries a "lab" tag is
        // treated as a production ring.
        if (any(words, tags, CanaryWords))     return Canary;
        // Lab is checked before Test, so a device tagged "lab" and "qa" is reported as Lab. Both
        // are lab-safe, so the order only affects the label shown.
        if (any(words, tags, LabWords))        return Lab;
        // "dev" and "staging" fall here, so a device whose tags hold only those words is Test, and
        // IsLabSafe accepts it.
        if (any(words, tags, TestWords))       return Test;

        // Empty or null inputs, or tags with no known word, land here. Unclassified is not
        // lab-safe, so an untagged device is never picked by default.
        return Unclassified;
    }

    // Exact words only, never substrings — "test" must not match
    // "protection" and "prod" must not match "product", or the advice is
    // worthless and the device gets trusted wrongly.
    private static readonly string[] CriticalWords = { "critical", "tier0", "tier-0", "executive", "vip" };
    /// <summary>
    /// "live" is matched as a whole word, so "liveops" does not count but "live-eu" does.
    /// </summary>
    private static readonly string[] ProductionWords = { "prod", "production", "live" };
    /// <summary>
    /// "ring1" and "ring-1" are both listed because the hyphenated form only matches as a whole
    /// tag, while the joined form matches as a word too.
    /// </summary>
    private static readonly string[] CanaryWords = { "canary", "pilot", "ring1", "ring-1" };
    /// <summary>
    /// Kept apart from TestWords only so the reported class differs. IsLabSafe treats both the
    /// same.
    /// </summary>
    private static readonly string[] LabWords = { "lab", "sandbox" };
    /// <summary>
    /// A new word added here also becomes lab-safe through IsLabSafe. Any word that may appear on
    /// production machines must not be added.
    /// </summary>
    private static readonly string[] TestWords = { "test", "testing", "dev", "development", "qa", "staging", "uat" };
}

/// <summary>
/// How lab changes reach the lab devices.
///
/// <para><b>Operator-powered only.</b> There is no bot method — the feature
/// changes a policy, it does not simulate a user reading an email. The
/// lab lease is what makes the change safe regardless of how it was made.</para>
/// </summary>
public static class LabMethods
{
    /// <summary>
    /// The operator asserts the change, once. No automation, no
    /// simulation, no expectation of detecting the source.
    /// </summary>
    public const string Manual = "Manual";

    /// <summary>
    /// Dalvoza's own intentional change lane — a project on the
    /// configured isolated coordination instance. NEVER the
    /// production instance from <c>Integrations:Instances</c>, and
    /// never claimed to be the catch-all coordination database.
    /// <para>The operator must opt in explicitly. Not implemented in v1, so a
    /// validation that names it is started in <see cref="Manual"/> instead
    /// and says why. A feature for Dalvoza's own machines never ships as a
    /// client-visible path.</para>
    /// </summary>
    public const string DalvozaChange = "DalvozaChange";

    /// <summary>
    /// Whether a string is one of the valid methods. An unknown method
    /// from a caller is refused outright — it never degrades to one we
    /// do support, because <c>null</c> here becomes <see cref="Manual"/>
    /// and that default is owed to omission rather than invention.
    /// </summary>
    public static bool IsValid(string? method)
        => method == Manual || method == DalvozaChange;
}

/// <summary>
/// Where a Lab validation is in its life.
/// </summary>
public static class LabStates
{
    /// <summary>
    /// Started, enrolled, watching. The operator opens an email and
    /// attaches afterwards — the change may happen at any point during
    /// the watch, or not at all (Confirmed unknown).
    /// </summary>
    public const string WaitingForChange = "WaitingForChange";

    /// <summary>
    /// Analysing posture, Sentinel, quarantine and panic — before the
    /// change where it was seen, after it where it was not.
    /// </summary>
    public const string Validating = "Validating";

    /// <summary>Returning devices to what they were. Always runs.</summary>
    public const string Restoring = "Restoring";

    /// <summary>
    /// Terminal state. IsFinal counts only this and Cancelled, so Restoring and the earlier states
    /// are still open to change.
    /// </summary>
    public const string Finished = "Finished";

    /// <summary>
    /// The operator stopped it. This STILL restores — stopping a
    /// validation never strands a device on a weakened setting.
    /// </summary>
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Whether a state is terminal. A terminal run is never changed
    /// again, and its snapshot is never deleted, because <b>the
    /// snapshot is a liability</b>: it records what a device's settings
    /// were immediately before a validation weakened them.
    /// </summary>
    public static bool IsFinal(string state)
        => state == Finished || state == Cancelled;
}

/// <summary>
/// A Lab device — one enrolled device, with the posture snapshot taken
/// from it before the validation touched it.
/// </summary>
public sealed class LabDevice
{
    /// <summary>
    /// Identity that ties this enrolled device back to its lease entry and candidate row.
    /// </summary>
    public Guid AgentId { get; init; }

    /// <summary>
    /// Captured at enrolment for display. It is not refreshed if the device is renamed later.
    /// </summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>The device's class when it was enrolled.</summary>
    public string DeviceClass { get; init; } = DeviceClasses.Lab;

    /// <summary>Its <c>DeviceGroup</c> when it was enrolled, if any.</summary>
    public string Group { get; init; } = string.Empty;

    /// <summary>
    /// The canonical posture label <b>before</b> the change. Restore
    /// checks against this, not against "ASR rules are on", because
    /// restoring the wrong rules, or leaving a rule that was off, is
    /// exactly the failure to rule out.
    /// </summary>
    public IReadOnlyList<string> Before { get; init; } = [];

    /// <summary>
    /// The label <b>after</b> the change. Empty until the validation
    /// sees it; filled on the next analysis.
    /// </summary>
    public IReadOnlyList<string> After { get; set; } = [];

    /// <summary>When the change was first seen on this device. Null while not.</summary>
    public DateTimeOffset? ChangedUtc { get; set; }

    /// <summary>
    /// Free-form test output before the change. Null while it has not been recorded.
    /// </summary>
    public string? TestsBefore { get; set; }

    /// <summary>
    /// Free-form test output after the change. Null until an analysis records it.
    /// </summary>
    public string? TestsAfter { get; set; }
}

/// <summary>
/// One check of a validation. <see cref="Status"/> is the verdict the Lab
/// reported, and <see cref="Detail"/> is its evidence text.
/// </summary>
public sealed class LabCheck
{
    /// <summary>
    /// The check's name as the Lab reported it.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "Unknown" so a check with no reported verdict never reads as a pass.
    /// </summary>
    public string Status { get; init; } = "Unknown";

    /// <summary>
    /// Evidence text behind Status. It is empty, not null, when none was given.
    /// </summary>
    public string Detail { get; init; } = string.Empty;
}

/// <summary>
/// One validation — the unit the whole feature revolves around.
///
/// <para>Open your installer/email (or whatever the change is). Attach
/// (or let the watch attach). Choose what to test. Wait. Review the
/// result. Confirm. Restore happens regardless.</para>
///
/// <para><b>Why a snapshot is captured before a change is detected, and no
/// comparison is made:</b>
/// the Antivirus Panic Recert incident — an email opener turned the
/// protection stack down on 17 of 23 devices in 31 minutes. Most attack
/// email opening is not email-scanner-detectable, so the validation must
/// notice the <em>security</em> change rather than guessing the source.
/// And a <em>setting</em> changing does not mean <em>malware</em> — a
/// normal enterprise policy push does the same — so nothing is called an
/// attack unless something is confirmed afterwards.
/// </para>
/// </summary>
public sealed class LabValidation
{
    /// <summary>
    /// Starts in WaitingForChange. Once LabStates.IsFinal holds, the run is not changed again.
    /// </summary>
    public string State { get; set; } = LabStates.WaitingForChange;

    /// <summary>How changes are made. <see cref="LabMethods.Manual"/> or <see cref="LabMethods.DalvozaChange"/>.</summary>
    public string Method { get; init; } = LabMethods.Manual;

    /// <summary>Which portable change this is, from <see cref="LabChanges"/>.</summary>
    public IReadOnlyList<string> Change { get; init; } = [];

    /// <summary>
    /// The profile the validation runs against. It is empty when none is named.
    /// </summary>
    public string ProfileId { get; init; } = string.Empty;

    /// <summary>
    /// Display name for ProfileId, kept alongside it for reports.
    /// </summary>
    public string ProfileName { get; init; } = string.Empty;

    /// <summary>How long to watch. Past it the validation finishes Confirmed unknown.</summary>
    public int Hours { get; init; } = 24;

    /// <summary>
    /// The watch start, before any change is seen. WatchUntilUtc moves to count from ChangeSeenUtc
    /// once a change appears.
    /// </summary>
    public DateTimeOffset StartedUtc { get; init; }

    /// <summary>
    /// Who started the run, when known. Null is allowed.
    /// </summary>
    public string? StartedBy { get; init; }

    /// <summary>When the change was first seen anywhere. Null while not.</summary>
    public DateTimeOffset? ChangeSeenUtc { get; set; }

    /// <summary>
    /// When watching stops. Set from <see cref="ChangeSeenUtc"/> the
    /// moment a change is seen, so the <b>full window</b> elapses after
    /// the attack rather than after the operator opened the email — two
    /// hours after the menu is not 24 hours after the attack.
    /// </summary>
    public DateTimeOffset? WatchUntilUtc { get; set; }

    /// <summary>
    /// The temporary change to revert. It is null when the run made no leased change.
    /// </summary>
    public LabChangeLease? Lease { get; set; }

    /// <summary>
    /// Enrolled devices with their before-change snapshots.
    /// </summary>
    public IReadOnlyList<LabDevice> Devices { get; set; } = [];

    /// <summary>
    /// Per-check verdicts filled during analysis.
    /// </summary>
    public IReadOnlyList<LabCheck> Checks { get; set; } = [];

    /// <summary>
    /// What could not be proven, plainly, rather than reported as
    /// everything being fine.
    /// </summary>
    public IReadOnlyList<string> Unknowns { get; set; } = [];

    /// <summary>
    /// Null until the run reaches a final state.
    /// </summary>
    public DateTimeOffset? FinishedUtc { get; set; }

    /// <summary>"FAIL", "WARN", "PASS" or "WATCHING". Null until it finishes.</summary>
    public string? Verdict { get; set; }

    /// <summary>
    /// Plain-English name for the test that ended, if one did:
    /// "the §4223 volume shadow-copy attack". Null when nothing was
    /// identified.
    /// </summary>
    public string? VerdictText { get; set; }

    /// <summary>
    /// The improvement the change delivered, phrased as what it <b>did</b>:
    /// "Turned on ASR rules — Only signed files may run." Advice goes in
    /// <see cref="VerdictText"/>; the snapshot says what the change
    /// actually did.
    /// </summary>
    public string? SecurityImprovement { get; set; }
}

/// <summary>
/// The temporary change that made a validation <b>possible</b> — a policy
/// turned on for test devices that cannot be broken, on purpose, in
/// front of people.
///
/// <para><b>Its whole purpose is to be reverted.</b> Expiry and
/// reconciliation are the feature; applying the lease is the minor part.
/// The tempting way to get it wrong is to treat restoring as cleanup that
/// runs when convenient — the one incident this feature exists for
/// happened because a security setting was changed on 17 of 23 devices
/// and not changed back.</para>
/// </summary>
public sealed class LabChangeLease
{
    /// <summary>
    /// Identity of this lease, separate from the validation it serves.
    /// </summary>
    public Guid LeaseId { get; init; }

    /// <summary>
    /// The change accomplishing the enable — e.g.
    /// <see cref="LabChanges.AsrRule"/> for "Turn On ASR Rules."
    /// </summary>
    public string Handler { get; init; } = string.Empty;

    /// <summary>
    /// Human text for the change, shown to operators.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// When the lease took effect.
    /// </summary>
    public DateTimeOffset StartUtc { get; init; }

    /// <summary>
    /// Restoring hinges on this expiry as well as on the validation ending, so the change is
    /// bounded in time.
    /// </summary>
    public DateTimeOffset ExpiresUtc { get; init; }

    /// <summary>
    /// Who approved applying the change. Null when not recorded.
    /// </summary>
    public string? ApprovedBy { get; init; }

    /// <summary>Restores when the validation finishes.</summary>
    public bool RestoreAtEnd { get; init; } = true;

    /// <summary>
    /// Restores on a <b>critical</b> failure too — which deliberately
    /// overrides operator confirmation, because a failing machine once
    /// means a failure probably persists. A proved restore lowers the
    /// case; it never closes it while one of these stands.
    /// Requires <see cref="RestoreAtEnd"/> — enforced by
    /// <c>LabService.Begin</c>.
    /// </summary>
    public bool RestoreOnCriticalFailure { get; init; } = true;

    /// <summary>
    /// One entry per device touched, each with its own restore status and original value.
    /// </summary>
    public IReadOnlyList<LabLeaseDevice> Devices { get; set; } = [];
}

/// <summary>One device in a lab lease. Carries what it was before, so
/// restoring sets THAT back rather than inventing a default.</summary>
public sealed class LabLeaseDevice
{
    /// <summary>
    /// Device this lease entry applies to.
    /// </summary>
    public Guid AgentId { get; init; }

    /// <summary>
    /// "Waiting", "Active", "Restored", "RestoreFailed" or
    /// "Superseded".
    /// </summary>
    public string Status { get; set; } = "Waiting";

    /// <summary>Captured from the device before we touched it.</summary>
    public string? Original { get; set; }

    /// <summary>Why a device was not restored, in plain words.</summary>
    public string? Note { get; set; }
}

/// <summary>Which portable changes a validation can make.</summary>
public static class LabChanges
{
    /// <summary>
    /// "Turn On ASR Rules" — adds a value under the Windows Defender ASR
    /// registry key on lab devices and sets it back, or deletes it, on a
    /// proven restore. No email is sent: this is how Microsoft says the
    /// same thing, and it is reproducible, which a phishing template's
    /// content is not.
    /// </summary>
    public const string AsrRule = "AsrRule";

    /// <summary>
    /// The only changes a validation may name. AsrRule is currently the sole entry.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [AsrRule];
}

/// <summary>
/// What to validate, with which devices, for how long.
/// <see cref="ConfirmChangeAndRestore"/> is the consent the whole feature
/// rests on: changing a device's security setting is consented to,
/// quarantining means nothing without it, and what is there at the end is
/// restored — without it there is only the old "disposable-only" control.
/// </summary>
public sealed class StartLabValidationRequest
{
    /// <summary>
    /// Defaults to false, so a request that omits it has not consented to the change and restore.
    /// </summary>
    public bool ConfirmChangeAndRestore { get; init; }

    /// <summary><see cref="LabMethods.DalvozaChange"/> or <see cref="LabMethods.Manual"/>.</summary>
    public string Method { get; init; } = LabMethods.Manual;

    /// <summary>
    /// Watch length in hours. The default of 24 matches LabValidation.Hours.
    /// </summary>
    public int Hours { get; init; } = 24;

    /// <summary>Enrol these devices explicitly, when none are in place yet.</summary>
    public IReadOnlyList<Guid> AgentIds { get; init; } = [];
}

/// <summary>
/// Why a device will or will not be usable for validation, computed
/// live from its latest report — <see cref="LabService.Candidates"/>
/// is the single source for both the candidate list and
/// <c>EnrollmentMissingAgents</c>.
/// </summary>
public sealed class LabCandidate
{
    /// <summary>
    /// Device the candidacy is computed for.
    /// </summary>
    public Guid AgentId { get; init; }

    /// <summary>
    /// Name taken from the latest report.
    /// </summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to Unclassified, which is not lab-safe, so an unclassified candidate is not chosen
    /// by default.
    /// </summary>
    public string DeviceClass { get; init; } = DeviceClasses.Unclassified;

    /// <summary>False when the latest report lacks <c>appid</c> or <c>cap</c>.</summary>
    public bool Usable { get; init; }

    /// <summary>
    /// Plain-words explanation when Usable is false. Null otherwise is allowed.
    /// </summary>
    public string? Reason { get; init; }
}
