namespace Dalvoza.Services;

/// <summary>
/// Device security posture captured at the moment an event arrived. Companion to the activity and its
/// logon context - the analyst can see what the machine looked like when each thing ran, not just today.
/// </summary>
public sealed class SystemTelemetrySnapshot
{
    /// <summary>
    /// Default schema version for snapshots that do not set one.
    /// </summary>
    public string SchemaVersion { get; set; } = "1.0";
    public DateTime CollectedUtc { get; set; }

    public string MachineName { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string CollectorVersion { get; set; } = "";

    // Identity
    public string? DomainName { get; set; }
    public string? AzureAdDeviceId { get; set; }
    public string? AzureAdTenantId { get; set; }
    public string? DeviceTrustType { get; set; }
    public string? DeviceTag { get; set; }
    public string? OrgUnit { get; set; }
    public string? EnvironmentLabel { get; set; }

    // Nested signals - stored as objects so the collector can evolve without schema migration
    public DefenderStatusTelemetry? DefenderStatus { get; set; }
    /// <summary>
    /// Held as object so any shape the collector produces can be stored without a fixed type.
    /// </summary>
    public object? DefenderPolicies { get; set; }
    public object? FirewallProfiles { get; set; }
    public object? IntuneEnrollment { get; set; }
    public object? AppControlStatus { get; set; }
    public object? DeviceGuardStatus { get; set; }

    public SnapshotSummary? Summary { get; set; }

    /// <summary>
    /// Richer policy state that still matters for a security investigation but is too large to flatten
    /// into top-level columns, held in one flat dictionary.
    /// </summary>
    public Dictionary<string, string>? PolicyInventory { get; set; }

    /// <summary>
    /// Declares what <see cref="PolicyInventory"/> does NOT contain, because those are distinct
    /// states rather than one "missing" result - a key that was never written, a key this process
    /// could not read, and output that was cut short all mean different things during an
    /// investigation.
    /// </summary>
    public PolicyInventoryMeta? PolicyInventoryMeta { get; set; }
}

/// <summary>What a missing inventory value means.</summary>
public sealed class PolicyInventoryMeta
{
    /// <summary>
    /// Per-area totals that let a reader see which policy areas were actually read.
    /// </summary>
    public Dictionary<string, int> CountsByArea { get; set; } = new();
    public int ValueCount { get; set; }
    /// <summary>
    /// When true, the absence of a key proves nothing for the roots listed in TruncatedRoots.
    /// </summary>
    public bool Truncated { get; set; }
    public List<string> TruncatedRoots { get; set; } = new();

    /// <summary>Keys that exist but could not be read by this user, which would otherwise look like a missing policy.</summary>
    public Dictionary<string, string> Unreadable { get; set; } = new();

    /// <summary>
    /// Whether the inventory was read by an elevated process. Some policy keys are readable by
    /// <c>BUILTIN\Administrators</c> only, so a non-elevated read often comes back empty and "missing" is
    /// the wrong conclusion - the absence is evidence of this process's permissions, not of the policy.
    /// </summary>
    public bool Elevated { get; set; }
}
