using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Dalvoza.Services;

#nullable enable
#region Model Types

/// <summary>
/// Root SiPolicy configuration element.
/// </summary>
[XmlRoot("SiPolicy", Namespace = "urn:schemas-microsoft-com:sipolicy")]
public class SiPolicy
{
    /// <summary>
    /// Every attribute here defaults to an empty string so a freshly built policy never has null
    /// text.
    /// </summary>
    [XmlAttribute]
    public string VersionEx { get; set; } = "";

    [XmlAttribute]
    public string PolicyTypeID { get; set; } = "";

    [XmlAttribute]
    public string PlatformID { get; set; } = "";

    [XmlAttribute]
    public string PolicyID { get; set; } = "";

    [XmlAttribute]
    public string BasePolicyID { get; set; } = "";

    /// <summary>
    /// Declared among the attributes, but XmlSerializer emits all attributes first, so this
    /// element's position in the output follows element order, not this line.
    /// </summary>
    [XmlElement("EkuSummary")]
    public EkuSummary? EkuSummary { get; set; }

    [XmlAttribute]
    public string FriendlyName { get; set; } = "";

    /// <summary>
    /// Without a matching true flag XmlSerializer skips this attribute on write, so
    /// PolicyTypeSpecified must be set for PolicyType to appear.
    /// </summary>
    [XmlAttribute]
    public PolicyType PolicyType { get; set; }

    [XmlIgnore]
    public bool PolicyTypeSpecified { get; set; }

    /// <summary>
    /// Rule options (e.g., Enabled:Audit Mode)
    /// </summary>
    [XmlArrayItem("Rule")]
    public List<RuleType> Rules { get; set; } = [];

    /// <summary>
    /// The element name of each child (Allow, Deny, FileAttrib) selects the type on read and is
    /// written back from the runtime type. Adding another rule class here requires another
    /// attribute.
    /// </summary>
    [XmlArrayItem(typeof(Allow))]
    [XmlArrayItem(typeof(Deny))]
    [XmlArrayItem(typeof(FileAttrib))]
    public List<object> FileRules { get; set; } = [];

    /// <summary>
    /// Signer (certificate) definitions.
    /// </summary>
    [XmlArrayItem("Signer")]
    public List<Signer> Signers { get; set; } = [];

    /// <summary>
    /// Global EKU definitions.
    /// </summary>
    [XmlArray("EKUs")]
    [XmlArrayItem("EKU")]
    public List<Eku> EKUs { get; set; } = [];

    /// <summary>
    /// Signing scenarios (Kernel Mode, User Mode, etc.)
    /// </summary>
    [XmlArrayItem("SigningScenario")]
    public List<SigningScenario> SigningScenarios { get; set; } = [];

    /// <summary>
    /// Omitted on write while null.
    /// </summary>
    [XmlElement("SupplementalSignerInfo")]
    public SupplementalSignerInfo? SupplementalSignerInfo { get; set; }

    /// <summary>
    /// SiPolicy Settings entries.
    /// </summary>
    [XmlArray("Settings")]
    [XmlArrayItem("Setting")]
    public List<SecureSetting> SecureSettings { get; set; } = [];

    /// <summary>
    /// Custom sections (e.g., UpdatePolicySigners)
    /// </summary>
    [XmlArray("RawSections")]
    [XmlArrayItem("Section")]
    public List<RawSection> RawSections { get; set; } = [];

    /// <summary>
    /// Gets the policy name from FriendlyName or Settings.
    /// </summary>
    [XmlIgnore]
    public string DisplayName
    {
        // A PolicyInfo/Information/Name setting takes precedence over FriendlyName; all three keys
        // match without regard to case.
        get
        {
            // Check Settings section for Name
            var nameSetting = SecureSettings.FirstOrDefault(s =>
                string.Equals(s.Provider, "PolicyInfo", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.Key, "Information", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.ValueName, "Name", StringComparison.OrdinalIgnoreCase));

            // A name setting that is present but blank falls through to FriendlyName.
            if (nameSetting?.Value?.StringValue is { } name && !string.IsNullOrWhiteSpace(name))
                return name;

            return FriendlyName;
        }
    }

    // ==================== XML serialization helpers ====================

    /// <summary>
    /// Indicates whether the <see cref="FriendlyName"/> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeFriendlyName() => !string.IsNullOrWhiteSpace(FriendlyName);

