using System.Xml.Linq;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Adds one rule for a hunted file to an App Control policy deployed on this machine: lists the
/// deployed policies, previews the rebuilt policy XML, and applies it by compiling the XML with
/// ConvertFrom-CIPolicy and replacing the deployed file after backing it up. The rule's signing
/// scenario comes from the RuleScenario value (12 user mode, 131 kernel mode).
/// </summary>
public static class LocalPolicyRuleService
{
    private static readonly XNamespace SiNs = AppControlPolicyTemplateService.SiNs;

    /// <summary>The deployed policies, editable ones first; a signed policy is listed as read-only.</summary>
    public static IReadOnlyList<LocalPolicyTarget> EnumeratePolicies()
    {
        var list = new List<LocalPolicyTarget>();
        try
        {
            foreach (var p in new WdacPolicyConversionService().EnumerateActivePolicies(captureRaw: true))
            {
                var name = p.PolicyObject?.DisplayName is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(p.CipPath);
                var reason = p.IsSigned
                    ? "This policy is signed. Rebuilding it here would drop its signature, so it has to be changed where it is authored."
                    : string.IsNullOrWhiteSpace(p.Xml)
                        ? $"This policy could not be read ({p.Status})."
                        : "";
                list.Add(new LocalPolicyTarget { Name = name, Path = p.CipPath, IsEditable = reason.Length == 0, BlockedReason = reason });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // No readable CodeIntegrity folder: nothing is deployed that can be listed.
        }
        return list.OrderByDescending(p => p.IsEditable).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Kernel mode (131) for a driver, user mode (12) for everything else.</summary>
    public static RuleScenario InferScenarioFor(AdvancedHuntingEvent target) =>
        target.IsKernelMode ? RuleScenario.Ape : RuleScenario.Development;

    /// <summary>Levels whose file name or path may be edited, wildcard included.</summary>
    public static bool SupportsWildcard(LocalRuleLevel level) =>
        level is LocalRuleLevel.FilePublisher or LocalRuleLevel.FileName or LocalRuleLevel.FilePath;

    /// <summary>Levels that carry a minimum and maximum file version.</summary>
    public static bool SupportsVersionRange(LocalRuleLevel level) =>
        level is LocalRuleLevel.FilePublisher or LocalRuleLevel.FileVersion;

    /// <summary>The deployed policy at <paramref name="policyPath"/> rebuilt with the rule; nothing is written.</summary>
    public static LocalPolicyRuleResult Preview(string policyPath, AdvancedHuntingEvent target, LocalRuleLevel level,
        LocalRuleAction action, RuleCustomisation customisation)
    {
        var converted = new WdacPolicyConversionService().Convert(policyPath);
        if (converted.IsSigned)
            return new LocalPolicyRuleResult(false, "This policy is signed and cannot be rebuilt here.");
        if (string.IsNullOrWhiteSpace(converted.Xml))
            return new LocalPolicyRuleResult(false, $"The policy could not be read: {converted.Status}");
        return AddRule(converted.Xml, target, level, action, customisation);
    }

    /// <summary>
    /// Adds the rule to <paramref name="policyXml"/>: a file rule (hash, name or path) or a signer
    /// (publisher, file publisher, signed version), referenced from the chosen scenario, with
    /// VersionEx raised so the rebuilt policy supersedes the deployed one.
    /// </summary>
    public static LocalPolicyRuleResult AddRule(string policyXml, AdvancedHuntingEvent target, LocalRuleLevel level,
        LocalRuleAction action, RuleCustomisation customisation)
    {
        XDocument doc;
        try { doc = XDocument.Parse(policyXml); }
        catch (System.Xml.XmlException ex) { return new LocalPolicyRuleResult(false, "The policy XML is not valid: " + ex.Message); }
        if (doc.Root?.Name.LocalName != "SiPolicy")
            return new LocalPolicyRuleResult(false, "The file is not an App Control (SiPolicy) policy.");

        var taken = new HashSet<string>(doc.Root.Descendants().Select(x => (string?)x.Attribute("ID")).OfType<string>(),
            StringComparer.OrdinalIgnoreCase);
        string NewId(string prefix)
        {
            for (var n = 1; ; n++)
            {
                var id = $"{prefix}_DALVOZA_{n}";
                if (taken.Add(id)) return id;
            }
        }

        var deny = action == LocalRuleAction.Deny;
        var verb = deny ? "Deny" : "Allow";
        var fileName = First(target.OriginalFileName, target.FileName);
        var friendly = $"{verb} {fileName} (Dalvoza, {DateTime.Now:yyyy-MM-dd})";
        var fileRules = new List<string>();
        var signers = new List<string>();
        string ruleId;
        string? signerId = null;

        switch (level)
        {
            case LocalRuleLevel.Hash:
                if (string.IsNullOrWhiteSpace(target.SHA256))
                    return new LocalPolicyRuleResult(false, "This event carries no SHA-256 hash.");
                ruleId = NewId(deny ? "ID_DENY" : "ID_ALLOW");
                fileRules.Add(new XElement(verb, new XAttribute("ID", ruleId), new XAttribute("FriendlyName", friendly),
                    new XAttribute("Hash", target.SHA256.Trim().ToUpperInvariant())).ToString());
                break;

            case LocalRuleLevel.FileName:
                var name = customisation.MatchValue ?? fileName;
                if (string.IsNullOrWhiteSpace(name))
                    return new LocalPolicyRuleResult(false, "This event carries no file name.");
                ruleId = NewId(deny ? "ID_DENY" : "ID_ALLOW");
                fileRules.Add(new XElement(verb, new XAttribute("ID", ruleId), new XAttribute("FriendlyName", friendly),
                    new XAttribute("FileName", name)).ToString());
                break;

            case LocalRuleLevel.FilePath:
                var path = customisation.MatchValue ?? (string.IsNullOrWhiteSpace(target.FolderPath) ? "" : target.FolderPath.TrimEnd('\\') + "\\*");
                if (string.IsNullOrWhiteSpace(path))
                    return new LocalPolicyRuleResult(false, "This event carries no folder path.");
                ruleId = NewId(deny ? "ID_DENY" : "ID_ALLOW");
                fileRules.Add(new XElement(verb, new XAttribute("ID", ruleId), new XAttribute("FriendlyName", friendly),
                    new XAttribute("FilePath", path)).ToString());
                break;

            default:
                var signer = customisation.Signer;
                var issuerTbs = signer?.IssuerTBSHash ?? target.EffectiveIssuerTBSHash;
                var publisher = signer?.PublisherName ?? target.EffectivePublisherName;
                var issuer = signer?.IssuerName ?? target.EffectiveIssuerName;
                if (string.IsNullOrWhiteSpace(issuerTbs))
                    return new LocalPolicyRuleResult(false, "This file has no recorded issuing certificate, so there is no signer to anchor the rule to.");

                signerId = NewId("ID_SIGNER");
                var signerEl = new XElement("Signer", new XAttribute("ID", signerId),
                    new XAttribute("Name", First(issuer, publisher, "Signer")),
                    new XElement("CertRoot", new XAttribute("Type", "TBS"), new XAttribute("Value", issuerTbs.Trim().ToUpperInvariant())));
                if (!string.IsNullOrWhiteSpace(publisher))
                    signerEl.Add(new XElement("CertPublisher", new XAttribute("Value", publisher)));

                if (level is LocalRuleLevel.FilePublisher or LocalRuleLevel.FileVersion)
                {
                    var attribId = NewId("ID_FILEATTRIB");
                    var attrib = new XElement("FileAttrib", new XAttribute("ID", attribId), new XAttribute("FriendlyName", friendly));
                    if (level == LocalRuleLevel.FilePublisher)
                    {
                        var match = customisation.MatchValue ?? fileName;
                        if (string.IsNullOrWhiteSpace(match))
                            return new LocalPolicyRuleResult(false, "This event carries no file name.");
                        attrib.Add(new XAttribute("FileName", match));
                    }
                    attrib.Add(new XAttribute("MinimumFileVersion", First(customisation.MinimumVersion,
                        level == LocalRuleLevel.FileVersion ? target.FileVersion : null, "0.0.0.0")));
                    if (!string.IsNullOrWhiteSpace(customisation.MaximumVersion))
                        attrib.Add(new XAttribute("MaximumFileVersion", customisation.MaximumVersion));
                    fileRules.Add(attrib.ToString());
                    signerEl.Add(new XElement("FileAttribRef", new XAttribute("RuleID", attribId)));
                }
                signers.Add(signerEl.ToString());
                ruleId = signerId;
                break;
        }

        // The XML declaration and namespace are handled by the composer; VersionEx is raised first.
        var versionEx = doc.Root.Element(SiNs + "VersionEx");
        if (versionEx != null && Version.TryParse(versionEx.Value, out var v))
            versionEx.Value = new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0) + 1).ToString();

        var kernel = (int)customisation.Scenario == 131;
        var fileRuleIds = signerId is null ? new[] { ruleId } : Array.Empty<string>();
        var allowedSigners = signerId is not null && !deny ? new[] { signerId } : Array.Empty<string>();
        var deniedSigners = signerId is not null && deny ? new[] { signerId } : Array.Empty<string>();
        var none = Array.Empty<string>();

        var xml = AppControlPolicyTemplateService.BuildPolicyFromXml(
            doc.ToString(SaveOptions.DisableFormatting), fileRules, signers,
            umciFileRuleIds: kernel ? none : fileRuleIds, kmciFileRuleIds: kernel ? fileRuleIds : none,
            umciSignerIds: kernel ? none : allowedSigners, kmciSignerIds: kernel ? allowedSigners : none,
            umciDeniedSignerIds: kernel ? none : deniedSigners, kmciDeniedSignerIds: kernel ? deniedSigners : none);
        return new LocalPolicyRuleResult(true, $"{verb} rule {ruleId} added.", xml, ruleId);
    }

