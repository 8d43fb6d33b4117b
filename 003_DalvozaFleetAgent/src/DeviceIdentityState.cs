/*
 * Holds per-device retry state: a single-entry gate, the last rejected key id, a failure count, a
 * retry-not-before time starting at MinValue and the last failure, beside a required server clock.
 */
namespace Dalvoza.Fleet.Agent;

public sealed class DeviceIdentityState
{
    internal SemaphoreSlim Gate { get; } = new(1, 1);

    internal string RejectedKeyId;
    internal int ConsecutiveFailures;
    internal System.DateTimeOffset RetryNotBefore = System.DateTimeOffset.MinValue;

    internal DeviceCredentialResult LastFailure;

    public DeviceIdentityState(FleetServerClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        Clock = clock;
    }

    public FleetServerClock Clock { get; }
}
