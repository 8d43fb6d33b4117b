using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Dalvoza.Services;

// ═══════════════════════════════════════════════════════════════════════
// WDAC (WINDOWS DEFENDER APPLICATION CONTROL) POLICY CONVERSION SERVICE
// ═══════════════════════════════════════════════════════════════════════
// Native .NET conversion of WDAC policy files using:
//   • System.Xml.Serialization (built-in, any .NET runtime)
//   • System.Security.Cryptography.Pkcs (for signature detection)
//
// The serialized XML is tagged urn:schemas-microsoft-com:sipolicy.

/// <summary>Converts a WDAC policy to XML + translates to the strict-schema-compliant object model.</summary>
public sealed class WdacPolicyConversionService
{
    private static readonly XmlAttributeOverrides SchemaSafeOverrides = BuildSchemaSafeOverrides();
    private static readonly XmlSerializer SchemaSafeSerializer =
        new XmlSerializer(typeof(Microsoft.Security.CodeIntegrity.SiPolicy), SchemaSafeOverrides);

    // ── Public API: Single policy conversion ──

    /// <summary>
    /// Converts a single .cip/.p7b policy file to XML and parses it into the custom
    /// SiPolicy model (strict-schema compliant — no phantom elements).
    /// </summary>
    public WdacPolicyConversionResult Convert(string path, bool captureRaw = true)
    {
        var result = new WdacPolicyConversionResult { CipPath = path };
        try
        {
            if (!File.Exists(path))
            {
                result.Status = "File missing";
                return result;
            }

            var bytes = File.ReadAllBytes(path);
            result.IsSigned = IsCmsSignedPolicy(bytes);

            // Parse into the CodeIntegrity typed model
            var msModel = Microsoft.Security.CodeIntegrity.Policy.ParseToSiPolicy(bytes);

            // Serialize to the internal schema XML (urn:schemas-microsoft-com:sipolicy)
            result.Xml = SerializeMsCiPolicy(msModel);

            // Translate to the custom model
            var custom = TranslateToCustomModel(msModel);

            // Use the custom model's typed properties
            result.PolicyObject = custom;
            result.FileRuleCount = custom.FileRules.Count;
            result.SignerCount = custom.Signers.Count;
            result.ScenarioCount = custom.SigningScenarios.Count;
            result.Status = result.IsSigned ? "Parsed (signed)" : "Parsed";
        }
        catch (Exception ex)
        {
            result.Status = "Error: " + ex.Message;
        }
        return result;
    }

    /// <summary>Async variant that runs on a thread pool thread (XmlSerializer is synchronous).</summary>
    public async Task<WdacPolicyConversionResult> ConvertAsync(string path, bool captureRaw = true)
    {
        return await Task.Run(() => Convert(path, captureRaw));
    }

    // ── Public API: Active policy enumeration ──

    /// <summary>
    /// Discovers the device's active WDAC policies from both locations the OS uses:
    ///   • C:\Windows\System32\CodeIntegrity\SiPolicy.p7b — the single-policy layout.
    ///   • CIPolicies\Active\*.cip — the multiple-policy layout (base + supplementals).
    /// Both locations are checked independently of each other.
    /// </summary>
    public IEnumerable<WdacPolicyConversionResult> EnumerateActivePolicies(bool captureRaw = true)
    {
        const string BinaryDataPath = @"C:\Windows\System32\CodeIntegrity\SiPolicy.p7b";
        const string MultiPolicyDir = @"C:\Windows\System32\CodeIntegrity\CIPolicies\Active";

        var ordered = new List<WdacPolicyConversionResult>();

        bool binaryExists = File.Exists(BinaryDataPath);
        bool multiPolicyDirExists = Directory.Exists(MultiPolicyDir);

        // ── 1. The single policy (SiPolicy.p7b) ──
        // Its result must NOT skip the CIPolicies\Active enumeration below.
        if (binaryExists)
        {
            var binResult = Convert(BinaryDataPath, captureRaw);
            binResult.PolicyScope = "Single";
            ordered.Add(binResult);
        }

        // ── 2. MULTIPLE POLICIES under CIPolicies\Active (multiple-policy format) ──
        // Always walk this directory independently of whether SiPolicy.p7b existed.
        if (multiPolicyDirExists)
        {
            var cipFiles = Directory.EnumerateFiles(MultiPolicyDir, "*.cip", SearchOption.TopDirectoryOnly);
            foreach (var cipPath in cipFiles)
            {
                var r = Convert(cipPath, captureRaw);
                r.PolicyScope = binaryExists ? "Multi (alongside single)" : "Multi";
                ordered.Add(r);
            }
        }

        return ordered;
    }

