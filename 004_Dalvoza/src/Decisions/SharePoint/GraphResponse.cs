using System;
using System.Text.Json;

namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// The outcome of one Graph request, mapped to the stable result taxonomy of
/// section 11.8.3. This is the unit the retry policy, the connection test and
/// the condition-toolbox diagnostics reason about.
/// </summary>
public sealed class GraphResponse
{
    /// <summary>
    /// Status carries the mapped taxonomy value; HttpStatus keeps the raw code, for example 409 in
    /// CreateAsync.
    /// </summary>
    public DecisionStoreStatus Status { get; init; }
    public int HttpStatus { get; init; }
    public JsonElement? Body { get; init; }
    public string ETag { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>
    /// Null when the server gave no retry hint; passed unchanged into a failed store result.
    /// </summary>
    public System.TimeSpan? RetryAfter { get; init; }
    public string ClientRequestId { get; init; } = "";

    /// <summary>
    /// Success is decided by the mapped Status only, not by the HTTP code.
    /// </summary>
    public bool IsSuccess => Status == DecisionStoreStatus.Success;
}
