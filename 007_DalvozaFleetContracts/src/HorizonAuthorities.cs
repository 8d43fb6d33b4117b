/*
 * Supplies fixed string labels for the authority behind a non-emptiness claim, so stored and
 * compared values match exactly.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>Authority labels for a non-emptiness claim, in handling priority.</summary>
public static class HorizonAuthorities
{
    public const string Intune = "Intune";
    public const string GroupPolicy = "GroupPolicy";
    public const string ConfigurationManager = "ConfigurationManager";
    /// <summary>
    /// The stored text is upper-case MDE, not the member name, so matching must use this constant.
    /// </summary>
    public const string Mde = "MDE";
    public const string LocalAdministrator = "LocalAdministrator";
    public const string PowerShell = "PowerShell";
    public const string Installer = "Installer";
    public const string AiAgent = "AiAgent";
    public const string McpTool = "McpTool";
    public const string Dalvoza = "Dalvoza";
    public const string Unknown = "Unknown";
}
