using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Response body for <c>GET /api/admin/app-control/policies/{hash}</c>: one policy's enforceable
/// content, its rollout, and which devices run it versus which should.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>
/// <see cref="Rollout"/> reports <c>WithPolicy</c> over <c>GroupDevices</c>, not over
/// <c>Active</c>. The two count different things, because a device running the policy without
/// having received it still runs it, and conversely.
/// </description></item>
/// <item><description>
/// <see cref="ExpectedIn"/> is empty when the policy's device set is unknowable, which is not the
/// same as a policy that no device should run.
/// </description></item>
/// <item><description>
/// <see cref="Builds"/> distinguishes "ran but did not show what it does" from "has not
/// reported" and from "is not observed".
/// </description></item>
/// </list>
/// <para>
/// <b>The contract version lives here, not only on the envelope.</b> A consumer that discards
/// the envelope can still refuse what it does not understand.
/// </para>
/// </remarks>
public sealed record AppControlPolicyDetail
{
    /// <summary>
    /// Required, so an object initializer that omits it does not compile. Every detail response
    /// therefore carries the fleet-level summary alongside the breakdowns below.
    /// </summary>
    public required AppControlFleetPolicy Summary { get; init; }

    /// <summary>
    /// Distinct versions across the fleet: at least two of them is a policy in flight.
    /// </summary>
    public IReadOnlyList<AppControlVersionCount> VersionCounts { get; init; } = [];

    /// <summary>
    /// Deployment progress, one row per device group holding an assignment. See the class
    /// remarks for why the percentage divides <c>WithPolicy</c> by <c>GroupDevices</c>, not
    /// <c>Active</c>.
    /// </summary>
    public IReadOnlyList<AppControlRollout> Rollout { get; init; } = [];

    /// <summary>
    /// The device set the policy's rules were expanded against. Empty means unknowable by
    /// construction, not "no devices are configured".
    /// </summary>
    public IReadOnlyList<string> ExpectedIn { get; init; } = [];

    /// <summary>
    /// How many devices run each observable binary. <c>NoResult</c> means "ran, but does not
    /// show what it does". A device with no report at all, or whose mode cannot observe,
    /// appears in none of these rows.
    /// </summary>
    public IReadOnlyList<AppControlPolicyBuild> Builds { get; init; } = [];

    /// <summary>
    /// Devices running the policy that reported no binary identity, so cannot confirm. Counted,
    /// never divided by <c>ActiveDevices</c>: a per-build percentage would read as a statement
    /// about devices this number is exactly the absence of.
    /// </summary>
    public int DevicesWithoutHash { get; init; }

    /// <summary>
    /// Every device running this policy whose binary differs from the policy's, whether an
    /// attack or merely non-conforming. Empty on a conforming fleet.
    /// </summary>
    public IReadOnlyList<AppControlPolicyDeviceBuild> Differing { get; init; } = [];

    /// <summary>
    /// How many devices differ, whether or not all of them were served. <see cref="Differing"/>
    /// may hold only a prefix of the real divergence, so a client must not read its count as
    /// the whole.
    /// </summary>
    public int DifferingTotal { get; init; }

    /// <summary>
    /// The contract version, carried so a decoder can refuse what it does not understand.
    /// </summary>
    public required string ContractVersion { get; init; }
}

/// <summary>One version's device count and how many of those are active.</summary>
public sealed record AppControlVersionCount(string Version, int Devices, int Active);

/// <summary>
/// One rollout row: the counts the progress percentage is computed from.
/// </summary>
public sealed record AppControlRollout(string Group, int GroupDevices, int WithPolicy, int Active)
{
    /// <summary>
    /// Active devices holding the policy. Not what <see cref="Percent"/> divides.
    /// </summary>
    public int Active { get; init; } = Active;

    /// <summary>
    /// The policy module's <c>RolloutProgress.Percentage</c>, applied to the displayed
    /// counts: <c>WithPolicy</c>, not <c>Active</c>. <c>0</c> when the group has no devices.
    /// </summary>
    public int Percent =>
        GroupDevices == 0 ? 0 : (int)Math.Floor(100.0 * WithPolicy / GroupDevices);
}

