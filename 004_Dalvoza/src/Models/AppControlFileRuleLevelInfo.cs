/*
 * Describes each file rule level with a lookup name, display text, a description, a resilience
 * score and caveat notes, all held in one static table. For returns the row for a level. TryParse
 * maps a typed name back to a level by case-insensitive match on Name. Both read All, so a level
 * missing from the table makes For throw and TryParse fail, and the table's order is the order in
 * which lists built from it show the levels.
 */
namespace Dalvoza.Models;

/// <summary>
/// Friendly metadata for one <see cref="AppControlFileRuleLevel"/>.
/// </summary>
public sealed class AppControlFileRuleLevelInfo
{
    public AppControlFileRuleLevel Level { get; init; }
    /// <summary>
    /// Name is the only key TryParse compares against, so each row's Name has to be distinct for a
    /// name to parse to one level.
    /// </summary>
    public string Name { get; init; } = "";              // CLI-style name (e.g. "FilePublisher")
    public string DisplayName { get; init; } = "";       // UI-friendly name
    public string Description { get; init; } = "";        // 1-2 sentences; surfaced in tooltips/expanders
    /// <summary>
    /// In the table, only Hash scores 1, while PcaCertificate, RootCertificate and WHQL score 5.
    /// </summary>
    public int Resilience { get; init; }                  // 1 (fragile) - 5 (very resilient). UI bar.
    public string Notes { get; init; } = "";              // Caveats (admin-only path requirement, driver-only, etc.)

    /// <summary>
    /// First throws InvalidOperationException when no row has the level; if two rows share a level,
    /// the earlier one wins.
    /// </summary>
    public static AppControlFileRuleLevelInfo For(AppControlFileRuleLevel lvl) =>
        All.First(l => l.Level == lvl);

    /// <summary>
    /// Matching uses Name, not DisplayName. For example, "filename" parses to FileName, but
    /// "FileName (OriginalFileName)" returns false.
    /// </summary>
    public static bool TryParse(string? name, out AppControlFileRuleLevel lvl)
    {
        // An out parameter must be assigned on every path, so Hash is stored before any early
        // return. A false result still leaves Hash in lvl, which means callers must check the
        // return value.
        lvl = AppControlFileRuleLevel.Hash;
        // Null, empty or whitespace input returns false without scanning the table.
        if (string.IsNullOrWhiteSpace(name)) return false;
        var match = All.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (match is null) return false;
        lvl = match.Level;
        return true;
    }

