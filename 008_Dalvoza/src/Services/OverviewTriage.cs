/*
 * Builds the Overview page model from one OverviewInputs record: four status cards plus a sorted
 * list of findings. Build makes the findings list first and hands that same list to the findings
 * card, so the card's count and tone always describe the returned list. The parsers turn loosely
 * formatted status text into tri-state values, which keeps an unreadable reading separate from an
 * explicit "off". The card builders and BuildFindings read the same inputs independently, so a
 * condition such as a protection gap shows both as a card state and as a finding. Nothing is kept
 * between calls, and the current time is passed in.
 */
namespace Dalvoza.Services;

/// <summary>
/// Turns collected evidence into the Overview cards and findings list. Pure so it is
/// testable and so the page handler stays small.
/// </summary>
public static class OverviewTriage
{
    /// <summary>Signatures older than this are flagged. Defender updates "every few hours", so
    /// 3 days already means the definition update channel is not working.</summary>
    private const double SignatureStaleDays = 3.0;

    /// <summary>
    /// Takes the current time as a parameter instead of reading the clock, so the same inputs and
    /// time always produce the same freshness card.
    /// </summary>
    public static OverviewSnapshot Build(OverviewInputs i, DateTime now)
    {
        // Built once and used twice: the findings card summarises exactly the list stored in the
        // snapshot.
        var findings = BuildFindings(i);
        return new OverviewSnapshot(
            BuildAntivirus(i),
            BuildSensor(i),
            BuildFindingsCard(findings),
            BuildFreshness(i, now),
            findings);
    }

    // ------------------------------------------------------------------ parsing

    /// <summary>
    /// "On"/"Off" -> bool. Unparseable input is null, not false: an unreadable status must never
    /// render as "protection is off".
    /// </summary>
    internal static bool? ParseOnOff(string? value)
    {
        // Null, empty and whitespace-only input all give null, never false.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Trimming first lets padded text such as " On " match the keywords below.
        var v = value.Trim();
        // The comparison is ordinal and case-insensitive, so "ON", "enabled" and "true" all count
        // as on.
        if (v.Equals("On", StringComparison.OrdinalIgnoreCase) ||
            v.Equals("Enabled", StringComparison.OrdinalIgnoreCase) ||
            v.Equals("True", StringComparison.OrdinalIgnoreCase))
            return true;
        // The three "off" spellings are the only text that yields false, and false is the only
        // value that makes the antivirus card and finding report protection off.
        if (v.Equals("Off", StringComparison.OrdinalIgnoreCase) ||
            v.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ||
            v.Equals("False", StringComparison.OrdinalIgnoreCase))
            return false;
        // Any other text, for example "Partial" or "1", stays null. The antivirus card then shows
        // "Not read" unless passive mode applies, and no real-time finding is raised.
        return null;
    }

