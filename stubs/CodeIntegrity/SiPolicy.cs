// Stand-in for Windows' Microsoft.Security.CodeIntegrity policy object model (not served off Windows).
// Only the members WdacPolicyConversionService reads; Policy.ParseToSiPolicy never returns one here.
namespace Microsoft.Security.CodeIntegrity;

public enum PolicyType { BasePolicy, SupplementalPolicy }

public enum OptionType
{
    EnabledUMCI,
    EnabledAuditMode,
    EnabledManagedInstaller,
    EnabledSecureSettingPolicy,
    EnabledAllowSupplementalPolicies,
    EnabledInheritDefaultPolicy,
    EnabledDynamicCodeSecurity,
    EnabledRevokedExpiredAsUnsigned,
    EnabledUnsignedSystemIntegrityPolicy,
    EnabledAdvancedBootOptionsMenu,
    EnabledUpdatePolicyNoReboot,
    DisabledScriptEnforcement,
    EnabledIntelligentSecurityGraphAuthorization
}

public class SiPolicy
{
    public string? VersionEx { get; set; }
    public PolicyType PolicyType { get; set; }
    public bool PolicyTypeSpecified { get; set; }
    public string? PolicyTypeID { get; set; }
    public string? PlatformID { get; set; }
    public string? PolicyID { get; set; }
    public string? BasePolicyID { get; set; }
    public string? FriendlyName { get; set; }
    public RuleType[]? Rules { get; set; }
    public EKU[]? EKUs { get; set; }
    public object[]? FileRules { get; set; }
    public Signer[]? Signers { get; set; }
    public SigningScenario[]? SigningScenarios { get; set; }
    public Setting[]? Settings { get; set; }
    public SupplementalPolicySigner[]? SupplementalPolicySigners { get; set; }
}

public class RuleType { public OptionType Item { get; set; } }

/// <summary>Looked up by name through reflection by the caller.</summary>
public class EKU
{
    public string? ID { get; set; }
    public byte[]? Value { get; set; }
    public string? FriendlyName { get; set; }
}

/// <summary>File rule kinds: the caller matches on the type and reads the rest by reflection.</summary>
public class Allow { }
public class Deny { }
public class FileAttrib { }

public enum CertEnumType { TBS, Wellknown }

public class CertRoot
{
    public CertEnumType Type { get; set; }
    public byte[]? Value { get; set; }
}

public class CertEKU { public string? ID { get; set; } }
public class CertPublisher { public string? Value { get; set; } }
public class FileAttribRef { public string? RuleID { get; set; } }

public class Signer
{
    public string? ID { get; set; }
    public string? Name { get; set; }
    public CertRoot? CertRoot { get; set; }
    public CertEKU[]? CertEKU { get; set; }
    public CertPublisher? CertPublisher { get; set; }
    public FileAttribRef[]? FileAttribRef { get; set; }
}

public class ExceptDenyRule { public string? DenyRuleID { get; set; } }
public class ExceptAllowRule { public string? AllowRuleID { get; set; } }

public class AllowedSigner
{
    public string? SignerId { get; set; }
    public ExceptDenyRule[]? ExceptDenyRule { get; set; }
}

public class DeniedSigner
{
    public string? SignerId { get; set; }
    public ExceptAllowRule[]? ExceptAllowRule { get; set; }
}

public class AllowedSigners { public AllowedSigner[]? AllowedSigner { get; set; } }
public class DeniedSigners { public DeniedSigner[]? DeniedSigner { get; set; } }
public class FileRuleRef { public string? RuleID { get; set; } }
public class FileRulesRef { public FileRuleRef[]? FileRuleRef { get; set; } }

public class ProductSigners
{
    public AllowedSigners? AllowedSigners { get; set; }
    public DeniedSigners? DeniedSigners { get; set; }
    public FileRulesRef? FileRulesRef { get; set; }
}

public class SigningScenario
{
    public string? ID { get; set; }
    public string? FriendlyName { get; set; }
    public byte Value { get; set; }
    public ushort MinimumHashAlgorithm { get; set; }
    public bool MinimumHashAlgorithmSpecified { get; set; }
    public ProductSigners? ProductSigners { get; set; }
}

public class SettingValueType { public object? Item { get; set; } }

public class Setting
{
    public string? Provider { get; set; }
    public string? Key { get; set; }
    public string? ValueName { get; set; }
    public SettingValueType? Value { get; set; }
}

public class SupplementalPolicySigner { }