    /// <summary>Async wrapper around EnumerateActivePolicies.</summary>
    public async Task<IReadOnlyList<WdacPolicyConversionResult>> EnumerateActivePoliciesAsync(bool captureRaw = true)
        => await Task.Run(() => EnumerateActivePolicies(captureRaw).ToList());

    // ── The inventory box ("WINDOWS POLICIES DETECTED") ──

    /// <summary>Matches a policy id (with or without braces, any case) for base↔supplemental linking.</summary>
    internal static string NormalizeGuid(string? s) =>
        string.IsNullOrWhiteSpace(s) ? "" : s.Trim().Trim('{', '}').ToUpperInvariant();

    /// <summary>Normalizes a policy id (with or without braces, any case) for problem detection.</summary>
    internal static string NormalizePolicyId(string? s) =>
        string.IsNullOrWhiteSpace(s) ? "" : s.Trim().Trim('{', '}').ToUpperInvariant();

    /// <summary>
    /// COMPLETE order for display: base policies sorted by name, each immediately followed by
    /// ITS supplementals — a supplemental always appears AFTER its base. Supplementals naming
    /// a base that isn't in the inventory follow, and unreadable policies come last.
    /// </summary>
    public static List<WdacPolicyConversionResult> OrderBaseFirst(
        IEnumerable<WdacPolicyConversionResult> policies)
    {
        var all = policies.ToList();

        var bases = all
            .Where(p => p.PolicyObject != null && !p.IsSupplementalPolicy)
            .OrderBy(p => p.PickerName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var supps = all
            .Where(p => p.PolicyObject != null && p.IsSupplementalPolicy)
            .ToList();

        var result = new List<WdacPolicyConversionResult>();
        foreach (var b in bases)
        {
            result.Add(b);
            result.AddRange(supps
                .Where(s => NormalizeGuid(s.BasePolicyId) == NormalizeGuid(b.PolicyId))
                .OrderBy(s => s.PickerName, StringComparer.OrdinalIgnoreCase));
        }

        // Supplementals whose base isn't in this inventory — still shown (never dropped).
        result.AddRange(supps.Where(s => !result.Contains(s)));

        // Anything unreadable stays at the bottom.
        result.AddRange(all.Where(p => p.PolicyObject == null));

        return result;
    }

    /// <summary>
    /// The problems row: one entry per active policy that could not be parsed (briefly why) and one per
    /// supplemental whose base policy GUID is absent from the inventory (did not refresh). Empty list
    /// (→ row shows "NONE DETECTED") when every policy parsed and every link resolves.
    /// Reasons are capped at 80 characters.
    /// </summary>
    public static List<WdacPolicyProblem> FindProblems(
        IReadOnlyCollection<WdacPolicyConversionResult> policies)
    {
        var problems = new List<WdacPolicyProblem>();
        if (policies == null || policies.Count == 0) return problems;

        var baseIds = new HashSet<string>(
            policies.Where(p => p.PolicyObject != null && !p.IsSupplementalPolicy)
                    .Select(p => NormalizePolicyId(p.PolicyId)));

        foreach (var p in policies)
        {
            if (p.PolicyObject == null)
            {
                var reason = p.Status ?? "";
                // Statuses starting with "No " are not reported as problems.
                if (reason.StartsWith("No ", StringComparison.OrdinalIgnoreCase)) continue;
                var brief = reason.StartsWith("Requires elevation", StringComparison.OrdinalIgnoreCase)
                    ? "needs elevation to read"
                    : (string.IsNullOrWhiteSpace(reason) ? "could not be read" : (reason.Length > 80 ? reason[..80] + "…" : reason));
                problems.Add(new WdacPolicyProblem(p.PickerName, brief, p));
            }
            else if (p.IsSupplementalPolicy && !baseIds.Contains(NormalizePolicyId(p.BasePolicyId)))
            {
                problems.Add(new WdacPolicyProblem(p.PickerName, "supplemental did not refresh: base policy missing", p));
            }
        }

        return problems;
    }

    /// <summary>
    /// Stamps each SUPPLEMENTAL policy with its base policy's rule-evaluation mode
    /// (inherited mode), then tags every entry with last-refreshed / last-applied times and flags
    /// supplementals whose base is absent. Call after the full inventory (bases + supplementals)
    /// is assembled.
    /// </summary>
    public static void ApplyInheritedModes(IReadOnlyCollection<WdacPolicyConversionResult> policies)
    {
        string Norm(string? s) => string.IsNullOrWhiteSpace(s) ? "" : s.Trim().Trim('{', '}').ToUpperInvariant();

        if (policies == null || policies.Count == 0) return;

        // Base policies by normalized id (first one wins).
        var byId = new Dictionary<string, WdacPolicyConversionResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in policies)
        {
            if (p.IsSupplementalPolicy) continue;
            var id = Norm(p.PolicyId);
            if (!string.IsNullOrEmpty(id) && !byId.ContainsKey(id))
                byId[id] = p;
        }

        // A supplemental inherits its base's mode.
        foreach (var p in policies)
        {
            if (!p.IsSupplementalPolicy) continue;
            var baseId = Norm(p.BasePolicyId);
            if (!string.IsNullOrEmpty(baseId) && byId.TryGetValue(baseId, out var baseP))
            {
                var baseMode = baseP.RawMode;
                if (!string.IsNullOrEmpty(baseMode))
                    p.InheritedMode = baseMode;
            }
        }

        var now = DateTime.Now;
        foreach (var p in policies)
        {
            p.RefreshedAt = now; // always: reread/modified this refresh
            p.RefreshIssue = ""; // detail/banner's current-state marker — a vanished issue clears the X
            try
            {
                if (!string.IsNullOrWhiteSpace(p.CipPath) && File.Exists(p.CipPath))
                    p.AppliedAt = File.GetLastWriteTime(p.CipPath); // deployment time ≈ last replacement of the .cip
            }
            catch { p.AppliedAt = null; }
        }

        // Supplementals whose base policy GUID is not in the inventory (did not refresh) are
        // surfaced by FindProblems and flagged per-entry for the detail UI / policy picker.
        foreach (var prob in FindProblems(policies))
            if (prob.Source != null) prob.Source.RefreshIssue = prob.Reason;
    }

