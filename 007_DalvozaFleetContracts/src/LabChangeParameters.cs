// The parameters the service hands to Dalvoza to make a local change. Dalvoza keeps the
// handler, the rule and the re-checks in the daemon: with them in the service a compromised
// service could reconfigure a device to let the attacker back in.
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What a device is asked to do now that Dalvoza can run a validation. Subscription and device
/// health are unaffected; the device evaluates pending actions when it reports under a lab lease.
/// A local change is only applied from that point on, and every one checked before and after.
/// </summary>
public static class LabChangeActions
{
    /// <summary>
    /// The only three actions the daemon accepts; any other string is outside this set.
    /// </summary>
    public const string Audit = "Audit";
    public const string Warn = "Warn";
    public const string Block = "Block";

    /// <summary>
    /// Check an incoming action against this list before handing it on.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Audit, Warn, Block];
}

/// <summary>
/// The user asked for one, so a rule here is not something the service could insist on. What it
/// checks is whether the device allows it: an enterprise policy does, and the change is then
/// withdrawn as <c>LocalPolicyDisabled</c> instead of applied.
/// </summary>
public sealed class LabChangeParameters
{
    /// <summary>The daemon's limit, so a longer one is refused rather than cut.</summary>
    public const int MaxLength = 512;

    /// <summary>
    /// Ties the change to one lease; a result naming another lease is not this change.
    /// </summary>
    public required Guid LeaseId { get; init; }
    /// <summary>
    /// The change only holds until this time, when the lease ends and it is reverted.
    /// </summary>
    public required DateTimeOffset ExpiresUtc { get; init; }
    /// <summary>Which of the daemon's own change handlers this is for, named the way Dalvoza names
    /// it. The service never gives an attack string to one: <c>reset-defender-signatures</c> names
    /// the handler the reset_defender_signatures health rule drives.</summary>
    public required string Handler { get; init; } = string.Empty;
    /// <summary>
    /// Identifies which rule the handler applies, named as Dalvoza names it.
    /// </summary>
    public required string RuleId { get; init; } = string.Empty;
    /// <summary><see cref="LabChangeActions"/>. Audit logs the change, Warn shows the user and
    /// logs it, Block refuses and logs it.</summary>
    public required string Action { get; init; } = string.Empty;
}

/// <summary>
/// The daemon's answer for one change, shown on the run so a change that never ran is not
/// left looking like one that has not answered yet. Every change is reverted when the lease
/// ends.
/// </summary>
public sealed class LabChangeResult
{
    /// <summary>
    /// Matches LabChangeParameters.LeaseId, so each answer is tied to the request it answers.
    /// </summary>
    public Guid LeaseId { get; init; }
    /// <summary>
    /// <c>Success</c>, <c>NotFound</c> (already removed, so on the device already as the
    /// machine was), <c>NotApplicable</c>, <c>Failed</c> or <c>LocalPolicyDisabled</c>.
    /// Local policy does not mean the device is not healthy or faces a threat: it is when
    /// the owner has disabled automatic changes.
    /// When the device no longer holds a lease the result is marked <c>Superseded</c> there,
    /// so a report that missed the lease is never mistaken for a change that does not exist.
    /// </summary>
    public string Status { get; init; } = "Failed";
    /// <summary>
    /// Free text from the daemon explaining the status.
    /// </summary>
    public string Detail { get; init; } = string.Empty;
    /// <summary>
    /// The value the device held before the change, for a change that set or removed one. <b>It
    /// crosses the wire, so what is here is whatever the daemon said it was.</b> Null when there
    /// is none to undo. What is written back is validated again where it is used.
    /// </summary>
    public string? Original { get; init; }
}
