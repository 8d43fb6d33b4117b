/*
 * Declares the policy type and option enums, whose XmlEnum attributes set the text XmlSerializer
 * writes and reads for each member instead of the member name.
 */
using System.Xml;
using Dalvoza.Models;

namespace Dalvoza.Services;

public enum PolicyType
{
    /// <summary>
    /// XmlSerializer writes "Base Policy" with its space, and reading needs that exact text; a
    /// value matching no attribute fails deserialization.
    /// </summary>
    [System.Xml.Serialization.XmlEnum("Base Policy")] BasePolicy,
    [System.Xml.Serialization.XmlEnum("Supplemental Policy")] SupplementalPolicy
}

/// <summary>
/// Renaming a member leaves the XML unchanged, but editing an attribute string changes what is
/// written and which stored text still parses.
/// </summary>
public enum OptionType
{
    [System.Xml.Serialization.XmlEnum("Enabled:UMCI")] EnabledUMCI,
    [System.Xml.Serialization.XmlEnum("Enabled:Audit Mode")] EnabledAuditMode,
    [System.Xml.Serialization.XmlEnum("Enabled:Managed Installer")] EnabledManagedInstaller,
    [System.Xml.Serialization.XmlEnum("Enabled:Secure Setting Policy")] EnabledSecureSettingPolicy,
    [System.Xml.Serialization.XmlEnum("Enabled:Allow Supplemental Policies")] EnabledAllowSupplementalPolicies,
    [System.Xml.Serialization.XmlEnum("Enabled:Inherit Default Policy")] EnabledInheritDefaultPolicy,
    [System.Xml.Serialization.XmlEnum("Enabled:Dynamic Code Security")] EnabledDynamicCodeSecurity,
    [System.Xml.Serialization.XmlEnum("Enabled:Revoked Expired As Unsigned")] EnabledRevokedExpiredAsUnsigned,
    [System.Xml.Serialization.XmlEnum("Enabled:Unsigned System Integrity Policy")] EnabledUnsignedSystemIntegrityPolicy,
    [System.Xml.Serialization.XmlEnum("Enabled:Advanced Boot Options Menu")] EnabledAdvancedBootOptionsMenu,
    [System.Xml.Serialization.XmlEnum("Enabled:Update Policy No Reboot")] EnabledUpdatePolicyNoReboot,
    /// <summary>
    /// This member alone carries the Disabled: prefix; all others use Enabled:.
    /// </summary>
    [System.Xml.Serialization.XmlEnum("Disabled:Script Enforcement")] DisabledScriptEnforcement,
    [System.Xml.Serialization.XmlEnum("Enabled:Intelligent Security Graph Authorization")] EnabledIntelligentSecurityGraphAuthorization
}
