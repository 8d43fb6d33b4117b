namespace Dalvoza.Fleet.Agent;

/// <summary>
/// The management service's time as this device last saw it: the local clock plus the skew the
/// last response's Date header showed, so signatures and expiry checks use the service's time.
/// </summary>
public sealed class FleetServerClock
{
    private long _offsetTicks;

    public FleetServerClock(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        TimeProvider = timeProvider;
    }

    /// <summary>The local clock.</summary>
    public TimeProvider TimeProvider { get; }

    /// <summary>The service's current time, by the last observed skew.</summary>
    public DateTimeOffset GetServerNow() =>
        TimeProvider.GetUtcNow() + TimeSpan.FromTicks(Interlocked.Read(ref _offsetTicks));

    /// <summary>Records the skew between a time the service reported and the local time it arrived at.</summary>
    public void Observe(DateTimeOffset serverDate, DateTimeOffset localNow) =>
        Interlocked.Exchange(ref _offsetTicks, (serverDate - localNow).Ticks);
}
