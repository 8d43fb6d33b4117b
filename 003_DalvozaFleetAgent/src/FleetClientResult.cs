namespace Dalvoza.Fleet.Agent;

/// <summary>
/// The outcome of one call to the management service: the response on success, otherwise the
/// service's error code and message and the HTTP status, if the call got that far.
/// </summary>
/// <typeparam name="T">The response contract.</typeparam>
public sealed record FleetClientResult<T>
    where T : class
{
    /// <summary>Whether the service accepted the request and its response was read.</summary>
    public bool IsSuccess { get; init; }

    /// <summary>The response; null on failure.</summary>
    public T? Value { get; init; }

    /// <summary>The service's HW-* error code, when it sent one.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>What went wrong, safe to log.</summary>
    public string? Message { get; init; }

    /// <summary>The HTTP status; null when no response arrived (unreachable, timed out).</summary>
    public int? HttpStatusCode { get; init; }

    /// <summary>A read response.</summary>
    public static FleetClientResult<T> Success(T value, int httpStatusCode) =>
        new() { IsSuccess = true, Value = value, HttpStatusCode = httpStatusCode };

    /// <summary>A refused, failed or unreadable call.</summary>
    public static FleetClientResult<T> Failure(string? errorCode, string? message, int? httpStatusCode) =>
        new() { IsSuccess = false, ErrorCode = errorCode, Message = message, HttpStatusCode = httpStatusCode };
}
