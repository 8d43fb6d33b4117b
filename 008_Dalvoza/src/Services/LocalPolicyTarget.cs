namespace Dalvoza.Services;

/// <summary>
/// One App Control policy deployed on this machine, as the Add-to-local-policy dialog lists it.
/// A signed policy (or one that could not be read) is listed but cannot be rebuilt in place.
/// </summary>
public sealed class LocalPolicyTarget
{
    public string Name { get; init; } = "";
    /// <summary>The deployed policy file (.cip or SiPolicy.p7b).</summary>
    public string Path { get; init; } = "";
    public bool IsEditable { get; init; }
    /// <summary>Why the policy cannot be rebuilt; empty when it can.</summary>
    public string BlockedReason { get; init; } = "";

    public override string ToString() => IsEditable ? Name : $"{Name} (read-only)";
}
