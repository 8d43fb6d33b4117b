using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Evaluates counted custom compliance checks on the endpoint.
///
/// <para>The device never interprets a message or names a remediation: it answers, for each
/// check, met or not met, with the value observed. The console turns each answer into one row
/// under its predetermined message.</para>
///
/// <para>Evaluation is read-only, and bounded by construction. A registry check reads one value
/// by name from a key under a readable root; a file check inspects a path and may report its
/// version and a SHA-256 hash; a service check reads state and start type. None of these enumerate
/// the filesystem, the registry, or the service list, so a check can neither descend into a tree
/// nor encumber a directory. The roots, the item cap, and the refusal of credential-like value
/// names are all carried by <see cref="CustomCheckValidator"/>, which also validates here: a
/// definition that does not come straight from that validator is rejected rather than trusted.</para>
/// </summary>
public sealed class CustomChecksOperationHandler : IFleetParameterizedOperationHandler
{
    // Observed values are clipped before they leave the device. The display is not the evidence;
    // the check definition and its inputs are, and this cap stops one key from being echoed into
    // a transport that has no business carrying it.
    private const int MaxObservedLength = 256;

    private readonly ICustomCheckProbe _probe;

    [SupportedOSPlatform("windows")]
    public CustomChecksOperationHandler()
        : this(new WindowsCustomCheckProbe())
    {
    }

    internal CustomChecksOperationHandler(ICustomCheckProbe probe)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    public string Operation => "GetCustomCheckResults";

    public Task<string> ExecuteAsync(CancellationToken cancellationToken)
        => throw new InvalidOperationException("Custom checks need a definition.");

    public Task<string> ExecuteAsync(string? parameters, CancellationToken cancellationToken)
    {
        // Parse returns either a set or a refusal reason. Only a null set ends the run, so every
        // check below has already passed the validator on this device.
        var (set, refusal) = CustomCheckValidator.Parse(parameters);
        if (set is null)
        {
            // The console validates first, so reaching this is corruption or tampering, not a
            // check failing. It is reported as a whole-run error, never as a check result.
            return Task.FromResult(JsonSerializer.Serialize(
                new { success = false, error = $"The check definition was refused on this device: {refusal}" },
                FleetJson.Options));
        }

        // Unknown and Refused rows are counted in neither tally, so metCount plus notMetCount can
        // be less than totalCount.
        var results = new List<object>(set.Checks.Count);
        var met = 0;
        var notmet = 0;

        foreach (var check in set.Checks)
        {
            // Cancellation is checked only between checks, so a single slow read, such as a large
            // hash, runs to completion first.
            cancellationToken.ThrowIfCancellationRequested();

            var (state, actual, error) = EvaluateCombined(check);
            if (state == CustomCheckState.Met) met++;
            else if (state == CustomCheckState.NotMet) notmet++;

            results.Add(new
            {
                id = check.Id,
                name = check.Name,
                kind = check.Kind.ToString(),
                target = string.Join(Joiner(check), check.Parts().Select(TargetText).Distinct(StringComparer.OrdinalIgnoreCase)),
                condition = check.Also is { Count: > 0 } ? check.Match.ToString() : check.Condition.ToString(),
                expected = check.Also is { Count: > 0 }
                    ? string.Join(Joiner(check), check.Parts().Select(p => $"{p.Condition} {p.Expected}".Trim()))
                    : check.Expected,
                status = state.ToString(),
                passed = state == CustomCheckState.Met,
                actual,
                error
            });
        }

        return Task.FromResult(JsonSerializer.Serialize(
            new { success = true, metCount = met, notMetCount = notmet, totalCount = set.Checks.Count, results },
            FleetJson.Options));
    }

