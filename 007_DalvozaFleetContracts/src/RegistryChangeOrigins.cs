/*
 * Labels for where a registry change came from, with a nested set naming whether a value was
 * added, changed or removed.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>Origin buckets used by the Baseline Changes view.</summary>
public static class RegistryChangeOrigins
{
    public const string GroupPolicy = "Group Policy refresh";
    /// <summary>
    /// The label names Intune while the member is named Mdm.
    /// </summary>
    public const string Mdm = "Intune (MDM client)";
    public const string Local = "Local change";
    public const string Unknown = "Unknown";

    public static class Kinds
    {
        public const string Added = "Added";
        public const string Changed = "Changed";
        public const string Removed = "Removed";
    }
}
