using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Dalvoza.Intelligence;

namespace Dalvoza.Services;

/// <summary>
/// Loads an embedded WDAC policy template (.xml shipped under Resources\PolicyTemplates\) and injects the
/// supplied rule fragments - file-rule XML and signer XML - into the FileRules and Signers containers, then
/// references them from the kernel-mode and user-mode signing scenarios. The template itself is NEVER
/// modified on disk; the result of <see cref="BuildPolicy"/> is a brand-new XML string unique per run.
/// </summary>
/// <remarks>
/// Templates are parsed as <see cref="XNamespace"/> "urn:schemas-microsoft-com:sipolicy" (the
/// Code Integrity policy namespace used by the WDACConfig* template set). When injecting our XML fragments
/// (which are also in that namespace), we re-parse them inside an <c>SiPolicy</c> context and copy the
/// elements into the right containers using the same namespace, so the final serialised policy is
/// self-consistent.
/// </remarks>
public static class AppControlPolicyTemplateService
{
    /// <summary>Code Integrity policy namespace, declared on every <c>SiPolicy</c> root element.</summary>
    public static readonly XNamespace SiNs = "urn:schemas-microsoft-com:sipolicy";

    /// <summary>
    /// Returns the raw embedded template XML for the chosen preset. Each preset uses the same Code-Integrity
    /// SiPolicy schema so the policy parser doesn't need a per-preset code path - the differences live in
    /// the policy header (BasePolicyID / SupplementalPolicySigners / UpdatePolicySigners) and the optional
    /// default file rules embedded at the top of each template.
    /// </summary>
    public static string ReadTemplate(AppControlPolicyTemplate tpl)
    {
        var info = AppControlPolicyTemplateInfo.For(tpl);
        var asm = Assembly.GetExecutingAssembly();

        // GetManifestResourceStream returns null rather than throwing when the name is absent, so
        // the null case is turned into an explicit error naming the missing resource.
        using var stream = asm.GetManifestResourceStream(info.ResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded WDAC policy template '{info.ResourceName}' not found. " +
                $"Verify the Resources\\PolicyTemplates\\*.xml files are still marked <EmbeddedResource> in Dalvoza.csproj.");
        // A byte-order mark in the resource is honoured by StreamReader, so UTF8 here is only the
        // fallback when none is present.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Composes a WDAC policy from the chosen preset (or base-policy XML) plus generated rule XML and signer XML.
    /// </summary>
    public static string BuildPolicy(
        AppControlPolicyTemplate tpl,
        IEnumerable<string> fileRuleElements,
        IEnumerable<string> signerBlocks,
        IEnumerable<string> umciFileRuleIds,
        IEnumerable<string> kmciFileRuleIds,
        IEnumerable<string> umciSignerIds,
        IEnumerable<string> kmciSignerIds,
        string? overrideFriendlyName = null,
        string? overridePolicyId = null,
        string? overrideBasePolicyId = null,
        string? extraTopComment = null,
        IEnumerable<string>? umciDeniedSignerIds = null,
        IEnumerable<string>? kmciDeniedSignerIds = null)
    {
        var templateXml = ReadTemplate(tpl);
        return BuildPolicyFromXml(
            templateXml, fileRuleElements, signerBlocks,
            umciFileRuleIds, kmciFileRuleIds,
            umciSignerIds, kmciSignerIds,
            overrideFriendlyName, overridePolicyId, overrideBasePolicyId, extraTopComment,
            umciDeniedSignerIds, kmciDeniedSignerIds);
    }

    /// <summary>
    /// Lower-level overload that injects fragments into an already-decoded template.
    /// </summary>
    public static string BuildPolicyFromXml(
        string templateXml,
        IEnumerable<string> fileRuleElements,
        IEnumerable<string> signerBlocks,
        IEnumerable<string> umciFileRuleIds,
        IEnumerable<string> kmciFileRuleIds,
        IEnumerable<string> umciSignerIds,
        IEnumerable<string> kmciSignerIds,
        string? overrideFriendlyName = null,
        string? overridePolicyId = null,
        string? overrideBasePolicyId = null,
        string? extraTopComment = null,
        IEnumerable<string>? umciDeniedSignerIds = null,
        IEnumerable<string>? kmciDeniedSignerIds = null)
    {
        // PreserveWhitespace keeps the template's own text layout around elements that are left
        // untouched.
        var doc = XDocument.Parse(templateXml, LoadOptions.PreserveWhitespace);
        // Every later lookup uses SiNs, so a root in another namespace finds no PolicyID,
        // BasePolicyID or Settings and those overrides are silently skipped.
        var policy = doc.Root ?? throw new InvalidOperationException("Template has no root <SiPolicy> element.");

        if (!string.IsNullOrWhiteSpace(overrideFriendlyName))
            policy.SetAttributeValue("FriendlyName", overrideFriendlyName);

        if (!string.IsNullOrWhiteSpace(overridePolicyId))
        {
            // Overwrite the template's PolicyID with the supplied value.
            var pid = policy.Element(SiNs + "PolicyID");
            // A template without a PolicyID element is left as is; no element is created.
            if (pid is not null) pid.Value = overridePolicyId;
        }

        // An explicit base ID always wins; otherwise a base policy points BasePolicyID at its own
        // new PolicyID, while a supplemental keeps the template's BasePolicyID.
        if (!string.IsNullOrWhiteSpace(overrideBasePolicyId))
        {
            var bpid = policy.Element(SiNs + "BasePolicyID");
            if (bpid is not null) bpid.Value = overrideBasePolicyId;
        }
        else if (!string.IsNullOrWhiteSpace(overridePolicyId)
            && !string.Equals((string?)policy.Attribute("PolicyType"), "Supplemental Policy", StringComparison.OrdinalIgnoreCase))
        {
            // Base policy: BasePolicyID should equal PolicyID (it's the policy identifying itself).
            var bpid = policy.Element(SiNs + "BasePolicyID");
            if (bpid is not null) bpid.Value = overridePolicyId;
        }

        // Update the human-visible Name setting on the policy if the user supplied a friendly name.
        if (!string.IsNullOrWhiteSpace(overrideFriendlyName))
        {
            var settings = policy.Element(SiNs + "Settings");
            // Only the first Setting whose ValueName is exactly "Name" is changed; if none exists,
            // the friendly name is applied to the attribute alone.
            var nameSetting = settings?.Elements(SiNs + "Setting")
                .FirstOrDefault(s => (string?)s.Attribute("ValueName") == "Name");
            var stringEl = nameSetting?.Element(SiNs + "Value")?.Element(SiNs + "String");
            if (stringEl is not null) stringEl.Value = overrideFriendlyName;
        }

        // Inject FileRules entries.
        var fileRules = EnsureContainer(policy, "FileRules");
        foreach (var fragment in fileRuleElements)
        {
            // Blank fragments are skipped, and fragments that fail to parse yield null and are
            // dropped, so one bad fragment never aborts the build; fragment order is kept.
            if (string.IsNullOrWhiteSpace(fragment)) continue;
            var el = ParseInPolicyNamespace(fragment);
            if (el is not null) fileRules.Add(el);
        }

        // Inject Signers entries.
        var signers = EnsureContainer(policy, "Signers");
        foreach (var fragment in signerBlocks)
        {
            if (string.IsNullOrWhiteSpace(fragment)) continue;
            var el = ParseInPolicyNamespace(fragment);
            if (el is not null) signers.Add(el);
        }

        // SigningScenarios - append ID_SIGNINGSCENARIO_KMCI / ID_SIGNINGSCENARIO_UMCI entries that
        // reference our new signers and file rules. Reuses the (possibly empty)
        // signers and filerules we just appended above. Existing scenarios in the template
        // (WDACConfig's defaults) are preserved.
        MergeScenarioReferences(policy, 131, "Kernel Mode Signing Scenario", "ID_SIGNINGSCENARIO_KMCI",   kmciSignerIds, kmciFileRuleIds, kmciDeniedSignerIds);
        // Kernel scenario 131 is merged before user scenario 12, and the ID lists are matched by
        // ID; an ID with no injected element is still referenced.
        MergeScenarioReferences(policy, 12,  "User Mode Signing Scenario",   "ID_SIGNINGSCENARIO_UMCI",   umciSignerIds, umciFileRuleIds, umciDeniedSignerIds);

        // Build the XML declaration and an optional comment header above the serialised policy.
        var sb = new StringBuilder();
        // The declaration is written by hand and OmitXmlDeclaration is set, because a StringWriter
        // would otherwise make the writer declare utf-16.
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        if (!string.IsNullOrWhiteSpace(extraTopComment))
            sb.AppendLine($"<!-- {extraTopComment} -->");

        var settings2 = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Indent = true,
            IndentChars = "  ",
            NewLineOnAttributes = false,
            Encoding = new UTF8Encoding(false),
        };
        using var sw = new StringWriter(sb);
        using var writer = XmlWriter.Create(sw, settings2);
        // Only the root element is saved, so comments or processing instructions outside the
        // template root are not carried over.
        policy.Save(writer);
        // Flushing before reading sb is required; the writer buffers and disposal happens only at
        // scope end, after the return value is built.
        writer.Flush();
        sw.Flush();

        return sb.ToString();
    }

