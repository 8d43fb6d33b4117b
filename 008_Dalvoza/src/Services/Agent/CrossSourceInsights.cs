using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Findings produced by reading two or more things from this machine at once.
///
/// <para>
/// Everything else in an assessment reports a value and a judgement of that value in
/// isolation - Defender's definitions are old, the firewall allows inbound, a policy
/// conflicts. Those are worth reporting, but no single one of them says <b>what it means
/// together</b>. These findings connect them: a firewall profile change only matters next
/// to the firewall profiles, App Control audit events only matter next to whether anything
/// would <i>enforce</i>, and the sensor's own errors only matter next to whether the
/// collector could read it.
/// </para>
///
/// <para>
/// They consume <see cref="AgentToolCall.Signals"/>, the same counts the scoring rules
/// use, rather than re-asking the machine. That keeps the figure the report shows and the
/// finding built from it from ever disagreeing, and costs nothing.
/// </para>
/// </summary>
public static class CrossSourceInsights
{
    /// <summary>
    /// Anchors that name each finding's cause and map to a remediation entry in
    /// <see cref="Table"/>. Each one is a passage from the finding's own detail text, so
    /// editing one of those texts means updating its anchor here.
    /// </summary>
    private const string HistoryWeakenedAnchor = "Comparing the snapshots the background collector has recorded";
    /// <summary>
    /// GuidanceFor matches by substring, case-insensitively, so each anchor only needs to appear
    /// somewhere inside the Table entry's anchor or the passage. It does not have to be an exact
    /// match.
    /// </summary>
    private const string HistoryExclusionAnchor = "An exclusion stops Defender inspecting a path, an extension or a process";
    private const string ConfigWeakenedAnchor = "Defender recorded a change that made it protect less";
    private const string ConfigLeftPolicyAnchor = "it stopped coming from Group Policy or Intune";
    private const string ConfigRepeatAnchor = "has moved on three or more separate days";

    public static List<Insight> Build(AgentMachineSnapshot snap, LocalInsightReport report, IReadOnlyList<AgentToolCall> calls)
    {
        var found = new List<Insight>();
        // With no tool calls there are no signals. Findings that only read the snapshot, such as
        // encryption and disk, are also skipped in that case, not just the signal-based ones.
        if (calls is null || calls.Count == 0) return found;

        // Later calls overwrite earlier ones for the same key, so if two tool calls report the
        // same signal, the one further down the list wins rather than the two being added
        // together.
        var s = Merge(calls);

        FirewallProfileChurn(snap, s, found);
        SensorDegraded(report, s, found);
        TestDetectionsOnly(s, found);
        AuditOnlyAppControl(snap, s, found);
        LocalOnlyAsrUnderLoad(report, s, found);
        StaleScanAfterRealDetections(s, found);
        UnencryptedVolumes(snap, found);
        LowDiskUnderSecurityLoad(snap, s, found);
        EncryptionStateUnreadable(snap, found);
        ProtectionSettingChanged(s, found);
        SettingWeakenedInHistory(s, found);
        ExclusionAddedInHistory(s, found);

        // Each check only appends; this is the only place ordering happens. Weights are on a 0–100
        // scale and the highest is shown first. Ties keep the order the checks ran in, because
        // OrderByDescending is stable.
        return found.OrderByDescending(f => f.Weight).ToList();
    }