    /// <summary>
    /// Indicates whether the <see cref="SupplementalSignerInfo"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeSupplementalSignerInfo() => SupplementalSignerInfo != null;

    /// <summary>
    /// Indicates whether the <see cref="EkuSummary"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeEkuSummary() => EkuSummary != null;

    /// <summary>
    /// Indicates whether the <see cref="EKUs"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeEKUs() => EKUs.Count > 0;

    /// <summary>
    /// Indicates whether the <see cref="SecureSettings"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeSecureSettings() => SecureSettings.Count > 0;

    /// <summary>
    /// Indicates whether the <see cref="RawSections"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeRawSections() => RawSections.Count > 0;
}

/// <summary>
/// Rule option wrapper.
/// </summary>
public class RuleType
{
    /// <summary>
    /// Value-type property, so it is always written; an unset option serializes as the enum's
    /// default.
    /// </summary>
    [XmlElement("Option")]
    public OptionType Item { get; set; }
}

/// <summary>
/// Base class for file-based rules (Allow, Deny, FileAttrib).
/// </summary>
public abstract class FileRuleBase
{
    [XmlAttribute]
    public string ID { get; set; } = "";

    [XmlAttribute]
    public string FileName { get; set; } = "";

    [XmlAttribute]
    public string MinimumFileVersion { get; set; } = "";

    [XmlAttribute]
    public string MaximumFileVersion { get; set; } = "";

    /// <summary>
    /// Written as plain hex digits in XML; an empty array is left out by ShouldSerializeHash.
    /// </summary>
    [XmlAttribute(DataType = "hexBinary")]
    public byte[] Hash { get; set; } = [];

    [XmlAttribute]
    public string FilePath { get; set; } = "";

    [XmlAttribute]
    public string FriendlyName { get; set; } = "";

    [XmlAttribute]
    public string InternalName { get; set; } = "";

    [XmlAttribute]
    public string FileDescription { get; set; } = "";

    [XmlAttribute]
    public string ProductName { get; set; } = "";

    [XmlAttribute]
    public string PackageFamilyName { get; set; } = "";

    [XmlAttribute]
    public string PackageVersion { get; set; } = "";

    /// <summary>
    /// Getter-only: XmlSerializer fills the existing list on read instead of replacing it.
    /// </summary>
    [XmlArray("Macros")]
    [XmlArrayItem("Macro")]
    public List<string> Macros { get; } = [];

    /// <summary>
    /// Kept as text, so its format is passed through unchecked.
    /// </summary>
    [XmlAttribute]
    public string SignTimeAfterUtc { get; set; } = "";

    // ==================== XML serialization helpers ====================

    /// <summary>
    /// Indicates whether the <c>FileName</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeFileName() => !string.IsNullOrEmpty(FileName);

    /// <summary>
    /// Indicates whether the <c>Hash</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeHash() => Hash is { Length: > 0 };

    /// <summary>
    /// Indicates whether the <c>PackageVersion</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializePackageVersion() =>
        !string.IsNullOrWhiteSpace(PackageVersion) && PackageVersion != "0.0.0.0";

    /// <summary>
    /// Gets the hash as a hex string.
    /// </summary>
    [XmlIgnore]
    public string HashHex => Hash is { Length: > 0 }
        ? BitConverter.ToString(Hash).Replace("-", "")
        : "";

    /// <summary>
    /// Gets a display name for this rule.
    /// </summary>
    [XmlIgnore]
    public string DisplayName => !string.IsNullOrEmpty(FriendlyName)
        ? FriendlyName
        : !string.IsNullOrEmpty(FileName)
            ? FileName
            : !string.IsNullOrEmpty(FilePath)
                ? FilePath
                : HashHex.Length > 0
                    ? HashHex[..Math.Min(16, HashHex.Length)]
                    : ID;

    /// <summary>
    /// Gets or sets the pre-computed type display string for the UI.
    /// </summary>
    [XmlIgnore]
    public string TypeDisplay { get; set; } = "";

    /// <summary>
    /// Indicates whether the <c>MinimumFileVersion</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeMinimumFileVersion() => !string.IsNullOrWhiteSpace(MinimumFileVersion);

    /// <summary>
    /// Indicates whether the <c>MaximumFileVersion</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeMaximumFileVersion() => !string.IsNullOrWhiteSpace(MaximumFileVersion);

