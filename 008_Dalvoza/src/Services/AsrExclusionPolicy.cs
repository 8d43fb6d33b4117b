using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// The enterprise policy that governs ASR exclusion creation, parsed from EnterpriseConfig.
///
/// Callers ask this type what is allowed rather than reading the config keys directly.
public sealed class AsrExclusionPolicy
{
    /// Durations offered when the config does not name its own. Hours, smallest first.
    private static readonly int[] DefaultDurationsHours = { 4, 24, 168, 720 };

    /// <summary>
    /// Instances only come from FromConfig, so every property reflects one parsed config.
    /// </summary>
    private AsrExclusionPolicy()
    {
    }

    public bool AllowPermanent { get; private init; } = true;
    public bool AllowTemporary { get; private init; } = true;

    /// 0 means "no cap".
    public int MaxHours { get; private init; }

    /// Read-only mode blocks creating and removing exclusions outright.
    public bool IsReadOnlyMode { get; private init; }

    /// The temporary durations offered, within the cap. Empty when temporary exclusions are disabled.
    public IReadOnlyList<int> AllowedDurationsHours { get; private init; } = System.Array.Empty<int>();

    /// Tokens of AsrExclusionDurationsHours that are not usable: zero, negative, or not a whole number of
    /// hours (for example "4H" or "8D"). They are dropped. Empty when every token was usable, including
    /// a config that names no durations at all.
    public IReadOnlyList<string> InvalidDurationTokens { get; private init; } = System.Array.Empty<string>();

    /// True when at least one AsrExclusionDurationsHours token was dropped - see InvalidDurationTokens.
    public bool HasConfigurationWarning => InvalidDurationTokens.Count > 0;

    /// True when creation is fully blocked, as opposed to a specific duration being rejected;
    /// ValidateDuration covers the per-duration cases.
    public bool IsExclusionCreationBlocked => IsReadOnlyMode
        || (!AllowPermanent && AllowedDurationsHours.Count == 0);

    /// Everything HasConfigurationWarning can report, as one displayable sentence.
    public string ConfigurationWarning
    {
        get
        {
            if (InvalidDurationTokens.Count == 0) return "";
            var quoted = string.Join(", ", InvalidDurationTokens.Select(t => $"'{t}'"));
            return $"AsrExclusionDurationsHours contains {InvalidDurationTokens.Count} entry/entries that are " +
                   $"not whole numbers of hours and were ignored: {quoted}. Separate values with commas, " +
                   $"for example \"1,2,4,8\".";
        }
    }

    public string BlockedReason
    {
        get
        {
            if (IsReadOnlyMode)
                return "This device is in read-only mode (ForceReadOnlyMode). Creating or removing ASR " +
                       "exclusions is disabled by enterprise policy.";
            if (!AllowPermanent && AllowedDurationsHours.Count == 0)
                return "Enterprise policy does not permit creating ASR exclusions on this device (both " +
                       "permanent and temporary exclusions are disabled).";
            return "";
        }
    }

    /// One line summarising the restrictions that apply, for display next to the duration controls.
    public string PolicySummary
    {
        get
        {
            if (IsReadOnlyMode)
                return BlockedReason;

            var bits = new List<string>();
            if (!AllowPermanent) bits.Add("permanent exclusions are disabled");
            if (!AllowTemporary) bits.Add("temporary exclusions are disabled");
            else if (MaxHours > 0) bits.Add($"temporary exclusions are capped at {DescribeHours(MaxHours)}");

            return bits.Count > 0 ? "Enterprise policy: " + string.Join("; ", bits) + "." : "";
        }
    }

    /// Loaded fresh each call rather than cached, so a rewritten policy takes effect without a restart.
    ///
    /// The configuration warning (InvalidDurationTokens) is logged here rather than in FromConfig, which
    /// stays a pure data-to-object transform.
    public static AsrExclusionPolicy Load()
    {
        var policy = FromConfig(EnterpriseConfig.Load());
        if (policy.HasConfigurationWarning) AppDiagnostics.Log("CONFIG", null, policy.ConfigurationWarning);
        return policy;
    }

