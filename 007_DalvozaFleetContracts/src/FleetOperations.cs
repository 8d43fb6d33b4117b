/*
 * Defines the string keys for fleet operations, a frozen allow-list that gates them, and
 * predicates that sort keys into service-only and limited-change groups. IsApproved is the gate,
 * and FilterApproved applies it to a whole sequence. The group predicates compare against the
 * constants directly rather than consulting the allow-list, but every key they match is also in
 * it. All matching is ordinal, so case and spelling must match exactly.
 */
using System.Collections.Frozen;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Operation keys shared by the fleet gateway, agent tunnel, endpoint agent, and dashboard. Unknown operations fail closed.
/// </summary>
public static class FleetOperations
{
    /// <summary>
    /// Each constant's value is identical to its name, so a key read off the wire can be compared
    /// directly against these fields.
    /// </summary>
    public const string GetAgentHealth = "GetAgentHealth";
    public const string GetAgentVersion = "GetAgentVersion";
    public const string GetCapabilities = "GetCapabilities";
    public const string GetDefenderStatus = "GetDefenderStatus";
    public const string GetWdacStatus = "GetWdacStatus";
    public const string GetAsrStatus = "GetAsrStatus";
    public const string GetDeviceControlStatus = "GetDeviceControlStatus";
    public const string GetFirewallStatus = "GetFirewallStatus";
    public const string GetComplianceSummary = "GetComplianceSummary";
    public const string GetSoftwareInventorySummary = "GetSoftwareInventorySummary";
    public const string GetDalvozaConfigurationSummary = "GetDalvozaConfigurationSummary";
    public const string GetCustomCheckResults = "GetCustomCheckResults";
    public const string GetInstalledApplications = "GetInstalledApplications";
    public const string GetAppControlEvents = "GetAppControlEvents";
    public const string GetApplicationFiles = "GetApplicationFiles";
    public const string GetAppControlPolicyContent = "GetAppControlPolicyContent";
    public const string GetPersistenceInventory = "GetPersistenceInventory";
    public const string GetSoftwareTrust = "GetSoftwareTrust";
    public const string GetKernelAssurance = "GetKernelAssurance";
    public const string GetAiSecurity = "GetAiSecurity";
    public const string GetPolicyProvenance = "GetPolicyProvenance";
    public const string GetPolicySettings = "GetPolicySettings";
    public const string GetHealthSignals = "GetHealthSignals";
    public const string GetAsrEvents = "GetAsrEvents";
    public const string RunSelfTests = "RunSelfTests";
    public const string ApplyLabChange = "ApplyLabChange";
    public const string RestoreLabChange = "RestoreLabChange";
    public const string ApplyAsrExclusion = "ApplyAsrExclusion";
    public const string RemoveAsrExclusion = "RemoveAsrExclusion";

    /// <summary>
    /// A new key added here is rejected by IsApproved until it is also listed in
    /// ApprovedOperations.
    /// </summary>
    public const string GetFirewallInventory = "GetFirewallInventory";
    public const string GetFirewallActivity = "GetFirewallActivity";
    public const string GetRegistryChanges = "GetRegistryChanges";

