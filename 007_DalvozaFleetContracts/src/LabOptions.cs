namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What the group can apply: the profiles, the devices the caller can act on, and which of
/// those are Dalvoza machines to which a change can also be handed.
/// </summary>
public sealed class LabOptions
{
    /// <summary>
    /// Starts as an empty profile rather than null, so a view built without options still reads its
    /// fields.
    /// </summary>
    public ValidationProfileInfo Profile { get; init; } = new();
    /// <summary>
    /// Empty when the caller can act on no device; the list is never null by default.
    /// </summary>
    public IReadOnlyList<LabCandidate> Devices { get; init; } = [];
    /// <summary>True only when this daemon reports in Dalvoza mode. The server can relay a
    /// change to a Dalvoza machine on its own, and refuses if that changed while it waited.</summary>
    public bool DalvozaChangeAvailable { get; init; }
    /// <summary>When the change cannot be sent, to say why: not Dalvoza mode, or the daemon is
    /// too old. Empty once sending works.</summary>
    public string? DalvozaChangeNote { get; init; }
}

/// <summary>One profile, with what it checks, what it watches and what change it asks for.</summary>
public sealed class ValidationProfileInfo
{
    /// <summary>
    /// Empty by default; the profile is named by this and shown by Name.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>How long the device is under the profile for.</summary>
    public int RecommendedHours { get; init; } = 24;
    /// <summary>
    /// Why the recommended hours are what they are, shown next to the number.
    /// </summary>
    public string HoursReason { get; init; } = string.Empty;
    /// <summary>How many devices are looked at first. The action is offered to every selected
    /// device; this only decides which ones to look at.</summary>
    public int RecommendedDevices { get; init; } = 3;
    /// <summary>
    /// Names from SelfTests.All; a name not known there reads as not run rather than failed.
    /// </summary>
    public IReadOnlyList<string> SelfTests { get; init; } = [];
    /// <summary>The watches attached to the run. A service, so Dalvoza is not needed.</summary>
    public IReadOnlyList<string> Watches { get; init; } = [];
    /// <summary>
    /// Empty means nothing stops the run early.
    /// </summary>
    public IReadOnlyList<string> StopConditions { get; init; } = [];
    public string ExpectedBenefit { get; init; } = string.Empty;
    /// <summary>The change it asks for, in one sentence. Empty means no change at all.</summary>
    public string? LabChange { get; init; }
    /// <summary>False on the plain profiles, which only observe and exist to give a baseline.</summary>
    public bool NeedsRestart { get; init; }
}
