namespace Dalvoza.Models;

/// <summary>
/// Roll up the events in a single decoded summary into a triage plan.
/// </summary>
public sealed class AppControlActionPlan
{
    /// <summary>
    /// A plain counter bag filled in by the caller, with no checks on its values.
    /// </summary>
    public int UniqueRulesNeeded { get; set; }
    public int PublisherRulesNeeded { get; set; }
    public int FileAttributeRulesNeeded { get; set; }
    public int FilePathRulesNeeded { get; set; }
    public int HashRulesNeeded { get; set; }
    public int MicrosoftSignedEvents { get; set; }
    public int KernelModeEvents { get; set; }
    public int ScriptEvents { get; set; }
    public int UnsignedEvents { get; set; }
    public int UniqueFiles { get; set; }
    public int UniqueDevices { get; set; }

    /// <summary>
    /// Only the four rule-type counts decide whether there is work. UniqueRulesNeeded and the event
    /// tallies are ignored.
    /// </summary>
    public bool HasWork => PublisherRulesNeeded + FileAttributeRulesNeeded + FilePathRulesNeeded + HashRulesNeeded > 0;
}
