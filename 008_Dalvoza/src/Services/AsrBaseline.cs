using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Services;

/// Recommended-state ASR posture, used for compliance: the expected value for each rule.
///
/// Each entry pairs a rule GUID with its STIG id, the recommended mode (Block or Audit) and a rationale.
/// Block maps to the value "1" and Audit to "2".
public static class AsrBaseline
{
    /// One recommended rule state: the rule GUID, its STIG id, the required mode and why.
    public sealed record AsrRecommendation(string RuleGuid, string StigId, string RequiredMode, string Rationale);

    /// <summary>
    /// The order here is the order All exposes. GUIDs must be unique after trimming braces, or the
    /// ByGuid and per-GUID dictionaries throw while the type initialises.
    /// </summary>
    private static readonly AsrRecommendation[] Items =
    [
        new("BE9BA2D9-53EA-4CDC-84E5-9B1EEEE46550", "V-213456", "Block",    "Executable content from email and webmail is a primary malware delivery route."),
        new("D4F940AB-401B-4EFC-AADC-AD5F3C50688A", "V-213457", "Block",    "Office spawning child processes is the classic macro-to-payload step."),
        new("3B576869-A4EC-4529-8536-B80A7769E899", "V-213458", "Block",    "Office writing executable content is rarely legitimate and widely abused."),
        new("75668C1F-73B5-4CF0-BB93-3ECF5CB7CC84", "V-213459", "Block",    "Office injecting into other processes is an evasion technique, not a feature users need."),
        new("D3E037E1-3EB8-44C8-A917-57927947596D", "V-213460", "Block",    "Script engines launching downloaded executables is a standard drive-by chain."),
        new("5BEB7EFE-FD9A-4556-801D-275E5FFC04CC", "V-213461", "Block",    "Obfuscated scripts have almost no legitimate use on a managed endpoint."),
        new("92E97FA1-2EDF-4476-BDD6-9DD0B4DDDC7B", "V-213462", "Block",    "Executable content from Office macros; same delivery chain as the rules above."),
        new("7674BA52-37EB-4A4F-A9A1-F0F9A1619A2C", "V-278647", "Block",    "Adobe Reader child processes are a long-standing exploit payload path."),
        new("9E6C4E1F-7D60-472F-BA1A-A39EF669E4B2", "V-278648", "Block",    "Credential theft from LSASS is the pivot step in most lateral movement."),
        new("B2B3F03D-6A65-4F7B-A9C7-1C7EF74A9BA4", "V-278649", "Block",    "Untrusted or unsigned processes on removable media bypass software controls."),
        new("C1DB55AB-C21A-4637-BB3F-A12568109D35", "V-278650", "Block",    "Advanced ransomware protection; blocks behaviour with little legitimate analogue."),
        new("D1E49AAC-8F56-4280-B9BA-993A6D77406C", "V-278651", "Audit",    "Blocking PsExec and WMI process creation breaks common administrative tooling. Audit first and confirm nothing legitimate depends on it."),
        new("E6DB77E5-3DF2-4CF1-B95A-636979351E5B", "V-278652", "Audit",    "WMI event subscription persistence overlaps with legitimate management agents. Audit first."),
        new("01443614-CD74-433A-B99E-2ECDC07BFC25", "V-278653", "Audit",    "Prevalence/age/trusted-list blocking is high-friction on estates with in-house or niche software. Audit first."),
        new("26190899-1602-49E8-8B27-EB1D0A1CE869", "V-278654", "Block",    "Office communication apps spawning child processes mirrors the Office macro chain."),
        new("56A863A9-875E-4185-98A7-B882C64B5CE5", "V-278655", "Block",    "Vulnerable signed drivers are the standard bring-your-own-driver escalation."),
    ];

    /// <summary>
    /// Keys are stored without braces or surrounding space, so For accepts "{guid}" and " guid "
    /// alike; comparison ignores case.
    /// </summary>
    private static readonly Dictionary<string, AsrRecommendation> ByGuid =
        Items.ToDictionary(i => Normalise(i.RuleGuid), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The array itself is returned, not a copy; a caller that casts it back can change the
    /// baseline for everyone.
    /// </summary>
    public static IReadOnlyList<AsrRecommendation> All => Items;

    /// The required value for a rule's mode: "2" (Audit) for Audit-mode rules, "1" (Block) for everything else.
    public static string RequiredValue(string mode) =>
        mode.Equals("Audit", System.StringComparison.OrdinalIgnoreCase) ? "2" : "1";

    /// <summary>
    /// Null, empty or whitespace input and unknown GUIDs all return null rather than throwing.
    /// </summary>
    public static AsrRecommendation? For(string ruleGuid)
    {
        if (string.IsNullOrWhiteSpace(ruleGuid)) return null;
        return ByGuid.TryGetValue(Normalise(ruleGuid), out var found) ? found : null;
    }

    /// The required value per GUID, in the shape the rest of the app already expects.
    public static Dictionary<string, string> RequiredValuesByGuid() =>
        Items.ToDictionary(i => i.RuleGuid, i => RequiredValue(i.RequiredMode), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are the GUIDs as written in Items, not normalised; a braced lookup misses here although
    /// For would find it.
    /// </summary>
    public static Dictionary<string, string> StigIdsByGuid() =>
        Items.ToDictionary(i => i.RuleGuid, i => i.StigId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only whitespace and braces are removed; the GUID is not parsed, so a malformed string
    /// becomes a key that never matches.
    /// </summary>
    private static string Normalise(string guid) => guid.Trim().Trim('{', '}');
}