/// <summary>
/// One device's application-control state.
/// </summary>
/// <remarks>
/// Carries <i>Findings</i> bits rather than a verdict, so each consumer renders from one
/// authoritative answer rather than re-deriving it.
/// </remarks>
public sealed record AppControlDeviceRow
{
    /// <summary>
    /// The parameterless constructor exists so that the name and group start as empty strings,
    /// never null, on a row built or deserialized without them.
    /// </summary>
    public AppControlDeviceRow()
    {
        // Empty rather than null, so a consumer can render or compare the name without a null
        // check.
        DeviceName = string.Empty;
        Group = string.Empty;
    }

    /// <summary>
    /// The identity used to tell devices apart. Two rows may share a display name, so matching or
    /// de-duplicating rows should go by this value and not by DeviceName.
    /// </summary>
    public Guid AgentId { get; init; }

    /// <summary>
    /// The device's display name, the only user-facing form (per the project glossary). The
    /// identity is <i>AgentId</i>.
    /// </summary>
    public string DeviceName { get; init; }

    public string Group { get; init; }

    /// <summary>
    /// Why this device is expected to run the policy at all: an explicit assignment, or an
    /// earlier snapshot implying one. Reported rather than inferred by the console, because
    /// guessing it is how an inventory tool starts "fixing" devices it should leave alone.
    /// </summary>
    public string ExpectedSet { get; init; }

    /// <summary>
    /// The authoritative answer the class remarks describe. Consumers render from these bits rather
    /// than recomputing a verdict from the counts and modes further down.
    /// </summary>
    public AppControlDeviceFinding Findings { get; init; }
    public string Detail { get; init; }

    /// <summary>
    /// Counted separately from ActivePolicies, which follows, so that a console can show policies
    /// present on the device apart from those in force.
    /// </summary>
    public int CustomPolicies { get; init; }
    public int ActivePolicies { get; init; }
    /// <summary>
    /// Nullable, so "no mode reported" stays distinct from any reported mode. Renderers should show
    /// absence rather than substituting a default mode.
    /// </summary>
    public string? KernelMode { get; init; }
    public string? UserMode { get; init; }
    /// <summary>
    /// The time is carried with an offset, so the instant survives serialization regardless of the
    /// consumer's local clock.
    /// </summary>
    public DateTimeOffset ObservedAtUtc { get; init; }
    /// <summary>
    /// Sent as a flag from the producer, so consumers read staleness from it rather than comparing
    /// ObservedAtUtc against their own clock.
    /// </summary>
    public bool Stale { get; init; }

    /// <summary>
    /// Kept beside Findings rather than derived from it on the client, for the same reason the
    /// remarks give for carrying Findings bits.
    /// </summary>
    public AppControlComplianceState State { get; init; }

    /// <summary>
    /// The full binary identity this device returned, or absent. It is what distinguishes a
    /// changed binary from an unchanged one.
    /// </summary>
    public string? Fingerprint { get; init; }

    /// <summary>
    /// When this device last began returning its present binary, so a console can show a
    /// divergence that began in the past rather than the moment it arrived. Absent when the device
    /// has returned none.
    /// </summary>
    public DateTimeOffset? FingerprintSinceUtc { get; init; }

    /// <summary>
    /// How many times this device's binary has changed. The count goes with the value rather
    /// than being derived from repeated reads.
    /// </summary>
    public int FingerprintChanges { get; init; }

    /// <summary>
    /// True when this device's binary has changed enough that a console should treat its value as
    /// still moving.
    /// </summary>
    public bool Oscillating { get; init; }

    /// <summary>
    /// The device's OS build when it reported one. Absent is ordinary (not every aggregate carries
    /// it) and is not render error text.
    /// </summary>
    public string? OsBuild { get; init; }

    /// <summary>
    /// Collection gaps this device's report carried, verbatim. Empty when the report was clean
    /// or did not arrive. A gap is a fact about what the agent could not observe, not a verdict
    /// about the device: reading and judgment stay separated, or an unobservable kernel reads
    /// identically to a harmless one and triage acts without ever seeing the distinction.
    /// </summary>
    public AppControlCollectionGap Gaps { get; init; }
}