    /// <summary>Serializes a CodeIntegrity SiPolicy to XML with the internal schema namespace.</summary>
    private static string SerializeMsCiPolicy(Microsoft.Security.CodeIntegrity.SiPolicy policy)
    {
        // Namespaces: the internal WDAC XML schema (not the public SiPolicy.xsd)
        var ns = new XmlSerializerNamespaces();
        ns.Add(string.Empty, "urn:schemas-microsoft-com:sipolicy");

        var serializer = SchemaSafeSerializer;

        // UTF-8 StringWriter — the XML declaration announces UTF-8.
        using var sw = new Utf8StringWriter();
        var settings = new XmlWriterSettings
        {
            Indent = true,
            OmitXmlDeclaration = false,
            Encoding = System.Text.Encoding.UTF8,
        };
        using var xw = XmlWriter.Create(sw, settings);

        serializer.Serialize(xw, policy, ns);
        xw.Flush();

        return sw.ToString();
    }

    /// <summary>Builds the serializer-attribute overrides that leave EKU.OID out of the XML.</summary>
    private static XmlAttributeOverrides BuildSchemaSafeOverrides()
    {
        var overrides = new XmlAttributeOverrides();
        // EKU.OID is dropped.
        var ekuType = typeof(Microsoft.Security.CodeIntegrity.SiPolicy).Assembly
            .GetType("Microsoft.Security.CodeIntegrity.EKU");
        if (ekuType?.GetProperty("OID") != null)
        {
            overrides.Add(ekuType, "OID", new XmlAttributes { XmlIgnore = true });
        }
        return overrides;
    }

