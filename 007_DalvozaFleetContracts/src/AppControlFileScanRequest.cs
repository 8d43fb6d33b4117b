namespace Dalvoza.Fleet.Contracts;

/// <summary>Which endpoints the workstation should read the signer hashes of.</summary>
public sealed record AppControlFileScanRequest
{
    /// <summary>
    /// An administrator picks up to five endpoints for one application.
    /// </summary>
    public const int MaxDevices = 5;
    /// <summary>
    /// Used when the request does not say how many endpoints to pick.
    /// </summary>
    public const int DefaultDevices = 3;

    /// <summary>
    /// This is empty by default, so a request that names no agents names no endpoints.
    /// </summary>
    public IReadOnlyList<Guid> AgentIds { get; init; } = [];
}

/// <summary>One endpoint the request names, and when it was observed.</summary>
public sealed record AppControlScanDevice(Guid AgentId, string? DeviceName, DateTimeOffset ObservedAtUtc);
