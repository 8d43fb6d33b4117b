/*
 * Reads, adds and removes Defender Attack Surface Reduction rule actions through WMI. Read scans
 * every MSFT_MpPreference instance and matches the rule id against the trimmed ids ignoring case.
 * It returns the action at the same index in the parallel actions array. Set and Remove call the
 * class's Add and Remove methods with one-element arrays, so each call names a single rule.
 */
namespace Dalvoza.Services.Fleet;

using System.Management;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

/// <summary>
/// Windows Defender's Attack Surface Reduction rules over CIM, read, added and removed one
/// rule at a time through the `MSFT_MpPreference` class.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DefenderAsrRuleStore : IAsrRuleStore
{
    private const string Scope = @"root\Microsoft\Windows\Defender";
    private const string Ids = "AttackSurfaceReductionRules_Ids";
    private const string Actions = "AttackSurfaceReductionRules_Actions";

    public int? Read(string ruleId)
    {
        using var searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM MSFT_MpPreference");
        foreach (var preference in searcher.Get().Cast<ManagementObject>())
        {
            using (preference)
            {
                // The two arrays are positionally linked; an id without an action reads as
                // unknown.
                var ids = preference[Ids] as string[] ?? [];
                // Actions may arrive as a byte array or as another numeric array, and both become
                // ints; any other shape yields an empty list, so every matched id reads as null.
                var actions = preference[Actions] switch
                {
                    byte[] bytes => bytes.Select(b => (int)b).ToArray(),
                    Array other => other.Cast<object>().Select(x => Convert.ToInt32(x,
                        System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
                    _ => []
                };

                for (var index = 0; index < ids.Length; index++)
                {
                    if (!string.Equals(ids[index]?.Trim(), ruleId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // With ids ["a", "b"] and actions [1], "b" matches at index 1, which is past
                    // the end of actions, so it reads as null.
                    return index < actions.Length ? actions[index] : null;
                }
            }
        }

        // Null is returned both when no instance lists the rule and when the query returns no
        // instances.
        return null;
    }

    public void Set(string ruleId, int action)
    {
        using var preference = new ManagementClass(Scope, "MSFT_MpPreference", null);
        using var parameters = preference.GetMethodParameters("Add");
        parameters[Ids] = new[] { ruleId };
        // The action travels as a one-element byte array, the same shape Read decodes from byte
        // arrays.
        parameters[Actions] = new[] { (byte)action };
        using var _ = preference.InvokeMethod("Add", parameters, null);
    }

    public void Remove(string ruleId)
    {
        using var preference = new ManagementClass(Scope, "MSFT_MpPreference", null);
        using var parameters = preference.GetMethodParameters("Remove");
        parameters[Ids] = new[] { ruleId };
        using var _ = preference.InvokeMethod("Remove", parameters, null);
    }
}
