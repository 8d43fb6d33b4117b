/*
 * Both tools query a Defender service for the request's machine and, when the read fails, return
 * an Unavailable result instead of a result saying nothing was found. Otherwise they build a text
 * report, a one-line headline and a citation, and they may also attach a short direct answer
 * chosen by matching phrases in the user's question through QuestionShape. The exclusions tool
 * checks its question branches in a fixed order, and the first branch that matches decides the
 * reply. The threats tool first splits detections into antivirus test files and genuine ones.
 * Those counts then feed the report text, the headline, a numeric data map and BuildThreatAnswer.
 */
using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

// Two tools over the machine's Defender state: which exclusions are in force
// and where they come from, and what threats have been detected.

public sealed class ExclusionsTool : DefenderToolBase
{
    public override string Name => "get_exclusions";

    public override string Description =>
        "Defender exclusions currently in force: paths, extensions, processes, IP addresses, Controlled Folder Access allowances and ASR-only exclusions, with risk classification.";

    public override IReadOnlyList<string> Triggers { get; } =
    [
        "exclusion", "exclusions", "excluded", "exclude", "allow list", "allowlist",
        "whitelist", "ignored", "not scanned"
    ];

    protected override AgentToolResult Execute(AgentToolRequest request, CancellationToken ct)
    {
        // The snapshot's Error is non-null when the read failed, and Total counts every exclusion
        // across all types.
        var snapshot = MdeLiveExclusionsService.Query(request.TargetMachine);
        if (snapshot.Error is not null)
        {
            // A failed read is reported as unavailable, so that a permissions or query failure is
            // never shown as a machine with no exclusions.
            return AgentToolResult.Unavailable(
                $"Exclusions could not be read ({snapshot.Error}). " +
                "This is not the same as none being configured.");
        }

        // This returns before the question is inspected, so every phrasing of the question gets
        // this same plain reply when nothing is configured.
        if (snapshot.Total == 0)
        {
            return AgentToolResult.Ok(
                "No Defender exclusions are configured on this machine.",
                "no exclusions",
                new[] { Cite("Exclusions", "MSFT_MpPreference / registry", "none configured") });
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Defender exclusions: {snapshot.Total} total " +
                      $"({snapshot.HighRiskCount} high risk, {snapshot.MediumRiskCount} medium, " +
                      $"{snapshot.LowRiskCount} low).");

        // Each exclusion type lists at most 40 entries. For example, 55 path exclusions print 40
        // lines and then "… and 15 more".
        foreach (var group in snapshot.Exclusions.GroupBy(e => e.Type))
        {
            sb.AppendLine($"\n{group.Key} ({group.Count()}):");
            foreach (var e in group.Take(40))
                sb.AppendLine($"- {e.Value}   (source: {e.Source}, risk: {e.RiskLevel})");
            if (group.Count() > 40)
                sb.AppendLine($"  … and {group.Count() - 40} more");
        }

        // Explain the high-risk ones, since "C:\ excluded" needs saying.
        var highRisk = snapshot.Exclusions.Where(e =>
            string.Equals(e.RiskLevel, "High", StringComparison.OrdinalIgnoreCase)).ToList();
        // The highRisk list is matched on "High" case-insensitively, and it is reused by the
        // coverage and scoping branches below. Only the first 10 entries get an explanation here.
        if (highRisk.Count > 0)
        {
            sb.AppendLine("\nHigh-risk exclusions explained:");
            foreach (var e in highRisk.Take(10))
                sb.AppendLine($"- {e.Value}: {MdeLiveExclusionsService.ExplainRisk(e)}");
        }

        // Every branch below shares this headline and the same citation. Only the body text and
        // the direct answer differ between them.
        var headline = $"{snapshot.Total} exclusions, {snapshot.HighRiskCount} high risk";

        // ---- Answer the question that was asked ------------------------------
        var shape = QuestionShape.Of(request.Question);

        // Provenance. The distinction that matters is not "policy or local" in
        // the abstract but "will this survive a rebuild, and who could change
        // it" - so the answer is broken down per source rather than just counted.
        if (shape.Mentions("locally", "local rather", "rather than by policy", "instead of by policy",
                           "set by policy", "by policy", "group policy", "intune", "gpo",
                           "where do they come from", "who set"))
        {
            // Sources are trimmed, so " Local" and "Local" merge into one group, and blank sources
            // are grouped as "Unknown". The largest group comes first.
            var bySource = snapshot.Exclusions
                .GroupBy(e => string.IsNullOrWhiteSpace(e.Source) ? "Unknown" : e.Source.Trim())
                .OrderByDescending(g => g.Count())
                .ToList();

            // This branch returns its own per-source breakdown in place of the per-type report in
            // sb. Each source lists at most 25 entries.
            var breakdown = new StringBuilder();
            breakdown.AppendLine($"Exclusion sources ({snapshot.Total} total):");
            foreach (var g in bySource)
            {
                breakdown.AppendLine($"\n**{g.Key}** - {g.Count()}:");
                foreach (var e in g.Take(25))
                    breakdown.AppendLine($"- {e.Value}   ({e.Type}, risk: {e.RiskLevel})");
                if (g.Count() > 25)
                    breakdown.AppendLine($"  … and {g.Count() - 25} more");
            }

            // An exclusion counts as local only when LooksLocalSource matches its source text.
            // Unknown and blank sources therefore fall on the policy side of the answer.
            var local = snapshot.Exclusions
                .Where(e => LooksLocalSource(e.Source))
                .ToList();
            var localHigh = local.Count(e => string.Equals(e.RiskLevel, "High", StringComparison.OrdinalIgnoreCase));

            string answer;
            // There are three cases: no local exclusions, all of them local, or some local. For
            // example, Total 12 with 3 local, 1 of them high risk, gives "3 of 12 exclusions are
            // set locally … ; 1 of them are high risk."
            if (local.Count == 0)
            {
                answer =
                    $"None - all {snapshot.Total} exclusions come from policy " +
                    $"({string.Join(", ", bySource.Select(g => $"{g.Count()} {g.Key}"))}), " +
                    "so they survive a rebuild and cannot be removed without changing policy.";
            }
            else if (local.Count == snapshot.Total)
            {
                // The trailing "for" sentence is finished by the conditional, which either ends it
                // or adds the high-risk count.
                answer =
                    $"**All {snapshot.Total} exclusions are set locally**, not by policy. Every one of " +
                    "them can be added or removed by anyone with local admin on this machine, and all " +
                    "of them disappear on reimage along with whatever reason they were added " +
                    (localHigh > 0 ? $"for. {localHigh} of them are high risk." : "for.");
            }
            else
            {
                answer =
                    $"**{local.Count} of {snapshot.Total} exclusions are set locally** rather than by " +
                    "policy. Those are the ones that can be changed by anyone with local admin and " +
                    "that will not survive a rebuild" +
                    (localHigh > 0 ? $"; {localHigh} of them are high risk." : ".");
            }

            // The null argument means no numeric data is attached, and the last argument carries
            // the direct answer.
            return AgentToolResult.Ok(breakdown.ToString(), headline,
                new[] { Cite("Exclusions", "MSFT_MpPreference / registry", headline) }, null, answer);
        }

        // Coverage of the paths malware actually uses, asked as its own question
        // rather than as a restatement of the high-risk list.
        if (shape.Mentions("malware commonly", "commonly writes", "commonly write", "drop location",
                           "temp", "appdata", "programdata", "downloads folder", "writable",
                           "which folders", "what folders"))
        {
            // In this branch, covering a common malware write location is taken to mean being
            // classed high risk. Up to 6 non-blank values are quoted as examples.
            var noted = highRisk.Select(e => e.Value).Where(v => !string.IsNullOrWhiteSpace(v)).Take(6).ToList();
            // For example, 2 high-risk out of 9 gives "Yes - 2 of 9 exclusions cover locations
            // malware commonly writes to, including `…`, `…`."
            var answer = highRisk.Count == 0
                ? $"No - none of the {snapshot.Total} exclusions covers a location malware commonly writes to. " +
                  "That is the good case, and it is worth re-checking whenever one is added."
                : $"Yes - **{highRisk.Count} of {snapshot.Total} exclusions cover locations malware commonly writes to**" +
                  (noted.Count > 0 ? ", including " + string.Join(", ", noted.Select(v => $"`{v}`")) : string.Empty) +
                  ". Anything written to those paths runs unscanned, whoever put it there.";

            return AgentToolResult.Ok(
                sb.ToString(), headline,
                new[] { Cite("Exclusions", "MSFT_MpPreference / registry", headline) }, null, answer);
        }

        // Scoping advice, which is actionable rather than a count.
        if (shape.Mentions("as narrow as possible", "scope an exclusion", "narrow an exclusion",
                           "narrow the exclusion", "how should i scope", "write a good exclusion",
                           "best way to exclude"))
        {
            // High-risk entries sort first, because the descending key puts 1 before 0. Ties then
            // go to the shortest value, so a high-risk `C:\` is picked ahead of a high-risk
            // `C:\Temp\x`. With no high-risk entries, the shortest value of any risk is picked.
            var worst = snapshot.Exclusions
                .Where(e => !string.IsNullOrWhiteSpace(e.Value))
                .OrderByDescending(e => string.Equals(e.RiskLevel, "High", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenBy(e => e.Value.Length)
                .FirstOrDefault();

            // Blank values were filtered out above, so the machine-specific sentence is left off
            // only when there are no exclusions with a value at all.
            var advice =
                "Scope it by **process and full file path together**, never by folder alone: a path " +
                "exclusion stops Defender looking at anything written there by anyone, while a process " +
                "exclusion applies only to what that binary touches. Prefer a specific file over its " +
                "folder, a folder over its parent, and an extension exclusion last of all - `.exe` " +
                "excluded anywhere is the widest hole you can open in one line." +
                (worst?.Value is { Length: > 0 } v
                    ? $" On this machine the one to narrow first is `{v}` ({worst!.Type}, risk {worst.RiskLevel})."
                    : string.Empty);

            return AgentToolResult.Ok(
                sb.ToString(), headline,
                new[] { Cite("Exclusions", "MSFT_MpPreference / registry", headline) }, null, advice);
        }

        // This is the fallback when no earlier branch matched. It gives a yes or no only when the
        // question mentions exclusions, using the snapshot's HighRiskCount, and otherwise it
        // attaches no direct answer.
        var highAnswer = shape.Mentions("exclusion", "exclusions", "excluded", "exclude", "whitelist", "not scanned", "ignored")
            ? (snapshot.HighRiskCount == 0
                ? $"No - none of the {snapshot.Total} configured exclusions is high risk. They are worth " +
                  "re-reading periodically, but nothing here carves a hole somewhere malware commonly writes."
                : $"Yes - **{snapshot.HighRiskCount} of {snapshot.Total} exclusions are high risk**. An exclusion is a " +
                  "path Defender does not look at, so anything dropped there runs unscanned; these are the ones to narrow or remove first.")
            : null;

        return AgentToolResult.Ok(
            sb.ToString(), headline,
            new[] { Cite("Exclusions", "MSFT_MpPreference / registry", headline) }, null, highAnswer);
    }

    /// <summary>
    /// The match is a case-insensitive substring test on the trimmed source. For example, "Local"
    /// and "MpPreference" return true, while "Policy", blank or null return false.
    /// </summary>
    private static bool LooksLocalSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return false;
        var s = source.Trim();
        return s.Contains("local", StringComparison.OrdinalIgnoreCase)
            || s.Contains("preference", StringComparison.OrdinalIgnoreCase)
            || s.Contains("MpPreference", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class ThreatsTool : DefenderToolBase
{
    public override string Name => "get_threats";

    public override string Description =>
        "Threat detections and their remediation outcome, including anything detected but still active, plus the quarantine store.";

    public override IReadOnlyList<string> Triggers { get; } =
    [
        "threat", "threats", "malware", "detection", "detected", "virus", "infected",
        "quarantine", "quarantined", "remediat", "clean", "compromise",
        // Asking whether the machine has been *attacked* is asking about
        // detections, so these route to the threat history.
        "evidence of an attack", "attack on this", "been attacked", "intrusion",
        "compromised", "breach", "indicator of compromise", "ioc"
    ];

    protected override AgentToolResult Execute(AgentToolRequest request, CancellationToken ct)
    {
        // Threat history is per-machine state, so for a remote target it is read
        // on that machine rather than from this one's Defender.
        var remote = Dalvoza.Services.Agent.RemoteScope.Target(request);
        // The bolded remote name, or "this machine", appears only in the empty-history message
        // below.
        var scope = remote is null ? "this machine" : $"**{remote}**";

        // This blocks on the asynchronous load with a 90-day window, and a null remote means the
        // local machine. The literal 90 is repeated in the message texts, so the window and the
        // wording must change together.
        var result = DefenderThreatHistoryService.LoadAsync(90, ct, remote).GetAwaiter().GetResult();
        if (!result.Succeeded)
        {
            // The remote message spells out that nothing local is substituted, so a failed remote
            // read cannot be taken as this machine's history.
            return AgentToolResult.Unavailable(remote is null
                ? $"Threat history could not be read ({result.Error}). This is not the same as no threats."
                : $"Threat history could not be read for **{remote}** ({result.Error}). Reading " +
                  "another machine's detection history runs Get-MpThreatDetection there over " +
                  "WinRM, so this usually means remote PowerShell is not available on it. This is " +
                  "not the same as no threats, and it is not this machine's threat history either - " +
                  "nothing local is reported here.");
        }

        // The short "no threats" reply needs both detections and quarantine to be empty.
        // Quarantined items with no detections still produce the full report.
        if (result.Detections.Count == 0 && result.Quarantined.Count == 0)
        {
            return AgentToolResult.Ok(
                $"No threat detections recorded on {scope} in the last 90 days, and the quarantine store is empty.",
                "no threats",
                new[] { Cite("Threats", "Get-MpThreat / Get-MpThreatDetection", "none in 90 days") });
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Threat history: {result.Detections.Count} detections in 90 days, " +
                      $"{result.ActiveThreatCount} still ACTIVE, {result.SevereThreatCount} severe/high. " +
                      $"Quarantine holds {result.Quarantined.Count} item(s).");

        // Surface test artefacts on their own line: they are a common entry in
        // this list on a lab/test machine and get mistaken for a real infection
        // when they are just the EICAR check.

        // Split by what they actually are rather than where they sit in the
        // list, otherwise an all-EICAR machine reads the same as one that has
        // been hit by malware.
        var testItems = result.Detections.Where(d => IsTestArtefact(d.ThreatName)).ToList();
        // LINQ Except returns distinct elements, so detections that compare equal appear only once
        // in realItems.
        var realItems = result.Detections.Except(testItems).ToList();

        if (testItems.Count > 0)
        {
            sb.AppendLine();
            // Only distinct, non-blank names are listed, so ten EICAR hits print "EICAR…" once
            // while the count still says 10.
            var names = string.Join(", ", testItems.Select(t => t.ThreatName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
            sb.AppendLine(
                $"**{testItems.Count} of these are antivirus test files, not malware** " +
                $"({names}). They are the standard way to confirm Defender is working " +
                "and mean someone deliberately tested this machine. " +
                (realItems.Count == 0
                    ? "No genuine detections in the period."
                    : $"The remaining {realItems.Count} are genuine detections."));
        }

        if (result.ActiveThreatCount > 0)
        {
            sb.AppendLine("\nActive (not remediated):");
            // The active list uses each detection's IsActive flag and is capped at 15. The header
            // count comes from the service's ActiveThreatCount.
            foreach (var t in result.Detections.Where(d => d.IsActive).Take(15))
                sb.AppendLine($"- {t.ThreatName} | {t.SeverityDisplay} | {t.StatusDisplay} | {t.InitialDetectionTime:u} | {t.PrimaryResource}");
        }

        sb.AppendLine("\nRecent detections:");
        // Newest detections come first, and those with no detection time sort last through
        // DateTime.MinValue. The list is capped at 20.
        foreach (var d in result.Detections.OrderByDescending(x => x.InitialDetectionTime ?? DateTime.MinValue).Take(20))
            sb.AppendLine($"- {d.ThreatName} | {d.SeverityDisplay} | {d.ActionDisplay} | {d.StatusDisplay} | {d.InitialDetectionTime:u}");

        // Active detections outrank the test-file label. For example, three EICAR hits with none
        // active give "3 detections, all test files", while quarantine-only history gives "0
        // detections, all resolved".
        var headline = result.ActiveThreatCount > 0
            ? $"{result.Detections.Count} detections, {result.ActiveThreatCount} ACTIVE"
            : realItems.Count == 0 && testItems.Count > 0
                ? $"{result.Detections.Count} detections, all test files"
                : $"{result.Detections.Count} detections, all resolved";

        // The keys are case-insensitive, and every count is stored as a double under a "threat:"
        // prefix.
        var data = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["threat:total"]       = result.Detections.Count,
            ["threat:active"]      = result.ActiveThreatCount,
            ["threat:severe"]      = result.SevereThreatCount,
            ["threat:test"]        = testItems.Count,
            ["threat:real"]        = realItems.Count,
            ["threat:quarantined"] = result.Quarantined.Count
        };

        return AgentToolResult.Ok(sb.ToString(), headline,
            new[] { Cite("Threat history", "Get-MpThreat / Get-MpThreatDetection", headline) },
            data,
            BuildThreatAnswer(result.ActiveThreatCount, result.Detections.Count,
                result.Quarantined.Count, testItems.Count, realItems.Count, request.Question));
    }

    /// <summary>
    /// A direct answer to "is there threat evidence" style questions, which are
    /// really asking whether the machine is clean and worth re-investigating.
    /// </summary>
    private static string? BuildThreatAnswer(int active, int total, int quarantined,
        int testCount, int realCount, string question)
    {
        // The question is reshaped here rather than passed in as a shape, so this method only
        // needs the raw question text.
        var shape = QuestionShape.Of(question);

        // Only answer when there is a clear yes/no to give.
        if (!shape.Mentions("threat", "threats", "malware", "detection", "detections", "detected",
                            "infection", "infected", "virus", "quarantine", "quarantined",
                            "remediated", "remediation", "compromised", "active"))
        {
            // A null result means no direct answer; the caller still returns the full report.
            return null;
        }

        // The yes or no answers whether the machine is clean, so any active detection gives "No"
        // before anything else is considered.
        if (active > 0)
        {
            return $"No - **{active} detection(s) are still active** and have not been " +
                   "remediated. Those are the ones to deal with first; everything else in the list is history.";
        }

        // This note is appended to every answer below, so the quarantine state is always stated.
        var quarantineNote = quarantined > 0
            ? $"Quarantine still holds {quarantined} item(s), which is normal - quarantined " +
              "files are contained, not running."
            : "Quarantine is empty.";

        // A question about what is still active or sitting in quarantine is
        // asking whether the machine is clean, so lead with that rather than
        // branching on how the period's detections were labelled.
        if (shape.Mentions("active", "quarantine", "quarantined", "sitting"))
            return "Nothing is still active. " + quarantineNote;

        // This point is reached only when nothing is active and the question does not mention
        // active, quarantine or sitting. The test-only case is then called out so that EICAR
        // checks are not read as an infection.
        if (realCount == 0 && testCount > 0)
        {
            return $"Yes - and worth knowing that all {testCount} detection(s) in the period are antivirus " +
                   "test files (EICAR/MpTest), not malware. Somebody was confirming Defender works. " +
                   quarantineNote;
        }

        // For example, total 5 with testCount 2 and realCount 3 adds "2 of them were test files
        // rather than malware, so 3 were genuine."
        return $"Yes - all {total} detection(s) in the last 90 days were remediated and " +
               $"none are still active. " +
               (testCount > 0 ? $"{testCount} of them were test files rather than malware, so {realCount} were genuine. " : string.Empty) +
               quarantineNote;
    }

    /// <summary>
    /// EICAR and MpTest files are the standard way to confirm Defender works
    /// and they masquerade as malware in this list.
    /// </summary>
    private static bool IsTestArtefact(string? threatName)
    {
        // The markers are lower case and the name is lowered with the invariant culture, so
        // "EICAR_Test_File" matches "eicar" under an ordinal Contains. A null or blank name is
        // never treated as a test file.
        if (string.IsNullOrWhiteSpace(threatName)) return false;
        string[] markers = ["eicar", "mptest", "_test_file", "testfile", "mppreview", "amsitest", "test_virus"];
        var n = threatName.ToLowerInvariant();
        return markers.Any(m => n.Contains(m, StringComparison.Ordinal));
    }
}
