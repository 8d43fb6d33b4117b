using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text;

namespace Dalvoza.Services.Agent.Tools;

/// Collects Defender configuration-change events and judges each change: exclusions added,
/// protective switches turned off, ASR rules relaxed, or a setting that moved from the
/// Policies hive to the local one or to the Windows default. Notable changes are reported,
/// counted as signals and written to the per-machine history, so that a setting which keeps
/// being changed across days shows up.
internal sealed class DefenderConfigWatch
{
    /// How a setting should be judged.
    internal enum SettingKind
    {
        /// Bookkeeping written constantly and harmless - config hashes, diagnostics, DLP tags.
        Internal,

        /// A Disable* switch: going from 0 to non-zero turns protection off.
        ProtectiveWhenZero,

        /// Protective: a higher non-zero value turns it on, 0 turns it off.
        ProtectiveWhenSet,

        /// An attack-surface-reduction rule. 0=off 1=block 2=audit 6=warn.
        AsrRule,

        /// An exclusion. Adding one is the clean signature of an intrusion.
        Exclusion
    }

    internal enum ChangeDirection { None, Strengthened, LeftPolicy, Weakened }

    internal enum ConfigSource { Unknown, Policy, Local, WindowsDefault }

    internal sealed class ConfigChange
    {
        public string Setting = string.Empty;
        public string RawName = string.Empty;
        public SettingKind Kind;
        public ChangeDirection Direction;
        public string? OldValue;
        public string? NewValue;
        public ConfigSource OldSource;
        public ConfigSource NewSource;
        public DateTime MostRecent;
        public int Count;

        /// The old and new values are the same, ignoring case and surrounding whitespace.
        public bool ValueUnchanged =>
            string.Equals(OldValue?.Trim(), NewValue?.Trim(), StringComparison.OrdinalIgnoreCase);

        public string Describe()
        {
            // Exclusions are described by direction only. Their values are not shown.
            if (Kind == SettingKind.Exclusion)
                return Direction == ChangeDirection.Weakened ? "an exclusion was added, so that path is no longer scanned" : "an exclusion was removed";
            string before = ValueText(OldValue);
            string after = ValueText(NewValue);
            // When both sides render the same, the value is shown once rather than as "x to x".
            string value = before == after ? after : before + " to " + after;
            // The source suffix is added only when the old source is known and differs.
            if (OldSource != NewSource && OldSource != ConfigSource.Unknown)
                value += $", and the source moved from {DefenderConfigWatch.Describe(OldSource)} " +
                         $"to {DefenderConfigWatch.Describe(NewSource)}";
            return value;
        }
    }

    /// <summary>Disable* switches, where a non-zero value turns protection off.</summary>
    private static readonly HashSet<string> ProtectiveWhenZero = new(StringComparer.OrdinalIgnoreCase)
    {
        "DisableRealtimeMonitoring", "DisableAntiSpyware", "DisableAntiVirus",
        "DisableBehaviorMonitoring", "DisableIOAVProtection", "DisableScriptScanning",
        "DisableOnAccessProtection", "DisableBlockAtFirstSeen", "DisableArchiveScanning",
        "DisableEmailScanning", "DisableRemovableDriveScanning", "DisableScanningNetworkFiles",
        "DisableIntrusionPreventionSystem", "DisableScanOnRealtimeEnable",
        "DisableTamperProtection", "DisableRoutinelyTakingAction"
    };

    /// Settings where *any non-zero value is the protective state*.
    private static readonly HashSet<string> ProtectiveWhenSet = new(StringComparer.OrdinalIgnoreCase)
    {
        "SpyNetReporting", "SubmitSamplesConsent", "PUAProtection", "TamperProtection",
        "EnableNetworkProtection", "EnableControlledFolderAccess", "MAPSReporting",
        "EnableFileHashComputation", "AllowNetworkProtectionOnWinServer"
    };

    private readonly Dictionary<string, ConfigChange> _notable = new(StringComparer.OrdinalIgnoreCase);
    private int _observed;
    private int _unparsed;

    /// <summary>Configuration changes observed at all, notable or not.</summary>
    public int Observed => _observed;

    /// Changes worth raising, the worst direction first, then the most recent.
    public IReadOnlyList<ConfigChange> Notable =>
        _notable.Values
                .OrderByDescending(c => (int)c.Direction)
                .ThenByDescending(c => c.MostRecent)
                .ToList();