    /// <summary>
    /// Evaluates one check row. A single part is judged directly; several are judged against one
    /// another, each part being a different property of the same thing. "All" is met when every
    /// part is, "any" when one is. A refused part refuses the whole row, and a part that could not
    /// be read leaves the row unknown unless another part settles it — a part that could not be
    /// read is not the same as a part that was not met.
    /// </summary>
    internal (CustomCheckState State, string? Actual, string? Error) EvaluateCombined(CustomCheckDefinition check)
    {
        // A single-part row is judged on its own, so a lone part's state, actual and error come
        // back unchanged, without the combined joining below.
        var parts = check.Parts();
        if (parts.Count == 1)
        {
            return Evaluate(check);
        }

        var evaluated = parts.Select(Evaluate).ToList();
        var states = evaluated.Select(r => r.State).ToList();

        CustomCheckState state;
        // Refused takes precedence over every other state, so one refused part cannot be outvoted
        // by a met one.
        if (states.Contains(CustomCheckState.Refused))
        {
            state = CustomCheckState.Refused;
        }
        else if (check.Match == CustomCheckMatch.AnyOf)
        {
            // For any-of, one Met settles the row even if other parts are Unknown. Unknown is
            // reported only when nothing met and something could not be read.
            state = states.Contains(CustomCheckState.Met) ? CustomCheckState.Met
                  : states.Contains(CustomCheckState.Unknown) ? CustomCheckState.Unknown
                  : CustomCheckState.NotMet;
        }
        else
        {
            // For all-of, one NotMet settles the row. Unknown means nothing failed but at least
            // one part could not be read.
            state = states.Contains(CustomCheckState.NotMet) ? CustomCheckState.NotMet
                  : states.Contains(CustomCheckState.Unknown) ? CustomCheckState.Unknown
                  : CustomCheckState.Met;
        }

        // A part with no observed value shows as "?". Repeated values collapse, so two parts
        // reading "1" report "1", not "1 | 1".
        var actual = string.Join(" | ", evaluated.Select(r => r.Actual ?? "?").Distinct(StringComparer.Ordinal));
        var errors = evaluated.Select(r => r.Error).Where(e => !string.IsNullOrEmpty(e)).Distinct().ToList();
        // Each part's actual is clipped on its own, and the joined text is clipped again so the
        // row stays within the cap.
        return (state, Clip(actual), errors.Count == 0 ? null : string.Join(" ", errors));
    }

    private static string Joiner(CustomCheckDefinition check)
        => check.Match == CustomCheckMatch.AnyOf ? " OR " : " AND ";

    private static string TargetText(CustomCheckDefinition check)
        => check.Kind == CustomCheckKind.Registry && !string.IsNullOrEmpty(check.ValueName)
            ? check.Target + "\\" + check.ValueName
            : check.Target;

    internal (CustomCheckState State, string? Actual, string? Error) Evaluate(CustomCheckDefinition check)
    {
        // Only access and read failures become Unknown. Any other exception is not caught here and
        // propagates out of the whole run.
        try
        {
            return check.Kind switch
            {
                CustomCheckKind.Registry => EvaluateRegistry(check),
                CustomCheckKind.File => EvaluateFile(check),
                CustomCheckKind.Service => EvaluateService(check),
                _ => (CustomCheckState.Refused, null, "Unknown check kind.")
            };
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return (CustomCheckState.Unknown, null, "Access was denied.");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or FormatException)
        {
            return (CustomCheckState.Unknown, null, "The value could not be read.");
        }
    }

    private (CustomCheckState, string?, string?) EvaluateRegistry(CustomCheckDefinition check)
    {
        // The path is normalised again here rather than trusted from the definition. A key outside
        // the roots is refused before the probe is called.
        var path = CustomCheckValidator.NormalizeRegistryPath(check.Target);
        if (path is null)
        {
            return (CustomCheckState.Refused, null, "The key is outside the readable roots.");
        }

        // An empty value name means the key itself is the target. The probe then reports only
        // whether the key exists.
        var observation = _probe.ReadRegistry(path, string.IsNullOrEmpty(check.ValueName) ? null : check.ValueName);

        // A credential-like value is never read for its contents. Presence still counts, so an
        // "Exists" check still works — existence is not the content the gate exists to protect.
        var sensitive = CustomCheckValidator.IsSensitiveValueName(check.ValueName);
        // The refusal is decided after the read, so the probe still opens the value. Its contents
        // are never returned or judged.
        if (sensitive && check.Condition is not (CustomCheckCondition.Exists or CustomCheckCondition.Missing))
        {
            return (CustomCheckState.Refused, null, "A credential-like value can only be checked for existence.");
        }

        var actual = !observation.Exists ? "(not present)" : sensitive ? "(present; value hidden)" : Clip(observation.Value);
        return (Judge(check, observation, observation.Value), actual, null);
    }

    private (CustomCheckState, string?, string?) EvaluateFile(CustomCheckDefinition check)
    {
        if (!CustomCheckValidator.IsAllowedFilePath(check.Target))
        {
            return (CustomCheckState.Refused, null, "The file is outside the readable roots.");
        }

        var hash = check.Condition is CustomCheckCondition.Matches or CustomCheckCondition.NotMatches;
        var observation = _probe.ReadFile(check.Target, includeHash: hash);

        if (!observation.Exists)
        {
            // For a missing file, the probe's Value carries any reason, such as a link that was
            // not followed, and it is passed on as the error.
            return (Judge(check, observation, null), "(not present)", observation.Value);
        }

        if (hash)
        {
            // Hash conditions judge the hex digest held in Alternate, not the version. A file over
            // the size cap reports the text "(too large to hash)" in that place.
            if (observation.Alternate == "(too large to hash)")
            {
                return (CustomCheckState.Unknown, observation.Alternate, "The file is too large to hash.");
            }

            return (Judge(check, observation, observation.Alternate), observation.Alternate, null);
        }

        return (Judge(check, observation, observation.Value), observation.Value ?? "(present, no version)", null);
    }