    /// <summary>
    /// Rebuilds the deployed policy with the rule, compiles it, backs up the deployed file and
    /// replaces it. CiTool --refresh (or a restart) activates it.
    /// </summary>
    public static async Task<LocalPolicyRuleResult> ApplyAsync(string policyPath, AdvancedHuntingEvent target, LocalRuleLevel level,
        LocalRuleAction action, RuleCustomisation customisation, CancellationToken ct = default)
    {
        var preview = await Task.Run(() => Preview(policyPath, target, level, action, customisation), ct).ConfigureAwait(false);
        if (!preview.Success || preview.PolicyXml is null)
            return preview;

        var work = Path.Combine(Path.GetTempPath(), "Dalvoza", "LocalPolicy", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var xmlPath = Path.Combine(work, Path.GetFileNameWithoutExtension(policyPath) + ".xml");
        await File.WriteAllTextAsync(xmlPath, preview.PolicyXml, ct).ConfigureAwait(false);

        var compiled = await CiPolicyCompilerService.CompileAsync(xmlPath, Path.Combine(work, Path.GetFileName(policyPath)), ct).ConfigureAwait(false);
        if (!compiled.Success)
            return new LocalPolicyRuleResult(false, $"The rebuilt policy could not be compiled: {compiled.ErrorMessage} {compiled.Output}".Trim(), preview.PolicyXml, preview.RuleId);

        string backup;
        try
        {
            var backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "PolicyBackups");
            Directory.CreateDirectory(backupDir);
            backup = Path.Combine(backupDir, $"{Path.GetFileNameWithoutExtension(policyPath)}.{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(policyPath)}");
            File.Copy(policyPath, backup, overwrite: false);
            File.Copy(compiled.CipFilePath, policyPath, overwrite: true);
            // The XML the deployed policy was built from is kept beside the backup.
            File.Copy(xmlPath, Path.ChangeExtension(backup, ".new.xml"), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LocalPolicyRuleResult(false, "The deployed policy could not be replaced (run as administrator): " + ex.Message, preview.PolicyXml, preview.RuleId);
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        return new LocalPolicyRuleResult(true,
            $"Rule {preview.RuleId} was added to {Path.GetFileName(policyPath)}. It takes effect after CiTool --refresh or a restart.",
            preview.PolicyXml, preview.RuleId, backup);
    }

    private static string First(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
}