    /// <summary>
    /// True once any notable change has been recorded. Repeats from history do not count.
    /// </summary>
    public bool HasAnything => _notable.Count > 0;

    public void Observe(EventRecord rec)
    {
        string? oldRaw = null, newRaw = null;
        try
        {
            var props = rec.Properties;
            // Old and new values are taken from property indexes 2 and 3. A shorter property list
            // leaves that side null.
            if (props.Count > 2) oldRaw = props[2]?.Value?.ToString();
            if (props.Count > 3) newRaw = props[3]?.Value?.ToString();
        }
        catch { /* provider metadata missing: counted as unparsed below */ }
        // Falls back to local now when the record carries no creation time.
        Observe(oldRaw, newRaw, rec.TimeCreated ?? DateTime.Now);
    }

    /// <summary>
    /// One change. Split from the event record so the value logic can be tested without a log.
    /// </summary>
    internal void Observe(string? oldRaw, string? newRaw, DateTime when)
    {
        _observed++;
        // && short-circuits, so when the old side parses, the new side is not parsed here. This
        // returns early only when neither side parses.
        if (!TryParse(oldRaw, out string? oldPath, out string? oldValue) &&
            !TryParse(newRaw, out string? newPath, out string? newValue))
        {
            _unparsed++;
            return;
        }
        // The new side names the setting wherever it parsed; the old side is the fallback.
        TryParse(newRaw, out newPath, out newValue);
        // The new path wins. The old path is used only when the new side had no path.
        string leaf = LeafOf(newPath ?? oldPath);
        if (string.IsNullOrEmpty(leaf))
        {
            _unparsed++;
            return;
        }
        SettingKind kind = Classify(newPath ?? oldPath ?? string.Empty, leaf);
        // Internal settings are dropped without a notable entry but still count in _observed.
        if (kind == SettingKind.Internal) return;
        ChangeDirection direction = Direction(kind, oldPath, oldValue, newPath, newValue);
        if (direction == ChangeDirection.None) return;

        var sources = (SourceOf(oldPath), SourceOf(newPath));
        // The key combines path and direction, so one setting that was both weakened and
        // strengthened gives two entries. A repeat of the same key keeps the first old and new
        // values and only bumps Count and MostRecent.
        string key = (newPath ?? oldPath ?? leaf) + "|" + direction;
        if (_notable.TryGetValue(key, out ConfigChange? existing))
        {
            existing.Count++;
            if (when > existing.MostRecent) existing.MostRecent = when;
            return;
        }
        _notable[key] = new ConfigChange
        {
            Setting = Friendly(leaf, kind),
            RawName = leaf,
            Kind = kind,
            Direction = direction,
            OldValue = oldValue,
            NewValue = newValue,
            OldSource = sources.Item1,
            NewSource = sources.Item2,
            MostRecent = when,
            Count = 1
        };
    }

    // ----------------------------------------------------------------- parsing

    /// "Value Name:PC\Policies\...\DisableTamperProtection = 0"
    private static bool TryParse(string? raw, out string? path, out string? value)
    {
        path = null;
        value = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Splits on the last " = ", so an earlier " = " inside the name stays in the path. For
        // example, "A = B = 1" gives path "A = B" and value "1".
        int split = raw.LastIndexOf(" = ", StringComparison.Ordinal);
        if (split < 0)
        {
            // With no " = ", the whole string is the path and the value stays null.
            path = raw.Trim();
            return path.Length > 0;
        }
        path = raw[..split].Trim();
        // Skips the three characters of " = ".
        value = raw[(split + 3)..].Trim();
        return path.Length > 0;
    }

