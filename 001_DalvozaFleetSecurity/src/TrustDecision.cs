namespace Dalvoza.Fleet.Security;

/// <summary>
/// Outcome of a fail-closed security check: either allowed, or denied with a
/// category code and a human-readable reason.
/// </summary>
/// <remarks>
/// Callers must treat an unallowed decision as a hard stop. Nothing here logs or
/// transmits secret material, and the reason carried is safe to return to a caller.
/// </remarks>
public readonly record struct TrustDecision
{
    /// <summary>
    /// The constructor is private so that every instance comes from Allow or Deny. A
    /// default(TrustDecision) is still possible and reads as denied, because IsAllowed is false,
    /// with a null code.
    /// </summary>
    private TrustDecision(bool isAllowed, string? errorCode, string? reason)
    {
        IsAllowed = isAllowed;
        ErrorCode = errorCode;
        Reason = reason;
    }

    /// <summary>Gets whether the check passed.</summary>
    public bool IsAllowed { get; }

    /// <summary>Gets the fail-closed category code; <see langword="null"/> when <see cref="IsAllowed"/>.</summary>
    public string? ErrorCode { get; }

    /// <summary>Gets a safe, human-readable reason; <see langword="null"/> when allowed.</summary>
    public string? Reason { get; }

    /// <summary>Returns an allowing decision.</summary>
    public static TrustDecision Allow()
    {
        return new TrustDecision(isAllowed: true, errorCode: null, reason: null);
    }

    /// <summary>Returns a denying decision with its category code and reason.</summary>
    public static TrustDecision Deny(string errorCode, string reason)
    {
        // A denial must always carry a code, so a decision with IsAllowed false never has a null
        // ErrorCode. The reason is not checked here.
        ArgumentException.ThrowIfNullOrWhiteSpace(errorCode);
        return new TrustDecision(isAllowed: false, errorCode, reason);
    }
}
