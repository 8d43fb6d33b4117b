namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One figure on the impact page, with how it was counted. The <see cref="Basis"/> and <see cref="Detail"/>
/// travel with the number so a screen can show how certain it is.
/// </summary>
/// <param name="Label">What was counted, in the words the page uses.</param>
/// <param name="Value">The count. <see langword="null" /> where the number was not computed.</param>
/// <param name="Basis">How the count was established.</param>
/// <param name="Detail">The caveat a screen shows beside the number, if any.</param>
public sealed record AppControlImpactFigure(
    string Label,
    int? Value,
    AppControlImpactBasis Basis,
    string? Detail = null);


/// <summary>
/// One device group's share of a proposal's impact: how many of its devices the rule applies to, does not apply
/// to, cannot be judged for, or run a stale policy, with the group's blocked-event count.
/// </summary>
public sealed record AppControlImpactGroup
{
    /// <summary>The group's name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The approved group names whose expected leaf declares this rule's leaf.</summary>
    public string ExpectedSet { get; init; } = string.Empty;


    /// <summary>Devices in this group.</summary>
    public int Devices { get; init; }


    /// <summary>Distinct devices whose observed criteria match this rule's criteria.</summary>
    public int Applies { get; init; }

    /// <summary>Distinct devices in the same group that the rule does not apply to.</summary>
    public int DoesNotApply { get; init; }

    /// <summary>Distinct devices in the same group for which a match cannot be determined.</summary>
    public int Unknown { get; init; }


    /// <summary>Distinct devices whose current report was not built against this group's live policy.</summary>
    public int Stale { get; init; }


    /// <summary>Blocked events recorded against devices in the matching set.</summary>
    public int Events { get; init; }
}


/// <summary>
/// One device inside an <see cref="AppControlImpactGroup"/>, with that device's own outcome against the proposal
/// and its blocked and audited event counts.
/// </summary>
public sealed record AppControlImpactDevice
{
    /// <summary>The stable device identity.</summary>
    public string DeviceKey { get; init; } = string.Empty;

    /// <summary>The device's given name.</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>The group whose policy this device runs.</summary>
    public string Group { get; init; } = string.Empty;

    /// <summary>The device's OS build.</summary>
    public string OsBuild { get; init; } = string.Empty;


    /// <summary>How this device stands against the proposal.</summary>
    public AppControlImpactOutcome Outcome { get; init; }

    /// <summary>Blocked events recorded against this device.</summary>
    public int BlockEvents { get; init; }

    /// <summary>Audit events recorded against this device.</summary>
    public int AuditEvents { get; init; }

    /// <summary>Why this device does not match the proposal; empty when it does.</summary>
    public string Reason { get; init; } = string.Empty;
}


/// <summary>A related application on the impact page, with its event and device counts and its decision, if any.</summary>
public sealed record AppControlImpactApplication(
    Guid ApplicationId,
    string Name,
    int Events,
    int Devices,
    AppControlDecisionOutcome? Decision);