    /// <summary>
    /// Case-insensitive substring test: "Passive Mode", "EDR Block Mode" and "SxS Passive Mode" all
    /// return true. A null or blank mode returns false, so an unread mode is handled as active and
    /// the antivirus card falls through to the real-time check.
    /// </summary>
    internal static bool IsPassive(string? mode)
        => !string.IsNullOrWhiteSpace(mode) &&
           (mode.Contains("Passive", StringComparison.OrdinalIgnoreCase) ||
            mode.Contains("EDR Block", StringComparison.OrdinalIgnoreCase) ||
            mode.Contains("SxS", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Extracts a number of days from whatever the Defender module prints: "0 days",
    /// "4.7 days", "0.0 days", or a plain number. Null when there is no number at all.
    /// </summary>
    internal static double? ParseSignatureAgeDays(string? text)
    {
        // No text gives null, which suppresses the stale-signature finding.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The pattern is anchored at both ends, so the whole string must be a non-negative number
        // with an optional decimal part, followed by an optional "d", "day" or "days". "4.7 days"
        // captures 4.7 and "3d" captures 3. "-1", "1,5 days" and "about 2 days" do not match.
        var m = System.Text.RegularExpressions.Regex.Match(
            text, @"^\s*(\d+(?:\.\d+)?)\s*(days?|d)?\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // A non-matching string gives null, the same as missing text.
        if (!m.Success) return null;
        // Invariant culture makes "4.7" parse as 4.7 whatever the machine's decimal separator is.
        // The TryParse guard covers digits that \d accepts but the parser does not, such as
        // non-ASCII Unicode digits.
        return double.TryParse(m.Groups[1].Value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d : (double?)null;
    }

    // ------------------------------------------------------------------ cards

    private static OverviewCard BuildAntivirus(OverviewInputs i)
    {
        // Tri-state: true, false, or null when unreadable.
        var protection = ParseOnOff(i.RealTimeProtection);
        // Only the "Protection on" card uses this text. The passive, gap and off cards leave
        // tamper state out.
        var tamperText = i.TamperProtected switch
        {
            true => "Tamper Protection on",
            false => "Tamper Protection off",
            _ => "Tamper Protection unknown",
        };

        // Checked before passive mode, so an explicit off reading is Critical even when the
        // running mode says Passive.
        if (protection == false)
            return new OverviewCard("Defender antivirus", "Protection off",
                "Real-time protection is disabled", "Local Defender status", OverviewTone.Critical);

        // Checked before the "on" case, so a passive Defender reports passive or gap even when
        // real-time protection reads On or cannot be read.
        if (IsPassive(i.RunningMode))
        {
            // The gap flag comes straight from the inputs. When the coexistence summary is null, a
            // fixed sentence replaces it.
            if (i.AvProtectionGap)
                return new OverviewCard("Defender antivirus", "Protection gap",
                    i.AvCoexistenceSummary ?? "Defender is passive and the other antivirus is not protecting",
                    "Local Defender status", OverviewTone.Critical);

            // Passive without a gap is Info, because another product is primary and protecting.
            return new OverviewCard("Defender antivirus", "Passive mode",
                $"Mode: {i.RunningMode}. Another antivirus is primary",
                "Local Defender status", OverviewTone.Info);
        }

        // Good only when real-time protection reads on and the mode is not passive.
        if (protection == true)
            return new OverviewCard("Defender antivirus", "Protection on",
                $"Real-time protection enabled. {tamperText}",
                "Local Defender status", OverviewTone.Good);

        // Reached when real-time protection is unreadable and the mode is not passive.
        return new OverviewCard("Defender antivirus", "Not read",
            "Defender status could not be read on this device",
            "Local Defender status", OverviewTone.Unknown);
    }

    /// <summary>
    /// An onboarding state of 1 counts as onboarded and 0 as not onboarded. Any other value, null
    /// included, is handled as unread at the end.
    /// </summary>
    private static OverviewCard BuildSensor(OverviewInputs i)
    {
        // Only state 1 reaches the service checks. Other states never report a stopped service,
        // whatever OnboardedButNotRunning says.
        if (i.OnboardingState == 1)
        {
            // The stopped-service flag wins over the service-state text. That text is interpolated
            // as given, for example "Stopped".
            if (i.OnboardedButNotRunning)
                return new OverviewCard("MDE sensor", "Service stopped",
                    $"Onboarded, but the sensor is {i.SenseServiceState}",
                    "Sense service + onboarding evidence", OverviewTone.Critical);

            // A blank service state gives Info "Onboarded" rather than claiming the service runs.
            // Any non-blank state not flagged as stopped is shown as "Service running" without the
            // text being inspected.
            return string.IsNullOrWhiteSpace(i.SenseServiceState)
                ? new OverviewCard("MDE sensor", "Onboarded",
                    "Service state could not be read",
                    "Sense service + onboarding evidence", OverviewTone.Info)
                : new OverviewCard("MDE sensor", "Service running",
                    "Onboarding state: onboarded",
                    "Sense service + onboarding evidence", OverviewTone.Good);
        }

        // An explicit 0 is Caution, not Critical.
        if (i.OnboardingState == 0)
            return new OverviewCard("MDE sensor", "Not onboarded",
                "Onboarding state: not onboarded",
                "Sense service + onboarding evidence", OverviewTone.Caution);

        // With no readable state, a remote target or a device that has other sensor data shows
        // Unknown. A local device with no evidence at all is treated as not onboarded. The
        // not-onboarded finding uses the same condition, which keeps card and finding in step.
        return (i.IsRemote || i.SensorHasData)
            ? new OverviewCard("MDE sensor", "Not read",
                "Onboarding state could not be read",
                "Sense service + onboarding evidence", OverviewTone.Unknown)
            : new OverviewCard("MDE sensor", "Not onboarded",
                "No onboarding evidence found on this device",
                "Sense service + onboarding evidence", OverviewTone.Caution);
    }

    private static OverviewCard BuildFindingsCard(IReadOnlyList<OverviewFinding> findings)
    {
        // An empty list is the only way to get a Good findings card.
        if (findings.Count == 0)
            return new OverviewCard("Findings", "Nothing to review",
                "No issues in the evidence collected",
                "Selected window: last 24 hours", OverviewTone.Good);

        // The card tone is only ever Critical or Caution. A list holding only Info findings still
        // gives Caution.
        var worst = findings.Any(f => f.Tone == OverviewTone.Critical) ? OverviewTone.Critical : OverviewTone.Caution;
        // The pattern captures the Critical count and tests it in one step. For example, three
        // findings with one Critical give "1 need action now". Two Info-only findings give
        // "Observed activity, not confirmed faults". A Caution-and-Info mix gives "Configuration
        // to review".
        var action = findings.Count(f => f.Tone == OverviewTone.Critical) is var c and > 0
            ? $"{c} need action now"
            : findings.All(f => f.Tone == OverviewTone.Info)
                ? "Observed activity, not confirmed faults"
                : "Configuration to review";

        // The window text is fixed and does not come from the inputs.
        return new OverviewCard("Findings", $"{findings.Count} to review", action,
            "Selected window: last 24 hours", worst);
    }

    private static OverviewCard BuildFreshness(OverviewInputs i, DateTime now)
    {
        // A null CollectedAt and DateTime.MinValue both mean nothing was collected.
        if (i.CollectedAt is not { } collected || collected == default)
            return new OverviewCard("Evidence freshness", "Not collected",
                "Cloud connectivity: not tested", "Unknown states stay explicit", OverviewTone.Unknown);

        // DateTime subtraction ignores Kind, so now and CollectedAt must use the same basis, both
        // local or both UTC, or the age is shifted by the UTC offset.
        var age = now - collected;
        // A collection time later than now, for example from clock skew, is clamped to zero and
        // shows "Collected just now".
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        // The thresholds are exclusive upper bounds. 59 seconds is "just now", and exactly 60
        // seconds moves to minutes.
        if (age < TimeSpan.FromMinutes(1))
            return new OverviewCard("Evidence freshness", "Collected just now",
                "Cloud connectivity: not tested", "Unknown states stay explicit", OverviewTone.Good);
        // Minutes are truncated, so 59 min 50 s shows "59 min ago".
        if (age < TimeSpan.FromHours(1))
            return new OverviewCard("Evidence freshness", $"Collected {(int)age.TotalMinutes} min ago",
                "Cloud connectivity: not tested", "Unknown states stay explicit", OverviewTone.Good);
        // 23 h 59 min shows "23 h ago" with Info tone, because hours are truncated too.
        if (age < TimeSpan.FromHours(24))
            return new OverviewCard("Evidence freshness", $"Collected {(int)age.TotalHours} h ago",
                "Cloud connectivity: not tested", "Unknown states stay explicit", OverviewTone.Info);

        // From 24 hours on, the absolute time is shown in the current culture's general short
        // format, with Caution tone.
        return new OverviewCard("Evidence freshness", $"Collected {collected:g}",
            "Cloud connectivity: not tested", "Unknown states stay explicit", OverviewTone.Caution);
    }

    // ------------------------------------------------------------------ findings

    private static IReadOnlyList<OverviewFinding> BuildFindings(OverviewInputs i)
    {
        // Findings are added in check order. The final OrderBy is stable, so within each tone that
        // insertion order is kept.
        var list = new List<OverviewFinding>();

        // --- broken protection ---
        if (ParseOnOff(i.RealTimeProtection) == false)
            list.Add(new OverviewFinding(OverviewTone.Critical, "Real-time protection is off",
                "Defender is not scanning files as they are opened.",
                "Local Defender status",
                "Turn it on, then check whether policy or another product turned it off.",
                "Open antivirus status", "AVStatus"));

        // --- high: sensor / antivirus gap ---
        if (i.AvProtectionGap)
            list.Add(new OverviewFinding(OverviewTone.Critical, "Antivirus protection gap",
                i.AvCoexistenceSummary ?? "Defender has stood down for another product that is not protecting the device.",
                "Windows Security Center + Defender running mode",
                "Fix or re-enable the other antivirus, or return Defender to active mode.",
                "Open antivirus status", "AVStatus"));

        // The if/else pair means a stopped sensor suppresses the not-onboarded finding. The else
        // condition mirrors the two Caution outcomes of the sensor card.
        if (i.OnboardedButNotRunning)
            list.Add(new OverviewFinding(OverviewTone.Critical, "MDE sensor is not running",
                $"The device is onboarded, but the Sense service is {i.SenseServiceState}. It is not sending EDR telemetry.",
                "Sense service + onboarding evidence",
                "Start the Sense service and run diagnostics if it stops again.",
                "Run diagnostics", "Diagnostics"));
        else if (i.OnboardingState == 0 || (!i.IsRemote && !i.SensorHasData && i.OnboardingState is null))
            list.Add(new OverviewFinding(OverviewTone.Caution, "Device is not onboarded to MDE",
                "No onboarding evidence was found on this device.",
                "Onboarding registry state",
                "If it should report to MDE, check the onboarding policy or package.",
                "Run diagnostics", "Diagnostics"));

        // --- caution: defence weakening ---
        if (i.TamperProtected == false)
            list.Add(new OverviewFinding(OverviewTone.Caution, "Tamper Protection is off",
                "Defender settings can be changed by malware or other software.",
                "Local Defender status", "Turn it on in Microsoft Defender settings or through policy.",
                "Open antivirus status", "AVStatus"));

        // Unparseable or missing age text gives null, and no finding follows.
        var age = ParseSignatureAgeDays(i.SignatureAge);
        // The relational pattern fails for null and includes the threshold: "3 days" is flagged
        // and "2.9 days" is not. The "0.#" format shows 10.0 as "10" and 4.7 as "4.7".
        if (age is >= SignatureStaleDays)
            list.Add(new OverviewFinding(OverviewTone.Caution, $"Antivirus signatures are {age:0.#} days old",
                "Signatures this old can miss recent threats.",
                "Local Defender status", "Update signatures and check the update source.",
                "Open antivirus status", "AVStatus"));

        // Raised Critical when the restart leaves protection degraded, otherwise Caution. It
        // passes empty strings for the last two arguments, where other findings pass a button
        // label and a page tag.
        if (i.RestartSignificant)
            list.Add(new OverviewFinding(
                i.RestartDegradesProtection ? OverviewTone.Critical : OverviewTone.Caution,
                "Restart pending",
                string.IsNullOrWhiteSpace(i.RestartSummary)
                    ? "A component is waiting on a restart."
                    : i.RestartSummary,
                "Pending-restart check",
                i.RestartDegradesProtection
                    ? "Restart soon: a security control is not enforcing until then."
                    : "Restart when convenient.",
                "", ""));

        // Same shape as the restart finding: StorageCritical picks the tone, a blank summary falls
        // back to fixed text, and the last two arguments are empty.
        if (i.StorageWarning)
            list.Add(new OverviewFinding(
                i.StorageCritical ? OverviewTone.Critical : OverviewTone.Caution,
                "Storage or encryption needs attention",
                string.IsNullOrWhiteSpace(i.StorageSummary)
                    ? "A volume is low on space or not encrypted."
                    : i.StorageSummary,
                "Disk and BitLocker status",
                "Free space or turn on BitLocker. Volume details are under Full device details.",
                "", ""));

        // --- observed activity (blocks are protection working, not faults) ---
        if (i.ThreatCount > 0)
            list.Add(new OverviewFinding(OverviewTone.Caution,
                $"{i.ThreatCount} threat detection{(i.ThreatCount == 1 ? "" : "s")} in recent history",
                "Defender recorded detections. Check whether each was remediated.",
                "Defender detection history", "Review the detections and confirm they were cleaned.",
                "Review threats", "AVThreats"));

        // Info, because blocks are protection working. The title is singular only for exactly 1:
        // "1 ASR block", "2 ASR blocks".
        if (i.AsrBlocks24h > 0)
            list.Add(new OverviewFinding(OverviewTone.Info,
                $"{i.AsrBlocks24h} ASR block{(i.AsrBlocks24h == 1 ? "" : "s")} recorded",
                "Attack surface reduction rules blocked activity. A block is not a fault.",
                "Local Defender event log / last 24 hours",
                "Review the affected applications before deciding whether to act.",
                "Investigate", "AsrEvents"));

        // --- App Control: policy refresh failures first ---
        if (i.AppControlPolicyProblems is { Count: > 0 } problems)
        {
            // Only the first three problem entries are named in the detail text.
            var detail = string.Join("; ", problems.Take(3));
            // For example, five problems give "a; b; c; +2 more". Three or fewer add nothing.
            var more = problems.Count > 3 ? $"; +{problems.Count - 3} more" : "";
            // The title counts all problems, not only the three shown: 1 gives "policy" and any
            // other count gives "policies".
            list.Add(new OverviewFinding(OverviewTone.Caution,
                $"{problems.Count} App Control polic{(problems.Count == 1 ? "y" : "ies")} did not refresh",
                detail + more,
                "App Control policy files / last refresh",
                "Open Policies and refresh. Run elevated if a policy needs elevation.",
                "Open Policies", "WdacPolicies"));
        }

        // Info severity; counts blocks over the last 24 hours as supplied by the inputs.
        if (i.AppControlBlocks24h > 0)
            list.Add(new OverviewFinding(OverviewTone.Info,
                $"{i.AppControlBlocks24h} App Control block{(i.AppControlBlocks24h == 1 ? "" : "s")} recorded",
                "App Control blocked files from running. A block is not a fault.",
                "Code Integrity event log / last 24 hours",
                "Inspect the affected files and the policies named in the events.",
                "Investigate", "AppControlLogs"));

        // Audit events are Info, because audit mode blocks nothing.
        if (i.AppControlAudits24h > 0)
            list.Add(new OverviewFinding(OverviewTone.Info,
                $"{i.AppControlAudits24h} App Control audit event{(i.AppControlAudits24h == 1 ? "" : "s")}",
                "Audit mode logged files that would be blocked if the policy were enforced. Nothing was blocked.",
                "Code Integrity event log (3076) / last 24 hours",
                "Review before moving the policy to enforced, and add rules for files that are expected.",
                "Investigate", "AppControlLogs"));

        // Denials are Info: policy enforced as configured.
        if (i.DeviceControlDenied24h > 0)
            list.Add(new OverviewFinding(OverviewTone.Info,
                $"{i.DeviceControlDenied24h} Device Control denial{(i.DeviceControlDenied24h == 1 ? "" : "s")}",
                "Removable or peripheral device access was denied by Device Control policy.",
                "Defender Device Control log / last 24 hours",
                "Check the device and user. A denial is policy working, unless the device should be allowed.",
                "Investigate", "DCEvents"));

        // The count is nullable, and the pattern fails for null as well as for zero. When capped,
        // the number gains "+" and the word is always plural, so a capped 1 reads "1+ firewall
        // blocks". An extra sentence is then added to the detail.
        if (i.FirewallBlocks24h is > 0)
            list.Add(new OverviewFinding(OverviewTone.Info,
                $"{(i.FirewallBlocksCapped ? $"{i.FirewallBlocks24h}+" : i.FirewallBlocks24h.ToString())} firewall block{(i.FirewallBlocks24h == 1 && !i.FirewallBlocksCapped ? "" : "s")} audited",
                "Windows Filtering Platform dropped connections (non-loopback). A drop is not a fault." +
                (i.FirewallBlocksCapped ? " Only the most recent events were counted; there are more." : ""),
                "Security log 5152 / 5153 / 5157, last 24 hours",
                "Check the application and remote address; look for blocks that match a failing app.",
                "Investigate", "WfpEvents"));

        // Critical first, then caution, then info.
        return list.OrderBy(f => f.Tone switch
        {
            OverviewTone.Critical => 0,
            OverviewTone.Caution => 1,
            _ => 2,
        }).ToList();
    }
}
