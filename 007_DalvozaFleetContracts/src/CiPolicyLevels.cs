using System.Diagnostics.CodeAnalysis;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The Microsoft levels an administrator is offered, and what the offer in a proposal
/// may be. ADR-0081 amended by ADR-0091 (11.4 widens the order from six to eight);
/// ADR-0012: the wording is contract data, so every client asks the same question the
/// same way.
/// </summary>
public static class CiPolicyLevels
{
    /// <summary>
    /// Seven fallbacks is one fewer than the eight levels an order may hold: every level but the
    /// chosen one. DefaultOrder holds seven levels and leaves LeafCertificate out, so it is not all
    /// of All.
    /// </summary>
    public const int MaxFallbacks = 7;

    /// <summary>
    /// A name that means something to the person deciding, not to a specification.
    /// These names are ADR vocabulary: spec/04 Glossary keeps none.
    /// </summary>
    public static string Describe(CiPolicyLevel level) => level switch
    {
        CiPolicyLevel.Hash => "Hash (exact file)",
        CiPolicyLevel.FilePath => "File path",
        CiPolicyLevel.FileName => "File name",
        CiPolicyLevel.LeafCertificate => "Signing certificate (leaf)",
        CiPolicyLevel.FilePublisher => "File publisher",
        CiPolicyLevel.SignedVersion => "Publisher + version",
        CiPolicyLevel.Publisher => "Publisher",
        CiPolicyLevel.PcaCertificate => "Issuing CA (PCA)",
        _ => level.ToString(),
    };

    /// <summary>
    /// What a level means, in one sentence, for somebody who has never read
    /// Microsoft's table of policy rule options. These sentences are ADR
    /// vocabulary: the specification keeps none.
    /// </summary>
    public static string Meaning(CiPolicyLevel level) => level switch
    {
        CiPolicyLevel.Hash => "Checks the file's exact fingerprint.",
        CiPolicyLevel.FilePath => "Checks where the file is (an exact path in a folder only administrators can write to).",
        CiPolicyLevel.FileName => "Checks only the file's name.",
        CiPolicyLevel.LeafCertificate => "Checks the exact certificate the file was signed with.",
        CiPolicyLevel.FilePublisher => "Checks who signed the file, its name and its version.",
        CiPolicyLevel.SignedVersion => "Checks who signed the file and its version.",
        CiPolicyLevel.Publisher => "Checks who signed the file.",
        CiPolicyLevel.PcaCertificate => "Checks the certificate authority behind the signature.",
        _ => level.ToString(),
    };

    /// <summary>
    /// Reads a comma-separated order of level names. Null when the text is empty, names
    /// an unknown level, names one twice, or is no valid order.
    /// </summary>
    public static IReadOnlyList<CiPolicyLevel>? Parse(string? value)
    {
        // Empty, whitespace and null text all give null, so a caller cannot tell "no order" from
        // "bad order" by the result.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // A list rather than a set, so the administrator's order is kept as written.
        var order = new List<CiPolicyLevel>();
        // Empty entries are dropped and names trimmed, so "Publisher,,Hash " reads as two levels;
        // a text of commas alone yields an empty list, which Valid then refuses.
        foreach (var name in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Matching is case-sensitive. TryParse also accepts a number such as "6", and
            // IsDefined is what turns away numbers with no level behind them. A repeated name
            // fails the whole text rather than being skipped.
            if (!Enum.TryParse<CiPolicyLevel>(name, false, out var level)
                || !Enum.IsDefined(level)
                || order.Contains(level))
                return null;

            // Contains is a linear scan; with at most eight known levels before a repeat is
            // refused, the cost stays small.
            order.Add(level);
        }

        // The loop already refuses unknown and repeated levels, so Valid here adds the count
        // check: a nonempty text can still yield no levels, or more than eight would be impossible
        // without a repeat.
        return Valid(order) ? order : null;
    }

    /// <summary>An order holds one to eight known levels, none of them twice.</summary>
    public static bool Valid(IReadOnlyList<CiPolicyLevel> order) =>
        order.Count is >= 1 and <= 8
        && order.All(level => Enum.IsDefined(level))
        && order.Distinct().Count() == order.Count;

    /// <summary>
    /// The default order: Publisher first, because it is the level the current
    /// deployment model uses (ADR-0002 attends the proposal document instead of
    /// distributing a file to run; the PCA and vendor-signed allowances live there).
    /// </summary>
    public static readonly IReadOnlyList<CiPolicyLevel> DefaultOrder =
    [
        CiPolicyLevel.Publisher,
        CiPolicyLevel.FilePublisher,
        CiPolicyLevel.SignedVersion,
        CiPolicyLevel.PcaCertificate,
        CiPolicyLevel.FilePath,
        CiPolicyLevel.Hash,
        CiPolicyLevel.FileName,
    ];

    /// <summary>The level names a document may carry, in Microsoft's order.</summary>
    public static readonly IReadOnlyList<CiPolicyLevel> All =
    [
        CiPolicyLevel.Hash,
        CiPolicyLevel.FilePath,
        CiPolicyLevel.FileName,
        CiPolicyLevel.LeafCertificate,
        CiPolicyLevel.FilePublisher,
        CiPolicyLevel.SignedVersion,
        CiPolicyLevel.Publisher,
        CiPolicyLevel.PcaCertificate,
    ];

    /// <summary>The {Reach} sentence for each level, and the risk it carries.</summary>
    public static (AppControlRuleRisk Risk, string Reach) Reach(CiPolicyLevel level) => level switch
    {
        CiPolicyLevel.Hash =>
            (AppControlRuleRisk.Low, "No. Only these exact files."),
        CiPolicyLevel.FilePublisher =>
            (AppControlRuleRisk.Low, "No. Only these file names from this signer, at this version or later."),
        CiPolicyLevel.FilePath =>
            (AppControlRuleRisk.Medium, "A little. A file an administrator puts at one of these exact paths would run; users cannot write there."),
        CiPolicyLevel.LeafCertificate =>
            (AppControlRuleRisk.Medium, "Some. Anything else signed with the same signing certificate would run."),
        CiPolicyLevel.SignedVersion =>
            (AppControlRuleRisk.Medium, "Yes. Any other program this company signs, at this version or later, would run."),
        CiPolicyLevel.Publisher =>
            (AppControlRuleRisk.Medium, "Yes. Any other program this company signs would run, any version."),
        CiPolicyLevel.FileName =>
            (AppControlRuleRisk.High, "Yes. Any file with one of these names would run, signed or not: a name is easy to copy."),
        CiPolicyLevel.PcaCertificate =>
            (AppControlRuleRisk.High, "Yes, a lot. Anything any company signs through this certificate authority would run."),
        _ => (AppControlRuleRisk.Medium, level.ToString()),
    };

    /// <summary>The {Updates} sentence.</summary>
    public static string Updates(CiPolicyLevel level) => level switch
    {
        CiPolicyLevel.Hash => "Breaks with every update: each new file needs a new rule.",
        CiPolicyLevel.FilePublisher => "Keeps working through updates; a new file name needs a new rule.",
        CiPolicyLevel.FilePath => "Keeps working while the files stay in the same place.",
        CiPolicyLevel.LeafCertificate => "Breaks when the vendor renews its signing certificate (often yearly).",
        CiPolicyLevel.FileName => "Keeps working while the names stay the same.",
        CiPolicyLevel.SignedVersion => "Keeps working through updates.",
        _ => "Keeps working through updates and certificate renewals.",
    };
}