    /// <summary>
    /// Built once when the type initialises from all 32 constants, with an ordinal comparer, so
    /// "GetAgentHealth" is approved but "getagenthealth" is not.
    /// </summary>
    private static readonly FrozenSet<string> ApprovedOperations = new[]
    {
        GetAgentHealth, GetAgentVersion, GetCapabilities, GetDefenderStatus, GetWdacStatus,
        GetAsrStatus, GetDeviceControlStatus, GetFirewallStatus, GetComplianceSummary, GetSoftwareInventorySummary,
        GetDalvozaConfigurationSummary, GetCustomCheckResults, GetInstalledApplications, GetAppControlEvents,
        GetApplicationFiles, GetAppControlPolicyContent, GetPersistenceInventory, GetSoftwareTrust, GetKernelAssurance,
        GetAiSecurity, GetPolicyProvenance, GetPolicySettings, GetHealthSignals, GetAsrEvents, RunSelfTests,
        ApplyLabChange, RestoreLabChange, ApplyAsrExclusion, RemoveAsrExclusion,
        GetFirewallInventory, GetFirewallActivity, GetRegistryChanges
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Exposes the same frozen set through a read-only interface, so callers can enumerate the
    /// allow-list but cannot change it.
    /// </summary>
    public static IReadOnlyCollection<string> Approved => ApprovedOperations;

    /// <summary>
    /// The null-or-empty check runs first, so a missing or blank key returns false before the set
    /// is consulted.
    /// </summary>
    public static bool IsApproved(string operation) => !string.IsNullOrEmpty(operation) &&
        ApprovedOperations.Contains(operation);

    /// <summary>
    /// Matches 18 of the approved keys and no others. A null operation returns false because an
    /// ordinal comparison of null with a non-null constant is never equal.
    /// </summary>
    public static bool IsServiceOnly(string operation) =>
        string.Equals(operation, GetApplicationFiles, StringComparison.Ordinal) ||
        string.Equals(operation, GetAppControlPolicyContent, StringComparison.Ordinal) ||
        string.Equals(operation, GetPersistenceInventory, StringComparison.Ordinal) ||
        string.Equals(operation, GetSoftwareTrust, StringComparison.Ordinal) ||
        string.Equals(operation, GetKernelAssurance, StringComparison.Ordinal) ||
        string.Equals(operation, GetAiSecurity, StringComparison.Ordinal) ||
        string.Equals(operation, GetPolicyProvenance, StringComparison.Ordinal) ||
        string.Equals(operation, GetPolicySettings, StringComparison.Ordinal) ||
        string.Equals(operation, GetHealthSignals, StringComparison.Ordinal) ||
        string.Equals(operation, GetAsrEvents, StringComparison.Ordinal) ||
        string.Equals(operation, RunSelfTests, StringComparison.Ordinal) ||
        string.Equals(operation, ApplyLabChange, StringComparison.Ordinal) ||
        string.Equals(operation, RestoreLabChange, StringComparison.Ordinal) ||
        string.Equals(operation, ApplyAsrExclusion, StringComparison.Ordinal) ||
        string.Equals(operation, RemoveAsrExclusion, StringComparison.Ordinal) ||
        string.Equals(operation, GetFirewallInventory, StringComparison.Ordinal) ||
        string.Equals(operation, GetFirewallActivity, StringComparison.Ordinal) ||
        string.Equals(operation, GetRegistryChanges, StringComparison.Ordinal);

    public static bool IsLabChange(string operation) =>
        string.Equals(operation, ApplyLabChange, StringComparison.Ordinal) ||
        string.Equals(operation, RestoreLabChange, StringComparison.Ordinal);

    public static bool IsAsrExclusion(string operation) =>
        string.Equals(operation, ApplyAsrExclusion, StringComparison.Ordinal) ||
        string.Equals(operation, RemoveAsrExclusion, StringComparison.Ordinal);

    /// <summary>
    /// True for exactly four keys: the two lab-change keys and the two ASR-exclusion keys. Each of
    /// these is also service-only.
    /// </summary>
    public static bool IsLimitedChange(string operation) => IsLabChange(operation) || IsAsrExclusion(operation);

    /// <summary>
    /// Reduces an arbitrary sequence to approved keys only, each listed once, in first-seen order.
    /// For example, ["RunSelfTests", "bogus", "RunSelfTests", null] becomes ["RunSelfTests"].
    /// </summary>
    public static IReadOnlyList<string> FilterApproved(IEnumerable<string>? operations)
    {
        if (operations is null)
        {
            // A null sequence yields an empty list rather than null, so callers can enumerate the
            // result without a null check.
            return [];
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var approved = new List<string>();
        foreach (var operation in operations)
        {
            // The approval test comes first, so null, empty and unknown values never reach the
            // HashSet. Add returns false on a repeat, which drops duplicates while keeping the
            // first occurrence.
            if (IsApproved(operation) && seen.Add(operation))
            {
                approved.Add(operation);
            }
        }

        // The returned list holds only approved keys and may be empty.
        return approved;
    }
}