    /// <summary>
    /// Indicates whether the <c>FilePath</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeFilePath() => !string.IsNullOrWhiteSpace(FilePath);

    /// <summary>
    /// Indicates whether the <c>FriendlyName</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeFriendlyName() => !string.IsNullOrWhiteSpace(FriendlyName);

    /// <summary>
    /// Indicates whether the <c>InternalName</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeInternalName() => !string.IsNullOrWhiteSpace(InternalName);

    /// <summary>
    /// Indicates whether the <c>FileDescription</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeFileDescription() => !string.IsNullOrWhiteSpace(FileDescription);

    /// <summary>
    /// Indicates whether the <c>ProductName</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeProductName() => !string.IsNullOrWhiteSpace(ProductName);

    /// <summary>
    /// Indicates whether the <c>PackageFamilyName</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializePackageFamilyName() => !string.IsNullOrWhiteSpace(PackageFamilyName);

    /// <summary>
    /// Indicates whether the <c>Macros</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeMacros() => Macros.Count > 0;

    /// <summary>
    /// Indicates whether the <c>SignTimeAfterUtc</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeSignTimeAfterUtc() => !string.IsNullOrWhiteSpace(SignTimeAfterUtc);
}

/// <summary>
/// Allow rule.
/// </summary>
public sealed class Allow : FileRuleBase;

/// <summary>
/// Deny rule.
/// </summary>
public sealed class Deny : FileRuleBase;

/// <summary>
/// File attribute rule.
/// </summary>
public sealed class FileAttrib : FileRuleBase;

/// <summary>
/// Certificate root type element.
/// </summary>
public class CertRoot
{
    /// <summary>
    /// CertRoot is written for every signer because it is initialised to a new instance and has no
    /// ShouldSerialize check.
    /// </summary>
    [XmlAttribute]
    public string Type { get; set; } = "";

    [XmlAttribute]
    public string Value { get; set; } = "";
}

/// <summary>
/// Certificate EKU reference.
/// </summary>
public class CertEKU
{
    [XmlAttribute]
    public string ID { get; set; } = "";
}

/// <summary>
/// Certificate publisher element.
/// </summary>
public class CertPublisherElement
{
    [XmlAttribute]
    public string Value { get; set; } = "";
}

/// <summary>
/// Signer file attribute reference.
/// </summary>
public class SignerFileAttribRef
{
    [XmlAttribute]
    public string RuleID { get; set; } = "";
}

/// <summary>
/// Signer (certificate) definition.
/// </summary>
public class Signer
{
    /// <summary>
    /// Name doubles as the issuer text shown in the UI through CertIssuer.
    /// </summary>
    [XmlAttribute]
    public string Name { get; set; } = "";

    [XmlAttribute]
    public string ID { get; set; } = "";

    [XmlElement("CertRoot")]
    public CertRoot CertRoot { get; set; } = new();

    [XmlElement("CertEKU")]
    public List<CertEKU> CertEKUs { get; set; } = [];

    [XmlElement("CertPublisher")]
    public CertPublisherElement? CertPublisher { get; set; }

    /// <summary>
    /// Null or whitespace values are left out of the XML.
    /// </summary>
    [XmlElement("CertOemID")]
    public string? CertOemID { get; set; }

    /// <summary>
    /// Each entry refers to a FileAttrib rule by its ID string; no check here that the ID exists.
    /// </summary>
    [XmlElement("FileAttribRef")]
    public List<SignerFileAttribRef> FileAttribRefs { get; set; } = [];

    // ==================== XML serialization helpers ====================

    /// <summary>
    /// Gets the certificate root type string.
    /// </summary>
    [XmlIgnore]
    public string CertRootType => CertRoot?.Type ?? "";

    /// <summary>
    /// Gets the certificate issuer name (UI display).
    /// </summary>
    [XmlIgnore]
    public string CertIssuer => Name;

    /// <summary>
    /// Gets the certificate publisher name (UI display).
    /// </summary>
    [XmlIgnore]
    public string CertPublisherDisplay => CertPublisher?.Value ?? "";

    /// <summary>
    /// Indicates whether the <c>CertEKUs</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeCertEKUs() => CertEKUs.Count > 0;