    /// <summary>Returns true if the bytes are a CMS SignedData structure (= signed policy).</summary>
    private static bool IsCmsSignedPolicy(byte[] bytes)
    {
        try
        {
            var contentType = System.Security.Cryptography.Pkcs.ContentInfo.GetContentType(bytes);
            // OID 1.2.840.113549.1.7.2 = signed-data content type
            return contentType?.Value == "1.2.840.113549.1.7.2";
        }
        catch { return false; }
    }

    /// <summary>Translates the CodeIntegrity SiPolicy into the custom strict-schema-compliant model.</summary>
    private static SiPolicy TranslateToCustomModel(Microsoft.Security.CodeIntegrity.SiPolicy src)
    {
        // The `?? ""` wraps guard against attributes the source model leaves null.
        var custom = new SiPolicy
        {
            VersionEx = src.VersionEx ?? "",
            PolicyType = src.PolicyType == Microsoft.Security.CodeIntegrity.PolicyType.SupplementalPolicy
                            ? PolicyType.SupplementalPolicy
                            : PolicyType.BasePolicy,
            PolicyTypeID = src.PolicyTypeID ?? "",
            PlatformID = src.PlatformID ?? "",
            PolicyID = src.PolicyID ?? "",
            BasePolicyID = src.BasePolicyID ?? "",
            FriendlyName = src.FriendlyName ?? "",
            PolicyTypeSpecified = src.PolicyTypeSpecified
        };

        // Rules (an option the local model has no member for is left out, not renamed)
        if (src.Rules != null)
            foreach (var r in src.Rules)
                if (MapOption(r.Item) is { } option)
                    custom.Rules.Add(new RuleType { Item = option });

        // EKUs (unknown OIDs may have null Value — use empty hex string)
        if (src.EKUs != null)
            foreach (var e in src.EKUs)
                custom.EKUs.Add(new Eku
                {
                    ID = e.ID ?? "",
                    Value = e.Value != null ? BitConverter.ToString(e.Value).Replace("-", "") : "",
                    FriendlyName = e.FriendlyName ?? ""
                });

        // FileRules
        if (src.FileRules != null)
            foreach (var fr in src.FileRules)
            {
                var mapped = MapFileRule(fr);
                if (mapped != null) custom.FileRules.Add(mapped);
            }

        // Signers
        if (src.Signers != null)
            foreach (var s in src.Signers)
                custom.Signers.Add(MapSigner(s));

        // Signing scenarios
        if (src.SigningScenarios != null)
            foreach (var sc in src.SigningScenarios)
                custom.SigningScenarios.Add(MapSigningScenario(sc));

        // Secure settings
        if (src.Settings != null)
            foreach (var s in src.Settings)
            {
                var ss = new SecureSetting
                {
                    Provider = s.Provider ?? "",
                    Key = s.Key ?? "",
                    ValueName = s.ValueName ?? "",
                    Value = MapSettingValue(s.Value?.Item)
                };
                custom.SecureSettings.Add(ss);
            }

        // Supplemental signer info
        if (src.SupplementalPolicySigners != null && src.SupplementalPolicySigners.Length > 0)
        {
            custom.SupplementalSignerInfo = new SupplementalSignerInfo
            {
                Count = (uint)src.SupplementalPolicySigners.Length
            };
        }

        return custom;
    }

