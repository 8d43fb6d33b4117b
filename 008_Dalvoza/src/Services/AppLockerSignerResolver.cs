using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Dalvoza.Services;

/// <summary>
/// Gives AppLocker publisher rules the signer App Control needs. AppLocker stores only the
/// publisher's distinguished name; App Control pins the issuing certificate (a TBS hash) and the
/// leaf name. ResolveAsync finds the rule's file installed on this machine and reads its
/// signature; the signer database supplies it otherwise (SignerDatabase.Apply).
/// </summary>
public static class AppLockerSignerResolver
{
    /// <summary>How many publisher rules got a signer, found no signed copy here, or were skipped for wildcards.</summary>
    public sealed record ResolveOutcome(int Resolved, int NotFound, int Skipped);

    /// <summary>
    /// The organization (O=) of an AppLocker publisher name such as
    /// <c>O=CONTOSO LTD, L=REDMOND, S=WASHINGTON, C=US</c>; a quoted value has its doubled quotes
    /// undone. Empty when there is no O= part.
    /// </summary>
    public static string Organization(string? publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher)) return "";
        var m = Regex.Match(publisher, @"(?:^|,)\s*O=(?:""((?:[^""]|"""")*)""|([^,]*))", RegexOptions.IgnoreCase);
        if (!m.Success) return "";
        return m.Groups[1].Success
            ? m.Groups[1].Value.Replace("\"\"", "\"").Trim()
            : m.Groups[2].Value.Trim();
    }

    /// <summary>
    /// Turns a publisher rule into a signer rule pinned to <paramref name="issuerTbs"/> and the
    /// leaf <paramref name="leafName"/>, with a FileAttrib for the product, file and version range
    /// the AppLocker rule named. The row becomes Ready.
    /// </summary>
    public static void ApplySigner(AppLockerRuleRow row, string leafName, string issuerTbs, string issuerName, string note)
    {
        var p = row.Pub ?? throw new ArgumentException("The rule is not a publisher rule.", nameof(row));
        var suffix = row.ID.StartsWith("ID_", StringComparison.Ordinal) ? row.ID[3..] : row.ID;
        var signerId = "ID_SIGNER_" + suffix;

        var attrib = new XElement("FileAttrib",
            new XAttribute("ID", "ID_FILEATTRIB_" + suffix),
            new XAttribute("FriendlyName", row.Name.Length > 80 ? row.Name[..80] : row.Name));
        if (p.Binary != "*") attrib.Add(new XAttribute("FileName", p.Binary));
        if (p.Product != "*") attrib.Add(new XAttribute("ProductName", p.Product));
        if (p.Low != "*") attrib.Add(new XAttribute("MinimumFileVersion", p.Low));
        if (p.High != "*") attrib.Add(new XAttribute("MaximumFileVersion", p.High));
        var pinned = attrib.Attributes().Count() > 2;

        var signer = new XElement("Signer",
            new XAttribute("ID", signerId),
            new XAttribute("Name", string.IsNullOrWhiteSpace(issuerName) ? leafName : issuerName),
            new XElement("CertRoot", new XAttribute("Type", "TBS"), new XAttribute("Value", issuerTbs.ToUpperInvariant())),
            new XElement("CertPublisher", new XAttribute("Value", leafName)));
        if (pinned) signer.Add(new XElement("FileAttribRef", new XAttribute("RuleID", (string)attrib.Attribute("ID")!)));

        row.SignerId = signerId;
        row.SignerXml = signer.ToString(SaveOptions.DisableFormatting);
        row.FileAttribXml = pinned ? attrib.ToString(SaveOptions.DisableFormatting) : "";
        row.Xml = row.SignerXml + (pinned ? "\n" + row.FileAttribXml : "");
        row.InAppControl = $"{row.Action} signer rule: {leafName}, issued by {issuerName}"
            + (pinned ? ", pinned to " + string.Join(", ", attrib.Attributes().Skip(2).Select(a => $"{a.Name.LocalName} {a.Value}")) : "");
        row.Notes = note;
        row.Conversion = AppLockerConversion.Ready;
    }

    /// <summary>
    /// For every allow publisher rule still needing a signer, looks for its file under
    /// <paramref name="roots"/> (Program Files by default), verifies the copy's signature and,
    /// when the signer is the rule's publisher, applies it.
    /// </summary>
    public static Task<ResolveOutcome> ResolveAsync(AppLockerImport import, IEnumerable<string>? roots = null,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var searchRoots = (roots ?? DefaultRoots()).Where(Directory.Exists).ToList();
        return Task.Run(() =>
        {
            int resolved = 0, notFound = 0, skipped = 0;
            var pending = import.Rules
                .Where(r => r.Pub is { Allow: true } && r.Conversion == AppLockerConversion.NeedsSigner)
                .ToList();
            var i = 0;
            foreach (var row in pending)
            {
                ct.ThrowIfCancellationRequested();
                i++;
                var p = row.Pub!;
                if (p.Binary.Contains('*') || p.Publisher == "*")
                {
                    skipped++;
                    continue;
                }
                progress?.Report($"[{i}/{pending.Count}] Looking for {p.Binary}…");
                var org = Organization(p.Publisher);
                var found = false;
                foreach (var file in FindFiles(searchRoots, p.Binary, ct))
                {
                    var check = LocalFileVerifier.Verify(file);
                    var signer = check.Signer;
                    if (!check.IsVerified || signer is null || !signer.IsUsable) continue;
                    if (org.Length > 0 && !(signer.PublisherName ?? "").Contains(org, StringComparison.OrdinalIgnoreCase)) continue;
                    ApplySigner(row, signer.PublisherName ?? org, signer.IssuerTBSHash!, signer.IssuerName ?? "",
                        $"Signer read from {file} on {Environment.MachineName}. Anything this publisher signs that matches the pins is allowed; confirm in audit mode.");
                    found = true;
                    break;
                }
                if (found) resolved++; else notFound++;
            }
            return new ResolveOutcome(resolved, notFound, skipped);
        }, ct);
    }

    private static IEnumerable<string> DefaultRoots() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.System),
    }.Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> FindFiles(IEnumerable<string> roots, string fileName, CancellationToken ct)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(root, fileName, options); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var f in files) yield return f;
        }
    }
}
