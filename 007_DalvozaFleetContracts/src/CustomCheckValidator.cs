using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What a customer check may name, and how it is put together for the agent.
/// A definition is data, so it is checked before anything acts on it.
/// </summary>
public static partial class CustomCheckValidator
{
    /// <summary>
    /// A set with more checks than this is refused as a whole, not cut down to size.
    /// </summary>
    public const int MaxChecks = 25;

    /// <summary>Most conditions one check may combine.</summary>
    public const int MaxParts = 5;

    /// <summary>Largest check set accepted, in characters. A set that does not
    /// fit is refused rather than truncated.</summary>
    public const int MaxParameterCharacters = 16 * 1024;

    /// <summary>
    /// These limits are enforced per check in Validate, and each is reported as its own error.
    /// </summary>
    private const int MaxTargetLength = 400;
    private const int MaxExpectedLength = 256;
    private const int MaxNameLength = 128;

    /// <summary>Where a registry check may read. Anything an operator writes must
    /// already live under one of these, so a check cannot be pointed at the SAM
    /// hive or any other account database however it is spelled.</summary>
    private static readonly string[] RegistryRoots = ["HKLM\\SOFTWARE\\", "HKLM\\SYSTEM\\CurrentControlSet\\"];

    /// <summary>Where a file check may look: the install locations of software
    /// worth checking for, and nothing of the user's or an attacker's own.</summary>
    private static readonly string[] FileRootVariables =
        ["%ProgramFiles%", "%ProgramFiles(x86)%", "%ProgramData%", "%SystemRoot%", "%windir%"];
    private static readonly string[] FileRootLiterals =
        ["C:\\Program Files\\", "C:\\Program Files (x86)\\", "C:\\ProgramData\\", "C:\\Windows\\"];

    /// <summary>The service states and start types an operator may name.</summary>
    public static IReadOnlyList<string> ServiceStates { get; } =
        ["Running", "Stopped", "Paused", "Automatic", "Manual", "Disabled"];