    private static OptionType? MapOption(Microsoft.Security.CodeIntegrity.OptionType o) => o switch
    {
        Microsoft.Security.CodeIntegrity.OptionType.EnabledUMCI => OptionType.EnabledUMCI,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledAuditMode => OptionType.EnabledAuditMode,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledManagedInstaller => OptionType.EnabledManagedInstaller,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledSecureSettingPolicy => OptionType.EnabledSecureSettingPolicy,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledAllowSupplementalPolicies => OptionType.EnabledAllowSupplementalPolicies,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledInheritDefaultPolicy => OptionType.EnabledInheritDefaultPolicy,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledDynamicCodeSecurity => OptionType.EnabledDynamicCodeSecurity,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledRevokedExpiredAsUnsigned => OptionType.EnabledRevokedExpiredAsUnsigned,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledUnsignedSystemIntegrityPolicy => OptionType.EnabledUnsignedSystemIntegrityPolicy,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledAdvancedBootOptionsMenu => OptionType.EnabledAdvancedBootOptionsMenu,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledUpdatePolicyNoReboot => OptionType.EnabledUpdatePolicyNoReboot,
        Microsoft.Security.CodeIntegrity.OptionType.DisabledScriptEnforcement => OptionType.DisabledScriptEnforcement,
        Microsoft.Security.CodeIntegrity.OptionType.EnabledIntelligentSecurityGraphAuthorization => OptionType.EnabledIntelligentSecurityGraphAuthorization,
        _ => null,
    };

    private static FileRuleBase? MapFileRule(object? fr)
    {
        if (fr == null) return null;

        // File rules: Allow, Deny, FileAttrib — all have the same property shape
        FileRuleBase mapped = fr switch
        {
            Microsoft.Security.CodeIntegrity.Allow => new Allow { TypeDisplay = "Allow" },
            Microsoft.Security.CodeIntegrity.Deny => new Deny { TypeDisplay = "Deny" },
            Microsoft.Security.CodeIntegrity.FileAttrib => new FileAttrib { TypeDisplay = "FileAttrib" },
            _ => new Allow { TypeDisplay = fr.GetType().Name } // fallback
        };

        var t = fr.GetType();
        mapped.ID = (string?)t.GetProperty("ID")?.GetValue(fr) ?? "";
        mapped.FriendlyName = (string?)t.GetProperty("FriendlyName")?.GetValue(fr) ?? "";
        mapped.FileName = (string?)t.GetProperty("FileName")?.GetValue(fr) ?? "";
        mapped.InternalName = (string?)t.GetProperty("InternalName")?.GetValue(fr) ?? "";
        mapped.FileDescription = (string?)t.GetProperty("FileDescription")?.GetValue(fr) ?? "";
        mapped.ProductName = (string?)t.GetProperty("ProductName")?.GetValue(fr) ?? "";
        mapped.PackageFamilyName = (string?)t.GetProperty("PackageFamilyName")?.GetValue(fr) ?? "";
        mapped.PackageVersion = (string?)t.GetProperty("PackageVersion")?.GetValue(fr) ?? "";
        mapped.MinimumFileVersion = (string?)t.GetProperty("MinimumFileVersion")?.GetValue(fr) ?? "";
        mapped.MaximumFileVersion = (string?)t.GetProperty("MaximumFileVersion")?.GetValue(fr) ?? "";
        mapped.FilePath = (string?)t.GetProperty("FilePath")?.GetValue(fr) ?? "";
        mapped.Hash = (byte[]?)t.GetProperty("Hash")?.GetValue(fr) ?? Array.Empty<byte>();

        return mapped;
    }