    /// <summary>
    /// Indicates whether the <c>CertPublisher</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeCertPublisher() => CertPublisher is not null;

    /// <summary>
    /// Indicates whether the <c>CertOemID</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeCertOemID() => !string.IsNullOrWhiteSpace(CertOemID);

    /// <summary>
    /// Indicates whether the <c>FileAttribRefs</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeFileAttribRefs() => FileAttribRefs.Count > 0;

    // ==================== Binary index tracking ====================

    /// <summary>
    /// Raw EKU indexes from compiled binary (used when EKU collection is empty).
    /// </summary>
    [XmlIgnore]
    public List<uint> RawEkuIndexes { get; set; } = [];

    /// <summary>
    /// Raw FileAttrib indexes from compiled binary (used when FileAttribRefs is empty).
    /// </summary>
    [XmlIgnore]
    public List<uint> RawFileAttribIndexes { get; set; } = [];
}

/// <summary>
/// File rule reference.
/// </summary>
public class FileRuleRef
{
    /// <summary>
    /// Refers to a FileRules entry by ID.
    /// </summary>
    [XmlAttribute]
    public string RuleID { get; set; } = "";
}

/// <summary>
/// File rules reference container.
/// </summary>
public class FileRulesRef
{
    [XmlElement("FileRuleRef")]
    public List<FileRuleRef> FileRuleRefs { get; set; } = [];
}

/// <summary>
/// Allowed signer.
/// </summary>
public class AllowedSigner
{
    /// <summary>
    /// Refers to a Signer by its ID.
    /// </summary>
    [XmlAttribute]
    public string SignerId { get; set; } = "";

    /// <summary>
    /// Only written when it has entries.
    /// </summary>
    [XmlArray("ExceptDenyRule")]
    [XmlArrayItem("DenyRuleID")]
    public List<string> ExceptDenyRules { get; set; } = [];

    /// <summary>
    /// Indicates whether the <c>ExceptDenyRules</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeExceptDenyRules() => ExceptDenyRules.Count > 0;
}

/// <summary>
/// Denied signer.
/// </summary>
public class DeniedSigner
{
    [XmlAttribute]
    public string SignerId { get; set; } = "";

    [XmlArray("ExceptAllowRule")]
    [XmlArrayItem("AllowRuleID")]
    public List<string> ExceptAllowRules { get; set; } = [];

    /// <summary>
    /// Indicates whether the <c>ExceptAllowRules</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeExceptAllowRules() => ExceptAllowRules.Count > 0;
}

/// <summary>
/// Product signers configuration.
/// </summary>
public class ProductSigners
{
    /// <summary>
    /// Empty signer lists are left out rather than written as empty elements.
    /// </summary>
    [XmlArray("AllowedSigners")]
    [XmlArrayItem("AllowedSigner")]
    public List<AllowedSigner> AllowedSigners { get; set; } = [];

    [XmlArray("DeniedSigners")]
    [XmlArrayItem("DeniedSigner")]
    public List<DeniedSigner> DeniedSigners { get; set; } = [];

    /// <summary>
    /// A container with no references is treated like a missing one and left out.
    /// </summary>
    [XmlElement("FileRulesRef")]
    public FileRulesRef? FileRulesRef { get; set; }

    /// <summary>
    /// Indicates whether the <c>AllowedSigners</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeAllowedSigners() => AllowedSigners.Count > 0;

    /// <summary>
    /// Indicates whether the <c>DeniedSigners</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeDeniedSigners() => DeniedSigners.Count > 0;

    /// <summary>
    /// Indicates whether the <c>FileRulesRef</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeFileRulesRef() =>
        FileRulesRef is not null && FileRulesRef.FileRuleRefs.Count > 0;
}

/// <summary>
/// Signing scenario.
/// </summary>
public class SigningScenario
{
    [XmlAttribute]
    public string ID { get; set; } = "";

    /// <summary>
    /// Declared as byte, so reading a value above 255 makes deserialization fail.
    /// </summary>
    [XmlAttribute]
    public byte Value { get; set; }

    [XmlAttribute]
    public string FriendlyName { get; set; } = "";

    /// <summary>
    /// Zero is treated as unset and not written.
    /// </summary>
    [XmlAttribute]
    public ushort MinimumHashAlgorithm { get; set; }

