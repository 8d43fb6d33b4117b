/*
 * Immutable record types for application-control reviews: one row per review, a page that bundles
 * rows with per-state review counts and an access object, and timeline entries that can record
 * actions and state changes.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlReviewRow
{
	/// <summary>
	/// Only ReviewId, ApplicationId and ApplicationName are required in an initializer; unset
	/// properties keep their defaults.
	/// </summary>
	public required Guid ReviewId { get; init; }

	public required Guid ApplicationId { get; init; }

	public required string ApplicationName { get; init; }

	public string? Publisher { get; init; }

	public AppControlReviewState State { get; init; }

	public AppControlDecisionOutcome? Decision { get; init; }

	public string? OwnerName { get; init; }

	public string? AssignedToName { get; init; }

	public string? SecurityClassification { get; init; }

	public DateTimeOffset CreatedAtUtc { get; init; }

	public string? CreatedByName { get; init; }

	public DateTimeOffset UpdatedAtUtc { get; init; }

	public DateTimeOffset? ExpiresAtUtc { get; init; }

	public DateTimeOffset? RecertifyAtUtc { get; init; }

	public bool RecertificationDue { get; init; }

	public int BlockDevices { get; init; }

	public int AuditDevices { get; init; }

	public int InstalledDevices { get; init; }
}

public sealed record AppControlReviewPage
{
	public required IReadOnlyList<AppControlReviewRow> Items { get; init; }

	/// <summary>
	/// Total is set separately from Items, so it can differ from Items.Count.
	/// </summary>
	public int Total { get; init; }

	/// <summary>
	/// Counts and Access start as an empty list and a new object, so they aren't null unless set to
	/// null.
	/// </summary>
	public IReadOnlyList<AppControlReviewStateCount> Counts { get; init; } = [];

	public AppControlGovernanceAccess Access { get; init; } = new();
}

public sealed record AppControlReviewStateCount(AppControlReviewState State, int Reviews);

public sealed record AppControlReviewEntry
{
	public DateTimeOffset AtUtc { get; init; }

	public AppControlReviewEntryKind Kind { get; init; }

	public AppControlReviewAction? Action { get; init; }

	/// <summary>
	/// Both stay null when an entry records no state change.
	/// </summary>
	public AppControlReviewState? FromState { get; init; }

	public AppControlReviewState? ToState { get; init; }

	public string Text { get; init; }

	public string ActorName { get; init; }

	public string? Note { get; init; }

	public Guid CorrelationId { get; init; }
}
