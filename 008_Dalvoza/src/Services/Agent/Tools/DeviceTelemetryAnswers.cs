using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Composes a plain-English answer from device telemetry without an LLM.
///
/// The prose is built here, deterministically, from the same rows the LLM would
/// have seen. The numbers it quotes are the pipeline's own recorded counts, which
/// is what makes a composed answer checkable where an LLM one is not.
///
/// Each sentence carries the window it is accurate for, because device posture
/// changes: 76 ASR rules configured on one machine is true at 09:12 and stale at 10:04.
/// </summary>
internal static class DeviceTelemetryAnswers
{
    /// <summary>
    /// Every caller uses the result's Length or string methods on it, so a Reader must return a
    /// non-null string, with empty for a missing or blank field.
    /// </summary>
    internal delegate string Reader(Dictionary<string, JsonElement> row, string key);

    // Words a reader uses for a pipeline property name: "antivirus" or "malware" for
    // AvDetections. The qualifier list closes the other way round - "recent" or
    // "events" in a section name does not make a question about it.
    private static readonly Dictionary<string, string[]> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AvDetections"] = ["threat", "malware", "virus", "trojan", "ransomware", "infected", "quarantine"],
    };

    /// <summary>
    /// Compared ordinally against words that Asked has already lowercased, so every entry here must
    /// be lowercase.
    /// </summary>
    private static readonly HashSet<string> Qualifiers = new(StringComparer.Ordinal)
        { "suspicious", "events", "event", "device", "recent", "info", "notable", "secure" };

    /// <summary>
    /// Build the answer, or return <c>null</c> and let the planner and the model
    /// decide as they always have. Deterministic for a given input.
    /// </summary>
    internal static string? Build(
        string device,
        IReadOnlyDictionary<string, List<Dictionary<string, JsonElement>>> rendered,
        IReadOnlyDictionary<string, List<Dictionary<string, JsonElement>>> allSections,
        Reader field,
        string question,
        CollectorSnapshotStore.Snapshot? collector = null)
    {
        // With no rendered section there is nothing to compose from, so the caller gets null even
        // if other sections were asked about and came back empty.
        if (rendered.Count == 0)
            return null;

        // A question asking how to do something is not answered from stored posture.
        if (WantsGuidance(question))
            return null;

        var sentences = new List<string>();

        // A case-insensitive copy, so the SensorHealth fold below rewrites this local map and
        // never the caller's dictionary.
        var byName = rendered.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

        // SensorHealth and DeviceInfo are two projections of one device row, and DeviceInfo
        // carries everything SensorHealth does. Fold SensorHealth into DeviceInfo, because the
        // composer keys on the section and the other would only duplicate the health sentence.
        if (byName.TryGetValue("SensorHealth", out var sensor) && byName.TryGetValue("DeviceInfo", out var info))
        {
            // DeviceInfo rows come first, so where both projections carry a field, Health takes
            // the DeviceInfo value, because it reads the first non-empty value across rows.
            byName["DeviceInfo"] = [.. info, .. sensor];
            // After this fold the "SensorHealth" switch arm below is reached only when DeviceInfo
            // was not rendered.
            byName.Remove("SensorHealth");
        }

        // A question about something the query recorded no rows for is answered by
        // saying so, not by composing a sentence about the other evidence.
        //
        // Sections, not keys: an ASR question asks for Processes and Alerts too, and
        // a machine with ASR events but none of either is still an ASR answer.
        var asked = allSections.Keys.Where(k => Asked(k, question) > 0).ToList();
        // All asked sections must be empty. If any one of them has rows, composition goes ahead.
        if (asked.Count > 0 && asked.All(k => allSections[k].Count == 0))
        {
            // Distinct is needed because "Persistence" and "PersistenceAndRecon" both map to the
            // same subject phrase.
            var subject = Join(asked.Select(Subject).Distinct(StringComparer.OrdinalIgnoreCase));
            return $"No {subject} were recorded for {device} in the window that was queried. " +
                   "That is the query coming back empty rather than a clean bill of health - it covers the tables and the period searched, and nothing outside them.";
        }

        // Most-significant section first, and a section that was asked for outranks an
        // unasked one of equal weight - "Was the ASR blocked" over a machine with both
        // ASR and process evidence must answer the ASR question.
        foreach (var (section, rows) in byName.OrderByDescending(kv => Weight(kv.Key) + Asked(kv.Key, question)))
        {
            // The switch keys on exact, case-sensitive section names. A rendered key in any other
            // casing falls through to Generic.
            string? sentence = section switch
            {
                "AsrEvents" => Asr(device, rows, allSections, field, collector),
                "AvDetections" => Av(rows, field),
                "AppControlEvents" => AppControl(rows, field),
                "DeviceControlEvents" => DeviceControl(rows, field),
                "NetworkProtectionEvents" => NetworkProtection(rows, field),
                "FirewallEvents" => Firewall(rows, field),
                "Vulnerabilities" => Vulnerabilities(rows, field),
                "Alerts" => Alerts(rows, field),
                "SecureConfigGaps" => ConfigGaps(rows, field),
                "SensorHealth" or "DeviceInfo" => Health(device, rows, field),
                "SuspiciousProcesses" => Processes(rows, field),
                "Network" => Connections(rows, field),
                "Logons" => Logons(rows, field),
                "PersistenceAndRecon" or "Persistence" => Persistence(rows, field),
                "SuspiciousFileWrites" => FileWrites(rows, field),
                _ => Generic(section, rows),
            };
            // A null or blank sentence is skipped and does not count toward the limit of two, so a
            // section with nothing sayable gives way to the next one in rank order.
            if (!string.IsNullOrWhiteSpace(sentence))
                sentences.Add(sentence);

            // Two facts is the useful amount. Four stop being a briefing and become a
            // transcript of whatever the window happened to contain.
            if (sentences.Count == 2)
                break;
        }

        // Null rather than an empty string, so the caller falls back to the planner and model
        // whenever no section produced a sentence.
        return sentences.Count == 0 ? null : string.Join(" ", sentences);
    }

    /// <summary>
    /// Whether the question is asking how to do something, which a stored-posture answer
    /// would not address.
    /// </summary>
    internal static bool WantsGuidance(string? question)
    {
        // A null question is treated as empty. It is lowercased once, so the phrase checks below
        // can stay ordinal.
        var q = (question ?? "").ToLowerInvariant();
        return q.StartsWith("how do i", StringComparison.Ordinal) ||
               q.StartsWith("how can i", StringComparison.Ordinal) ||
               q.StartsWith("how would i", StringComparison.Ordinal) ||
               q.StartsWith("how to ", StringComparison.Ordinal) ||
               q.StartsWith("should i", StringComparison.Ordinal) ||
               q.StartsWith("can i ", StringComparison.Ordinal) ||
               q.StartsWith("what is the difference", StringComparison.Ordinal) ||
               q.StartsWith("what's the difference", StringComparison.Ordinal) ||
               q.Contains("best practice", StringComparison.Ordinal) ||
               q.Contains("how do i", StringComparison.Ordinal);
    }

    /// <summary>
    /// How much the question asked for this section, taken from the section's words
    /// and a reader's synonyms for it. A section the question never mentioned is not
    /// thereby unanswerable - it is just a less relevant one.
    /// </summary>
    private static int Asked(string section, string question)
    {
        // With no question text, every section scores 0 and ordering falls back to Weight alone.
        if (string.IsNullOrWhiteSpace(question)) return 0;
        var q = question.ToLowerInvariant();
        // A qualifier is not a subject: "recent" and "events" appear in section names,
        // and a question about "recent incidents" must not be counted as having asked for them.
        var match = Spaced(section).ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(w => w.Length > 3 && !Qualifiers.Contains(w) &&
                      (q.Contains(w, StringComparison.Ordinal) ||
                       (w.EndsWith('s') && q.Contains(w[..^1], StringComparison.Ordinal))));

        // Synonyms are consulted only when no name word matched. They are plain substrings, so
        // "threat" also matches "threats".
        if (!match && Synonyms.TryGetValue(section, out var words))
            match = words.Any(s => q.Contains(s, StringComparison.Ordinal));

        // 1000 is far above the largest Weight (100), so any asked section outranks every unasked
        // one, and asked sections are then ordered among themselves by Weight.
        return match ? 1000 : 0;
    }

    /// <summary>How the composer refers to a section that returned nothing.</summary>
    private static string Subject(string section) => section switch
    {
        "AvDetections" => "antivirus detections",
        "Alerts" => "Defender alerts",
        "AsrEvents" => "ASR enforcement events",
        "SuspiciousProcesses" => "suspicious process launches",
        "SecureConfigGaps" => "secure configuration gaps",
        "PersistenceAndRecon" or "Persistence" => "persistence or reconnaissance events",
        _ => Spaced(section).ToLowerInvariant(),
    };

    /// <summary>
    /// Ties, such as the two persistence names at 51, keep their dictionary order, because
    /// OrderByDescending is a stable sort. SensorHealth at 50 ranks above DeviceInfo at 45 when it
    /// is not folded.
    /// </summary>
    private static int Weight(string section) => section switch
    {
        "Alerts" => 100,
        "AsrEvents" => 90,
        "AvDetections" => 85,
        "DeviceControlEvents" => 80,
        "AppControlEvents" => 75,
        "Vulnerabilities" => 70,
        "NetworkProtectionEvents" => 65,
        "SecureConfigGaps" => 60,
        "FirewallEvents" => 55,
        "SuspiciousProcesses" => 52,
        "Persistence" => 51,
        "PersistenceAndRecon" => 51,
        "SuspiciousFileWrites" => 50,
        "Logons" => 48,
        "Network" => 47,
        "SensorHealth" => 50,
        "DeviceInfo" => 45,
        _ => 10,
    };

    // ------------------------------------------------------------- sections

    /// <summary>
    /// ASR telemetry groups into exactly three populations, and they must not be conflated.
    ///
    ///   1. Rules <b>configured</b> on the device, and their mode. Knowable only by
    ///      asking the device - Advanced Hunting has no such table - so it comes from
    ///      <see cref="CollectorSnapshotStore"/> when a collector has ever run here.
    ///   2. <b>Block</b> events that fired in the window.
    ///   3. <b>Audit / warn</b> events that fired in the window.
    ///
    /// A rule in audit mode that fired is evidence the posture is observing rather
    /// than preventing - logging the activity and stopping none of it.
    /// </summary>
    private static string? Asr(
        string device,
        List<Dictionary<string, JsonElement>> rows,
        IReadOnlyDictionary<string, List<Dictionary<string, JsonElement>>> allSections,
        Reader field,
        CollectorSnapshotStore.Snapshot? collector)
    {
        // Keyed by spaced rule name, ignoring case, so the Blocked, Audited and Warned actions of
        // one rule collapse into a single entry.
        var seen = new Dictionary<string, (string Mode, long Count)>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var action = field(row, "ActionType");
            // Rows with no ActionType are dropped and are not counted as blocks, even though Mode
            // would classify an empty string as "block".
            if (action.Length == 0)
                continue;

            var mode = Mode(action);
            var name = RuleName(action);
            if (name.Length == 0)
                continue;

            // Count falls back to 1, so a row without a usable Count is one firing.
            var count = Count(row, field);
            // Block wins once either side is block, and counts add. Example: AsrFooAudited with
            // Count 3 plus AsrFooBlocked with Count 2 gives ("block", 5). Between audit and warn,
            // the later row's mode wins.
            seen[name] = seen.TryGetValue(name, out var existing)
                ? (existing.Mode == "block" || mode == "block" ? "block" : mode, existing.Count + count)
                : (mode, count);
        }

        // Null when no row yields a rule name, so a section of unparseable rows does not produce a
        // "0 rules fired" sentence.
        if (seen.Count == 0)
            return null;

        var blocking = seen.Where(k => k.Value.Mode == "block").ToList();
        var audit = seen.Where(k => k.Value.Mode == "audit").ToList();
        var warn = seen.Where(k => k.Value.Mode == "warn").ToList();

        var sb = new StringBuilder();

        // "74 rules are configured on WIN-…" - the configured inventory, with its modes,
        // which are only knowable from a collector snapshot of the device.
        //
        // It is attached to this device or not at all. A fleet has many machines, and
        // stating another machine's rule count as though it described the one being asked
        // about is a confident wrong answer. SameDevice is the test, because a device is
        // identified by several names.
        var posture = collector is not null && SameDevice(collector.DeviceName, device) ? collector.Summary : null;
        if (posture is { AsrTotalRules: > 0 })
        {
            // Clamped at zero, because the snapshot's block and audit counts are not guaranteed to
            // sum to at most the total. Example: total 74, block 60, audit 10 gives 4 unset.
            var unset = Math.Max(0, posture.AsrTotalRules - posture.AsrBlockModeRules - posture.AsrAuditModeRules);
            sb.Append($"{posture.AsrTotalRules} ASR rules are configured on {device}: {posture.AsrBlockModeRules} in block mode, {posture.AsrAuditModeRules} " +
                      "in audit mode");
            if (unset > 0)
                sb.Append($" and {unset} doing nothing");
            sb.Append('.');

            if (posture.AsrBlockModeRules == 0)
                sb.Append(" Nothing is being blocked, so this is telemetry rather than protection.");

            // This sentence is left open on purpose. The mode clause appended next completes it,
            // which is why that clause starts with " - ", ". " or " and".
            sb.Append($" Of those, {seen.Count} actually fired in the hunting window");
        }
        else
        {
            // Example: "3 ASR rules fired on WIN-01 in this window", with the sentence still open
            // for the mode clause.
            sb.Append($"{seen.Count} ASR rule{S(seen.Count)} fired on {device} in this window");
        }

        // Mixed block and audit/warn is the first branch. Then all audit/warn. The else is reached
        // only when every rule is block, since seen is not empty here.
        if (blocking.Count > 0 && (audit.Count > 0 || warn.Count > 0))
            sb.Append($" - {blocking.Count} blocking, {audit.Count + warn.Count} in audit or warn mode, " +
                      "which log and do not stop anything.");
        else if (audit.Count + warn.Count == seen.Count)
            sb.Append(". Every one of them was in audit or warn mode, so " +
                      (seen.Count == 1 ? "it" : "they") + " logged the activity and stopped none of it.");
        else
            sb.Append(" and all of them blocked.");

        if (blocking.Count > 0)
            sb.Append(" Blocking: " + Join(blocking.Select(k => $"{k.Key} ({k.Value.Count}×)")) + ".");

        if (audit.Count + warn.Count > 0)
            sb.Append(" Logging only: " +
                      Join(audit.Concat(warn).Select(k => $"{k.Key} ({k.Value.Count}×)")) +
                      " - these would have to be switched to block to be protection rather than telemetry.");

        // Counted from allSections rather than rendered, so config gaps are reported here even
        // when SecureConfigGaps was not chosen for its own sentence.
        var gaps = AsrGaps(allSections, field);
        if (gaps > 0)
        {
            sb.Append($" Separately, the secure configuration assessment reports {gaps} " +
                      $"Attack Surface Reduction item{S(gaps)} as not configured on this device.");

            if (audit.Count + warn.Count > 0)
                sb.Append(" A rule can appear in both lists without either being wrong - audit mode emits events and still fails the assessment, because the assessment asks whether the rule blocks.");
        }

        // Say where the inventory came from and how old it is, both ways round: a number
        // that is current is worth knowing, and one that is not is the whole point.
        if (posture is { AsrTotalRules: > 0 })
        {
            // The null-forgiving operator holds because posture is non-null only when collector
            // was non-null and matched this device.
            sb.Append($" The rule inventory is from the collector snapshot taken {collector!.CollectedUtc:yyyy-MM-dd HH:mm} UTC");
            sb.Append(collector.IsStale
                ? " - configuration can have changed since, so confirm before acting on the counts."
                : "; the fired rules are from Advanced Hunting over the investigation window.");
        }
        else
        {
            // Used whenever no matching snapshot with a positive rule total exists, including a
            // snapshot taken from a different device.
            sb.Append(" One limit worth knowing: these are rules that fired. Advanced Hunting has no table of configured rules and their modes, so a rule that is enabled and has never triggered leaves no trace here. This is coverage that was exercised, not an inventory of what is switched on - run the Dalvoza collector on the device, or read Get-MpPreference, for that.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Whether two names are the same device. A row's <c>DeviceName</c> is often a
    /// fully-qualified name while the snapshot was recorded against the bare hostname,
    /// and an exact comparison would treat them as two devices. Decided once, shared
    /// with the snapshot store.
    /// </summary>
    private static bool SameDevice(string? a, string? b) => CollectorSnapshotStore.SameDevice(a, b);

    private static int AsrGaps(IReadOnlyDictionary<string, List<Dictionary<string, JsonElement>>> allSections, Reader field)
    {
        if (!allSections.TryGetValue("SecureConfigGaps", out var gaps))
            return 0;

        return gaps.Count(g =>
        {
            // Subcategory and category are joined with a space, so a phrase cannot match across
            // the boundary of the two fields.
            var hay = field(g, "ConfigurationSubcategory") + " " + field(g, "ConfigurationCategory");
            // "ASR" is matched case-sensitively, so only the uppercase acronym counts, while
            // "attack surface" matches in any case.
            return hay.Contains("attack surface", StringComparison.OrdinalIgnoreCase) ||
                   hay.Contains("ASR", StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// Anything not ending in Audited or Warned, including unrecognised action names, is classed as
    /// block.
    /// </summary>
    private static string Mode(string action) =>
        action.EndsWith("Audited", StringComparison.OrdinalIgnoreCase) ? "audit" :
        action.EndsWith("Warned", StringComparison.OrdinalIgnoreCase) ? "warn" : "block";

    /// <summary>
    /// Example: "AsrOfficeChildProcessBlocked" becomes "Office Child Process". Only one suffix is
    /// removed.
    /// </summary>
    private static string RuleName(string action)
    {
        var s = action;
        if (s.StartsWith("Asr", StringComparison.OrdinalIgnoreCase)) s = s[3..];

        // "Blocked", "Audited" and "Warned" are tried before their shorter stems, so "Blocked" is
        // not cut down to a leftover "ed".
        foreach (var suffix in new[] { "Blocked", "Audited", "Warned", "Block", "Audit", "Warn" })
            if (s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { s = s[..^suffix.Length]; break; }

        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            // A space goes only before a capital that follows a non-capital, so a run of capitals
            // such as "USB" stays as one word.
            if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1]))
                sb.Append(' ');
            sb.Append(s[i]);
        }

        return sb.ToString().Trim();
    }

    private static string? Av(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        // A detection is named by threat, then file, then hash, whichever is first non-empty. Only
        // the first four distinct names are listed.
        var threats = rows.Select(r => First(r, field, "ThreatName", "FileName", "SHA256"))
                          .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Counts rows whose action or remediation text mentions NotRemediated or Detected. A row
        // matching both is still counted once.
        var detected = rows.Count(r =>
        {
            var a = field(r, "ActionType") + " " + field(r, "RemediationAction");
            return a.Contains("NotRemediated", StringComparison.OrdinalIgnoreCase) ||
                   a.Contains("Detected", StringComparison.OrdinalIgnoreCase);
        });

        var sb = new StringBuilder($"Antivirus recorded {rows.Count} detection{S(rows.Count)}");
        if (threats.Count > 0)
            sb.Append(" - " + Join(threats.Take(4)));
        sb.Append('.');

        if (detected > 0)
            sb.Append($" {detected} {(detected == 1 ? "is" : "are")} recorded as detected rather " +
                      "than cleaned, so check the action taken before treating this as closed.");

        return sb.ToString();
    }

    private static string? AppControl(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        // Only rows with "Audit" in the action count as audited. Every other row, including one
        // with an empty action, is treated as blocked.
        var audited = rows.Count(r => field(r, "ActionType").Contains("Audit", StringComparison.OrdinalIgnoreCase));
        var blocked = rows.Count - audited;

        return audited switch
        {
            0 => $"App Control blocked {rows.Count} execution{S(rows.Count)} on this device.",
            _ when audited == rows.Count =>
                $"App Control logged {rows.Count} event{S(rows.Count)}, all of them audit-only - " +
                "the policy is watching what would have been blocked and is blocking nothing. " +
                "These are the entries to review before moving it to enforce.",
            _ => $"App Control logged {rows.Count} event{S(rows.Count)}: {blocked} blocked and " +
                 $"{audited} audit-only, so the policy is enforcing in part and observing in part."
        };
    }

    private static string? DeviceControl(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        // A denial pattern with no allow alongside it means the policy is deny-by-default,
        // which is worth saying rather than leaving the reader to infer it.
        var denied = rows.Count(r =>
        {
            var a = field(r, "ActionType");
            return a.Contains("Denied", StringComparison.OrdinalIgnoreCase) ||
                   a.Contains("Block", StringComparison.OrdinalIgnoreCase);
        });
        var allowed = rows.Count - denied;

        // The deny-by-default wording needs at least one denial and zero allows. Any allowed row
        // switches to the plain count.
        return denied > 0 && allowed == 0
            ? $"Every one of the {rows.Count} Device Control event{S(rows.Count)} in this window " +
              "is a denial, with nothing allowed. That is the pattern deny-by-default with no " +
              "matching allow rule produces - worth checking the policy has groups and rules at " +
              "all before assuming a specific device was targeted."
            : $"Device Control recorded {rows.Count} event{S(rows.Count)}: {denied} denied, {allowed} allowed.";
    }

    private static string? NetworkProtection(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        // The URL is preferred over the IP. Example: 5 rows to 4 destinations lists only the first
        // 3.
        var destinations = rows.Select(r => First(r, field, "RemoteUrl", "RemoteIP", "RemoteIPAddress"))
                               .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var sb = new StringBuilder($"Network protection blocked {rows.Count} connection{S(rows.Count)}");
        if (destinations.Count > 0)
            sb.Append($" to {destinations.Count} destination{S(destinations.Count)} - " +
                      Join(destinations.Take(3)));
        sb.Append('.');

        return sb.ToString();
    }

    private static string? Firewall(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        var inbound = rows.Count(r => field(r, "ActionType").Contains("Inbound", StringComparison.OrdinalIgnoreCase));
        // The inbound share is stated only when traffic is mixed. All-inbound and no-inbound both
        // get the plain count.
        return inbound > 0 && inbound < rows.Count
            ? $"The firewall recorded {rows.Count} event{S(rows.Count)}, {inbound} of them inbound."
            : $"The firewall recorded {rows.Count} event{S(rows.Count)} in this window.";
    }

    private static string? Vulnerabilities(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        var critical = rows.Count(r =>
            field(r, "VulnerabilitySeverityLevel").Equals("Critical", StringComparison.OrdinalIgnoreCase));
        var exploitable = rows.Count(r =>
        {
            var e = field(r, "IsExploitAvailable");
            // Only these three literal spellings count as exploitable. Any other casing or value
            // does not.
            return e == "true" || e == "True" || e == "1";
        });

        var sb = new StringBuilder($"{rows.Count} open vulnerabilit{(rows.Count == 1 ? "y" : "ies")} on this device");
        if (critical > 0) sb.Append($", {critical} of them critical");
        sb.Append('.');

        if (exploitable > 0)
            sb.Append($" {exploitable} {(exploitable == 1 ? "has" : "have")} a public exploit available, " +
                      "which is the set to patch first regardless of score.");

        return sb.ToString();
    }

    private static string? Alerts(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        // Rows with an empty Severity still count in the total but are left out of the breakdown.
        // Unknown severities rank 0 and sort last.
        var bySeverity = rows
            .GroupBy(r => field(r, "Severity"), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key.Length > 0)
            .OrderByDescending(g => Rank(g.Key))
            .ToList();

        var titles = rows.Select(r => field(r, "Title")).Where(s => s.Length > 0)
                         .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var sb = new StringBuilder($"{rows.Count} alert{S(rows.Count)} on this device");
        if (bySeverity.Count > 0)
            sb.Append(" - " + Join(bySeverity.Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}")));
        sb.Append('.');

        if (titles.Count > 0)
            sb.Append(" " + Join(titles.Take(3)) + ".");

        return sb.ToString();
    }

    private static int Rank(string severity) => severity.ToLowerInvariant() switch
    {
        "high" => 4,
        "medium" => 3,
        "low" => 2,
        "informational" => 1,
        _ => 0,
    };

    /// <summary>
    /// “Not compliant” is a claim about the secure configuration assessment, not about
    /// the machine's exposure, and the distinction is the whole point of saying it - a
    /// non-compliant device with nothing malicious on it is a hardening conversation,
    /// and one with the opposite profile is not.
    /// </summary>
    private static string? ConfigGaps(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        var byCategory = rows
            .GroupBy(r => field(r, "ConfigurationCategory"), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key.Length > 0)
            .OrderByDescending(g => g.Count())
            .ToList();

        var sb = new StringBuilder(
            $"The secure configuration assessment reports {rows.Count} item{S(rows.Count)} " +
            "this device is not compliant with");

        if (byCategory.Count > 0)
            sb.Append(", across " + Join(byCategory.Select(g => $"{g.Key.ToLowerInvariant()} ({g.Count()})")));
        sb.Append('.');

        // Max over strings is ordinal and gives the latest time only for sortable formats such as
        // ISO 8601. On no timestamps it returns null, which the next check handles.
        var assessed = rows.Select(r => field(r, "Timestamp")).Where(s => s.Length > 0).Max();
        if (!string.IsNullOrEmpty(assessed) &&
            DateTime.TryParse(assessed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            sb.Append($" Assessed {date:yyyy-MM-dd HH:mm} UTC - it re-runs daily, so a fix applied " +
                      "since then will not have cleared yet.");

        return sb.ToString();
    }

    private static string? Health(string device, List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        // Each field takes the first row that has a non-empty value for any of its keys, trying
        // the keys in order within each row.
        string Field(params string[] keys) =>
            rows.Select(r => First(r, field, keys)).FirstOrDefault(s => s.Length > 0) ?? string.Empty;

        var onboarding = Field("OnboardingStatus");
        var sensor = Field("SensorHealthState", "HealthStatus");
        var os = Field("OSPlatform", "OSDistribution");
        var lastSeen = Field("LastSeen", "Timestamp");

        var parts = new List<string>();
        if (os.Length > 0) parts.Add($"running {os}");
        if (onboarding.Length > 0)
            parts.Add(onboarding.Equals("Onboarded", StringComparison.OrdinalIgnoreCase)
                ? "onboarded to Defender for Endpoint"
                : $"in onboarding state \"{onboarding}\"");
        if (sensor.Length > 0)
            parts.Add(sensor.Equals("Active", StringComparison.OrdinalIgnoreCase)
                ? "and its sensor is reporting"
                : $"and its sensor is \"{sensor}\"");

        // Null when none of OS, onboarding or sensor state is known. LastSeen alone does not make
        // a sentence.
        if (parts.Count == 0) return null;

        // Example: "running Windows, onboarded to Defender for Endpoint, and its sensor is
        // reporting" becomes "... Endpoint and its sensor ...".
        var sb = new StringBuilder($"{device} is " + string.Join(", ", parts).Replace(", and", " and") + ".");

        // The inactive-sensor warning takes precedence. Staleness is reported only when the sensor
        // is active or unknown.
        if (sensor.Length > 0 && !sensor.Equals("Active", StringComparison.OrdinalIgnoreCase))
            sb.Append(" A sensor that is not active means the telemetry below may be incomplete - absence of events is not evidence of absence of activity while it is in this state.");
        else if (lastSeen.Length > 0 && DateTime.TryParse(lastSeen, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) &&
                 (DateTime.UtcNow - date).TotalDays > 7)
            sb.Append($" It was last seen {date:yyyy-MM-dd}, more than a week ago, so nothing here " +
                      "describes the device as it is today.");

        return sb.ToString();
    }

    private static string? Processes(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        var pairs = rows.Select(r => (Parent: field(r, "InitiatingProcessFileName"),
                                      Child: field(r, "FileName")))
                        .Where(p => p.Child.Length > 0).Distinct().ToList();
        if (pairs.Count == 0) return null;

        // Lead with what ran and from what, because the intent assessment falls out of
        // the chain - the facts first is how a reader gets to the same conclusion.
        var headline = pairs.Take(3).Select(p =>
            p.Parent.Length > 0 ? $"{p.Parent} → {p.Child}" : p.Child);

        // The account list is case-insensitive and is taken from all rows, including rows whose
        // FileName was empty.
        var accounts = rows.Select(r => field(r, "AccountName")).Where(a => a.Length > 0)
                           .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var sb = new StringBuilder($"{pairs.Count} process launch{(pairs.Count == 1 ? "" : "es")} matched the " +
                                   $"suspicious-activity query: {Join(headline)}.");

        if (accounts.Count == 1)
            sb.Append($" All of it ran as {accounts[0]}.");
        else if (accounts.Count > 1)
            sb.Append($" Running as {Join(accounts.Take(3))}.");

        sb.Append(" These were selected by pattern, not judged - the pair to check is the parent and " +
                  "what it launched, and a build or management agent doing this is normal where the same " +
                  "chain started by a browser or an Office application is not.");

        return sb.ToString();
    }

    private static string? Connections(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        var remotes = rows.Select(r => First(r, field, "RemoteIP", "RemoteIPAddress", "RemoteUrl"))
                          .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var initiators = rows.Select(r => field(r, "InitiatingProcessFileName"))
                             .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var sb = new StringBuilder($"{rows.Count} outbound connection{S(rows.Count)} to {remotes.Count} " +
                                   $"remote address{(remotes.Count == 1 ? "" : "es")}");
        if (initiators.Count > 0)
            sb.Append($", initiated by {Join(initiators.Take(3))}");
        sb.Append('.');

        if (remotes.Count > 0)
            sb.Append(" " + Join(remotes.Take(3)) + ".");

        return sb.ToString();
    }

    private static string? Logons(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        // Concatenating the two fields lets "Fail" match in either one. Failures and the total are
        // both weighted by Count, not by row.
        var failed = rows.Where(r => (field(r, "ActionType") + field(r, "FailureReason"))
            .Contains("Fail", StringComparison.OrdinalIgnoreCase)).Sum(r => Count(r, field));
        var total = rows.Sum(r => Count(r, field));
        var types = rows.Select(r => field(r, "LogonType")).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        return failed > 0
            ? $"{total} logon{S(total)} recorded, {failed} of them failed" +
              (types.Count > 0 ? " (" + Join(types) + ")." : ".") +
              " A run of failures against one account is the shape worth chasing; a few scattered across accounts usually is not."
            : $"{total} logon{S(total)} recorded and none failed" +
              (types.Count > 0 ? " - " + Join(types.Select(t => t.ToLowerInvariant())) + "." : ".");
    }

    private static string? Persistence(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        // The first non-empty of file, command line and action names each entry. Long command
        // lines are cut to 60 characters so a single entry cannot swamp the sentence.
        var subjects = rows.Select(r => First(r, field, "FileName", "ProcessCommandLine", "ActionType"))
                           .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                           .Select(s => s.Length > 60 ? s[..60] + "…" : s).ToList();

        return $"{rows.Count} persistence-mechanism change{S(rows.Count)} in this window" +
               (subjects.Count > 0 ? ": " + Join(subjects.Take(3)) + "." : ".") +
               " Persistence is worth reading even when each entry looks routine - it is what survives a reboot, and legitimate software and an intruder use the same places.";
    }

    private static string? FileWrites(List<Dictionary<string, JsonElement>> rows, Reader field)
    {
        if (rows.Count == 0) return null;

        var paths = rows.Select(r => First(r, field, "FolderPath", "FileName"))
                        .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        return $"{rows.Count} file write{S(rows.Count)} in locations the query flags" +
               (paths.Count > 0 ? ": " + Join(paths.Take(3)) + "." : ".");
    }

    private static string? Generic(string section, List<Dictionary<string, JsonElement>> rows) =>
        rows.Count == 0 ? null : $"{rows.Count} {Spaced(section).ToLowerInvariant()} row{S(rows.Count)} in the " +
                                 "investigation window.";

    private static long Count(Dictionary<string, JsonElement> row, Reader field)
    {
        var raw = field(row, "Count");
        // A missing, unparseable, zero or negative Count is read as 1, so every row contributes at
        // least one.
        return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1;
    }

    private static string First(Dictionary<string, JsonElement> row, Reader field, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = field(row, key);
            if (value.Length > 0) return value;
        }

        return string.Empty;
    }

    private static string S(long n) => n == 1 ? "" : "s";

    /// <summary>
    /// Example: ["a"] gives "a", ["a","b"] gives "a and b", ["a","b","c"] gives "a, b and c". An
    /// empty list gives an empty string, which callers guard against.
    /// </summary>
    private static string Join(IEnumerable<string> items)
    {
        var list = items.ToList();
        return list.Count switch
        {
            0 => string.Empty,
            1 => list[0],
            2 => $"{list[0]} and {list[1]}",
            _ => string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1],
        };
    }

    /// <summary>
    /// Example: "SecureConfigGaps" gives "Secure Config Gaps". Casing is left to the caller.
    /// </summary>
    private static string Spaced(string section)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < section.Length; i++)
        {
            if (i > 0 && char.IsUpper(section[i]) && !char.IsUpper(section[i - 1]))
                sb.Append(' ');
            sb.Append(section[i]);
        }

        return sb.ToString();
    }
}