    /// <summary>
    /// Always written, even when all its children are empty, because no ShouldSerialize check
    /// covers it.
    /// </summary>
    [XmlElement("ProductSigners")]
    public ProductSigners ProductSigners { get; set; } = new();

    // ==================== XML serialization helpers ====================

    /// <summary>
    /// Indicates whether the <c>FriendlyName</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeFriendlyName() => !string.IsNullOrWhiteSpace(FriendlyName);

    /// <summary>
    /// Indicates whether the <c>MinimumHashAlgorithm</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeMinimumHashAlgorithm() => MinimumHashAlgorithm != 0;

    // ==================== Binary index tracking ====================

    /// <summary>
    /// Raw AllowedSigner indexes from compiled binary (used when AllowedSigners collection is empty).
    /// </summary>
    [XmlIgnore]
    public List<uint> RawAllowedSignerIndexes { get; set; } = [];

    /// <summary>
    /// Raw DeniedSigner indexes from compiled binary (used when DeniedSigners collection is empty).
    /// </summary>
    [XmlIgnore]
    public List<uint> RawDeniedSignerIndexes { get; set; } = [];

    /// <summary>
    /// Raw FileRuleRef indexes from compiled binary (used when FileRuleRefs collection is empty).
    /// </summary>
    [XmlIgnore]
    public List<uint> RawFileRuleRefIndexes { get; set; } = [];
}

/// <summary>
/// EKU definition.
/// </summary>
public class Eku
{
    [XmlAttribute]
    public string ID { get; set; } = "";

    [XmlAttribute]
    public string Value { get; set; } = "";

    [XmlAttribute]
    public string FriendlyName { get; set; } = "";

    /// <summary>
    /// Indicates whether the <c>FriendlyName</c> attribute should be serialized.
    /// </summary>
    public bool ShouldSerializeFriendlyName() => !string.IsNullOrWhiteSpace(FriendlyName);
}

/// <summary>
/// EKU summary information.
/// </summary>
public class EkuSummary
{
    /// <summary>
    /// Plain count; nothing here ties it to the length of EKUs.
    /// </summary>
    [XmlAttribute]
    public int Count { get; set; }
}

/// <summary>
/// Setting value.
/// </summary>
public class SettingValue
{
    /// <summary>
    /// Only the non-null members are written, so one setting normally carries a single typed value.
    /// </summary>
    [XmlElement("String")]
    public string? StringValue { get; set; }

    [XmlElement("Boolean")]
    public string? BooleanValue { get; set; }

    [XmlElement("DWord")]
    public string? DWordValue { get; set; }

    [XmlElement("Binary")]
    public string? BinaryValue { get; set; }

    /// <summary>
    /// Indicates whether the <see cref="StringValue"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeStringValue() => StringValue != null;

    /// <summary>
    /// Indicates whether the <see cref="BooleanValue"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeBooleanValue() => BooleanValue != null;

    /// <summary>
    /// Indicates whether the <see cref="DWordValue"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeDWordValue() => DWordValue != null;

    /// <summary>
    /// Indicates whether the <see cref="BinaryValue"/> element should be serialized.
    /// </summary>
    public bool ShouldSerializeBinaryValue() => BinaryValue != null;
}

/// <summary>
/// SiPolicy setting.
/// </summary>
[XmlType("Setting")]
public class SecureSetting
{
    [XmlAttribute]
    public string Provider { get; set; } = "";

    [XmlAttribute]
    public string Key { get; set; } = "";

    [XmlAttribute]
    public string ValueName { get; set; } = "";

    /// <summary>
    /// Starts as an empty instance, so DisplayName can read Value without a null check on
    /// deserialized entries that had one.
    /// </summary>
    [XmlElement("Value")]
    public SettingValue Value { get; set; } = new();
}

/// <summary>
/// Supplemental signer info.
/// </summary>
public class SupplementalSignerInfo
{
    /// <summary>
    /// Stored separately from Indexes and not derived from its length.
    /// </summary>
    [XmlAttribute]
    public uint Count { get; set; }

    [XmlArray("Indexes")]
    [XmlArrayItem("Index")]
    public List<uint> Indexes { get; set; } = [];

    /// <summary>
    /// Indicates whether the <c>Indexes</c> element should be serialized.
    /// </summary>
    public bool ShouldSerializeIndexes() => Indexes.Count > 0;
}


#endregion
