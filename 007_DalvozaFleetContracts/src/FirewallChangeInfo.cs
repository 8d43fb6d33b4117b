namespace Dalvoza.Fleet.Contracts;

// One recorded change to a device's firewall.
public sealed record FirewallChangeInfo
{
    // The change's identity in the device's log.
    public long ChangeId { get; init; }

    // UTC time of the change.
    public DateTimeOffset AtUtc { get; init; }

    // The reporting device.
    public Guid AgentId { get; init; }

    /// <summary>
    /// Optional; a change is still tied to its device through AgentId when no name was recorded.
    /// </summary>
    public string? DeviceName { get; init; }

    // Readable kind of change, e.g. "Rule added"
    // or "Rule removed".
    public required string Kind { get; init; }

    // Which rules (or which application
    // allowlist entry) the change named.
    public required string Subject { get; init; }

    /// <summary>
    /// Before and After are optional, since an addition has no earlier state and a removal has no
    /// later one.
    /// </summary>
    public string? Before { get; init; }
    public string? After { get; init; }

    // True for a routine, vendor-attributed change.
    public bool Routine { get; init; }

    // The account that made the change, when
    // one was recorded.
    public string? ChangedBy { get; init; }

    // How that account acted.
    public string? ChangedVia { get; init; }

    // Why the acting account deserves attention,
    // if it does.
    public string? Concern { get; init; }
}