    private static string LeafOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // The leaf is the text after the last backslash, or the whole path if there is none.
        int i = path.LastIndexOf('\\');
        return i < 0 ? path : path[(i + 1)..];
    }

    private static ConfigSource SourceOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return ConfigSource.Unknown;
        // Checked first, so a path starting with "Default" is WindowsDefault even if it also names
        // a Defender key.
        if (path.StartsWith("Default", StringComparison.OrdinalIgnoreCase)) return ConfigSource.WindowsDefault;
        // Must come before the Local test, because a Policies path also contains
        // \Microsoft\Windows Defender and would otherwise match as Local.
        if (path.Contains(@"\Policies\Microsoft\Windows Defender", StringComparison.OrdinalIgnoreCase)) return ConfigSource.Policy;
        if (path.Contains(@"\Microsoft\Windows Defender", StringComparison.OrdinalIgnoreCase)) return ConfigSource.Local;
        return ConfigSource.Unknown;
    }

    private static SettingKind Classify(string path, string name)
    {
        // Checked before the name sets, so anything under an Exclusions key is an Exclusion
        // whatever its leaf name.
        if (path.Contains("Exclusions", StringComparison.OrdinalIgnoreCase)) return SettingKind.Exclusion;
        if (path.Contains(@"Exploit Guard\ASR\Rules", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(@"ASR\Rules", StringComparison.OrdinalIgnoreCase))
            return SettingKind.AsrRule;
        if (ProtectiveWhenZero.Contains(name)) return SettingKind.ProtectiveWhenZero;
        if (ProtectiveWhenSet.Contains(name)) return SettingKind.ProtectiveWhenSet;
        return SettingKind.Internal;
    }

    /// 0=off, 1=block, 2=audit, 6=warn. Returns -1 for an unrecognised value.
    private static int AsrStrength(string? value)
    {
        long? n = ParseNumber(value);
        // Maps the raw codes onto a strength order: off 0 < audit 1 < warn 2 < block 3. For
        // example, 1 to 6 (block to warn) is 3 to 2, which is Weakened. Any other code gives -1,
        // and then ValueDirection reports no change.
        return n switch
        {
            0 => 0,
            2 => 1,
            6 => 2,
            1 => 3,
            _ => -1
        };
    }

    /// Accepts decimal strings as well as "0x1" hex strings.
    private static long? ParseNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        // "0x" is stripped before the hex parse, since HexNumber does not accept the prefix. For
        // example, "0x1A" gives 26.
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hex))
            return hex;
        // Parsed with the invariant culture, so the result does not depend on machine locale. Text
        // that is neither hex nor an integer gives null.
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : null;
    }

    private static ChangeDirection Direction(SettingKind kind, string? oldPath, string? oldValue, string? newPath, string? newValue)
    {
        // Precedence runs: value Weakened, then LeftPolicy, then any other value direction, then
        // the source direction. A value going from 0 to 1 under Policies to Local is therefore
        // Weakened, not LeftPolicy.
        ChangeDirection byValue = ValueDirection(kind, oldValue, newValue, oldPath, newPath);
        ChangeDirection bySource = SourceDirection(SourceOf(oldPath), SourceOf(newPath));
        // A value that got *worse* is reported as such even if the write hopped between hives.
        // Otherwise *losing the policy* is the finding.
        if (byValue == ChangeDirection.Weakened) return ChangeDirection.Weakened;
        if (bySource == ChangeDirection.LeftPolicy) return ChangeDirection.LeftPolicy;
        return byValue != ChangeDirection.None ? byValue : bySource;
    }

    private static ChangeDirection SourceDirection(ConfigSource oldSource, ConfigSource newSource)
    {
        // Equal sources, including Unknown to Unknown, give no source direction.
        if (oldSource == newSource) return ChangeDirection.None;
        // Policy -> Local/Default: the device is no longer managed the way Intune believes it is.
        if (oldSource == ConfigSource.Policy && newSource is ConfigSource.Local or ConfigSource.WindowsDefault)
            return ChangeDirection.LeftPolicy;
        // A move into Policy from Unknown is not treated as Strengthened. Only a known earlier
        // source counts.
        if (newSource == ConfigSource.Policy && oldSource != ConfigSource.Unknown)
            return ChangeDirection.Strengthened;
        return ChangeDirection.None;
    }

    private static ChangeDirection ValueDirection(SettingKind kind, string? oldValue, string? newValue, string? oldPath, string? newPath)
    {
        switch (kind)
        {
            case SettingKind.ProtectiveWhenZero:
            {
                // A missing old value means the switch did not exist yet, which is the same as 0.
                long? oldN = string.IsNullOrWhiteSpace(oldValue) ? 0 : ParseNumber(oldValue), newN = ParseNumber(newValue);
                // A missing new value, or a non-numeric value on either side, falls through to None.
                if (oldN.HasValue && newN.HasValue && newN != oldN)
                {
                    // Two different non-zero values, for example 1 to 2, give None. Only crossing
                    // zero counts.
                    if (newN != 0 && oldN == 0) return ChangeDirection.Weakened;
                    if (newN == 0 && oldN != 0) return ChangeDirection.Strengthened;
                    return ChangeDirection.None;
                }
                break;
            }
            case SettingKind.ProtectiveWhenSet:
            {
                long? oldN = ParseNumber(oldValue), newN = ParseNumber(newValue);
                if (oldN.HasValue && newN.HasValue && newN != oldN)
                {
                    if (newN == 0 && oldN != 0) return ChangeDirection.Weakened;
                    // Only a rise counts as Strengthened. For example, 1 to 2 is Strengthened,
                    // while 2 to 1 is None because it stays non-zero.
                    return newN > oldN ? ChangeDirection.Strengthened : ChangeDirection.None;
                }
                break;
            }
            case SettingKind.AsrRule:
            {
                int oldS = AsrStrength(oldValue), newS = AsrStrength(newValue);
                if (oldS >= 0 && newS >= 0 && newS != oldS)
                    return newS < oldS ? ChangeDirection.Weakened : ChangeDirection.Strengthened;
                break;
            }
            case SettingKind.Exclusion:
                // An exclusion path appearing is an addition; one disappearing is a removal.
                if (string.IsNullOrWhiteSpace(oldPath) && !string.IsNullOrWhiteSpace(newPath))
                    return ChangeDirection.Weakened;
                if (!string.IsNullOrWhiteSpace(oldPath) && string.IsNullOrWhiteSpace(newPath))
                    return ChangeDirection.Strengthened;
                break;
        }
        return ChangeDirection.None;
    }

    private static string Friendly(string name, SettingKind kind)
    {
        if (kind == SettingKind.AsrRule) return "ASR rule " + name;
        if (kind == SettingKind.Exclusion) return "scan exclusion";
        return name switch
        {
            "DisableRealtimeMonitoring" => "real-time protection",
            "DisableAntiSpyware" => "antispyware protection",
            "DisableAntiVirus" => "antivirus protection",
            "DisableBehaviorMonitoring" => "behaviour monitoring",
            "DisableIOAVProtection" => "downloaded file scanning",
            "DisableScriptScanning" => "script scanning",
            "DisableOnAccessProtection" => "on-access protection",
            "DisableBlockAtFirstSeen" => "block at first sight",
            "DisableArchiveScanning" => "archive scanning",
            "DisableEmailScanning" => "email scanning",
            "DisableRemovableDriveScanning" => "removable drive scanning",
            "DisableScanningNetworkFiles" => "network file scanning",
            "DisableIntrusionPreventionSystem" => "network intrusion prevention",
            "DisableTamperProtection" or "TamperProtection" => "tamper protection",
            "SpyNetReporting" or "MAPSReporting" => "cloud-delivered protection (MAPS)",
            "SubmitSamplesConsent" => "automatic sample submission",
            "PUAProtection" => "potentially unwanted application protection",
            "EnableNetworkProtection" => "network protection",
            "EnableControlledFolderAccess" => "controlled folder access",
            _ => name
        };
    }

    // ------------------------------------------------------------- persistence

    /// Writes the notable changes through to the per-machine history and keeps the machine's
    /// *whole* recorded configuration history - earlier runs included - for <see cref="Repeating" />.
    /// Best effort: a history that cannot be written must not fail a scan.
    public void Persist(string machine)
    {
        try
        {
            var records = Notable.Select(c => new AssessmentHistory.ConfigChangeRecord
            {
                Setting = c.Setting,
                WhenUtc = c.MostRecent.ToUniversalTime(),
                Direction = c.Direction.ToString(),
                OldValue = c.OldValue,
                NewValue = c.NewValue,
                OldSource = c.OldSource.ToString(),
                NewSource = c.NewSource.ToString()
            }).ToList();
            // _history is replaced only when the write succeeds. Before Persist runs, or after it
            // fails, Repeating is empty.
            _history = AssessmentHistory.RecordConfigChanges(machine, records);
        }
        catch
        {
            // The history is best-effort: the finding still stands for this scan.
        }
    }

    private IReadOnlyList<AssessmentHistory.ConfigChangeRecord> _history = new List<AssessmentHistory.ConfigChangeRecord>();

    /// Settings changed on at least three distinct days per the recorded history, the most
    /// frequently changed first.
    internal List<(string Setting, int Days, DateTime Last)> Repeating =>
        _history
            .Where(c => !string.IsNullOrWhiteSpace(c.Setting))
            .GroupBy(c => c.Setting, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Setting: g.Key,
                          Days: g.Select(c => c.WhenUtc.Date).Distinct().Count(),
                          Last: g.Max(c => c.WhenUtc)))
            .Where(x => x.Days >= 3)
            .OrderByDescending(x => x.Days)
            .ThenByDescending(x => x.Last)
            .ToList();

    public void Append(StringBuilder sb)
    {
        IReadOnlyList<ConfigChange> notable = Notable;
        List<(string Setting, int Days, DateTime Last)> repeating = Repeating;
        // Nothing is written when there are no notable changes and no repeats, not even the
        // heading.
        if (notable.Count == 0 && repeating.Count == 0) return;
        sb.AppendLine("### Defender configuration changes");
        List<ConfigChange> weakened = notable.Where(c => c.Direction == ChangeDirection.Weakened).ToList();
        List<ConfigChange> leftPolicy = notable.Where(c => c.Direction == ChangeDirection.LeftPolicy).ToList();
        List<ConfigChange> strengthened = notable.Where(c => c.Direction == ChangeDirection.Strengthened).ToList();
        foreach (ConfigChange c in weakened)
            sb.AppendLine($"- **{c.Setting} was weakened** - {c.Describe()} ({c.Count:N0}×, " +
                          $"most recent {c.MostRecent:yyyy-MM-dd HH:mm}). Defender logs this as " +
                          "possibly the result of malware; confirm somebody meant to do it.");
        foreach (ConfigChange c in leftPolicy)
            sb.AppendLine($"- **{c.Setting} is no longer set by policy** - it fell back to " +
                          $"{Describe(c.NewSource)} and is now {ValueText(c.NewValue)} " +
                          $"({c.Count:N0}×, most recent {c.MostRecent:yyyy-MM-dd HH:mm}). " +
                          (c.ValueUnchanged
                              ? "The value did not change, so current state looks correct - but " +
                                "nothing is holding it there, and the next thing to write that " +
                                "key wins."
                              : "The value is no worse than it was, but nothing is holding it " +
                                "there any more, and the next thing to write that key wins."));
        foreach (ConfigChange c in strengthened)
            sb.AppendLine($"- {c.Setting} was strengthened - {c.Describe()} " +
                          $"({c.Count:N0}×, most recent {c.MostRecent:yyyy-MM-dd HH:mm}).");
        // Counts every observed change not folded into a notable entry: Internal ones, unparsed
        // ones and those with direction None. For example, 10 observed with counts 3 and 2 gives
        // 5.
        int other = _observed - notable.Sum(c => c.Count);
        if (other > 0)
            sb.AppendLine($"- The other {other:N0} configuration change(s) in this period were " +
                          "internal bookkeeping - config hashes, diagnostics counters, DLP tags - " +
                          "and do not affect protection.");
        if (repeating.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Across the configuration history Dalvoza has recorded for this machine:");
            // Only the first six are listed in the report. The cfg:repeat signal counts all of
            // them.
            foreach (var (setting, days, last) in repeating.Take(6))
                sb.AppendLine($"- **{setting}** has changed on {days} separate days " +
                              $"(most recently {last.ToLocalTime():yyyy-MM-dd}). Repeated movement " +
                              "on one protection setting usually means something is contesting it - " +
                              "a policy being overridden locally, a script re-applying itself, or " +
                              "somebody switching it off again.");
        }
        sb.AppendLine();
    }

    public void AddSignals(Dictionary<string, double> signals)
    {
        IReadOnlyList<ConfigChange> notable = Notable;
        // This is every observed change, including unparsed and internal ones.
        signals["cfg:changes"] = _observed;
        signals["cfg:weakened"] = notable.Count(c => c.Direction == ChangeDirection.Weakened);
        signals["cfg:leftpolicy"] = notable.Count(c => c.Direction == ChangeDirection.LeftPolicy);
        // This is zero unless Persist succeeded earlier in this run.
        signals["cfg:repeat"] = Repeating.Count;
    }

    private static string Describe(ConfigSource s) => s switch
    {
        ConfigSource.Policy => "policy (GPO or Intune)",
        ConfigSource.Local => "a local setting on this machine",
        ConfigSource.WindowsDefault => "the Windows default",
        _ => "an unrecognised source"
    };

    /// <summary>
    /// Null, empty or whitespace values show as "unset".
    /// </summary>
    private static string ValueText(string? v) => string.IsNullOrWhiteSpace(v) ? "unset" : v!;
}
