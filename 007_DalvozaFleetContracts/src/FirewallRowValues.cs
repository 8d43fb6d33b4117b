namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// String constants for the FirewallDeviceRow defaults; as for the classes in Vocabulary.cs, changing the text
/// changes the stored value.
/// </summary>
public static class FirewallFact
{
    /// <summary>Firewall inventory state of a device.</summary>
    public static class InventoryState
    {
        public const string Unknown = "Unknown";
    }
}

/// <summary>Severity names of a firewall finding (Critical, High, Medium, Low, Info); Okay when there is none.</summary>
public static class FirewallFindingSeverity
{
    public const string Okay = "Okay";
}

/// <summary>Short finding codes; None when there is no current finding.</summary>
public static class FirewallFindingCode
{
    public const string None = "None";
}