    /// <summary>
    /// Canonical metadata table. Ordering matters for the Advanced-settings dropdowns:
    /// lower-resilience rules near the top so an administrator scanning down sees the more prescriptive
    /// supplemental options (Hash, FileName, SignedVersion, FileAttribute, FilePath) first, then the
    /// stronger publisher / certificate / WHQL design rules.
    /// </summary>
    public static IReadOnlyList<AppControlFileRuleLevelInfo> All { get; } = new[]
    {
        new AppControlFileRuleLevelInfo
        {
            // Fourteen rows, in this order: Hash, FileName, FilePath, SignedVersion, Publisher,
            // FilePublisher, the three certificate levels, the three WHQL levels, PFN and finally
            // FileAttribute. Resilience is not sorted along the way; for example, FilePublisher's
            // 3 follows Publisher's 4, and FileAttribute's 2 comes last.
            Level = AppControlFileRuleLevel.Hash,
            Name = "Hash", DisplayName = "Hash",
            Description = "Exact bytes of the file (SHA256 + SHA1, plus their Authenticode variants). Most precise, least resilient - must be re-issued on every rebuild.",
            Resilience = 1,
            Notes = "Emits both SHA256 and SHA1 hash entries when available; App Control uses the higher hash first.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.FileName,
            Name = "FileName", DisplayName = "FileName (OriginalFileName)",
            Description = "Matches on the PE-header OriginalFileName attribute, regardless of how the file is renamed on disk.",
            Resilience = 2,
            Notes = "Requires OriginalFileName populated in the file's resource section.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.FilePath,
            Name = "FilePath", DisplayName = "FilePath",
            Description = "Wildcard path match. Only honoured for admin-only-writable paths (Program Files, Windows, System32).",
            Resilience = 2,
            Notes = "Avoid for user-writable folders - a standard user could drop a malicious file with the same path.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.SignedVersion,
            Name = "SignedVersion", DisplayName = "SignedVersion",
            Description = "Publisher + MinimumFileVersion. Allows the publisher's binaries at or above a given version.",
            Resilience = 3,
            Notes = "Good for whitelisting a vendor product family while blocking older vulnerable releases.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.Publisher,
            Name = "Publisher", DisplayName = "Publisher (PCA + CN)",
            Description = "PCA Certificate + leaf certificate's CommonName. Survives vendor cert rotations within the same PCA.",
            Resilience = 4,
            Notes = "Recommended default for signed third-party software.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.FilePublisher,
            Name = "FilePublisher", DisplayName = "FilePublisher",
            Description = "Publisher + OriginalFileName + MinimumFileVersion. The most precise resilient rule for signed binaries.",
            Resilience = 3,
            Notes = "Microsoft's recommended best-balance level for line-of-business apps.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.LeafCertificate,
            Name = "LeafCertificate", DisplayName = "LeafCertificate",
            Description = "Leaf (signing) certificate by TBS hash. Allows every binary signed with that specific certificate.",
            Resilience = 4,
            Notes = "Stops working when the signing cert is rotated; use sparingly.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.PcaCertificate,
            Name = "PcaCertificate", DisplayName = "PcaCertificate",
            Description = "PCA (intermediate) certificate one level under the root. Broader than LeafCertificate, narrower than RootCertificate.",
            Resilience = 5,
            Notes = "Typical Microsoft default for in-box binaries.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.RootCertificate,
            Name = "RootCertificate", DisplayName = "RootCertificate",
            Description = "Trusted root certificate. Allows every binary chained to that root - extremely broad.",
            Resilience = 5,
            Notes = "Use only for sovereign / corporate roots you fully control.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.WHQL,
            Name = "WHQL", DisplayName = "WHQL",
            Description = "Any driver that carries a Microsoft Windows Hardware Quality Labs signature.",
            Resilience = 5,
            Notes = "Kernel-mode rule. Pairs naturally with WHQLPublisher / WHQLFilePublisher fallbacks.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.WHQLPublisher,
            Name = "WHQLPublisher", DisplayName = "WHQLPublisher",
            Description = "WHQL signature scoped to a specific publisher (CN).",
            Resilience = 4,
            Notes = "Kernel-mode rule. Narrower than plain WHQL.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.WHQLFilePublisher,
            Name = "WHQLFilePublisher", DisplayName = "WHQLFilePublisher",
            Description = "WHQL signature + publisher + MinimumFileVersion. Most precise driver rule.",
            Resilience = 3,
            Notes = "Kernel-mode rule. The strongest pinned driver rule before falling back to Hash.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.PFN,
            Name = "PFN", DisplayName = "PFN (Packaged Family Name)",
            Description = "Package Family Name match for MSIX / packaged store apps.",
            Resilience = 3,
            Notes = "Use for Microsoft Store / sideloaded MSIX apps; ignored for classic Win32 binaries.",
        },
        new AppControlFileRuleLevelInfo
        {
            Level = AppControlFileRuleLevel.FileAttribute,
            Name = "FileAttribute", DisplayName = "FileAttribute (multi-attrib)",
            Description = "Matches on any subset of OriginalFileName / InternalName / FileDescription / ProductName / MinimumFileVersion (whichever the event carries). Broader than FileName which only uses OriginalFileName.",
            Resilience = 2,
            Notes = "Mirrors PowerShell -Level FileAttribute. The exact set of attributes emitted per rule can be tuned via Advanced settings.",
        },
    };
}
