/*
 * Holds a tenant's agent counts by state next to the per-agent views, stamped with the time the
 * summary was generated.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record FleetHealthSummary
{
    public required Guid TenantId { get; init; }

    public required DateTimeOffset GeneratedAtUtc { get; init; }

    public int TotalAgents { get; init; }

    public int OnlineAgents { get; init; }
    public int StaleAgents { get; init; }

    public int OfflineAgents { get; init; }

    public int NeverReportedAgents { get; init; }

    public int PendingApprovalAgents { get; init; }

    public int UnhealthyAgents { get; init; }

    /// <summary>
    /// Defaults to an empty list, so when Agents is unset it is never null.
    /// </summary>
    public IReadOnlyList<FleetAgentHealthView> Agents { get; init; } =
        [];
}
