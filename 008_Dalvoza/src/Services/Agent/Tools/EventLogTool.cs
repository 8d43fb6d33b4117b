using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Reads the security related event channels and tells the caller what is actually in them.
///
/// It reads a fixed set of channels rather than "everything" because the interesting ones are
/// known: Defender's own log, CodeIntegrity (which is where App Control reports), the firewall,
/// AppLocker, and the EDR sensor. Walking every provider on the box would be slow and mostly
/// unhelpful.
/// </summary>
public sealed class EventLogTool : IAgentTool
{
    private readonly MdeKnowledgeBase _kb;
    private const int LookbackDays = 14;
    private const int MaxPerChannel = 3000;

    private static readonly (string Channel, string Label)[] Channels =
    {
        ("Microsoft-Windows-Windows Defender/Operational", "Defender AV"),
        ("Microsoft-Windows-CodeIntegrity/Operational", "App Control (CI)"),
        ("Microsoft-Windows-SENSE/Operational", "EDR (Sense)"),
        ("Microsoft-Windows-Windows Firewall With Advanced Security/Firewall", "Firewall"),
        ("Microsoft-Windows-AppLocker/EXE and DLL", "AppLocker"),
        ("Microsoft-Windows-AppLocker/MSI and Script", "AppLocker"),
    };

    public EventLogTool(MdeKnowledgeBase kb) => _kb = kb;

    public string Name => "analyze_event_logs";
    public string Description =>
        "Reads the Defender, Code Integrity, firewall and EDR event channels and reports the " +
        "errors, warnings and notable patterns found, with the recommended action for each.";

