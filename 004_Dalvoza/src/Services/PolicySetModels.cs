/*
 * Plain data types passed between PolicySetAnalyzer and PolicySetReport: the input file and the
 * event, the pieces Parse extracts from the XML, and the findings. ParsedPolicy works out its
 * modes from the stored option strings by case-insensitive substring match. An option is
 * recognised whatever its prefix, unless that prefix is "Disabled:".
 */
using System.Linq;

namespace Dalvoza.Services;

/// <summary>
/// Name becomes ParsedPolicy.Source and appears in findings; Xml is parsed by
/// PolicySetAnalyzer.Parse.
/// </summary>
public sealed record PolicySetInput(string Name, string Xml);

/// <summary>
/// One audit or block event that an admin added by hand. Any subset of the fields can be
/// present; the rest are simply left empty.
/// </summary>
public sealed record PolicySetEvent(string? FilePath = null, string? PolicyId = null, string? PolicyName = null, string? PolicyVersion = null, string? Scenario = null, string? Publisher = null, string? Sha256 = null, string? OriginalFileName = null, string? ActionType = null);

/// <summary>
/// Kind is "Allow", "Deny" or "FileAttrib", the element names that Parse accepts.
/// </summary>
public sealed class PolicyFileRule
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";

    public string FriendlyName { get; init; } = "";

    /// <summary>
    /// Parse stores blank attributes as null, so null means the rule does not constrain that field.
    /// </summary>
    public string? FileName { get; init; }
    public string? FilePath { get; init; }
    public string? Hash { get; init; }
    public string? MinVersion { get; init; }
    public string? MaxVersion { get; init; }

    /// <summary>A short phrase describing what the rule matches: its path, hash or file name, or else its id.</summary>
    public string Describe()
    {
        // Path wins over hash, hash over name, and the id is the last resort, so a rule with both
        // a path and a hash is described by its path.
        if (!String.IsNullOrEmpty(FilePath))
        {
            return $"{Kind} path {FilePath}";
        }

        if (!String.IsNullOrEmpty(Hash))
        {
            return $"{Kind} hash {Hash}";
        }

        if (!String.IsNullOrEmpty(FileName))
        {
            return $"{Kind} file name {FileName}";
        }

        return $"{Kind} {Id}";
    }

    /// <summary>
    /// String.Join writes null fields as empty strings, so a rule with only FileName "A.exe" gets
    /// the key "a.exe||||".
    /// </summary>
    internal string Key
        => String.Join("|", FileName, FilePath, Hash, MinVersion, MaxVersion).ToLowerInvariant();
}

public sealed class PolicySigner
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? CertPublisher { get; init; }
    public IReadOnlyList<string> FileAttribRefs { get; init; } = Array.Empty<string>();
}

public sealed class PolicyScenario
{
    public int Value { get; init; }

    /// <summary>
    /// These names match what PolicySetAnalyzer.ScenarioOf returns for events; any other value gets
    /// a numbered name that no event matches.
    /// </summary>
    public string Name
        => Value switch
        {
            12 => "UMCI",
            131 => "KMCI",
            _ => $"scenario {Value}",
        };

    /// <summary>
    /// The sets ignore case, so Contains lookups by ID ignore case too.
    /// </summary>
    public HashSet<string> RuleIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> AllowedSignerIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> DeniedSignerIds { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ParsedPolicy
{
    public string Source { get; init; } = "";
    public bool IsSupplemental { get; set; }
    /// <summary>
    /// null when the XML was read; otherwise the exception message from Parse.
    /// </summary>
    public string ParseError { get; set; }
    public string FriendlyName { get; set; } = "";
    public string PolicyId { get; set; } = "";
    public string BasePolicyId { get; set; } = "";
    public string Version { get; set; } = "";

    /// <summary>The friendly name when the policy has one, otherwise its source.</summary>
    public string Label
        => !String.IsNullOrWhiteSpace(FriendlyName) ? FriendlyName : Source;

    public List<string> Options { get; } = new();
    public List<PolicyFileRule> Rules { get; } = new();
    public List<PolicySigner> Signers { get; } = new();
    public List<PolicyScenario> Scenarios { get; } = new();

    /// <summary>
    /// Example: "Enabled:UMCI" makes HasOption("UMCI") true, while "Disabled:Script Enforcement"
    /// makes HasOption false and OptionDisabled true.
    /// </summary>
    public bool HasOption(string text)
        => Options.Any(o => o.Contains(text, StringComparison.OrdinalIgnoreCase) && !o.StartsWith("Disabled:", StringComparison.OrdinalIgnoreCase));

    public bool OptionDisabled(string text)
        => Options.Any(o => o.Contains(text, StringComparison.OrdinalIgnoreCase) && o.StartsWith("Disabled:", StringComparison.OrdinalIgnoreCase));

    public bool IsAudit
        => HasOption("Audit Mode");

    public bool AllowsSupplementals
        => HasOption("Allow Supplemental Policies");

    public bool HasManagedInstaller
        => HasOption("Managed Installer");

    /// <summary>
    /// Only an Allow rule whose path or file name is exactly "*" counts.
    /// </summary>
    public bool HasAllowAll
        => Rules.Any(r => r.Kind == "Allow" && (r.FilePath == "*" || r.FileName == "*"));
}

public sealed class PolicySetFinding
{
    /// <summary>
    /// Used for deduplication and by the narrative, which drops Ids starting with "options" and
    /// leads with "event-" Problems.
    /// </summary>
    public string Id { get; init; } = "";
    public PolicyFindingSeverity Severity { get; init; }
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    public string WhyItMatters { get; init; } = "";

    public string HowToValidate { get; init; } = "";
    public string HowToFix { get; init; } = "";
    public string SecurityWarning { get; init; } = "";
    /// <summary>
    /// Has no default, so it stays null when a finding leaves it unset.
    /// </summary>
    public string Policies { get; init; }
}
