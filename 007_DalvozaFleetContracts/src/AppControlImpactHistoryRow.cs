namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One simulation the history of a review holds (triage plan -- the
/// reviewer-visible refresh trail). The history endpoint fabricates no
/// copy: each row stands for an immutable sealed snapshot the simulation
/// endpoint also serves in full. Appending it to the frozen record's
/// response is additive.
/// </summary>
/// <param name="SimulationId">The sealed snapshot's id -- GET
/// /impact-simulations/{SimulationId} returns the same content.</param>
/// <param name="CreatedAtUtc">When the snapshot was sealed -- the
/// snapshot's time.</param>
/// <param name="CreatedByName">Who refreshed it.</param>
/// <param name="Summary">The simulation's one-glance summary.</param>
/// <param name="Current">True on the most recent row -- the impact the
/// review decision actually cited.</param>
public sealed record AppControlImpactHistoryRow(
    Guid SimulationId,
    DateTimeOffset CreatedAtUtc,
    string CreatedByName,
    string Summary,
    bool Current);
