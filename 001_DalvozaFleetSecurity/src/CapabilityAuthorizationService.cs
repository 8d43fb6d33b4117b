using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Security;

/// <summary>The outcome of intersecting agent-reported capabilities with the operation allowlist.</summary>
/// <param name="Approved">Operations both reported and on the allowlist.</param>
/// <param name="Rejected">
/// Distinct operation names the agent reported that are NOT on the allowlist, in the order first
/// reported. These are the interesting ones in an audit log: they are what a misbehaving or
/// outdated agent is trying to register, and "it tried" is itself a security signal.
/// </param>
public sealed record CapabilityResolution(
    IReadOnlyList<string> Approved,
    IReadOnlyList<string> Rejected)
{
    public static CapabilityResolution Empty { get; } =
        new(Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// Enforces the operation allowlist at both of the points the architecture requires:
/// agent-registration time (<see cref="ResolveApprovedOperations"/>) and request time
/// (<see cref="Authorize"/>). The two are deliberately separate because they answer different
/// questions and fail for different reasons.
/// </summary>
public sealed class CapabilityAuthorizationService : ICapabilityAuthorizationService
{
    public TrustDecision Authorize(
        string operation,
        IEnumerable<string>? agentApprovedOperations)
    {
        // Null and empty both deny with the same code as an unlisted operation, so a caller sees
        // one error shape for any unusable name.
        if (string.IsNullOrEmpty(operation))
        {
            return TrustDecision.Deny(
                "HW-REQUEST-004",
                "Request named no operation.");
        }

        // A request for an operation outside the allowlist is rejected even before consulting the
        // agent: nothing, however it got there, may invoke an unapproved operation.
        if (!FleetOperations.IsApproved(operation))
        {
            return TrustDecision.Deny(
                "HW-REQUEST-004",
                "Operation is not in the Dalvoza approved operation allowlist.");
        }

        // A null list denies with a code distinct from an empty list's outcome only in its reason
        // text. Both end as HW-CAP-001.
        if (agentApprovedOperations is null)
        {
            return TrustDecision.Deny(
                "HW-CAP-001",
                "Target agent has no approved operations.");
        }

        // An exact, case-sensitive match only. Operation names are an approval decision made once,
        // deliberately; letting a caller reach a different-cased name is a way to route around it
        // on a case-insensitive implementation.
        foreach (var approved in agentApprovedOperations)
        {
            if (string.Equals(approved, operation, StringComparison.Ordinal))
            {
                return TrustDecision.Allow();
            }
        }

        return TrustDecision.Deny(
            "HW-CAP-001",
            "Target agent is not approved for the requested operation.");
    }

    public IReadOnlyList<string> ResolveApprovedOperations(
        IEnumerable<AgentCapabilityDescriptor>? capabilities)
        => Resolve(capabilities).Approved;

    /// <summary>
    /// Returns the empty result for null input. Rejected names are collected from every capability,
    /// whether enabled or not and at any access level, so the audit record shows everything
    /// reported.
    /// </summary>
    public CapabilityResolution Resolve(IEnumerable<AgentCapabilityDescriptor>? capabilities)
    {
        if (capabilities is null)
        {
            return CapabilityResolution.Empty;
        }

        var reported = new List<string>();
        foreach (var capability in capabilities)
        {
            if (capability is { Enabled: true, AccessLevel: CapabilityAccessLevel.ReadOnly })
            {
                // A read-only capability may only ever satisfy Layer-B (or future read-only)
                // operations; it can never promote a config-change operation to APPROVED.
                reported.AddRange(
                    capability.SupportedOperations.Where(o => !FleetOperations.IsLimitedChange(o)));
            }
            else if (capability is { Enabled: true, AccessLevel: CapabilityAccessLevel.LimitedChange })
            {
                // A limited-change capability contributes only its limited-change operations.
                reported.AddRange(
                    capability.SupportedOperations.Where(FleetOperations.IsLimitedChange));
            }
            // ForbiddenByDefault: contributes nothing, even if its operation names sit on the
            // allowlist. "Forbidden" must not be undone by spelling out the operation.
        }

        // Passing the allowlist filter is still required after the access-level split, because the
        // split only sorts operations by kind and does not check approval.
        var approved = FleetOperations.FilterApproved(reported);

        var rejected = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The capabilities sequence is enumerated a second time here, so a single-pass sequence
        // would leave Rejected empty.
        foreach (var capability in capabilities)
        {
            foreach (var operation in capability.SupportedOperations)
            {
                // Blank names are skipped and repeats are skipped by ordinal comparison, so
                // "Reboot" and "reboot" are reported as two separate rejections.
                if (string.IsNullOrWhiteSpace(operation)
                    || FleetOperations.IsApproved(operation)
                    || !seen.Add(operation))
                {
                    continue;
                }

                rejected.Add(operation);
            }
        }

        return new CapabilityResolution(approved, rejected);
    }
}