    private static Dictionary<string, double> Merge(IReadOnlyList<AgentToolCall> calls)
    {
        // Signal keys are compared case-insensitively, so "EVT:Firewall:2010" and
        // "evt:firewall:2010" land on the same entry.
        var merged = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in calls)
        {
            if (c.Signals is null) continue;
            foreach (var kv in c.Signals)
                merged[kv.Key] = kv.Value;
        }
        return merged;
    }

    /// <summary>
    /// A missing signal reads as 0, so every check treats "not collected" the same as "none
    /// counted".
    /// </summary>
    private static double S(Dictionary<string, double> s, string key)
        => s.TryGetValue(key, out var v) ? v : 0;

    /// <summary>
    /// Where each cross-source finding's cause lives in the report, and the action to take
    /// about it.
    ///
    /// <para>
    /// These are the findings a reader has least help following, because the finding is
    /// <i>about</i> the relationship between two things rather than about one of them -
    /// which means the location has to name both, and there is no one register to search.
    /// </para>
    /// </summary>
    private static readonly Guidance[] Table =
    {
        new("Comparing the snapshots the background collector has recorded",
            "Read the Settings history section below for the setting names and the dates they changed, then for each one: confirm with whoever administers this machine that the change was deliberate, and if it was not, put the setting back and find out what moved it. Changing it back locally is only half the job - if the machine is managed, set it at the policy source or the next refresh will undo you. If nobody owns the change, treat the machine as suspect rather than as misconfigured: switching protections off is a standard early step in an intrusion.",
            "get_settings_history"),
        new("An exclusion stops Defender inspecting a path, an extension or a process",
            "The Settings history section below lists each exclusion and the date it appeared. For each: confirm who added it and why, check the scope is no wider than the thing it was meant to cover, and remove any nobody can account for with `Remove-MpPreference -ExclusionPath '<path>'`. An exclusion added by someone who will not own it is the one to look at first.",
            "get_settings_history"),
        new("Defender recorded a change that made it protect less",
            "The Defender configuration changes section below has the setting, the old and new values and the time. Confirm the change was intended; if it was not, put it back and enable Tamper Protection so it cannot be changed locally again. Defender's own event text raises malware as a possible cause, so an unexplained weakening is worth treating as an incident rather than as a mistake.",
            "analyze_event_logs"),
        new("it stopped coming from Group Policy or Intune",
            "Nothing is broken, so there is nothing to switch back. The work is at the source: find out why the policy stopped asserting the value - a removed assignment, a scope change, a failed sync - and re-assert it in Intune or Group Policy so the value is held rather than merely correct.",
            "analyze_event_logs"),
        new("has moved on three or more separate days",
            "Fixing the value will not hold, because something keeps moving it. Find what: check for a local script or scheduled task re-applying itself, a second policy contesting the same key, or a user switching the control off again. The dates in the Defender configuration changes section tell you the cadence, which usually tells you which of those it is.",
            "analyze_event_logs"),
    };

    /// <summary>The remediation for a finding, looked up by which passage its reasoning
    /// uses - and only if there is one, so that a finding without a verified action states
    /// none rather than a generic placeholder.</summary>
    public static Guidance? GuidanceFor(string passage)
    {
        // An empty or whitespace passage would otherwise match nothing and fall through. The early
        // null makes "no guidance" the explicit answer.
        if (string.IsNullOrWhiteSpace(passage)) return null;
        // This returns the first Table entry whose anchor occurs anywhere in the passage. If a
        // passage ever contains two anchors, the one earlier in Table wins, so the order of
        // entries matters.
        return Table.FirstOrDefault(g => passage.Contains(g.Anchor, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Joins items as an English list: "a", "a and b", "a, b and c".</summary>
    private static string Join(IReadOnlyList<string> items)
        => items.Count switch
        {
            0 => string.Empty,
            1 => items[0],
            2 => $"{items[0]} and {items[1]}",
            _ => $"{string.Join(", ", items.Take(items.Count - 1))} and {items[^1]}",
        };

    // Weights, same scale as everything else - 0 is nothing, 100 is an incident.

    /// <summary>A network profile changing repeatedly while allowing inbound by default.</summary>
    private static void FirewallProfileChurn(AgentMachineSnapshot snap, Dictionary<string, double> s, List<Insight> found)
    {
        int changes = (int)S(s, "evt:Firewall:2010");
        if (changes <= 0) return;
        var profiles = snap?.Firewall?.Profiles;
        if (profiles is null || profiles.Count == 0) return;
        // A profile with a null InboundAction is left out, so an unread profile is never reported
        // as open.
        var open = profiles.Where(p => p.InboundAction is not null && p.InboundAction.Contains("Allow", StringComparison.OrdinalIgnoreCase))
                           .Select(p => p.Profile).ToList();
        // The finding needs both facts: at least one profile change and at least one profile that
        // allows inbound. Either one alone produces nothing.
        if (open.Count == 0) return;

        found.Add(new Insight
        {
            Key = "firewall:profile-churn-inbound-allow",
            Theme = "Firewall",
            Weight = 95,
            Title = "The machine keeps changing network profile, and the profiles allow inbound by default",
            Detail = $"The firewall log records {changes} network profile change(s), and {Join(open)} " +
                     "default to **allowing** inbound connections. Each of " +
                     "those on its own is unremarkable - laptops move between networks, and the default inbound action is a single setting. " +
                     "Together they mean that every time this machine joins a new network it lands in a state where any listening service is reachable regardless of what the rule set says. " +
                     "Set the default inbound action to Block on every profile: `Set-NetFirewallProfile -Profile Domain,Private,Public -DefaultInboundAction Block`.",
        });
    }

    /// <summary>Sense's component-start errors next to the collector's own failure to read it.</summary>
    private static void SensorDegraded(LocalInsightReport report, Dictionary<string, double> s, List<Insight> found)
    {
        // Three event IDs are added together as component failures. If a count were fractional,
        // the cast to int would truncate the total.
        int componentFailures = (int)(S(s, "evt:EDR (Sense):101") + S(s, "evt:EDR (Sense):126") + S(s, "evt:EDR (Sense):5"));
        int authFailures      = (int)S(s, "evt:EDR (Sense):405");
        if (componentFailures + authFailures == 0) return;

        var names = new List<string>();
        if (componentFailures > 0) names.Add($"{componentFailures} component start failure(s)");
        if (authFailures > 0)      names.Add($"{authFailures} authentication failure(s)");

        var anchored = new StringBuilder();
        anchored.Append($"The EDR sensor logged {Join(names)} in the period read. ");
        var gaps = report?.DataGaps;
        // The collector's gap is only mentioned as the same root cause, not as a second finding.
        // It is matched loosely, on any gap text containing "Sense".
        if (gaps is not null && gaps.Any(g => g.Contains("Sense", StringComparison.OrdinalIgnoreCase)))
            anchored.Append("The compliance collector also could not read SenseService, which is the same problem seen from the other side rather than a second one. ");
        anchored.Append("Components that fail to start do not report their own absence, so the portal can still show this device as onboarded while parts of the sensor are not running. " +
                        "Confirm with `Get-Service Sense*` and check connectivity if the authentication failures persist.");

        found.Add(new Insight
        {
            Key = "edr:sensor-degraded",
            Theme = "EDR sensor",
            Weight = 85,
            Title = "Parts of the EDR sensor are failing to start",
            Detail = anchored.ToString(),
        });
    }

    /// <summary>The detection history is reported at Severe, but is entirely test traffic.</summary>
    private static void TestDetectionsOnly(Dictionary<string, double> s, List<Insight> found)
    {
        int test   = (int)S(s, "threat:test");
        int real   = (int)S(s, "threat:real");
        int active = (int)S(s, "threat:active");

        // With no test detections this check says nothing at all, even if genuine detections
        // exist. Those are covered elsewhere, for example by StaleScanAfterRealDetections.
        if (test == 0) return;
        if (real == 0 && active == 0)
        {
            found.Add(new Insight
            {
                Key = "threats:test-samples-only",
                Theme = "Threats",
                Weight = 20,
                Title = "The threat history is entirely antivirus test files",
                Detail = $"All {test} detection(s) are EICAR or MpTest samples - the standard way " +
                         "to prove Defender is working. They are reported at Severe like any other detection, " +
                         "which makes the history look like an incident when read by severity alone. Nothing here needs investigating.",
            });
            return;
        }

        found.Add(new Insight
        {
            Key = "threats:genuine-detections",
            Theme = "Threats",
            Weight = real > 0 && active > 0 ? 90 : 45,
            Title = $"{real} genuine detection(s) alongside {test} test sample(s)",
            Detail = $"Of the detections recorded, {test} are EICAR/MpTest test files and {real} " +
                     "are genuine. " + (active > 0
                         ? $"{active} are still ACTIVE and need attention now."
                         : $"All were remediated, so this is history rather than an open issue - but the genuine ones are worth understanding, since something delivered them."),
        });
    }

    /// <summary>Audit events inviting enforcement, where enforcement is the riskier thing to leave off.</summary>
    private static void AuditOnlyAppControl(AgentMachineSnapshot snap, Dictionary<string, double> s, List<Insight> found)
    {
        int auditSigned   = (int)S(s, "evt:App Control (CI):3076");
        int auditUnsigned = (int)S(s, "evt:App Control (CI):3077");

        var ac = snap?.AppControl;
        // This fires only when there are audit events (3076) and no enforcement blocks (3077). A
        // single block event means enforcement is already partly in place, and the finding is
        // suppressed.
        if (auditSigned <= 0 || auditUnsigned > 0 || ac is null) return;

        int unsigned = ac.Policies?.Count(p => !p.IsSigned) ?? 0;
        if (unsigned == 0) return;

        found.Add(new Insight
        {
            Key = "appcontrol:audit-only-and-unsigned",
            Theme = "App Control",
            Weight = 55,
            Title = $"{auditSigned} App Control audit events, and {unsigned} policies are unsigned",
            Detail = "Nothing is being blocked - all " + auditSigned + " events are audit-mode, and there are " +
                     "no enforcement blocks. That is the impact preview for switching to enforce, and " +
                     "it is large. Separately, " + unsigned + " active policies are unsigned, so anyone " +
                     "able to write the .cip files and reboot can remove them. Work through the audit events before enforcing, and sign the policies before relying on them.",
        });
    }

    /// <summary>ASR actively blocking, with some of its rules existing only in local preferences.</summary>
    private static void LocalOnlyAsrUnderLoad(LocalInsightReport report, Dictionary<string, double> s, List<Insight> found)
    {
        int asrBlocks = (int)S(s, "evt:Defender AV:1121");
        if (asrBlocks <= 0) return;

        var whereIsIt = report?.Insights?.FirstOrDefault(f =>
            f.Id is not null && f.Id.Contains("ASR-LOCAL-ONLY", StringComparison.OrdinalIgnoreCase));
        // This depends on an earlier local insight whose Id contains "ASR-LOCAL-ONLY". Without it,
        // ASR blocks alone produce no finding.
        if (whereIsIt is null) return;

        found.Add(new Insight
        {
            Key = "asr:local-only-under-load",
            Theme = "Attack surface",
            Weight = 70,
            Title = "ASR rules are actively blocking, but are configured locally only",
            Detail = $"ASR rules blocked {asrBlocks} operation(s) in the period read, so they are doing " +
                     "real work. Some of those rules exist only in local preferences and not in policy, which means they will " +
                     "disappear on reimage and can be removed by anyone with local admin. Protection that is demonstrably being used should not be held in the one place that does not survive a rebuild - move them to Intune or Group Policy.",
        });
    }

    /// <summary>A full scan that is two or three times overdue, on a machine that has had genuine detections.</summary>
    private static void StaleScanAfterRealDetections(Dictionary<string, double> s, List<Insight> found)
    {
        int days   = (int)S(s, "av:fullscanage");
        int real   = (int)S(s, "threat:real");
        int quarantined = (int)S(s, "threat:quarantined");

        // The 30-day threshold is shared with LowDiskUnderSecurityLoad's overdue check. Keep both
        // in step if either changes.
        if (days < 30 || real == 0) return;

        found.Add(new Insight
        {
            Key = "av:stale-scan-after-detections",
            Theme = "Antivirus",
            Weight = 70,
            Title = $"No full scan in {days} days, on a machine that has had {real} genuine detection(s)",
            Detail = $"The last full scan was {days} days ago and {real} genuine (non-test) detection(s) " +
                     "have been recorded. Those two facts are unremarkable apart and matter together: real-time protection only inspects files as they are accessed, so nothing has re-examined what was already on disk when the malware arrived - archives, installers, and anything nobody has opened since. " +
                     (quarantined > 0 ? $"Quarantine still holds {quarantined} item(s). " : "") +
                     "Run a full scan in a maintenance window; it is I/O heavy and should not be started ad hoc on a machine somebody is using.",
        });
    }

    /// <summary>
    /// A volume that is not encrypted, where every other control on the machine assumes it is.
    ///
    /// <para>
    /// Firewall, Defender, App Control, device control - all of it is read from a running
    /// Windows, and none of it is a control on a disk once that disk is simply mounted
    /// elsewhere. An unprotected system volume is reported on its own and weighted highest;
    /// otherwise the unprotected data volumes are reported together.
    /// </para>
    /// </summary>
    private static void UnencryptedVolumes(AgentMachineSnapshot snap, List<Insight> found)
    {
        var volumes = snap?.Storage?.Volumes;
        if (volumes is null || volumes.Count == 0) return;
        // The comparison is to false, not a negation, so volumes whose BitLocker state is null
        // (unread) are not counted as unprotected. EncryptionStateUnreadable handles those.
        var unprotected = volumes.Where(v => v.BitLockerProtected == false).ToList();
        if (unprotected.Count == 0) return;

        var sys = unprotected.FirstOrDefault(v => v.IsSystemVolume);
        // A system volume that is unprotected takes over the whole report. Other unprotected
        // volumes are then only counted in its text, not listed, and the data-volume finding is
        // skipped.
        if (sys is not null)
        {
            found.Add(new Insight
            {
                Key = "encryption:system-volume-unprotected",
                Theme = "Encryption",
                Weight = 98,
                Title = $"{sys.Letter} is the system volume and BitLocker is not protecting it",
                Detail = $"{sys.Letter} holds Windows and is not encrypted. Everything else on this page " +
                         "describes what happens while Windows is running - Defender, App Control, the " +
                         "firewall, device control. None of it applies to this disk once it is removed " +
                         "from the machine and mounted somewhere else, where the whole volume reads as " +
                         "ordinary files with no credential required. " +
                         (unprotected.Count > 1 ? $"{unprotected.Count - 1} other volume(s) are unencrypted as well. " : "") +
                         "Check that a TPM is present and enabled, then enable BitLocker: " +
                         $"`Enable-BitLocker -MountPoint {sys.Letter} -EncryptionMethod XtsAes256 " +
                         "-UsedSpaceOnly -TpmProtector`. Make sure recovery keys escrow to Entra ID or " +
                         "AD before you start - encryption without a recoverable key turns a lost PIN " +
                         "into a lost machine.",
            });
            return;
        }

        // Only reached when every unprotected volume is a data volume. The title and detail switch
        // between singular and plural on the count; for example, one volume gives "D: is not
        // encrypted".
        var letters = unprotected.Select(v => v.Letter).ToList();
        found.Add(new Insight
        {
            Key = "encryption:data-volume-unprotected",
            Theme = "Encryption",
            Weight = 62,
            Title = Join(letters) + (unprotected.Count == 1 ? " is" : " are") + " not encrypted",
            Detail = $"The system volume is protected but {Join(letters)} {(unprotected.Count == 1 ? "is" : "are")} not. That is the expected state for a " +
                     "recovery partition or a removable drive and a real gap for anything holding user or business data, and the difference is not something this assessment can see from here. " +
                     $"Check what is on {(unprotected.Count == 1 ? "it" : "them")}; if the answer is data, encrypt " +
                     $"{(unprotected.Count == 1 ? "it" : "them")} too.",
        });
    }

    /// <summary>A nearly-full system volume under exactly the defenses that fail quietly on it.</summary>
    private static void LowDiskUnderSecurityLoad(AgentMachineSnapshot snap, Dictionary<string, double> s, List<Insight> found)
    {
        var sys = snap?.Storage?.SystemVolume;
        if (sys is null) return;

        // Any CapacitySeverity other than Critical or Warning, including null, means no finding.
        bool critical = string.Equals(sys.CapacitySeverity, "Critical", StringComparison.OrdinalIgnoreCase);
        bool warning  = string.Equals(sys.CapacitySeverity, "Warning",  StringComparison.OrdinalIgnoreCase);
        if (!critical && !warning) return;

        // What actually makes this a security finding rather than a housekeeping one: the
        // defenses on the same disk that need space to work.
        double freePct = sys.FreePercent ?? 0;
        int fullScanAge = (int)S(s, "av:fullscanage");
        int quarantined = (int)S(s, "threat:quarantined");

        var consequences = new List<string>();
        bool scanOverue = false;
        if (fullScanAge >= 30) { scanOverue = true; consequences.Add($"the last full scan was {fullScanAge} days ago and one is overdue, and a full scan needs working space it may not find here"); }
        if (quarantined > 0)   consequences.Add($"quarantine is holding {quarantined} item(s) on this same volume");
        // These last two consequences are always listed, so the detail never ends up with an empty
        // list to join.
        consequences.Add("signature and platform updates stage to disk and fail quietly when they cannot, surfacing later as a machine that is simply out of date rather than as an error");
        consequences.Add("event logs wrap early at low disk, so the evidence you would want after an incident is the first thing to go");

        // Critical is 88 whatever else is true. Under Warning, an overdue full scan raises it from
        // 66 to 72.
        int weight = critical ? 88 : scanOverue ? 72 : 66;

        found.Add(new Insight
        {
            Key = "storage:low-free-space",
            Theme = "Storage",
            Weight = weight,
            Title = critical
                ? $"{sys.Letter} is nearly full - {sys.FreeDisplay} free ({freePct:F0}%)"
                : $"{sys.Letter} is running low on space - {sys.FreeDisplay} free of {sys.TotalDisplay} ({freePct:F0}%)",
            Detail = $"{sys.Letter} has {sys.FreeDisplay} free of {sys.TotalDisplay} ({freePct:F0}%). " +
                     "Low disk is usually filed as an operational problem rather than a security one, and on this machine it is both: " +
                     string.Join("; ", consequences) +
                     ". Clear space before acting on the other findings on this page, otherwise the remediation is competing with the problem.",
        });
    }

    /// <summary>BitLocker state could not be read at all, which is distinct from it being off.</summary>
    private static void EncryptionStateUnreadable(AgentMachineSnapshot snap, List<Insight> found)
    {
        var storage = snap?.Storage;
        if (storage is null) return;

        // If the read succeeded, the real state is reported through UnencryptedVolumes instead.
        if (storage.EncryptionRead) return;

        // If any volume has a known BitLocker state, the query partly worked, so "unreadable"
        // would overstate it. The finding is only for when every state is null.
        if (storage.Volumes.Any(v => v.BitLockerProtected is not null)) return;

        found.Add(new Insight
        {
            Key = "encryption:state-unreadable",
            Theme = "Encryption",
            Weight = 40,
            Title = "BitLocker state could not be read, so encryption is unknown rather than fine",
            Detail = "The BitLocker query did not return. It needs elevation, so a refusal here is " +
                     "usually a permission limit rather than a statement about the machine - but it does " +
                     "mean nothing on this page has established whether the disk is encrypted. Treat it as unread, not as passed. " +
                     "Re-run elevated, or check centrally: `Get-BitLockerVolume | " +
                     "Select-Object MountPoint, VolumeStatus, ProtectionStatus`.",
        });
    }

    /// <summary>
    /// A security setting that is on now but reads as changed, or as no longer owned by policy.
    ///
    /// <para>
    /// This is the one kind of drift a configuration audit structurally cannot show, because
    /// the audit reads the value and the value is right - a control switched off and then
    /// switched back on audits as a pass, and a value that falls back to Windows' default
    /// once the policy stops managing it still matches the baseline. The event log is the
    /// only place either of those is written down.
    /// </para>
    /// </summary>
    private static void ProtectionSettingChanged(Dictionary<string, double> signals, List<Insight> found)
    {
        int weakened    = (int)S(signals, "cfg:weakened");
        int leftPolicy  = (int)S(signals, "cfg:leftpolicy");

        if (weakened > 0)
        {
            found.Add(new Insight
            {
                Title = weakened == 1
                    ? "A Defender protection setting was weakened"
                    : $"{weakened} Defender protection settings were weakened",
                Key = "config:protection-setting-weakened",
                Theme = "Configuration change",
                Weight = 92,
                Fix = GuidanceFor(ConfigWeakenedAnchor)!.Fix,
                Evidence = GuidanceFor(ConfigWeakenedAnchor)!.Evidence,
                Detail = "Defender recorded a change that made it protect less - a scan feature switched off, an " +
                         "exclusion added, or an ASR rule moved out of block mode. Defender's own event text says this may be " +
                         "the result of malware, and it is worth confirming somebody meant to do it before assuming " +
                         "otherwise. Every other check in this assessment reads the machine's current state, which now reports " +
                         "the weakened value as normal; the event log is the only place the change itself is visible. The detail is under " +
                         "Defender configuration changes in the event log section.",
            });
        }

        if (leftPolicy > 0)
        {
            found.Add(new Insight
            {
                Title = leftPolicy == 1
                    ? "A Defender setting is no longer being set by policy"
                    : $"{leftPolicy} Defender settings are no longer being set by policy",
                Key = "config:no-longer-set-by-policy",
                Theme = "Configuration drift",
                Weight = 58,
                Fix = GuidanceFor(ConfigLeftPolicyAnchor)!.Fix,
                Evidence = GuidanceFor(ConfigLeftPolicyAnchor)!.Evidence,
                Detail = "The value did not change - it is still correct - but it stopped coming from Group "
                       + "Policy or Intune and fell back to a local setting or the Windows default. Nothing is "
                       + "holding it there any more, so the next thing to write that key wins and no policy report "
                       + "will show a difference. This is the one kind of drift a configuration audit cannot find, "
                       + "because the audit reads the value and the value is right.",
            });
        }

        // Unlike the two findings above, this signal is read only at the point it is needed. All
        // three are independent, and any combination can be added.
        int repeats = (int)S(signals, "cfg:repeat");
        if (repeats > 0)
        {
            found.Add(new Insight
            {
                Title = repeats == 1
                    ? "A Defender protection setting keeps being changed"
                    : $"{repeats} Defender protection settings keep being changed",
                Key = "config:setting-repeatedly-changed",
                Theme = "Configuration drift",
                Weight = 74,
                Fix = GuidanceFor(ConfigRepeatAnchor)!.Fix,
                Evidence = GuidanceFor(ConfigRepeatAnchor)!.Evidence,
                Detail = "This setting has moved on three or more separate days in the history Dalvoza has recorded " +
                         "for this machine. A single change is somebody doing something; repeated changes to the same " +
                         "protection setting mean something is contesting it - a policy being overridden locally, a script " +
                         "re-applying itself each time it runs, or a user switching a control off again after it is put back. " +
                         "Current state only shows who won most recently, and the event log only covers the last fortnight, " +
                         "so neither can show the pattern. The settings and dates are under Defender configuration changes.",
            });
        }
    }

    /// <summary>
    /// A protection that was on and is now off, established by comparing recorded snapshots.
    ///
    /// <para>
    /// This does not depend on the event log still holding the change, and it also covers
    /// settings that have no Defender event at all: the firewall profiles, App Control,
    /// Device Guard, BitLocker, Remote Desktop and the PowerShell policy.
    /// </para>
    /// </summary>
    private static void SettingWeakenedInHistory(Dictionary<string, double> signals, List<Insight> found)
    {
        int weakened = (int)S(signals, "hist:weakened");
        if (weakened <= 0) return;

        int days = (int)S(signals, "hist:days");
        // A span of 0 or 1 day falls back to "the recorded history". For example, 14 gives "the
        // last 14 days".
        string span = days <= 1 ? "the recorded history" : $"the last {days} days";

        found.Add(new Insight
        {
            Title = weakened == 1
                ? "A security setting was switched off during " + span
                : $"{weakened} security settings were switched off during {span}",
            Key = "history:setting-weakened",
            Theme = "Configuration change",
            Weight = 88,
            Fix = GuidanceFor(HistoryWeakenedAnchor)!.Fix,
            Evidence = GuidanceFor(HistoryWeakenedAnchor)!.Evidence,
            Detail = "Comparing the snapshots the background collector has recorded shows a protection "
                   + "that was on and is now off. Unlike Defender's own configuration events, this covers "
                   + "settings that emit no event at all - the firewall profiles, App Control, Device "
                   + "Guard, BitLocker, Remote Desktop and the PowerShell policy - and it does not "
                   + "depend on the event log still holding the change. The snapshots are taken as "
                   + "SYSTEM, so coverage does not depend on who was signed in when it happened. The "
                   + "settings and dates are under Settings history.",
        });
    }

    /// <summary>An exclusion that appeared between two snapshots.</summary>
    private static void ExclusionAddedInHistory(Dictionary<string, double> signals, List<Insight> found)
    {
        int added = (int)S(signals, "hist:exclusions");
        if (added <= 0) return;

        int days = (int)S(signals, "hist:days");
        string span = days <= 1 ? "the recorded history" : $"the last {days} days";

        found.Add(new Insight
        {
            Title = added == 1
                ? "A Defender exclusion was added during " + span
                : $"{added} Defender exclusions were added during {span}",
            Key = "history:exclusion-added",
            Theme = "Configuration change",
            Weight = 90,
            Fix = GuidanceFor(HistoryExclusionAnchor)!.Fix,
            Evidence = GuidanceFor(HistoryExclusionAnchor)!.Evidence,
            Detail = "An exclusion stops Defender inspecting a path, an extension or a process. Nothing "
                   + "else about the machine's reported health changes when one is added, so this is not "
                   + "visible to any check that reads current state - it is only visible by comparison. "
                   + "Adding exclusions is routine administration and it is also a standard step in an "
                   + "intrusion, so confirm each one was expected and that the scope is no wider than it "
                   + "needs to be. The entries and the dates are under Settings history.",
        });
    }

    /// <summary>A single cross-source finding.</summary>
    public sealed class Insight
    {
        public int Weight;
        public string Key = string.Empty;
        public string Title = string.Empty;
        public string Detail = string.Empty;
        public string Theme = string.Empty;
        public string Fix = string.Empty;
        public string Evidence = string.Empty;
    }

    /// <summary>A remediation table entry: the passage that identifies the finding, the
    /// action to take, and the tool whose output is the evidence for it.</summary>
    public sealed record Guidance(string Anchor, string Fix, string Evidence);
}
