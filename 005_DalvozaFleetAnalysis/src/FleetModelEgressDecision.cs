using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Analysis;

/// <summary>
/// The verdict of a model egress request: whether sanitised evidence may be disclosed, and under
/// which grant, or why it may not with a stable error code.
/// </summary>
public sealed record FleetModelEgressDecision
{
    /// <summary>
    /// Gets a value indicating whether authorised. A caller must treat <see langword="false"/> as a
    /// hard stop.
    /// </summary>
    public required bool Authorized { get; init; }

    /// <summary>
    /// Gets the grant that authorised the disclosure, held for the duration of the call.
    /// </summary>
    public FleetModelEgressGrant? Grant { get; init; }

    /// <summary>
    /// Gets the stable error code when not authorised; <see langword="null"/> when authorised.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Returns an authorising decision.
    /// </summary>
    /// <param name="grant">The grant that authorises the disclosure.</param>
    public static FleetModelEgressDecision Allow(FleetModelEgressGrant grant)
        => new() { Authorized = true, Grant = grant };

    /// <summary>
    /// Returns a refusing decision.
    /// </summary>
    /// <param name="errorCode">A stable short code.</param>
    public static FleetModelEgressDecision Deny(string errorCode)
        => new() { Authorized = false, ErrorCode = errorCode };
}
