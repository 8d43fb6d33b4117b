namespace Dalvoza.Fleet.Security;

using Dalvoza.Fleet.Contracts;

/// <summary>
/// Tunable freshness bounds for requests and handshake challenges.
/// </summary>
public sealed class FleetFreshnessOptions
{
    /// <summary>
    /// Largest tolerated clock disagreement between two machines.
    /// </summary>
    public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Longest age a request or message is accepted for.</summary>
    public TimeSpan MaxRequestAge { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Rejects a configuration whose clock skew or maximum request age lies outside
    /// the permitted bounds.
    /// </summary>
    public void Validate()
    {
        // The ClockSkew bound rejects a skew wide enough to hide a report that is genuinely
        // stale; the MaxRequestAge bound stops a zero or negative age quietly rejecting
        // every report, which reads as the fleet going blank rather than as a fault.
        if (ClockSkew < TimeSpan.Zero || ClockSkew > TimeSpan.FromMinutes(15))
        {
            throw new InvalidOperationException(
                "Dalvoza:Security:ClockSkew must be between 0 and 15 minutes.");
        }

        // The age must be strictly positive, so zero counts as out of range.
        if (MaxRequestAge <= TimeSpan.Zero || MaxRequestAge > TimeSpan.FromHours(1))
        {
            throw new InvalidOperationException(
                "Dalvoza:Security:MaxRequestAge must be greater than zero and at most 1 hour.");
        }
    }
}

/// <summary>
/// Validates that a request's timestamp and optional expiry sit inside an acceptable
/// window — OWASP A08:2025 expects requests to expire rather than pend indefinitely.
/// </summary>
public sealed class RequestFreshnessValidator : IRequestFreshnessValidator
{
    private readonly TimeProvider _timeProvider;
    private readonly FleetFreshnessOptions _options;

    public RequestFreshnessValidator(TimeProvider timeProvider, FleetFreshnessOptions options)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(options);
        // Validate runs on the shared options instance, so the same bounds govern this validator
        // and ReplayGuard.
        options.Validate();

        _timeProvider = timeProvider;
        _options = options;
    }

    /// <inheritdoc />
    public TrustDecision Validate(DateTimeOffset issuedAtUtc, DateTimeOffset? expiresAtUtc = null)
    {
        var now = _timeProvider.GetUtcNow();

        // The zero value means the request carried no issue time at all, which is
        // indistinguishable from a machine with a broken clock and is denied outright.
        if (issuedAtUtc == default)
        {
            return TrustDecision.Deny(
                "HW-REQUEST-006",
                "Request carried no issue timestamp.");
        }

        // A request may be dated at most ClockSkew ahead of now, which is two minutes by default.
        // Beyond that it is treated as forged or badly clocked.
        if (issuedAtUtc > now + _options.ClockSkew)
        {
            return TrustDecision.Deny(
                "HW-REQUEST-001",
                "Request is dated further in the future than the permitted clock skew.");
        }

        // With the defaults, anything issued more than 5 + 2 = 7 minutes before now is denied. The
        // skew is added so a sender whose clock runs behind by up to the skew is not rejected
        // early.
        if (issuedAtUtc < now - _options.MaxRequestAge - _options.ClockSkew)
        {
            return TrustDecision.Deny(
                "HW-REQUEST-001",
                "Request is older than the permitted maximum age.");
        }

        // Expiry is optional. Without one, the age bound above is the only limit on how long the
        // request is accepted.
        if (expiresAtUtc is { } expiry)
        {
            // An expiry at or before the issue time can never be valid, so it is rejected as
            // malformed rather than as stale.
            if (expiry <= issuedAtUtc)
            {
                return TrustDecision.Deny(
                    "HW-REQUEST-006",
                    "Request expiry is not after its issue time.");
            }

            // The skew also applies here: an expiry up to ClockSkew in the past is still accepted,
            // so a fast sender clock does not fail requests that are still live.
            if (expiry < now - _options.ClockSkew)
            {
                return TrustDecision.Deny(
                    "HW-REQUEST-001",
                    "Request expired before it was processed.");
            }
        }

        return TrustDecision.Allow();
    }
}