    public IReadOnlyList<string> Triggers => new[]
    {
        "event log", "event logs", "eventlog", "events", "event id",
        "errors", "warnings", "what issues", "any issues", "problems in the log",
        "log analysis", "recent errors", "failures", "what went wrong", "diagnose", "troubleshoot",
        "logged",
        // Relevance ranking.
        "most concerning", "concerning", "most serious", "worrying", "worth investigating",
        // Whether and when anything was blocked.
        "security log", "security logs", "been blocked", "anything blocked", "blocked in the last",
        "last 24 hours", "last hour", "recently blocked",
        // Sensor health and noise.
        "sensor health", "sensor unhealthy", "sensor is unhealthy", "edr sensor",
        "sense service", "senseservice", "unhealthy", "failing to start", "failed to start",
        "noise", "noisy", "most frequent", "highest volume",
        // Configuration that keeps changing, which is log evidence rather than current state.
        "keeps happening", "been changing", "keeps changing", "profile change", "profile changing",
    };

    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is rethrown and not turned into a failure result. Every other exception
            // becomes Fail with its message.
            return await Task.Run(() => Analyze(request, ct), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return AgentToolResult.Fail("Event log analysis failed: " + ex.Message);
        }
    }

    private AgentToolResult Analyze(AgentToolRequest request, CancellationToken ct)
    {
        EventLogSession? session = null;
        try
        {
            // Only a remote target gets its own session, and that session is disposed in the
            // finally block below. The shared global session is never disposed.
            if (!WmiConnection.IsLocal(request.TargetMachine))
                session = new EventLogSession(request.TargetMachine);

            EventLogSession target = session ?? EventLogSession.GlobalSession;
            var since = DateTime.UtcNow.AddDays(-LookbackDays);

            // Counts keyed by channel+event id rather than by message, because the messages
            // embed file paths and user names and would otherwise never group together.
            var counts = new Dictionary<(int Id, string Channel), EventGroup>();
            var stats = new List<ChannelStats>();
            var readErrors = new List<string>();
            int channelsRead = 0;
            var configWatch = new DefenderConfigWatch();

            foreach (var (channel, label) in Channels)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    stats.Add(ReadChannel(target, channel, label, since, counts, configWatch, ct));
                    channelsRead++;
                }
                // A channel that does not exist on this OS version is not an error.
                catch (EventLogNotFoundException) { }
                catch (UnauthorizedAccessException) { readErrors.Add(label + ": access denied"); }
                catch (Exception ex) { readErrors.Add(label + ": " + ex.Message); }
            }

            // Zero channels read is reported as unavailable, not as "no events". This keeps an
            // unreadable target from looking clean.
            if (channelsRead == 0)
            {
                return AgentToolResult.Unavailable(
                    "No event channels could be read on this target" +
                    (readErrors.Count > 0 ? " (" + string.Join("; ", readErrors) + ")" : "") +
                    ". This is not the same as there being no issues.");
            }

            if (counts.Count == 0)
            {
                return AgentToolResult.Ok(
                    $"No events in the last {LookbackDays} days across {channelsRead} security " +
                    "channel(s). Nothing to report.",
                    "no events",
                    new[] { Cite($"{channelsRead} event channels", "Windows Event Log", "no events") });
            }

            // The watch is persisted only when at least one event was counted. The two early
            // returns above skip it.
            configWatch.Persist(request.TargetMachine);
            return Compose(counts, stats, channelsRead, readErrors,
                LocalReasoner.AsksForPrioritisation(request.Question ?? string.Empty), configWatch,
                request.Question);
        }
        finally
        {
            session?.Dispose();
        }
    }

    private static ChannelStats ReadChannel(EventLogSession session, string channel, string label,
                                            DateTime sinceUtc,
                                            Dictionary<(int, string), EventGroup> counts,
                                            DefenderConfigWatch configWatch,
                                            CancellationToken ct)
    {
        // The query compares against UTC SystemTime, so sinceUtc must be UTC. That is why Analyze
        // uses UtcNow.
        string query =
            $"*[System[TimeCreated[@SystemTime>='{sinceUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}']]]";

        var eventQuery = new EventLogQuery(channel, PathType.LogName, query) { Session = session };
        // Reverse order, so if a channel is busy the counts come from the most recent events
        // rather than from whatever happens to sit at the start of the log.
        eventQuery.ReverseDirection = true;

        using var reader = new EventLogReader(eventQuery);
        int read = 0;
        var stats = new ChannelStats { Label = label };
        while (read < MaxPerChannel)
        {
            ct.ThrowIfCancellationRequested();
            EventRecord? rec;
            // A read failure ends this channel early but keeps what was counted so far. Truncated
            // then reflects only whether the cap was reached.
            try { rec = reader.ReadEvent(); }
            catch { break; }
            if (rec is null) break;
            read++;

            using (rec)
            {
                // The key uses the display label, not the channel path. Meaning, BuildCorrelations
                // and the signal keys all match on these labels, so renaming a label in Channels
                // breaks all three.
                var key = (rec.Id, label);
                if (!counts.TryGetValue(key, out var g))
                {
                    g = new EventGroup
                    {
                        EventId = rec.Id,
                        Channel = label,
                        ChannelPath = channel,
                    };
                    counts[key] = g;
                }
                g.Count++;
                // A record with no timestamp counts as now. That can make its group look recent
                // and lift its decay factor to 1.0.
                var recordTime = rec.TimeCreated ?? DateTime.Now;
                if (recordTime > g.MostRecent) g.MostRecent = recordTime;
                // Reverse reading means each record is older than the one before, so the last
                // assignment leaves the oldest time reached. That is the point a capped channel
                // actually goes back to.
                stats.Oldest = recordTime;

                // Keep one representative, not one per event.
                if (g.Sample is null)
                {
                    try { g.Sample = Trim(rec.FormatDescription(), 220); }
                    catch { /* message resolution failed - fall back to the catalogue title */ }
                }

                // The configuration-change events carry the change itself, which is the only
                // part that means anything later. Feeding the watch here keeps it one pass.
                if (rec.Id == 5007 && label == "Defender AV")
                    configWatch.Observe(rec);

                // Level 1 is Critical, 2 is Error, 3 is Warning. 4/5 are informational.
                // Count everything though - "3000 routine events" is itself a finding.
                if (rec.Level is 1 or 2) g.RawSeverity = "Error";
                else if (rec.Level == 3 && g.RawSeverity != "Error") g.RawSeverity = "Warning";
            }
        }
        stats.Read = read;
        // A channel holding exactly MaxPerChannel events in the window is also reported as
        // truncated.
        stats.Truncated = read >= MaxPerChannel;
        return stats;
    }

    private AgentToolResult Compose(Dictionary<(int Id, string Channel), EventGroup> counts,
                                    List<ChannelStats> stats, int channelsRead,
                                    List<string> readErrors, bool ranked,
                                    DefenderConfigWatch configWatch,
                                    string? question = null)
    {
        // Catalogue enrichment is done once per group rather than once per event.
        foreach (var g in counts.Values)
        {
            // Catalogue lookup prefers an entry tied to this exact channel path
            // (case-insensitive). It then falls back to an entry with no log name. If neither
            // exists, Info stays null and severity comes from the raw level.
            g.Info = _kb.EventIds.FirstOrDefault(e =>
                         e.EventId == g.EventId &&
                         string.Equals(e.LogName, g.ChannelPath, StringComparison.OrdinalIgnoreCase))
                     ?? _kb.EventIds.FirstOrDefault(e =>
                         e.EventId == g.EventId && string.IsNullOrWhiteSpace(e.LogName));
        }

        var all = counts.Values.ToList();
        var critical = all.Where(g => g.EffectiveSeverity == "Critical")
                          .OrderByDescending(g => g.Count).ToList();
        var errors = all.Where(g => g.EffectiveSeverity == "Error")
                        .OrderByDescending(g => g.Count).ToList();
        var warnings = all.Where(g => g.EffectiveSeverity == "Warning")
                          .OrderByDescending(g => g.Count).ToList();

        var sb = new StringBuilder();
        int issueTotal = critical.Count + errors.Count + warnings.Count;
        int totalEvents = all.Sum(g => g.Count);

        // The relevance ranking, stated once and up front. Ranking by Windows level orders
        // these almost backwards - a health check saying a component is disabled is logged as
        // an error, while a quarantined detection is filed as informational.
        if (ranked && issueTotal > 0)
        {
            // This runs only when issueTotal > 0, so the list is not empty. The pick can still be
            // a Noise group if that group scores highest.
            var worst = all.OrderByDescending(g => g.ConcernScore).First();
            sb.AppendLine(
                $"**The one to look at first is {worst.Channel} event {worst.EventId}** " +
                $"({worst.Count:N0}×, most recent {worst.MostRecent:yyyy-MM-dd HH:mm}) - " +
                $"{worst.ConcernWhy}.");
            sb.AppendLine();
        }

        sb.AppendLine(issueTotal == 0
            ? $"**No errors or warnings** across {channelsRead} security channel(s) " +
              $"({totalEvents:N0} events reviewed)."
            : $"**{issueTotal} issue type(s) found** across {channelsRead} security channel(s) " +
              $"({totalEvents:N0} events reviewed).");

        sb.AppendLine();

        // Busy channels hit the per-channel cap before the full window, so say how far back
        // each of them actually reaches.
        var capped = stats.Where(s => s.Truncated).ToList();
        if (capped.Count == 0)
        {
            sb.AppendLine($"Window: last {LookbackDays} days.");
        }
        else
        {
            sb.AppendLine(
                $"Window: up to {LookbackDays} days, but these channels are busy enough " +
                $"that only their most recent {MaxPerChannel:N0} events were read - " +
                "counts below cover the shorter period shown:");
            foreach (var s in capped)
                sb.AppendLine($"- {s.Label}: back to {s.Oldest:yyyy-MM-dd HH:mm}");
        }

        sb.AppendLine();

        // Ranked first when asked, because the level sorting below puts Critical at the
        // top regardless of whether Critical turns out to be the concern.
        AppendMostConcerning(sb, all, ranked);

        // Defender configuration changes collected while reading.
        configWatch.Append(sb);

        // Careful with headings rendered under the relevance block: "## Critical" reads as
        // "the critical thing", which contradicts the block above. Say it plainly once ranked.
        if (ranked) sb.AppendLine("### Everything else found");
        AppendSection(sb, "Critical", critical);
        AppendSection(sb, "Errors", errors);
        AppendSection(sb, "Warnings", warnings);

        var correlations = BuildCorrelations(all);
        if (correlations.Count > 0)
        {
            sb.AppendLine("### Patterns worth noting");
            foreach (var c in correlations)
                sb.AppendLine("- " + c);
            sb.AppendLine();
        }

        // This catches everything not in the three issue severities, including any unexpected
        // catalogue severity string. Only the ten busiest such groups are shown.
        var info = all.Where(g => g.EffectiveSeverity is not ("Critical" or "Error" or "Warning"))
                      .OrderByDescending(g => g.Count).Take(10).ToList();
        if (info.Count > 0)
        {
            sb.AppendLine("### Informational volume");
            foreach (var g in info)
                sb.AppendLine($"- {g.Channel} {g.EventId} - {g.Count:N0}×  {g.Title}");
            sb.AppendLine();
        }

        if (readErrors.Count > 0)
        {
            sb.AppendLine("### Channels that could not be read");
            foreach (var e in readErrors) sb.AppendLine("- " + e);
            sb.AppendLine();
        }

        string summary;
        if (issueTotal == 0) summary = "no errors/warnings found";
        else if (!ranked)
            summary = $"{issueTotal} issue type(s), {critical.Count + errors.Count} error-level";
        else
        {
            // Lead the agent's summary line with the event it should actually lead with.
            var top = all.OrderByDescending(g => g.ConcernScore).First();
            summary = $"top concern: {top.Channel} {top.EventId}";
        }

        // Per-event-id volume and age, handed on as signals alongside the report.
        var signals = BuildSignals(all);
        configWatch.AddSignals(signals);

        return AgentToolResult.Ok(sb.ToString(), summary,
            new[] { Cite("Event logs", $"{channelsRead} Windows channels", summary) },
            signals, BuildEventAnswer(question, all, ranked));
    }

    /// <summary>
    /// Short, direct answers for the question shapes that a count-based summary answers badly.
    ///
    /// These read the same groups the counts came from, so they cannot disagree with the
    /// evidence below them.
    /// </summary>
    private static string? BuildEventAnswer(string? question, List<EventGroup> groups,
                                            bool ranked)
    {
        if (groups.Count == 0) return null;

        var shape = QuestionShape.Of(question);

        // How many network profile changes (2010) were logged in the window.
        if (shape.Mentions("network profile", "profile changing", "profile changed",
            "profile change", "changing network", "switching network"))
        {
            var matches = groups.Where(g =>
                g.EventId == 2010 &&
                g.Channel.Contains("Firewall", StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0) return null;

            int total = matches.Sum(g => g.Count);
            var latest = matches.Max(g => g.MostRecent);
            return $"Yes - the firewall log records **{total:N0} network profile change(s)**, " +
                   $"most recently {latest:yyyy-MM-dd HH:mm}. On its own that is normal for a " +
                   $"machine that moves between networks; it matters here only in combination " +
                   $"with the default inbound action, which is what the findings below join it to.";
        }

        // Whether anything was actually BLOCKED, and what, recently. Rule additions and other
        // configuration events are not blocking, however numerous.
        if (shape.Mentions("been blocked", "actually blocked", "anything blocked",
                           "blocked anything", "blocked recently", "blocked in the last"))
        {
            var blocks = groups.Where(g => g.Concern == Concern.ActiveBlock).ToList();
            if (blocks.Count == 0)
            {
                return "No - nothing in the channels I read records a control actually blocking " +
                       "something. That is not proof nothing was attempted: a correctly " +
                       "configured control on a quiet machine is silent.";
            }

            int total = blocks.Sum(g => g.Count);
            // This uses local DateTime.Now against TimeCreated, which the reader returns as local
            // time. If no block is under 24 hours old, the answer falls back to all blocks in the
            // window.
            var recent = blocks.Where(g => (DateTime.Now - g.MostRecent).TotalHours <= 24).ToList();
            var basis = recent.Count > 0 ? recent : blocks;
            int inWindow = basis.Sum(g => g.Count);
            string when = recent.Count > 0
                ? $"Yes - **{inWindow:N0} block(s) in the last 24 hours**"
                : $"Not in the last 24 hours, but **{inWindow:N0} block(s)** are recorded in " +
                  $"the window read";
            string named = string.Join("; ",
                basis.OrderByDescending(g => g.Count).Take(3)
                     .Select(g => $"{g.Channel} {g.EventId} ×{g.Count:N0} ({g.ConcernWhy})"));
            return $"{when}: {named}.";
        }

        // Noise - the single most frequent group, and whether it is also a real finding.
        if (shape.Mentions("most noise", "noisiest", "generating the most", "filling the log",
                           "flooding", "most events", "highest volume"))
        {
            var noisiest = groups.OrderByDescending(g => g.Count).First();
            int total = groups.Sum(g => g.Count);
            // The total is never zero once groups exist, since each group has Count of at least 1.
            // The guard only protects the division.
            string pct = total > 0 ? $" ({100.0 * noisiest.Count / total:0}% of everything read)"
                                   : string.Empty;
            return $"**{noisiest.Channel} event {noisiest.EventId} is the noisiest at {noisiest.Count:N0} " +
                   $"occurrence(s)**{pct} - {noisiest.Title}. " +
                   (noisiest.Concern <= Concern.AuditOnly
                       ? "It is volume rather than a problem, so it is worth filtering out before " +
                         "reading the rest."
                       : "Unusually, the noisiest group is also a real finding rather than background " +
                         "churn.");
        }

        // "Not actually security" - name what CAN be set aside, or say plainly that nothing
        // here qualifies.
        if (shape.Mentions("not actually security", "not a security problem", "not security problems",
                           "safe to ignore", "can i ignore", "false alarm", "benign"))
        {
            // This selects error-level groups whose meaning is Noise or AuditOnly, meaning level
            // and meaning disagree. It is the same set as the demoted list, plus audit events.
            var health = groups.Where(g =>
                g.EffectiveSeverity is "Critical" or "Error" && g.Concern is Concern.Noise or Concern.AuditOnly)
                .OrderByDescending(g => g.Count).ToList();

            if (health.Count == 0)
                return "None - every error-level event in the channels I read means what its level " +
                       "says. Nothing here is safe to filter out.";

            var names = string.Join("; ",
                health.Take(4).Select(g => $"{g.Channel} {g.EventId} ×{g.Count:N0} ({g.ConcernWhy})"));
            return $"**{health.Count} error-level event type(s) are not security problems**: {names}. " +
                   "Windows log levels describe component health, not security significance, which is " +
                   "why these sit above genuinely important events in any view sorted by level.";
        }

        // The ranked question, answered rather than implied.
        if (ranked)
        {
            // Answers are checked in a fixed order, so a question that matches a specific shape
            // never reaches this ranked answer.
            var top = groups.OrderByDescending(g => g.ConcernScore).First();
            return $"**{top.Channel} event {top.EventId} is the most concerning** - {top.Count:N0}×, most " +
                   $"recent {top.MostRecent:yyyy-MM-dd HH:mm}: {top.ConcernWhy}. Ranked by what the event " +
                   $"means rather than by its log level, which orders these almost backwards.";
        }

        return null;
    }

    /// <summary>
    /// Event volume by id, with the age of the most recent occurrence alongside it.
    /// </summary>
    private static Dictionary<string, double> BuildSignals(List<EventGroup> groups)
    {
        var signals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups)
        {
            // The event id alone is ambiguous across channels, so key by both.
            signals[$"evt:{g.Channel}:{g.EventId}"] = g.Count;

            // Recency rides alongside the count rather than replacing it.
            signals[$"evtage:{g.Channel}:{g.EventId}"] =
                Math.Max(0, (DateTime.Now - g.MostRecent).TotalDays);
        }
        return signals;
    }

    /// <summary>
    /// Leads with what the event means rather than what it scored as in the Windows log,
    /// because those orderings are close to opposite on a real machine.
    /// </summary>
    private static void AppendMostConcerning(StringBuilder sb, List<EventGroup> groups, bool lead)
    {
        // Every Concern has a weight of at least 1 and decay never goes below 0.5, so the score is
        // always positive. The filter therefore keeps every group, and Take decides how many are
        // shown.
        var ranked = groups.Where(g => g.ConcernScore > 0)
                           .OrderByDescending(g => g.ConcernScore)
                           .ThenByDescending(g => g.MostRecent)
                           .Take(lead ? 6 : 4)
                           .ToList();
        if (ranked.Count == 0) return;

        sb.AppendLine(lead ? "### Most concerning" : "### Most concerning first");

        foreach (var g in ranked)
        {
            sb.AppendLine($"1. **{g.Channel} event {g.EventId}** - {g.Count:N0}×, " +
                          $"most recent {g.MostRecent:yyyy-MM-dd HH:mm}. {g.ConcernReason}");
            if (!string.IsNullOrWhiteSpace(g.Action))
                sb.AppendLine($"   - Action: {g.Action}");
        }

        sb.AppendLine();

        // The mirror image, so the reader can see the ordering is doing something rather
        // than just re-sorting the same list.
        var demoted = groups
            .Where(g => g.EffectiveSeverity is "Error" or "Critical")
            .Where(g => g.Concern == Concern.Noise)
            .Where(g => !ranked.Contains(g))
            .OrderByDescending(g => g.Count)
            .Take(3)
            .ToList();

        if (demoted.Count > 0)
        {
            sb.AppendLine("Logged at error level but not security concerns:");
            foreach (var g in demoted)
                sb.AppendLine($"- {g.Channel} {g.EventId} ({g.Count:N0}×) - {g.ConcernWhy}.");
            sb.AppendLine();
        }
    }

    private static void AppendSection(StringBuilder sb, string heading, List<EventGroup> groups)
    {
        if (groups.Count == 0) return;
        sb.AppendLine($"### {heading}");
        // Each severity section shows at most 12 groups, the busiest first.
        foreach (var g in groups.Take(12))
        {
            sb.AppendLine($"- **{g.Channel} event {g.EventId}** - {g.Count:N0}× " +
                          $"(most recent {g.MostRecent:yyyy-MM-dd HH:mm})");
            sb.AppendLine($"  - {g.Title}");
            if (!string.IsNullOrWhiteSpace(g.Action))
                sb.AppendLine($"  - Action: {g.Action}");
            if (!string.IsNullOrWhiteSpace(g.Sample))
                sb.AppendLine($"  - Sample: {g.Sample}");
            if (!string.IsNullOrWhiteSpace(g.Info?.LearnMoreUrl))
                sb.AppendLine($"  - {g.Info!.LearnMoreUrl}");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// The patterns that matter in MDE and App Control logging, named for what they imply
    /// rather than just listed. These are the whole reason a log query is worth doing at all:
    /// single events are usually noise, the relationships between them are not.
    /// </summary>
    private static List<string> BuildCorrelations(List<EventGroup> groups)
    {
        int Count(int id, string channel) => groups
            .Where(g => g.EventId == id && string.Equals(g.Channel, channel, StringComparison.Ordinal))
            .Sum(g => g.Count);

        int Av(int id) => Count(id, "Defender AV");
        int Ci(int id) => Count(id, "App Control (CI)");

        var notes = new List<string>();

        int detections = Av(1116), remediated = Av(1117);
        // The gap can also come from remediation events outside the window or past the cap, so the
        // wording stays at "may not".
        if (detections > 0 && detections > remediated)
        {
            notes.Add(
                $"**{detections} threat detection(s) (1116) but only {remediated} successful " +
                $"remediation(s) (1117).** {detections - remediated} detection(s) may not have " +
                "been fully resolved - check the Threats page for anything still active.");
        }

        int remedFailed = Av(1118) + Av(1119);
        if (remedFailed > 0)
            notes.Add($"{remedFailed} remediation failure event(s) (1118/1119) - Defender " +
                      "could not clean something it found.");

        int ciAudit = Ci(3076), ciEnforce = Ci(3077);
        if (ciAudit > 0 && ciEnforce == 0)
        {
            notes.Add(
                $"{ciAudit} App Control audit block(s) (3076) and no enforcement blocks. " +
                "The policy is observing, not enforcing - these are what would break if you " +
                "switched it to enforce.");
        }
        if (ciEnforce > 0)
            notes.Add($"{ciEnforce} App Control enforcement block(s) (3077) - applications are " +
                      "actively being prevented from running.");

        if (Ci(3004) > 0)
            notes.Add($"{Ci(3004)} image integrity verification failure(s) (3004) - Windows " +
                      "could not verify a binary's hash or signature. Usually an unsigned or " +
                      "modified file; worth identifying which one.");

        int asrAudit = Av(1122), asrBlock = Av(1121);
        if (asrAudit > 0 && asrBlock == 0)
            notes.Add($"{asrAudit} ASR audit event(s) and no blocks - rules are in Audit. These " +
                      "events are the impact preview for moving them to Block.");

        if (Av(5013) > 0)
            notes.Add("Tamper Protection blocked a configuration change (5013). Something tried to " +
                      "modify Defender settings and was refused.");

        if (Av(2001) > 0 || Av(2003) > 0)
            notes.Add("Signature or engine update failures logged (2001/2003) - the machine may be " +
                      "falling behind on definitions.");

        if (Av(3002) > 0 || Av(5001) > 0)
            notes.Add("Real-time protection failed to start or was disabled (3002/5001).");

        return notes;
    }

    private static string Trim(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        // The text is cut before newlines are flattened, so the result is at most max characters
        // plus the ellipsis.
        if (s.Length > max)
            return s.Substring(0, max).Replace("\r", " ").Replace("\n", " ").TrimEnd() + "…";
        return s.Replace("\r", " ").Replace("\n", " ");
    }

    private static AgentCitation Cite(string label, string source, string? detail = null) =>
        new AgentCitation { Label = label, Source = source, Detail = detail };

    /// <summary>What a log event MEANS, which is not what its Windows level says.</summary>
    private enum Concern
    {
        /// <summary>Routine. Worth knowing exists, not worth raising.</summary>
        Noise,
        /// <summary>Logged only - nothing was blocked.</summary>
        AuditOnly,
        /// <summary>A policy is actively preventing something from running.</summary>
        Enforcement,
        /// <summary>Something is being modified, hostile or otherwise.</summary>
        Integrity,
        /// <summary>The security tooling itself is unhealthy, which removes its cover.</summary>
        SensorHealth,
        /// <summary>Something was actually stopped. Usually the most important category.</summary>
        ActiveBlock,
    }

    private sealed class ChannelStats
    {
        public string Label = string.Empty;
        public int Read;
        public bool Truncated;
        /// <summary>
        /// This stays MinValue when the channel returned no records. It is printed only for
        /// truncated channels, which always have records.
        /// </summary>
        public DateTime Oldest = DateTime.MinValue;
    }

    private sealed class EventGroup
    {
        public int EventId;
        public string Channel = string.Empty;
        public string ChannelPath = string.Empty;
        public int Count;
        public DateTime MostRecent = DateTime.MinValue;
        public string? Sample;
        public string? RawSeverity;
        public MdeEventIdInfo? Info;

        /// <summary>
        /// A catalogue severity always wins over the level taken from the log. With neither, the
        /// group is "Info", which leaves it out of every issue section.
        /// </summary>
        public string EffectiveSeverity =>
            !string.IsNullOrWhiteSpace(Info?.Severity) ? Info!.Severity! : RawSeverity ?? "Info";

        public string Title => Info?.Title ?? Sample ?? $"Event {EventId}";
        public string? Action => Info?.RecommendedAction;

        /// <summary>
        /// What this event actually means, keyed by id so the classification is explicit and
        /// auditable rather than inferred from the log level.
        /// </summary>
        public Concern Concern =>
            Meaning.TryGetValue((Channel, EventId), out var m) ? m.Concern
            : EffectiveSeverity == "Critical" ? Concern.SensorHealth
            : EffectiveSeverity == "Error" ? Concern.Integrity
            : EffectiveSeverity == "Warning" ? Concern.AuditOnly
            : Concern.Noise;

        /// <summary>
        /// Without a Meaning entry the explanation falls back to the title, which may be the sample
        /// text or "Event N".
        /// </summary>
        public string ConcernWhy =>
            Meaning.TryGetValue((Channel, EventId), out var m) ? m.Why : Title;

        /// <summary>
        /// Single combined score rather than a category sort. Class weight dominates, but an
        /// event that is happening repeatedly is worth more than one that happened once, and
        /// an old one is worth less than one from today.
        /// </summary>
        public double ConcernScore
        {
            get
            {
                // The gaps between class weights are wider than the maximum repetition bonus of 6,
                // except between ActiveBlock and SensorHealth. So volume can only reorder events
                // within a class, or lift a busy health failure above a quiet, old block. Keep the
                // gaps wider than 6 if you change these.
                double weight = Concern switch
                {
                    Concern.ActiveBlock => 50,
                    Concern.SensorHealth => 45,
                    Concern.Integrity => 32,
                    Concern.Enforcement => 22,
                    Concern.AuditOnly => 9,
                    _ => 1,
                };

                // Damped rather than linear, so 421 audit events do not drown out a single
                // genuine block - volume is a tiebreaker within a class, not a substitute
                // for it.
                double repetition = Count > 1 ? Math.Min(6, 2 * Math.Log10(Count)) : 0;

                // Decay steps: 1.0 up to one day, 0.85 up to three days, 0.7 up to a week, 0.5
                // after that. For example, a block (50) seen 100 times scores (50 + 4) × 0.85 =
                // 45.9 if it was last seen two days ago.
                double days = (DateTime.Now - MostRecent).TotalDays;
                double decay = days <= 1 ? 1.0 : days <= 3 ? 0.85 : days <= 7 ? 0.7 : 0.5;

                return (weight + repetition) * decay;
            }
        }

        /// <summary>
        /// Why this ranked where it did: its class, what it means, and how recent it is.
        /// </summary>
        public string ConcernReason
        {
            get
            {
                double days = (DateTime.Now - MostRecent).TotalDays;
                string recency = days <= 1 ? "within the last 24 hours"
                               : days <= 3 ? "active in the last few days"
                               : days <= 7 ? "seen this week"
                               : "not seen recently";

                string class_ = Concern switch
                {
                    Concern.ActiveBlock => "A protection actively stopped something",
                    Concern.SensorHealth => "Security tooling is failing, so cover is reduced",
                    Concern.Integrity => "Code or configuration integrity could not be confirmed",
                    Concern.Enforcement => "Policy is blocking software",
                    Concern.AuditOnly => "Logged only, nothing was blocked",
                    _ => "Routine activity",
                };

                return $"{class_} - {ConcernWhy}; {recency}.";
            }
        }
    }

    // (channel, event id) -> what it means. The reason text is the line that goes into the
    // agent's evidence, so it is phrased to be repeated back rather than looked up.
    private static readonly Dictionary<(string Channel, int Id), (Concern Concern, string Why)> Meaning = new()
    {
        // Defender threat protection
        [("Defender AV", 1121)] = (Concern.ActiveBlock, "an ASR rule blocked an operation"),
        [("Defender AV", 1126)] = (Concern.ActiveBlock, "network protection blocked a dangerous connection"),
        [("Defender AV", 1127)] = (Concern.ActiveBlock, "Controlled Folder Access blocked a process"),
        [("Defender AV", 1116)] = (Concern.ActiveBlock, "malware or unwanted software was detected"),
        [("Defender AV", 1118)] = (Concern.ActiveBlock, "Defender failed to remediate something it found"),
        [("Defender AV", 1119)] = (Concern.ActiveBlock, "Defender critically failed to remediate a detection"),
        [("App Control (CI)", 3077)] = (Concern.ActiveBlock, "App Control blocked a file from running"),

        // Sensor and service health - these remove cover rather than add it
        [("EDR (Sense)", 101)] = (Concern.SensorHealth, "an EDR component failed to start"),
        [("EDR (Sense)", 126)] = (Concern.SensorHealth, "an EDR component failed to start"),
        [("EDR (Sense)", 405)] = (Concern.SensorHealth, "the sensor could not authenticate to the service"),
        [("EDR (Sense)", 5)] = (Concern.SensorHealth, "the sensor failed to connect"),
        [("Defender AV", 2001)] = (Concern.SensorHealth, "a security intelligence update failed"),
        [("Defender AV", 2003)] = (Concern.SensorHealth, "an engine update failed"),
        [("Defender AV", 3002)] = (Concern.SensorHealth, "real-time protection failed to start"),
        [("Defender AV", 5001)] = (Concern.SensorHealth, "real-time protection was disabled"),
        [("Defender AV", 5004)] = (Concern.SensorHealth, "a real-time protection feature was reconfigured"),
        [("Defender AV", 5008)] = (Concern.SensorHealth, "the antimalware engine encountered an error"),
        [("Defender AV", 5010)] = (Concern.SensorHealth, "malware scanning is disabled"),
        [("Defender AV", 5012)] = (Concern.SensorHealth, "virus scanning is disabled"),

        // Something trying to change security state
        [("Defender AV", 5013)] = (Concern.Integrity, "Tamper Protection refused a change to Defender"),
        [("App Control (CI)", 3004)] = (Concern.Integrity, "Windows could not verify a binary's integrity"),
        [("App Control (CI)", 3001)] = (Concern.Integrity, "an unsigned or improperly signed image was loaded"),

        // Policy enforcement
        [("AppLocker", 8029)] = (Concern.Enforcement, "a file was prevented from running by policy"),
        [("AppLocker", 8004)] = (Concern.Enforcement, "an application was blocked by AppLocker"),
        [("AppLocker", 8007)] = (Concern.Enforcement, "a script was blocked by AppLocker"),

        // Policy observed but not enforced - what screams in a log and changes nothing
        [("App Control (CI)", 3076)] = (Concern.AuditOnly, "audit only - nothing was blocked"),
        [("Defender AV", 1122)] = (Concern.AuditOnly, "audit only - the ASR rule did not block"),
        [("AppLocker", 8003)] = (Concern.AuditOnly, "audit only - allowed, would have been blocked"),
        [("AppLocker", 8028)] = (Concern.AuditOnly, "audit only - allowed, would have been blocked"),
        [("AppLocker", 8006)] = (Concern.AuditOnly, "audit only - allowed, would have been blocked"),

        // Routine activity. 124/125 in particular look like sensor trouble from the outside
        // and are routine service lifecycle.
        [("Firewall", 2010)] = (Concern.Noise, "a network profile changed, which is normal when moving between networks"),
        [("Firewall", 2097)] = (Concern.Noise, "a firewall rule was added"),
        [("Firewall", 2052)] = (Concern.Noise, "a firewall rule was deleted"),
        [("App Control (CI)", 3010)] = (Concern.Noise, "a catalogue file could not be loaded, which is common after updates"),
        [("App Control (CI)", 3089)] = (Concern.Noise, "signature detail accompanying another event"),
        [("App Control (CI)", 3095)] = (Concern.Noise, "a policy was marked unrefreshable"),
        [("App Control (CI)", 3099)] = (Concern.Noise, "a policy was loaded at boot"),
        [("EDR (Sense)", 67)] = (Concern.Noise, "routine connectivity reporting"),
        [("EDR (Sense)", 70)] = (Concern.Noise, "a policy update was applied"),
        [("EDR (Sense)", 124)] = (Concern.Noise, "a component started"),
        [("EDR (Sense)", 125)] = (Concern.Noise, "a component stopped"),
    };
}