    private static Signer MapSigner(Microsoft.Security.CodeIntegrity.Signer s)
    {
        var sig = new Signer
        {
            ID = s.ID ?? "",
            Name = s.Name ?? "",
            CertRoot = s.CertRoot == null
                ? new CertRoot()
                : new CertRoot
                {
                    Type = s.CertRoot.Type.ToString(),
                    Value = s.CertRoot.Value != null ? BitConverter.ToString(s.CertRoot.Value).Replace("-", "") : ""
                }
        };

        // CertEKUs
        if (s.CertEKU != null)
            foreach (var ce in s.CertEKU)
                sig.CertEKUs.Add(new CertEKU { ID = ce.ID ?? "" });

        // CertPublisher (only when it carries a value)
        if (s.CertPublisher != null && !string.IsNullOrWhiteSpace(s.CertPublisher.Value))
            sig.CertPublisher = new CertPublisherElement
            {
                Value = s.CertPublisher.Value
            };

        // CertOemID — read by reflection; either a string or an element with a Value property
        var certOemIDProp = s.GetType().GetProperty("CertOemID");
        if (certOemIDProp != null)
        {
            var oemValue = certOemIDProp.GetValue(s);
            string? oemSerial = null;
            if (oemValue != null)
            {
                oemSerial = oemValue is string str ? str
                    : oemValue.GetType().GetProperty("Value")?.GetValue(oemValue) as string;
            }
            if (!string.IsNullOrWhiteSpace(oemSerial))
                sig.CertOemID = oemSerial;
        }

        // FileAttribRef
        if (s.FileAttribRef != null)
            foreach (var fa in s.FileAttribRef)
                sig.FileAttribRefs.Add(new SignerFileAttribRef { RuleID = fa.RuleID ?? "" });

        return sig;
    }

    private static SigningScenario MapSigningScenario(Microsoft.Security.CodeIntegrity.SigningScenario sc)
    {
        var out_ = new SigningScenario
        {
            ID = sc.ID ?? "",
            FriendlyName = sc.FriendlyName ?? "",
            Value = sc.Value,
            MinimumHashAlgorithm = sc.MinimumHashAlgorithmSpecified ? sc.MinimumHashAlgorithm : (ushort)0
        };

        var ps = sc.ProductSigners;
        if (ps != null)
        {
            // AllowedSigners
            if (ps.AllowedSigners?.AllowedSigner != null)
                foreach (var al in ps.AllowedSigners.AllowedSigner)
                {
                    var a = new AllowedSigner { SignerId = al.SignerId ?? "" };
                    // ExceptDenyRule
                    if (al.ExceptDenyRule != null)
                        foreach (var e in al.ExceptDenyRule)
                            if (!string.IsNullOrWhiteSpace(e.DenyRuleID))
                                a.ExceptDenyRules.Add(e.DenyRuleID);
                    out_.ProductSigners.AllowedSigners.Add(a);
                }

            // DeniedSigners
            if (ps.DeniedSigners?.DeniedSigner != null)
                foreach (var d in ps.DeniedSigners.DeniedSigner)
                {
                    // ExceptAllowRule
                    var a = new DeniedSigner { SignerId = d.SignerId ?? "" };
                    if (d.ExceptAllowRule != null)
                        foreach (var e in d.ExceptAllowRule)
                            if (!string.IsNullOrWhiteSpace(e.AllowRuleID))
                                a.ExceptAllowRules.Add(e.AllowRuleID);
                    out_.ProductSigners.DeniedSigners.Add(a);
                }

            // FileRulesRef
            if (ps.FileRulesRef?.FileRuleRef != null && ps.FileRulesRef.FileRuleRef.Length > 0)
            {
                out_.ProductSigners.FileRulesRef = new FileRulesRef();
                foreach (var r in ps.FileRulesRef.FileRuleRef)
                    out_.ProductSigners.FileRulesRef.FileRuleRefs.Add(new FileRuleRef { RuleID = r.RuleID ?? "" });
            }
        }

        return out_;
    }

    private static SettingValue MapSettingValue(object? item)
    {
        var sv = new SettingValue();
        switch (item)
        {
            case string s: sv.StringValue = s; break;
            case bool b: sv.BooleanValue = b ? "true" : "false"; break;
            case uint ui: sv.DWordValue = ui.ToString(); break;
            case int i: sv.DWordValue = i.ToString(); break;
            case byte[] b: sv.BinaryValue = BitConverter.ToString(b).Replace("-", ""); break;
        }
        return sv;
    }
}

/// <summary>UTF-8-encoding StringWriter — makes the XML writer announce UTF-8.</summary>
internal sealed class Utf8StringWriter : System.IO.StringWriter
{
    public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
}