    /// <summary>Parse a check set and return it only if it is acceptable.
    /// Otherwise the reason is returned, so a refused definition is reported
    /// rather than silently doing nothing.</summary>
    public static (CustomCheckSet? Set, string? Error) Parse(string? parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters))
        {
            return (null, "No checks were supplied.");
        }
        // The size cap is applied before deserializing, so an oversized set is refused without
        // being parsed. 16 KiB is 16,384 characters.
        if (parameters.Length > MaxParameterCharacters)
        {
            return (null, "The check set is too large.");
        }
        try
        {
            // Only a JsonException is turned into a message. Any other exception from
            // deserializing reaches the caller.
            var set = JsonSerializer.Deserialize<CustomCheckSet>(parameters, FleetJson.Options);
            if (set is null)
            {
                return (null, "No checks were supplied.");
            }
            var error = Validate(set);
            if (error is not null)
            {
                return (null, error);
            }
            // Registry paths are folded to one form and targets trimmed, so what
            // an operator wrote is the check that runs.
            return (Normalize(set), null);
        }
        catch (JsonException)
        {
            return (null, "The check set is not valid JSON.");
        }
    }

    /// <summary>Fold registry paths to one form and trim the other targets,
    /// for every check and every part it combines.</summary>
    private static CustomCheckSet Normalize(CustomCheckSet set) => set with
    {
        Checks = [.. set.Checks.Select(c => c with
        {
            Target = NormalizeTarget(c.Kind, c.Target),
            Also = c.Also is null ? null : [.. c.Also.Select(p => p with
            {
                Target = NormalizeTarget(p.Kind, p.Target),
            })],
        })],
    };

    /// <summary>Validate a whole check set. Returns the first error, or
    /// <see langword="null"/> when every check is acceptable.</summary>
    public static string? Validate(CustomCheckSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        if (set.Checks.Count == 0)
        {
            return "No checks were supplied.";
        }
        if (set.Checks.Count > MaxChecks)
        {
            return $"At most {MaxChecks} checks can run together.";
        }
        // Comparison is ordinal. This is enough because ids are restricted to lower-case letters,
        // digits and hyphens.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var check in set.Checks)
        {
            // A null entry can come from JSON such as "checks": [null].
            if (check is null)
            {
                return "A check is empty.";
            }
            var error = Validate(check);
            if (error is not null)
            {
                return $"{check.Name}: {error}";
            }
            // The duplicate test runs after Validate, so every id compared here already matches
            // the lower-case id pattern.
            if (!ids.Add(check.Id))
            {
                return $"Check id '{check.Id}' is used twice.";
            }
        }
        return null;
    }

    /// <summary>One check. Returns the first error, or <see langword="null"/>.</summary>
    public static string? Validate(CustomCheckDefinition check)
    {
        ArgumentNullException.ThrowIfNull(check);
        if (string.IsNullOrWhiteSpace(check.Id) || !IdPattern().IsMatch(check.Id))
        {
            return "The id must be 1-48 lower-case letters, digits or hyphens.";
        }
        if (string.IsNullOrWhiteSpace(check.Name) || check.Name.Length > MaxNameLength || HasControl(check.Name))
        {
            return $"The name must be 1-{MaxNameLength} printable characters.";
        }
        if (string.IsNullOrWhiteSpace(check.Target) || check.Target.Length > MaxTargetLength || HasControl(check.Target))
        {
            return "The target is missing or too long.";
        }
        if (check.Expected is { } expected && (expected.Length > MaxExpectedLength || HasControl(expected)))
        {
            return "The expected value is too long.";
        }
        if (check.Condition == CustomCheckCondition.Unspecified || !Enum.IsDefined(check.Condition))
        {
            return "Choose a condition.";
        }
        if (!Enum.IsDefined(check.Match))
        {
            return "Choose how the parts combine: all or any.";
        }
        var compares = check.Condition
            is not (CustomCheckCondition.Exists or CustomCheckCondition.Missing);

        if (check.Also is { } also)
        {
            // Also holds the conditions besides the check's own, so 1 to 4 entries here give 2 to
            // 5 in total.
            if (also.Count == 0 || also.Count > MaxParts - 1)
            {
                return $"A check combines 2 to {MaxParts} conditions.";
            }
            // Each part is validated as a check of its own. Its first error is returned without
            // the check's name.
            foreach (var part in check.Parts())
            {
                if (part.Target is null)
                {
                    return "A part is empty.";
                }
                if (Validate(part) is { } partError)
                {
                    return partError;
                }
            }
            // When parts are present, validation ends here and the kind-specific checks below are
            // not applied.
            return null;
        }

        // One condition on its own can only be matched as all.
        if (check.Match != CustomCheckMatch.All)
        {
            return "Any-of needs at least two conditions.";
        }

        // Every condition but exists and missing compares, so it needs a value.
        if (compares && string.IsNullOrWhiteSpace(check.Expected))
        {
            return "This condition needs an expected value.";
        }
        return check.Kind switch
        {
            CustomCheckKind.Registry => ValidateRegistry(check, compares),
            CustomCheckKind.File => ValidateFile(check),
            CustomCheckKind.Service => ValidateService(check),
            _ => "Choose what to check: registry, file or service.",
        };
    }

    public static string? NormalizeRegistryPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // Forward slashes become backslashes and trailing separators are dropped.
        // "HKLM:/SOFTWARE/Vendor/" becomes "HKLM:\SOFTWARE\Vendor" before the prefix is folded.
        var normalized = path.Trim().Replace('/', '\\').TrimEnd('\\');
        // PowerShell and reg.exe spell the same key in several forms; they are
        // folded to HKLM\ so the allowlist below sees one spelling.
        foreach (var prefix in new[] { "HKEY_LOCAL_MACHINE\\", "HKLM:\\", "Computer\\HKEY_LOCAL_MACHINE\\" })
        {
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = "HKLM\\" + normalized[prefix.Length..];
                // Only the first matching prefix is folded, so "HKEY_LOCAL_MACHINE\HKLM:\..." is
                // not folded twice.
                break;
            }
        }
        // A doubled separator and a dot segment are rejected rather than cleaned:
        // a path a check cannot read cleanly is one it should refuse, not guess at.
        if (normalized.Contains("\\\\"))
        {
            return null;
        }
        // An empty segment also catches a path that is empty after trimming.
        if (normalized.Split('\\').Any(s => s is "." or ".." || s.Length == 0))
        {
            return null;
        }
        foreach (var root in RegistryRoots)
        {
            // A trailing separator is added before the prefix test, so a bare root also matches
            // it. The length test then refuses that bare root. For example, "HKLM\SOFTWARE" is 13
            // characters against the 14-character root "HKLM\SOFTWARE\", so it is refused, while
            // "HKLM\SOFTWARE\Vendor" is accepted.
            if ((normalized + "\\").StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && normalized.Length > root.Length - 1)
            {
                return normalized;
            }
        }
        return null;
    }

    /// <summary>Whether a registry value name could hold a credential: a secret
    /// word anywhere in the name, in any case.</summary>
    public static bool IsSensitiveValueName(string? valueName) => !string.IsNullOrEmpty(valueName)
        && SensitiveNamePattern().IsMatch(valueName);

    /// <summary>
    /// The id is 1 to 48 characters, and the first character cannot be a hyphen.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,47}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    /// <summary>
    /// A service name is 1 to 80 characters, with no spaces and no path separators.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_.\\-]{1,80}$", RegexOptions.CultureInvariant)]
    private static partial Regex ServiceNamePattern();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    /// <summary>Value names an operator must not read back: a check reports what
    /// it found, and a finding is printed, exported and pasted into a ticket.</summary>
    [GeneratedRegex("pass|pwd|secret|credential|token|private|apikey|api_key|connectionstring|sas", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveNamePattern();

    /// <summary>Whether a file path is somewhere a check may read.</summary>
    public static bool IsAllowedFilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        var value = path.Trim().Replace('/', '\\');
        // No UNC, no device shares: a check names a local file, never the network.
        if (value.StartsWith("\\\\", StringComparison.Ordinal)
            || value.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0
            || value.Split('\\').Any(s => s is "." or ".."))
        {
            return false;
        }
        // A drive letter is a local volume; a colon anywhere else is an NTFS
        // alternate data stream.
        var colon = value.IndexOf(':');
        if (colon >= 0)
        {
            // Only "C:" at index 1 is allowed. "C:\Windows\a.dll:s" has a second colon and is
            // refused.
            if (colon != 1 || value.IndexOf(':', 2) >= 0)
            {
                return false;
            }
        }
        // A root variable must be the whole leading segment, not a prefix of a
        // longer one, and not applied twice over.
        foreach (var variable in FileRootVariables)
        {
            if (value.StartsWith(variable + "\\", StringComparison.OrdinalIgnoreCase))
            {
                // The rest of the path may not hold another '%', and it must name something after
                // the separator. "%ProgramFiles%\App\app.exe" passes. "%ProgramFiles%\" and
                // "%ProgramFiles%\%windir%\x" are both refused.
                return value.IndexOf('%', variable.Length) < 0 && value.Length > variable.Length + 1;
            }
        }
        // No other variable is expanded: a path that is neither a root variable
        // nor a literal root is refused rather than matched against a literal %.
        if (value.Contains('%'))
        {
            return false;
        }
        return FileRootLiterals.Any(root => value.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && value.Length > root.Length);
    }

    private static string? ValidateRegistry(CustomCheckDefinition check, bool compares)
    {
        if (NormalizeRegistryPath(check.Target) is null)
            return $"Registry checks must name a key under {RegistryRoots[0].TrimEnd('\\')} or {RegistryRoots[1].TrimEnd('\\')}.";
        var valueName = check.ValueName;
        if (!string.IsNullOrEmpty(valueName) && (valueName.Length > MaxExpectedLength || HasControl(valueName)))
        {
            return "The value name is too long.";
        }
        if (string.IsNullOrEmpty(valueName) && compares)
        {
            return "Name a registry value to compare; a key on its own can only exist or be missing.";
        }
        // A credential-like name is refused only for comparing conditions. Exists and missing
        // still accept it, because they report no value.
        if (compares && IsSensitiveValueName(valueName))
        {
            return "This value name looks like it holds a credential, so it can only be checked for existence.";
        }
        // Expected values for at least and at most are accepted either as a whole number or as a
        // dotted version.
        if (check.Condition is CustomCheckCondition.AtLeast or CustomCheckCondition.AtMost
            && !long.TryParse(check.Expected, out _)
            && !System.Version.TryParse(check.Expected, out _))
        {
            return "At least / at most need a number or a version.";
        }
        return null;
    }

    private static string? ValidateFile(CustomCheckDefinition check)
    {
        if (!IsAllowedFilePath(check.Target))
            return "File checks must name a local file under %ProgramFiles%, %ProgramFiles(x86)%, %ProgramData% or %SystemRoot% (C:\\Windows).";
        if (!string.IsNullOrEmpty(check.ValueName))
        {
            return "File checks do not take a value name.";
        }
        return check.Condition switch
        {
            CustomCheckCondition.Exists or CustomCheckCondition.Missing => null,
            CustomCheckCondition.AtLeast or CustomCheckCondition.AtMost
                => System.Version.TryParse(check.Expected, out _)
                    ? null
                    : "Give a file version such as 4.18.24090.11.",
            CustomCheckCondition.Matches or CustomCheckCondition.NotMatches
                => Sha256Pattern().IsMatch(check.Expected ?? "") ? null : "File equality compares a SHA-256 hash (64 hex characters).",
            _ => "Files can exist, be missing, compare their version (at least / at most) or their SHA-256 (equals).",
        };
    }

    private static string? ValidateService(CustomCheckDefinition check)
    {
        // Validate has already refused a null or blank target before this runs.
        if (!ServiceNamePattern().IsMatch(check.Target))
        {
            return "Service checks name a service, such as WinDefend.";
        }
        if (!string.IsNullOrEmpty(check.ValueName))
        {
            return "Service checks do not take a value name.";
        }
        if (check.Condition is CustomCheckCondition.Matches or CustomCheckCondition.NotMatches)
        {
            // Case is ignored, so "running" is accepted for "Running".
            if (!ServiceStates.Contains(check.Expected ?? "", StringComparer.OrdinalIgnoreCase))
            {
                return $"A service can equal one of: {string.Join(", ", ServiceStates)}.";
            }
        }
        return check.Condition is CustomCheckCondition.Exists or CustomCheckCondition.Missing
            or CustomCheckCondition.Matches or CustomCheckCondition.NotMatches
            ? null
            : "Services can exist, be missing, or equal / not equal a state or start type.";
    }

    /// <summary>What the agent compares: registry paths are folded to one
    /// spelling, any other target is only trimmed.</summary>
    private static string? NormalizeTarget(CustomCheckKind kind, string? target)
        => kind == CustomCheckKind.Registry ? NormalizeRegistryPath(target) : target!.Trim();

    /// <summary>
    /// Any control character, including tab and newline, makes a name, target or value refused.
    /// </summary>
    private static bool HasControl(string value) => value.Any(char.IsControl);
}
