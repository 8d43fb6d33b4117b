/*
 * Sends requests to Microsoft Graph for the decision store and turns each exchange into a
 * GraphResponse carrying a DecisionStoreStatus. SendAsync resolves a relative path against the
 * profile's Graph base, and SendAbsoluteAsync checks that an absolute address is under that
 * endpoint. Both funnel into SendCoreAsync, which acquires a token, checks its tenant, builds the
 * request and maps the outcome. Transport failures go through MapException and DescribeException,
 * and HTTP replies go through ToResponse and MapStatus. Username and TenantId are overwritten by
 * every successful token acquisition, so on a shared instance they reflect the latest call.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// A bounded Microsoft Graph client. Every request must go to the configured Graph endpoint, every call carries a
/// per-call client correlation ID, and a request is sent again at most once, after the token was rejected.
/// </summary>
public sealed class SharePointGraphClient
{
    private readonly HttpClient _http;
    private readonly IGraphTokenProvider _tokens;
    /// <summary>
    /// Compared in MapToken with the token's tenant GUID formatted with "D", so a match needs
    /// NormalizeTenant to yield that same text.
    /// </summary>
    private readonly string _expectedTenantId;

    /// <param name="expectedTenantId">The tenant the configuration is pinned to; a token for any other tenant is refused.</param>
    public SharePointGraphClient(HttpClient http, IGraphTokenProvider tokens, SharePointCloudProfile profile, SharePointPermissionMode mode, string expectedTenantId)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        PermissionMode = mode;
        _expectedTenantId = DecisionIdentityService.NormalizeTenant(expectedTenantId);
    }

    public SharePointCloudProfile Profile { get; }

    public SharePointPermissionMode PermissionMode { get; }

    /// <summary>
    /// Applies per attempt: each attempt links a fresh timeout to the caller's token, so a call
    /// that retries after a 401 can take up to twice this long.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(100);

    /// <summary>The signed-in account, once a request has acquired a token.</summary>
    public string Username { get; private set; } = "";

    public string TenantId { get; private set; } = "";

    /// <summary>Sends one request to a URL under the configured Graph endpoint.</summary>
    public Task<GraphResponse> SendAsync(
        HttpMethod method,
        string relativeUrl,
        object? jsonBody = null,
        string? ifMatch = null,
        bool allowInteractive = false,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        if (string.IsNullOrWhiteSpace(relativeUrl) || relativeUrl.Contains("://", StringComparison.Ordinal) || relativeUrl.StartsWith("//", StringComparison.Ordinal) || relativeUrl.StartsWith("\\", StringComparison.Ordinal))
        {
            throw new ArgumentException("A Graph-relative URL is required.", nameof(relativeUrl));
        }

        // Leading slashes are trimmed because a rooted relative path such as "/sites" would
        // replace the base URI's path instead of extending it.
        return SendAbsoluteAsync(method, new Uri(Profile.GraphBaseUri, relativeUrl.TrimStart('/')), jsonBody, ifMatch, allowInteractive, ct, headers);
    }

    /// <summary>
    /// Sends one request to an absolute URL. The URL must still be under the configured endpoint, so this cannot
    /// be turned into a token-leaking client by a caller passing an arbitrary address.
    /// </summary>
    public Task<GraphResponse> SendAbsoluteAsync(HttpMethod method, Uri uri, object? jsonBody = null, string? ifMatch = null, bool allowInteractive = false, CancellationToken ct = default, IReadOnlyDictionary<string, string>? headers = null)
    {
        // An out-of-endpoint address yields a Failed response rather than an exception, unlike the
        // argument check in SendAsync.
        if (!Profile.IsGraphUri(uri))
        {
            return Task.FromResult(new GraphResponse { Status = DecisionStoreStatus.Failed, Message = "Refused to send a request outside the configured Microsoft Graph endpoint." });
        }

        return SendCoreAsync(method, uri, jsonBody, ifMatch, allowInteractive, ct, headers);
    }

    private async Task<GraphResponse> SendCoreAsync(HttpMethod method, Uri uri, object? jsonBody, string? ifMatch, bool allowInteractive, CancellationToken ct, IReadOnlyDictionary<string, string>? headers)
    {
        // The operation-level ID: one per call, across the initial request and at most one 401 retry.
        var requestId = Guid.NewGuid().ToString();

        // At most two attempts; the second happens only when the first got a 401.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // A token is requested on each attempt, so a retry after a 401 can receive a different
            // token from the provider.
            var token = await _tokens.AcquireAsync(new GraphTokenRequest
            {
                Scopes = Profile.ScopesFor(PermissionMode),
                AllowInteractive = allowInteractive,
            }, ct).ConfigureAwait(false);

            // A token refusal ends the call at once, with no retry.
            var refusal = MapToken(token);
            if (refusal is not null)
            {
                return refusal;
            }

            // Set before sending, so these reflect the token even when the HTTP call then fails.
            Username = token.Username;
            TenantId = token.TenantId;

            using var request = new HttpRequestMessage(method, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The same ID goes on both attempts, so a retried call correlates as one operation.
            request.Headers.TryAddWithoutValidation("client-request-id", requestId);
            // An empty or null ifMatch sends the request without a concurrency condition.
            if (!string.IsNullOrEmpty(ifMatch))
            {
                request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
            }

            if (headers is not null)
            {
                foreach (var (name, value) in headers)
                {
                    // Caller headers are added after the standard ones; a content header name such
                    // as Content-Type is refused by request.Headers and silently dropped.
                    request.Headers.TryAddWithoutValidation(name, value);
                }
            }

            if (jsonBody is not null)
            {
                // Serialized with default JsonSerializer options, so property names keep their
                // .NET casing unless the body type's attributes say otherwise.
                request.Content = new StringContent(JsonSerializer.Serialize(jsonBody), Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            // Linked so that either the caller's cancellation or the per-attempt timeout cancels
            // the send.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestTimeout);
            try
            {
                // ResponseContentRead buffers the whole body before returning, so the timeout also
                // covers the download and ToResponse reads from memory.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller's own cancellation propagates as an exception; only a cancellation
                // caused by the timeout reaches the next catch.
                throw;
            }
            catch (OperationCanceledException)
            {
                // After a timeout a GET can be treated as offline, but a write may have been
                // applied, so its outcome is Indeterminate.
                return Fail(method == HttpMethod.Get ? DecisionStoreStatus.Offline : DecisionStoreStatus.Indeterminate, "The request to Microsoft Graph timed out.", requestId);
            }
            catch (HttpRequestException ex)
            {
                // No response arrived, so no request was completed: the call is classifiable by idempotency.
                return Fail(MapException(ex, method), DescribeException(ex), requestId);
            }

            // Disposal also runs on the retry path, because continue leaves the using block.
            using (response)
            {
                // Only the first 401 is retried; a 401 on the second attempt goes to ToResponse
                // and maps to Unauthorized.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    // The token was rejected (for example it expired between acquisition and send): try once more.
                    continue;
                }

                return await ToResponse(response, requestId, ct).ConfigureAwait(false);
            }
        }

        return Fail(DecisionStoreStatus.Unauthorized, "Microsoft Graph rejected the sign-in. Sign in again.", requestId);
    }

    /// <summary>
    /// Returns null to let the request proceed; any non-null result is returned to the caller as
    /// the call's outcome.
    /// </summary>
    private GraphResponse? MapToken(GraphTokenResult token)
    {
        if (token.IsSuccess)
        {
            // A cached token from another tenant must never satisfy a request.
            if (!Guid.TryParse(token.TenantId, out var tenant) || tenant.ToString("D") != _expectedTenantId)
            {
                return new GraphResponse
                {
                    Status = DecisionStoreStatus.Forbidden,
                    ErrorCode = "TenantMismatch",
                    Message = $"The Microsoft Graph sign-in is for tenant {token.TenantId}, but the decision list is configured for tenant {_expectedTenantId}. Synchronisation is blocked.",
                };
            }

            return null;
        }

        // For the provider statuses that carry a message, the provider's message is kept and the
        // fixed text is only a fallback when that message is empty.
        return token.Status switch
        {
            GraphTokenStatus.Cancelled => new GraphResponse { Status = DecisionStoreStatus.Cancelled, ErrorCode = "Cancelled", Message = "Sign-in was cancelled." },
            GraphTokenStatus.AccountMismatch => new GraphResponse
            {
                Status = DecisionStoreStatus.Forbidden,
                ErrorCode = "WrongAccount",
                Message = token.Message.Length > 0 ? token.Message : "A different account was selected than the one signed in to Advanced Hunting.",
            },
            GraphTokenStatus.NeedsSignIn => new GraphResponse
            {
                Status = DecisionStoreStatus.Unauthorized,
                ErrorCode = "NotSignedIn",
                Message = "Sign in to Advanced Hunting first.",
            },
            GraphTokenStatus.NeedsConsent => new GraphResponse
            {
                Status = DecisionStoreStatus.Unauthorized,
                ErrorCode = "InteractionRequired",
                Message = token.Message.Length > 0 ? token.Message : "SharePoint access needs you to sign in or consent. Use Test Connection.",
            },
            _ => new GraphResponse { Status = DecisionStoreStatus.Failed, ErrorCode = "TokenFailed", Message = token.Message.Length > 0 ? token.Message : "Could not obtain a Microsoft Graph token." },
        };
    }

    private static async Task<GraphResponse> ToResponse(HttpResponseMessage resp, string requestId, CancellationToken ct)
    {
        var code = (int)resp.StatusCode;
        // Uses the caller's token, not the timeout one; the body is already buffered, so this read
        // is from memory.
        var text = resp.Content is null ? "" : await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        JsonElement? body = null;
        if (!string.IsNullOrWhiteSpace(text))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                // Clone detaches the element from the JsonDocument, which is disposed when this
                // block ends.
                body = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // A non-JSON body, such as an HTML error page, leaves Body null; the status still
                // comes from the HTTP code.
                body = null;
            }
        }

        // Graph puts the concurrency token in the JSON payload, not only in the ETag header.
        var etag = resp.Headers.ETag?.ToString() ?? "";
        // The ETag header wins; the payload's "@odata.etag" is used only when the header is absent
        // or empty.
        if (etag.Length == 0 && body is { ValueKind: JsonValueKind.Object } payload && payload.TryGetProperty("@odata.etag", out var tag) && tag.ValueKind == JsonValueKind.String)
        {
            etag = tag.GetString() ?? "";
        }

        var status = MapStatus(code);
        var errorCode = "";
        var message = "";
        // Error code and message are extracted only for non-success statuses; a success leaves
        // both empty.
        if (status is not DecisionStoreStatus.Success)
        {
            if (body is { } error && error.ValueKind == JsonValueKind.Object && error.TryGetProperty("error", out var issue) && issue.ValueKind == JsonValueKind.Object)
            {
                errorCode = issue.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                message = issue.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";

                // Graph messages can echo request fields, so only a bounded part is kept.
                if (message.Length > 300)
                {
                    message = message[..300];
                }
            }

            // For example, 404 with code "itemNotFound" and message "Item not found" gives
            // "Microsoft Graph returned 404 (itemNotFound). Item not found"; with no error body it
            // gives "Microsoft Graph returned 404.", since Trim drops the trailing space.
            message = $"Microsoft Graph returned {code}{(errorCode.Length > 0 ? " (" + errorCode + ")" : "")}. {message}".Trim();
        }

        return new GraphResponse
        {
            Status = status,
            HttpStatus = code,
            Body = body,
            ETag = etag,
            RetryAfter = RetryAfter(resp),
            ErrorCode = errorCode,
            Message = message,
            ClientRequestId = requestId,
        };
    }

    /// <summary>
    /// For example 409 and 412 both map to PreconditionFailed, while 400, 501 and any 3xx fall to
    /// Failed.
    /// </summary>
    public static DecisionStoreStatus MapStatus(int code) => code switch
    {
        >= 200 and < 300 => DecisionStoreStatus.Success,
        401 => DecisionStoreStatus.Unauthorized,
        403 => DecisionStoreStatus.Forbidden,
        404 => DecisionStoreStatus.NotFound,
        409 or 412 => DecisionStoreStatus.PreconditionFailed,
        429 => DecisionStoreStatus.Throttled,
        500 or 502 or 503 or 504 => DecisionStoreStatus.Transient,
        _ => DecisionStoreStatus.Failed,
    };

    /// <summary>
    /// Handles both Retry-After forms: a delay in seconds or an HTTP date; a date already in the
    /// past clamps to zero, and an absent header gives null.
    /// </summary>
    public static TimeSpan? RetryAfter(HttpResponseMessage resp)
    {
        var header = resp.Headers.RetryAfter;
        if (header is null)
        {
            return null;
        }

        if (header.Delta is { } delta)
        {
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }

        if (header.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        }

        return null;
    }

    /// <summary>
    /// Name-resolution and connection errors mean nothing reached Graph, so they are Offline; an
    /// unclassified error on a write may have reached the server and becomes Indeterminate.
    /// </summary>
    private static DecisionStoreStatus MapException(HttpRequestException ex, HttpMethod method)
    {
        // A certificate or trust failure is a configuration problem, not an outage: retrying changes nothing.
        if (FindInner<AuthenticationException>(ex) is not null)
        {
            return DecisionStoreStatus.Failed;
        }

        return ex.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError => DecisionStoreStatus.Offline,
            HttpRequestError.SecureConnectionError or HttpRequestError.ProxyTunnelError => DecisionStoreStatus.Failed,
            _ => method == HttpMethod.Get ? DecisionStoreStatus.Offline : DecisionStoreStatus.Indeterminate,
        };
    }

    private static string DescribeException(HttpRequestException ex)
    {
        if (FindInner<AuthenticationException>(ex) is not null || ex.HttpRequestError == HttpRequestError.SecureConnectionError)
        {
            return "A secure (TLS) connection to Microsoft Graph could not be established. Check TLS inspection or proxy certificates.";
        }

        return ex.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError => "Microsoft Graph is unreachable. Check the network connection.",
            HttpRequestError.ProxyTunnelError => "The proxy refused the connection to Microsoft Graph.",
            _ => "The connection to Microsoft Graph failed.",
        };
    }

    /// <summary>
    /// Walks from the exception itself down its InnerException chain and returns the outermost
    /// match.
    /// </summary>
    private static T? FindInner<T>(Exception ex) where T : Exception
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>A result produced without a Graph response; carries the call's correlation ID.</summary>
    private static GraphResponse Fail(DecisionStoreStatus status, string message, string requestId) =>
        new() { Status = status, Message = message, ClientRequestId = requestId };

    /// <summary>Escapes a literal embedded in an OData filter.</summary>
    internal static string ODataString(string value) => value.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// Yields "" when the element is null or not an object, or when the property is missing or not
    /// a string; for example a numeric property gives "".
    /// </summary>
    internal static string Str(JsonElement? e, string name) =>
        e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Formats interpolated values with the invariant culture, so 1.5 stays "1.5" in a URL or
    /// filter instead of "1,5" under a comma-decimal culture.
    /// </summary>
    internal static string Invariant(FormattableString f) => f.ToString(CultureInfo.InvariantCulture);
}
