using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One application package rule as read back from the agent result. Carries the identity needed to
/// join it to the review record that asked for it, so the package breakdown never depends on matching
/// names.
/// </summary>
public sealed record AppControlPackageRule
{
    /// <summary>The reviewed proposal.</summary>
    public Guid ProposalId { get; init; }

    /// <summary>
    /// Together with ProposalId, joins the rule to the review that requested it, so the breakdown
    /// never matches on names.
    /// </summary>
    public Guid ReviewId { get; init; }

    /// <summary>The file rule's own WDAC identifier, which also names the reporting element.</summary>
    public Guid ApplicationId { get; init; }

    /// <summary>The file name, same on the review and on the agent and free of the path it spans.</summary>
    public string ApplicationName { get; init; } = string.Empty;

    /// <summary>The review title, or the application name when the package reports an unreviewed rule.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Derived from the reporting element's own prefix rather than trusted from the event.</summary>
    public AppControlRuleKind Kind { get; init; }

    /// <summary>
    /// The classification vocabulary. A package evaluates in ONS, where enforcement is not reachable,
    /// so the power action carries no meaning here and is never read off the event.
    /// </summary>
    public AppControlRuleAction Action { get; init; }

    /// <summary>The reporting element as the WDAC CSP names it, for example ASR_block_Abc.</summary>
    public IReadOnlyList<string> ElementIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Null when the agent result carries no simulation time for this rule.
    /// </summary>
    public DateTimeOffset? SimulatedAtUtc { get; init; }
}