    /// Pure transformation, split out so it is testable without touching the registry or the disk.
    public static AsrExclusionPolicy FromConfig(EnterpriseConfig cfg)
    {
        cfg ??= new EnterpriseConfig();
        // A negative configured maximum is treated as 0, i.e. no cap.
        var maxHours = System.Math.Max(0, cfg.AsrExclusionMaxHours);

        // AsrExclusionDurationsHours is a comma/semicolon/space separated list ("4,24,168").
        var (parsed, invalidTokens) = ParseDurations(cfg.AsrExclusionDurationsHours);
        // Keep whatever survived, even when some tokens were dropped; defaults apply only when nothing was usable.
        var offered = parsed ?? DefaultDurationsHours;
        // The cap also filters the defaults: with MaxHours 24 the defaults give 4 and 24. If every
        // offered duration exceeds the cap, the list is empty, and creation is blocked unless
        // permanent exclusions are allowed.
        var durations = cfg.AsrAllowTemporaryExclusions
            ? offered.Where(h => h > 0)
                     .Where(h => maxHours == 0 || h <= maxHours)
                     .Distinct()
                     .OrderBy(h => h)
                     .ToList()
            : new List<int>();

        return new AsrExclusionPolicy
        {
            AllowPermanent = cfg.AsrAllowPermanentExclusions,
            AllowTemporary = cfg.AsrAllowTemporaryExclusions,
            MaxHours = maxHours,
            IsReadOnlyMode = cfg.ForceReadOnlyMode,
            AllowedDurationsHours = durations,
            InvalidDurationTokens = invalidTokens
        };
    }

    /// Why a requested expiration is rejected, or null when it is permitted.
    public string? ValidateDuration(bool isPermanent, double? requestedHours)
    {
        if (IsReadOnlyMode)
            return BlockedReason;

        if (isPermanent)
        {
            if (!AllowPermanent)
                return "Enterprise policy does not permit permanent ASR exclusions on this device. Choose a " +
                       "temporary duration instead.";
            return null;
        }

        if (!AllowTemporary)
            return "Enterprise policy does not permit temporary ASR exclusions on this device.";

        // Null, zero and negative durations are rejected before the cap check.
        if (requestedHours is null or <= 0)
            return "A temporary exclusion needs a positive duration.";

        // The 0.01 hour tolerance lets floating-point durations that round to the cap pass, e.g.
        // 24.005 against 24.
        if (MaxHours > 0 && requestedHours.Value > MaxHours + 0.01)
            return $"Enterprise policy caps ASR exclusions at {DescribeHours(MaxHours)}; " +
                   $"{DescribeHours(requestedHours.Value)} was requested.";

        return null;
    }

    /// Returns (null, empty) when <paramref name="raw"/> is null or blank. Otherwise (the usable ints, or null
    /// when none are usable; every token that was dropped), where "dropped" covers zero, negative, and
    /// non-numeric entries alike. The dropped tokens keep the input's order and duplicates.
    private static (IReadOnlyList<int>? Usable, IReadOnlyList<string> Invalid) ParseDurations(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (null, System.Array.Empty<string>());

        var usable = new List<int>();
        var invalid = new List<string>();
        // Space is a separator too, so "4, 24" gives 4 and 24; repeated separators yield no empty
        // tokens.
        foreach (var part in raw.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var token = part.Trim();
            if (token.Length == 0) continue;

            // Invariant culture with NumberStyles.Integer rejects "1.5", "4H" and values beyond
            // int range, which land in the invalid list.
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours) && hours > 0)
                usable.Add(hours);
            else
                invalid.Add(token);
        }

        // Null rather than empty tells FromConfig to use the default durations.
        return (usable.Count > 0 ? usable : null, invalid);
    }

    /// Human-readable label for a number of hours.
    public static string DescribeHours(double hours)
    {
        // Whole multiples of 24 from 24 upward are shown as days: 168 gives "7 days", 36 gives "36
        // hours".
        if (hours >= 24 && System.Math.Abs(hours % 24) < 0.001)
        {
            int days = (int)System.Math.Round(hours / 24);
            return days == 1 ? "1 day" : $"{days} days";
        }
        var rounded = System.Math.Round(hours, 2);
        // Example: 1.5 gives "1.5 hours", 1 gives "1 hour".
        return System.Math.Abs(rounded - 1) < 0.001 ? "1 hour" : $"{rounded:0.##} hours";
    }
}