    private (CustomCheckState, string?, string?) EvaluateService(CustomCheckDefinition check)
    {
        var observation = _probe.ReadService(check.Target);

        if (!observation.Exists)
        {
            return (Judge(check, observation, null), "(not installed)", null);
        }

        // Actual always shows both the state and the start type, for example "Running, Automatic",
        // whichever of the two is judged.
        var actual = observation.Value + ", " + observation.Alternate;
        if (check.Condition is CustomCheckCondition.Matches or CustomCheckCondition.NotMatches)
        {
            // Expected is a state or a start type here, and the two are compared without the other.
            var startType = check.Expected is { } e
                && (e.Equals("Automatic", StringComparison.OrdinalIgnoreCase)
                    || e.Equals("Manual", StringComparison.OrdinalIgnoreCase)
                    || e.Equals("Disabled", StringComparison.OrdinalIgnoreCase));

            // Only the three start-type words select the start type. Any other expected text, such
            // as "Running", is compared with the state.
            var value = startType ? observation.Alternate : observation.Value;
            return (Judge(check, observation, value), actual, null);
        }

        // Conditions other than Matches and NotMatches always judge the state.
        return (Judge(check, observation, observation.Value), actual, null);
    }

    /// <summary>
    /// Decides a check met or not met from one observation. Kept separate from the reading so that
    /// the judgement itself can be tested against a fake rather than the registry.
    /// </summary>
    internal static CustomCheckState Judge(CustomCheckDefinition check, CustomCheckObservation observation, string? actual)
    {
        bool met;
        switch (check.Condition)
        {
            case CustomCheckCondition.Exists:
                met = observation.Exists;
                break;

            case CustomCheckCondition.Missing:
                met = !observation.Exists;
                break;

            case CustomCheckCondition.Matches or CustomCheckCondition.NotMatches:
                // A missing target never equals anything, so NotMatches is met when the target is
                // absent.
                var equal = observation.Exists && actual is not null && ValuesEqual(actual, observation.Numeric, check.Expected);
                met = check.Condition == CustomCheckCondition.Matches ? equal : !equal;
                break;

            case CustomCheckCondition.AtLeast or CustomCheckCondition.AtMost:
                // A missing target fails AtLeast and AtMost outright rather than leaving the row
                // Unknown.
                if (!observation.Exists || actual is null)
                {
                    met = false;
                    break;
                }

                // A version or number that cannot be compared is unknown, not "not met".
                if (Compare(actual, observation.Numeric, check.Expected) is not { } cmp)
                {
                    return CustomCheckState.Unknown;
                }

                met = check.Condition == CustomCheckCondition.AtLeast ? cmp >= 0 : cmp <= 0;
                break;

            case CustomCheckCondition.Contains:
                met = observation.Exists && actual is not null
                    && check.Expected is not null && actual.Contains(check.Expected, StringComparison.OrdinalIgnoreCase);
                break;

            default:
                // A condition this switch does not know is refused rather than judged either way.
                return CustomCheckState.Refused;
        }

        return met ? CustomCheckState.Met : CustomCheckState.NotMet;
    }

    private static bool ValuesEqual(string actual, long? numeric, string? expected)
    {
        if (expected is null) return false;

        // Numbers compare by value, so "0x10" and "16" are the same; strings compare on their
        // trimmed text without regard to case.
        if (numeric is { } n && TryParseNumber(expected, out var e))
        {
            return n == e;
        }

        return string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static int? Compare(string actual, long? numeric, string? expected)
    {
        if (expected is null) return null;

        // Prefer a number comparison when both sides are numeric, so "0x10" >= "9" and such like
        // compare as themselves rather than as text.
        if (TryParseNumber(expected, out var e))
        {
            // When the observation carries no number, the text is parsed, so a version string such
            // as "1.2" falls through to the version comparison.
            var number = numeric ?? (TryParseNumber(actual, out var parsed) ? parsed : (long?)null);
            if (number is { } n)
            {
                return n.CompareTo(e);
            }
        }

        // Otherwise a dotted version. A hash or a free string is not an ordered quantity.
        if (Version.TryParse(actual.Trim(), out var a) && Version.TryParse(expected.Trim(), out var b))
        {
            return Normalize(a).CompareTo(Normalize(b));
        }

        return null;
    }

    private static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static bool TryParseNumber(string text, out long value)
    {
        var t = text.Trim();
        // "0x10" parses as hex to 16. Without the prefix, the text is parsed as a decimal integer
        // with an optional sign, using the invariant culture.
        return t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(t[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
            : long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static string? Clip(string? value)
        => value is null ? null : value.Length <= MaxObservedLength ? value : value[..MaxObservedLength] + "…";
}