    /// <summary>
    /// Finds or creates the named container element directly under the policy root, in the policy namespace.
    /// New containers are inserted before the <c>SigningScenarios</c> element when present, otherwise appended,
    /// so the generated XML keeps a sensible section order matching real WDAC policies.
    /// </summary>
    private static XElement EnsureContainer(XElement policy, string localName)
    {
        var existing = policy.Element(SiNs + localName);
        if (existing is not null) return existing;

        // The new container is created in SiNs so it serialises without an empty xmlns reset.
        var created = new XElement(SiNs + localName);

        // WDACConfig's typical order: Rules, EKUs, FileRules, Signers, SigningScenarios, UpdatePolicySigners,
        // CiSigners, HvciOptions, Settings. Insert before SigningScenarios if present so we don't fight the
        // serializer.
        var scenariosEl = policy.Element(SiNs + "SigningScenarios");
        // Existing containers are never moved; only newly created ones are positioned.
        if (scenariosEl is not null) scenariosEl.AddBeforeSelf(created);
        else policy.Add(created);

        return created;
    }

    /// <summary>
    /// Parses an XML fragment that doesn't include the policy namespace declaration and re-roots it into
    /// <see cref="SiNs"/> so it can be applied to the SiPolicy XML without breaking namespace consistency.
    /// </summary>
    private static XElement? ParseInPolicyNamespace(string fragmentXml)
    {
        var trimmed = fragmentXml.Trim();
        if (trimmed.Length == 0) return null;

        // Strip an XML declaration if the fragment included one.
        if (trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
        {
            var endDecl = trimmed.IndexOf("?>", StringComparison.Ordinal);
            if (endDecl > 0) trimmed = trimmed.Substring(endDecl + 2).TrimStart();
        }

        // Wrapping in a root with a default xmlns puts unprefixed fragment elements into SiNs and
        // lets a fragment contain several siblings.
        var wrapped = $"<root xmlns=\"{SiNs.NamespaceName}\">{trimmed}</root>";
        try
        {
            var doc = XDocument.Parse(wrapped, LoadOptions.PreserveWhitespace);
            // Only the first element is kept; any further sibling elements in the same fragment
            // are discarded.
            return doc.Root?.Elements().FirstOrDefault();
        }
        catch
        {
            // Any parse failure, including malformed markup or an undeclared prefix, returns null
            // and the caller skips the fragment.
            return null;
        }
    }

    // ------------------------------------------------------------------------
    // SigningScenario merge. WDAC requires FileRule + Signer references to live under
    // SigningScenarios so Code Integrity actually applies them. Direct-container entries
    // (FileRules/Signers at the SiPolicy level) are recorded but never enforced - the kernel
    // requires the scenario hookup. Existing scenarios in the template are preserved; we only
    // append our own references to the matching scenarios.
    // ------------------------------------------------------------------------

    /// <summary>
    /// Merges every signer in <paramref name="signerIds"/> and file rule in
    /// <paramref name="fileRuleIds"/> into the SigningScenario matching
    /// <paramref name="scenarioValue"/>.
    ///
    /// Implementation lives in <see cref="PolicyScenarioMerger"/> so it's unit-testable
    /// without going through the file-based template path.
    /// </summary>
    private static void MergeScenarioReferences(
        XElement policy,
        int scenarioValue,
        string friendlyName,
        string idFallback,
        IEnumerable<string> signerIds,
        IEnumerable<string> fileRuleIds,
        IEnumerable<string>? deniedSignerIds = null)
    {
        PolicyScenarioMerger.Merge(
            policy, SiNs, scenarioValue, friendlyName, idFallback,
            signerIds, fileRuleIds, deniedSignerIds);
    }
}
