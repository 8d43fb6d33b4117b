using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Decisions.SharePoint;
using Dalvoza.Models;
using Microsoft.Identity.Client;
using public_client;

namespace Dalvoza.Services;

public sealed class AdvancedHuntingService : IGraphTokenProvider
{
    // Client used when no custom client ID is configured.
    private const string DefaultClientId = "00000000-0000-0000-0000-000000000000";

    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    public string? TenantId { get; set; }

    /// <summary>Custom Entra client ID. Blank means public client (browser sign-in).</summary>
    public string? CustomClientId { get; set; }
    public AdvancedHuntingEnvironmentInfo Environment { get; set; } = AdvancedHuntingEnvironmentInfo.For(AdvancedHuntingEnvironment.Commercial);

    /// <summary>Which backend the query is sent to.</summary>
    public AdvancedHuntingAuthPath AuthPath { get; set; } = AdvancedHuntingAuthPath.MicrosoftGraph;

    /// <summary>True when the legacy WDATP endpoint is selected. Kept so existing
    /// callers and settings binders do not need to know about the enum.</summary>
    public bool UseLegacyWdatpEndpoint
    {
        // Reads true only for the legacy path. The Graph and direct paths read false.
        get => AuthPath == AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp;
        set
        {
            // Setting true always selects legacy. Setting false moves away only from legacy, to
            // Graph, and leaves any other non-legacy path unchanged.
            if (value) { AuthPath = AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp; return; }
            if (AuthPath == AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp)
                AuthPath = AdvancedHuntingAuthPath.MicrosoftGraph;
        }
    }

    private readonly RequestPacer _pacer = new(30);

    private IPublicClientApplication? _msal;

    private AuthenticationResult? _authResult;

    /// <summary>
    /// The one-minute margin treats a token about to expire as already expired, so a query is not
    /// sent with a token that lapses in flight.
    /// </summary>
    public bool IsAuthenticated => _authResult is not null && _authResult.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(1);
    public string? AuthenticatedUser => _authResult?.Account?.Username;
    /// <summary>Tenant of the current advanced hunting token, used for SharePoint access on that tenant.</summary>
    public string? AuthenticatedTenantId => _authResult?.TenantId;

    // Upper bound on the interactive browser sign-in.
    public static readonly TimeSpan InteractiveSignInTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// מאמת מול Entra באמצעות browser-based interactive flow (public client).
    /// מקבל token שתקף 1 שעה, MSAL מרענן אוטומטית.
    /// </summary>
    /// <returns>Success plus a user-facing error message on failure.</returns>
    public async Task<(bool Success, string Message)> AuthenticateAsync(CancellationToken ct = default)
    {
        // Also chooses the client ID at every sign-in, so a changed CustomClientId takes effect on
        // the next call.
        var effectiveClientId = string.IsNullOrWhiteSpace(CustomClientId) ? DefaultClientId : CustomClientId!;
        // Rebuilds the MSAL client on each call, so tenant, environment and client ID changes are
        // picked up. Later Graph token calls use this instance.
        _msal = PublicClientFactory.Build(effectiveClientId, TenantId, Environment);

        var scopes = Environment.Scopes.ToArray();

        try
        {
            // if cached
            var accounts = await _msal.GetAccountsAsync();
            foreach (var acc in accounts)
            {
                try
                {
                    // Uses the first cached account that succeeds silently. A failure on one
                    // account moves on to the next before falling back to the browser.
                    _authResult = await _msal.AcquireTokenSilent(scopes, acc).ExecuteAsync(ct);
                    return (true, "תואם מטמון MSAL");
                }
                catch { /* fall through */ }
            }

            // The three-minute timeout and the caller's token are linked, so either one cancels
            // the browser sign-in. Both surface as OperationCanceledException.
            using var cts = new CancellationTokenSource(InteractiveSignInTimeout);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, ct);
            var pca = _msal.AcquireTokenInteractive(scopes);
            _authResult = await pca.ExecuteAsync(linked.Token);
            return (true, $"נחתם כ-{_authResult.Account?.Username}");
        }
        catch (OperationCanceledException)
        {
            return (false, "הצנתרה בוטלה או הזמן פג");
        }
        catch (MsalServiceException ex)
        {
            return (false, ConsentMessage(ex, scopes));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private string ConsentMessage(MsalServiceException ex, IReadOnlyList<string> scopes)
    {
        var raw = ex.Message ?? "";
        // Precedence: && binds tighter than ||, so the first group needs both a matching error
        // code and a consent marker, while any of the three AADSTS codes alone also counts as
        // consent-required.
        var consentRequired = (ex.ErrorCode == "consent_required" || ex.ErrorCode == "invalid_grant")
                              && (raw.Contains("AADSTS65001") || raw.Contains("consent"))
                              || raw.Contains("AADSTS65001") || raw.Contains("AADSTS90094") || raw.Contains("AADSTS90008");
        if (!consentRequired)
            return "SharePoint sign-in failed (" + ex.ErrorCode + ").";

        // A custom Entra app registration takes precedence over the default client ID.
        var clientId = string.IsNullOrWhiteSpace(CustomClientId) ? DefaultClientId : CustomClientId!;
        // A tenant-specific authority gives the organization a link that consents in
        // their tenant; with no known tenant it falls back to the work/school-account
        // consent surface.
        var tenant = _authResult?.TenantId ?? (string.IsNullOrWhiteSpace(TenantId) ? "organizations" : TenantId!);
        // Builds an admin consent URL on the environment's authority host. The scopes are
        // space-joined and percent-escaped, as is the localhost redirect. For example, two scopes
        // become one scope parameter separated by %20.
        var link = $"{Environment.AuthorityHost.TrimEnd('/')}/{tenant}/v2.0/adminconsent"
                 + $"?client_id={clientId}&scope={Uri.EscapeDataString(string.Join(" ", scopes))}"
                 + $"&redirect_uri={Uri.EscapeDataString("http://localhost")}";
        return $"Administrator consent is required for {string.Join(", ", scopes)} on client {clientId}. " +
               $"Ask a Global Administrator or Privileged Role Administrator to open this link and accept: {link}";
    }

    public async Task SignOutAsync()
    {
        if (_msal is not null)
        {
            var accounts = await _msal.GetAccountsAsync();
            foreach (var a in accounts)
            {
                // Removes every cached account, not only the signed-in one, before clearing the
                // in-memory result.
                await _msal.RemoveAsync(a);
            }
        }
        // Clearing the result makes IsAuthenticated false even when _msal is null.
        _authResult = null;
    }

    /// <summary>
    /// True when the default client is in effect, or false when a custom Entra
    /// client ID overrides it. Custom setup must consent its own app.
    /// </summary>
    public bool UsesDefaultClientId
        => string.IsNullOrWhiteSpace(CustomClientId);

    /// <summary>Stable Entra account id for acquiring Graph tokens off the same sign-in.</summary>
    public string? AuthenticatedHomeAccountId
        => _authResult?.Account?.HomeAccountId?.Identifier;

    // IGraphTokenProvider: SharePoint decision-store access uses the Advanced Hunting sign-in.
    public string SignedInUsername => AuthenticatedUser ?? "";
    public string SignedInTenantId => AuthenticatedTenantId ?? "";
    public string SignedInHomeAccountId => AuthenticatedHomeAccountId ?? "";
    public bool UsesSharedPublicClient => UsesDefaultClientId;
    public Task<GraphTokenResult> AcquireAsync(GraphTokenRequest request, CancellationToken ct)
        => AcquireGraphTokenAsync(request.Scopes, request.AllowInteractive, ct);

    /// <summary>
    /// Silent-first Microsoft Graph token acquisition for SharePoint access. Uses the same
    /// Entra account as Advanced Hunting and only prompts when <paramref name="allowInteractive"/> is set.
    /// </summary>
    public async Task<GraphTokenResult> AcquireGraphTokenAsync(
        IReadOnlyList<string> scopes,
        bool allowInteractive,
        CancellationToken ct = default)
    {
        // The token must come from the account the operator signed in as. Falling back to
        // “whatever account MSAL has cached” would quietly present a different identity.
        var msal = _msal;
        // Anchors on the account from the last interactive or silent sign-in in this service.
        // Without it, no Graph token is attempted.
        var anchor = _authResult?.Account;
        if (msal is null || anchor?.HomeAccountId is null)
            return new GraphTokenResult { Status = GraphTokenStatus.NeedsSignIn };

        // The account is looked up again by home account ID, because the cache may have dropped it
        // since sign-in. In that case the caller must sign in again.
        var account = await msal.GetAccountAsync(anchor.HomeAccountId.Identifier);
        if (account is null)
            return new GraphTokenResult { Status = GraphTokenStatus.NeedsSignIn };

        AuthenticationResult result;
        try
        {
            result = await msal.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
        }
        catch (MsalUiRequiredException uiEx)
        {
            // Without permission to prompt, both consent and other UI-required causes map to
            // NeedsConsent. Only the message text differs.
            if (!allowInteractive)
            {
                var msg = uiEx.Classification == UiRequiredExceptionClassification.ConsentRequired
                    ? "Consent is required for SharePoint access. Use Test Connection."
                    : "Sign-in is required for SharePoint access (for example Conditional Access). Use Test Connection.";
                return new GraphTokenResult { Status = GraphTokenStatus.NeedsConsent, Message = msg };
            }

            try
            {
                // The login hint and account pin the prompt to the anchored user. The identity
                // check below still guards against the user picking another account.
                var builder = msal.AcquireTokenInteractive(scopes)
                                  .WithAccount(account)
                                  .WithLoginHint(account.Username);
                // Consent is forced only when MSAL classified the failure as consent-required.
                // Other UI-required causes use the default prompt.
                if (uiEx.Classification == UiRequiredExceptionClassification.ConsentRequired)
                    builder = builder.WithPrompt(Prompt.Consent);
                result = await builder.ExecuteAsync(ct);
            }
            catch (MsalClientException cx) when (cx.ErrorCode == "authentication_canceled")
            {
                return new GraphTokenResult { Status = GraphTokenStatus.Cancelled };
            }
            catch (MsalServiceException sx)
            {
                return new GraphTokenResult { Status = GraphTokenStatus.Failed, Message = ConsentMessage(sx, scopes) };
            }
        }
        catch (MsalServiceException sx)
        {
            return new GraphTokenResult { Status = GraphTokenStatus.Failed, Message = ConsentMessage(sx, scopes) };
        }
        catch (MsalClientException cx)
        {
            return new GraphTokenResult { Status = GraphTokenStatus.Failed, Message = "SharePoint token request failed (" + cx.ErrorCode + ")." };
        }

        // The acquired token can belong to a different identity than the one Advanced Hunting
        // is using. Fail closed on a mismatch rather than minting SharePoint access for an
        // account the operator never signed in with.
        if (!string.Equals(result.Account?.HomeAccountId?.Identifier,
                anchor.HomeAccountId.Identifier, StringComparison.Ordinal))
        {
            var other = result.Account?.Username ?? "another account";
            // Do not leave the stray token cached where it could be reused later.
            if (result.Account is not null)
                await msal.RemoveAsync(result.Account);
            return new GraphTokenResult
            {
                Status = GraphTokenStatus.AccountMismatch,
                Message = $"{other} was selected, but Advanced Hunting is signed in as " +
                          $"{anchor.Username}. SharePoint access must use the same account."
            };
        }

        return new GraphTokenResult
        {
            Status = GraphTokenStatus.Success,
            AccessToken = result.AccessToken,
            Username = result.Account?.Username ?? "",
            TenantId = result.TenantId ?? "",
            HomeAccountId = result.Account?.HomeAccountId?.Identifier ?? "",
            ExpiresOn = result.ExpiresOn
        };
    }

    /// <summary>
    /// מריץ query KQL ומחזיר row-level events מהסריקה של WDAC.
    /// </summary>
    public async Task<AdvancedHuntingRunResult> RunQueryAsync(string kql, CancellationToken ct = default)
    {
        if (!IsAuthenticated)
            return new AdvancedHuntingRunResult { Success = false, ErrorMessage = "Not signed in." };

        // The Graph path sends to the Graph endpoint; only the legacy path sends to the legacy URL. Every
        // other value sends to AdvancedHuntingUrl. RunQueryRawAsync repeats this mapping, so the
        // two must change together.
        var url = AuthPath switch
        {
            AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp => Environment.LegacyAdvancedQueriesUrl,
            AdvancedHuntingAuthPath.MicrosoftGraph           => Environment.GraphAdvancedHuntingUrl,
            _ => Environment.AdvancedHuntingUrl
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authResult!.AccessToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Serialises with default options, so the property name stays "Query" as written.
        var body = JsonSerializer.Serialize(new { Query = kql });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            // HttpClient's ten-minute timeout surfaces as TaskCanceledException, the same type as
            // caller cancellation. Both are reported as a timeout.
            using var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                // A throttled response says in Retry-After exactly when the quota window
                // rolls over; RunQueryWithRetryAsync waits for that instead of guessing.
                TimeSpan? retryAfter = null;
                var ra = resp.Headers.RetryAfter;
                if (ra is not null)
                {
                    // A delta is used as is. An absolute date is converted to a delay and ignored
                    // once it has already passed.
                    if (ra.Delta is TimeSpan delta) retryAfter = delta;
                    else if (ra.Date is System.DateTimeOffset date)
                    {
                        var until = date - System.DateTimeOffset.UtcNow;
                        if (until > TimeSpan.Zero) retryAfter = until;
                    }
                }
                return new AdvancedHuntingRunResult
                {
                    Success = false,
                    HttpStatusCode = (int)resp.StatusCode,
                    RetryAfter = retryAfter,
                    ErrorMessage = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}: {Truncate(text, 800)}"
                };
            }

            // Parse errors from malformed JSON throw here and are caught below as a general
            // failure with status 0, which the retry loop treats as transient.
            var events = ParseAdvancedHuntingResponse(text, out var rowCount);

            return new AdvancedHuntingRunResult
            {
                Success = true,
                HttpStatusCode = (int)resp.StatusCode,
                Events = events,
                RawRowCount = rowCount,
                EndpointUsed = url
            };
        }
        catch (TaskCanceledException)
        {
            return new AdvancedHuntingRunResult { Success = false, ErrorMessage = "Query timed out." };
        }
        catch (Exception ex)
        {
            return new AdvancedHuntingRunResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    public sealed class RawQueryResult
    {
        public bool Success { get; init; }
        public int HttpStatusCode { get; init; }
        public string ResponseBody { get; init; } = "";
        /// <summary>
        /// Unlike the other strings here, this one has no default and stays null on success.
        /// </summary>
        public string ErrorMessage { get; init; }
        public string EndpointUsed { get; init; } = "";
    }

    /// <summary>
    /// Raw variant of <see cref="RunQueryAsync"/>. Does NOT translate the response into
    /// <c>AdvancedHuntingEvent</c>; instead returns the raw JSON body.
    /// </summary>
    public async Task<RawQueryResult> RunQueryRawAsync(string kql, CancellationToken ct = default)
    {
        if (!IsAuthenticated)
            return new RawQueryResult { Success = false, ErrorMessage = "Not signed in." };

        var url = AuthPath switch
        {
            AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp => Environment.LegacyAdvancedQueriesUrl,
            AdvancedHuntingAuthPath.MicrosoftGraph           => Environment.GraphAdvancedHuntingUrl,
            _ => Environment.AdvancedHuntingUrl
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authResult!.AccessToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var body = JsonSerializer.Serialize(new { Query = kql });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            using var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                return new RawQueryResult
                {
                    Success = false,
                    HttpStatusCode = (int)resp.StatusCode,
                    ErrorMessage = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}: {Truncate(text, 800)}",
                    ResponseBody = text,
                    EndpointUsed = url
                };
            }

            return new RawQueryResult
            {
                Success = true,
                HttpStatusCode = (int)resp.StatusCode,
                ResponseBody = text,
                EndpointUsed = url
            };
        }
        catch (TaskCanceledException)
        {
            return new RawQueryResult { Success = false, ErrorMessage = "Query timed out.", EndpointUsed = url };
        }
        catch (Exception ex)
        {
            return new RawQueryResult { Success = false, ErrorMessage = ex.Message, EndpointUsed = url };
        }
    }

    // ========================================================================
    //  Adaptive windowing and Retry-After handling
    // ========================================================================

    /// <summary>
    /// Upper bound on a single Retry-After wait, so one shard cannot stall a sweep for long.
    /// </summary>
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Hard floor on how far a window may be cut down. Below this, a "result too large"
    /// failure is reported instead of splitting the window again.
    /// </summary>
    private static readonly TimeSpan MinAdaptiveWindow = TimeSpan.FromMinutes(30);

    /// <summary>
    /// <see cref="RunQueryAsync"/> wrapped in bounded retry for throttling and transient
    /// failures.
    ///
    /// Without it a 429 or a dropped connection simply becomes a failed shard. A nightly
    /// sweep that misses a window then contributes nothing rather than raising an error,
    /// so retrying here, and reporting whether we ever had to, keeps the result honest.
    ///
    /// Schema and HTTP/auth failures (a malformed query, a missing column, a 401) are NOT
    /// retried: they would fail identically on every attempt and only delay the real error
    /// the operator needs to see.
    /// </summary>
    public async Task<(AdvancedHuntingRunResult Result, bool Retried)> RunQueryWithRetryAsync(
        string kql, CancellationToken ct = default, int maxAttempts = 4)
    {
        AdvancedHuntingRunResult last = null;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // This check runs before each attempt. A cancelled token therefore makes no further
            // calls, and with no prior attempt it falls through to the synthetic failure.
            if (ct.IsCancellationRequested) break;

            last = await RunQueryAsync(kql, ct);
            // The second value reports whether more than one attempt was made, even when the
            // result is a success.
            if (last.Success) return (last, attempt > 1);

            // Only transient conditions are retried. 0 = the request never completed
            // (timeout or transport failure).
            var transient = last.HttpStatusCode == 0
                         || last.HttpStatusCode == 429
                         || last.HttpStatusCode == 408
                         || last.HttpStatusCode >= 500;
            if (!transient || attempt == maxAttempts) return (last, attempt > 1);

            // Backoff grows as 1 s, 2 s, 4 s for attempts 1 to 3. For a 429 it becomes 2 s, 4 s, 8
            // s instead. No delay follows the final attempt.
            var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
            if (last.HttpStatusCode == 429)
                delay = TimeSpan.FromSeconds(Math.Max(2, Math.Pow(2, attempt))); // ride out a throttle window

            // A Retry-After hint beats our guess: the service knows exactly when the
            // quota rolls over. It is clamped by MaxRetryAfter so a misconfigured value
            // cannot stall a sweep for hours on one shard.
            if (last.RetryAfter is TimeSpan hinted && hinted > TimeSpan.Zero)
                delay = hinted > MaxRetryAfter ? MaxRetryAfter : hinted;
            try { await Task.Delay(delay, ct); }
            catch (TaskCanceledException) { return (last, attempt > 1); }
        }
        // This line is reached only if the loop exits early, through cancellation or maxAttempts
        // below 1. When no attempt ran, a synthetic failure is returned.
        return (last ?? new AdvancedHuntingRunResult { Success = false, ErrorMessage = "Retry loop exhausted." }, true);
    }

    /// <summary>
    /// Runs one time window, and on a result-size / complexity failure bisects the window
    /// into halves and runs each again, instead of dropping the whole window.
    ///
    /// The two failure modes have opposite fixes. A transport error needs a *retry*;
    /// a genuinely oversized window needs a *smaller window*.
    /// </summary>
    private async Task<AdaptiveWindowOutcome> RunAdaptiveWindowAsync(
        DateTime start, DateTime end, int rowLimit,
        Dictionary<string, AdvancedHuntingEvent> merged,
        string extraFilterBlock, AppControlAggregationLevel level,
        CancellationToken ct)
    {
        var outcome = new AdaptiveWindowOutcome();
        // Waits for the pacer before every attempt sequence, including recursive sub-windows.
        // Retries inside RunQueryWithRetryAsync are not paced and rely on their own delays.
        await _pacer.WaitAsync(ct).ConfigureAwait(false);
        var kql = GetFleetImpactQueryForWindow(start, end, rowLimit, extraFilterBlock, level);
        var (run, retried) = await RunQueryWithRetryAsync(kql, ct);
        outcome.AnyRetry |= retried;
        // Keeps the first endpoint seen, so a later failed run with an empty endpoint cannot
        // overwrite it.
        outcome.EndpointUsed ??= run.EndpointUsed;

        if (run.Success)
        {
            outcome.RawRowsAdded += run.RawRowCount;
            // Only RawRowsAdded counts server rows. The merged dictionary may grow by fewer rows,
            // because rows with the same key collapse.
            foreach (var ev in run.Events) MergeFleetRow(merged, ev, level);
            return outcome;
        }

        // Not a size problem: report it and move on.
        if (!IsResultSizeOrComplexityError(run))
        {
            outcome.Failures.Add($"{start:yyyy-MM-dd HH:mm}→{end:yyyy-MM-dd HH:mm} UTC: {run.ErrorMessage}");
            return outcome;
        }

        var window = end - start;
        // At or below the floor, the window is reported as failed rather than split again. This
        // bounds the recursion depth: a 24 h window reaches the floor after about six halvings.
        if (window <= MinAdaptiveWindow)
        {
            outcome.Failures.Add($"{start:yyyy-MM-dd HH:mm}→{end:yyyy-MM-dd HH:mm} UTC: still too large at the {MinAdaptiveWindow.TotalMinutes:F0} min floor - {run.ErrorMessage}");
            return outcome;
        }

        // Split at the midpoint so the two halves tile the window exactly, with no gap
        // and no double-counted boundary row.
        var mid = start + TimeSpan.FromTicks(window.Ticks / 2);
        // The halves run one after another and share the merged dictionary. Each recursive call
        // goes through the pacer again, so splitting never bursts requests.
        outcome.Merge(await RunAdaptiveWindowAsync(start, mid, rowLimit, merged, extraFilterBlock, level, ct));
        outcome.Merge(await RunAdaptiveWindowAsync(mid, end, rowLimit, merged, extraFilterBlock, level, ct));
        return outcome;
    }

    /// <summary>
    /// True for failures that mean "this window is too much for one query", as
    /// opposed to "this query is broken" or "this call was throttled".
    /// </summary>
    private static bool IsResultSizeOrComplexityError(AdvancedHuntingRunResult r)
    {
        if (r.Success) return false;
        var msg = r.ErrorMessage ?? "";
        // Matching is on message substrings, case-insensitive. Only these phrases trigger
        // bisection, and every other failure is reported without splitting.
        return msg.Contains("allowed result size", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("result size",         StringComparison.OrdinalIgnoreCase)
            || (msg.Contains("exceeded", StringComparison.OrdinalIgnoreCase) && msg.Contains("result", StringComparison.OrdinalIgnoreCase))
            || msg.Contains("query complexity", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("E_QUERY_RESULT_SET_TOO_LARGE", StringComparison.OrdinalIgnoreCase);
    }

    private sealed class AdaptiveWindowOutcome
    {
        public int RawRowsAdded { get; set; }
        public bool AnyRetry { get; set; }
        public string EndpointUsed { get; set; }
        public List<string> Failures { get; } = new();

        /// <summary>
        /// Sums rows, ORs the retry flag, keeps the first endpoint and concatenates failures in
        /// recursion order.
        /// </summary>
        public void Merge(AdaptiveWindowOutcome other)
        {
            RawRowsAdded += other.RawRowsAdded;
            if (other.AnyRetry) AnyRetry = true;
            EndpointUsed ??= other.EndpointUsed;
            Failures.AddRange(other.Failures);
        }
    }

    /// <summary>
    /// Paces outbound queries to a fixed number of calls per minute, so the window loop
    /// does not fire requests back-to-back into the service's rate limit.
    /// </summary>
    private sealed class RequestPacer
    {
        private readonly TimeSpan _minInterval;
        private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);
        private DateTime _lastUtc = DateTime.MinValue;

        public RequestPacer(int requestsPerMinute)
            => _minInterval = TimeSpan.FromSeconds(60.0 / Math.Max(1, requestsPerMinute));

        public async Task WaitAsync(CancellationToken ct)
        {
            // The semaphore serialises waiters, so concurrent callers are spaced by the interval
            // one after another rather than released together.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The first call sees MinValue and waits nothing. Later calls wait only the part
                // of the interval not yet elapsed.
                var due = _lastUtc + _minInterval - DateTime.UtcNow;
                if (due > TimeSpan.Zero)
                    await Task.Delay(due, ct).ConfigureAwait(false);
                // Records the time after the wait, so spacing is measured between releases.
                _lastUtc = DateTime.UtcNow;
            }
            finally { _gate.Release(); }
        }
    }

    /// <summary>
    /// Runs the AppControl Fleet Impact aggregator over a sharded date range and merges the
    /// per-shard results client-side into one in-memory dataset.
    ///
    /// The lookback is split into one sub-query per UTC day (upper bound exclusive). Each day
    /// goes through the pacer and adaptive windowing, so a window that is too large is split
    /// rather than dropped. Results are folded together client-side because the same binary
    /// appears in several daily windows.
    ///
    /// The merged output is capped at <c>rowLimitPerShard</c> rows, sorted by
    /// <c>DeviceCount desc</c>. Every window that did not come back is reported in the
    /// error message rather than silently lost.
    /// </summary>
    public async Task<AdvancedHuntingRunResult> RunFleetImpactShardedAsync(
        int lookbackDays,
        int rowLimitPerShard,
        IProgress<FleetImpactShardProgress> progress = null,
        CancellationToken ct = default,
        string extraFilterBlock = null,
        AppControlAggregationLevel level = AppControlAggregationLevel.Product)
    {
        if (!IsAuthenticated)
            return new AdvancedHuntingRunResult { Success = false, ErrorMessage = "Not signed in." };

        // Lookback is limited to 1 to 30 days, and the row limit to 1 to ShardRowCeiling, before
        // the windows are built.
        lookbackDays = Math.Clamp(lookbackDays, 1, 30);
        rowLimitPerShard = Math.Clamp(rowLimitPerShard, 1, ShardRowCeiling);

        // Snap to the next UTC hour so the boundaries are clean and stable across consecutive sweeps.
        var nowUtc = DateTime.UtcNow;
        // Truncates to the start of the current UTC hour, then adds one, so the end always lies in
        // the future and covers the partial current hour. At 14:37 the end is 15:00; with
        // lookbackDays 3 the start is 15:00 three days earlier.
        var lookbackEndUtc   = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, nowUtc.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
        var lookbackStartUtc = lookbackEndUtc.AddDays(-lookbackDays);

        var shards = new List<(DateTime Start, DateTime End)>();
        // Produces one shard per day, each [cur, next). The last shard is clamped to the end, so
        // the shards tile the lookback with no gap or overlap. Because the end is hour-aligned, 3
        // days gives exactly 3 shards of 24 hours.
        for (var cur = lookbackStartUtc; cur < lookbackEndUtc; cur = cur.AddDays(1))
        {
            var next = cur.AddDays(1);
            if (next > lookbackEndUtc) next = lookbackEndUtc;
            shards.Add((cur, next));
        }

        var merged = new Dictionary<string, AdvancedHuntingEvent>(StringComparer.Ordinal);
        string endpointUsed = null;
        var rawTotal = 0;

        // Every failed window, not just the last one.
        var failed = new List<string>();

        for (var i = 0; i < shards.Count; i++)
        {
            // Cancellation between shards discards rows already merged and reports how many shards
            // completed.
            if (ct.IsCancellationRequested)
                return new AdvancedHuntingRunResult { Success = false, ErrorMessage = $"Cancelled after shard {i} / {shards.Count}." };

            var (start, end) = shards[i];
            var mergedBefore = merged.Count;

            // Each window is always queried at the ceiling, not at rowLimitPerShard. A binary that
            // ranks low in one day but appears across many days must still reach the merge, so the
            // caller's limit is applied only after merging.
            var outcome = await RunAdaptiveWindowAsync(start, end, ShardRowCeiling, merged, extraFilterBlock, level, ct);

            endpointUsed ??= outcome.EndpointUsed;
            rawTotal += outcome.RawRowsAdded;
            foreach (var f in outcome.Failures) failed.Add(f);

            // RowsInShard counts new distinct keys added by this shard. Rows that merged into
            // existing keys do not count.
            progress?.Report(new FleetImpactShardProgress
            {
                ShardIndex = i + 1,
                ShardCount = shards.Count,
                WindowStartUtc = start,
                WindowEndUtc = end,
                RowsInShard = merged.Count - mergedBefore,
                RowsMergedTotal = merged.Count,
                Retried = outcome.AnyRetry,
                Message = outcome.Failures.Count > 0 ? string.Join(" | ", outcome.Failures.Take(2)) : null
            });
        }

        var totalDistinct = merged.Count;
        // Ranks by merged DeviceCount, treating null as zero, and keeps the top rowLimitPerShard.
        // WasTruncated reports whether any keys were dropped.
        var finalRows = merged.Values
            .OrderByDescending(e => e.DeviceCount ?? 0)
            .Take(rowLimitPerShard)
            .ToList();

        string sweepError = null;
        // Lists at most three failures, then a count of the rest.
        if (failed.Count > 0)
            sweepError = $"{failed.Count} shard(s) failed after retries: " +
                         $"{string.Join(" | ", failed.Take(3))}" +
                         (failed.Count > 3 ? $" (+{failed.Count - 3} more)" : "");

        return new AdvancedHuntingRunResult
        {
            // A partial sweep is still the best data there is, so it is reported rather
            // than discarded.
            Success = merged.Count > 0 || failed.Count < shards.Count,
            HttpStatusCode = 200,
            Events = finalRows,
            RawRowCount = rawTotal,
            DistinctBinariesFound = totalDistinct,
            WasTruncated = totalDistinct > finalRows.Count,
            EndpointUsed = endpointUsed,
            ErrorMessage = sweepError
        };
    }

    /// <summary>
    /// Upper bound for any server-side row cap in the generated queries.
    /// </summary>
    private const int ShardRowCeiling = 100000;

    /// <summary>
    /// Maximum number of device IDs to retain per merged row. Without this, a binary seen on
    /// a very large number of devices would keep an equally large device list per row.
    /// The device count is tracked separately via
    /// <see cref="AdvancedHuntingEvent.DeviceCount"/>; this only caps the
    /// detailed device list used for drill-down.
    /// </summary>
    private const int DeviceIdUnionCap = 5000;

    /// <summary>
    /// Merges a single shard row into the cross-shard dictionary.
    ///
    /// Dedup key is the query's grouping key at <paramref name="level"/> (see
    /// <see cref="BuildAggregation"/>), by default <c>(SHA256, FileName, FolderPath, PublisherName, IssuerName)</c>;
    /// DeviceName and DeviceId are deliberately not part of it.
    ///
    /// Merging strategy when the key already exists:
    ///   • EventCount:    SUM across shards.
    ///   • DeviceIds:     UNION, capped at <c>DeviceIdUnionCap</c>.
    ///   • DeviceCount:   the size of the union while it is below the cap, otherwise the
    ///                    larger of the two reported counts.
    ///   • Timestamp:     keep the latest one.
    ///   • Hashes/Policy: keep the first non-empty value.
    /// </summary>
    private static void MergeFleetRow(
        Dictionary<string, AdvancedHuntingEvent> merged,
        AdvancedHuntingEvent ev,
        AppControlAggregationLevel level)
    {
        const string sep = "|";
        // Columns outside the grouping key carry any() values that differ between shards, so
        // they stay out of the key.
        var key = level switch
        {
            AppControlAggregationLevel.Publisher => string.Join(sep, ev.PublisherName ?? "", ev.IssuerName ?? ""),
            AppControlAggregationLevel.Product => string.Join(sep, ev.PublisherName ?? "", ev.IssuerName ?? "", ev.ProductName ?? ""),
            AppControlAggregationLevel.FileIdentity => string.Join(sep, ev.PublisherName ?? "", ev.IssuerName ?? "",
                string.IsNullOrEmpty(ev.OriginalFileName) ? ev.FileName ?? "" : ev.OriginalFileName),
            AppControlAggregationLevel.FileAndPath => string.Join(sep, ev.PublisherName ?? "", ev.IssuerName ?? "", ev.FileName ?? "", ev.FolderPath ?? ""),
            _ => string.Join(sep,
                ev.SHA256 ?? "",
                ev.FileName ?? "",
                ev.FolderPath ?? "",
                ev.PublisherName ?? "",
                ev.IssuerName ?? ""),
        };

        // The key omits DeviceId and DeviceName, so rows for the same file identity from different
        // shards collapse into one entry. Null fields become empty strings, so a null value and an
        // empty string share a key.
        if (!merged.TryGetValue(key, out var existing))
        {
            // Trims oversized lists on first insert, so the union cap invariant holds for every
            // stored row before any merge.
            if (ev.DeviceIds.Count > DeviceIdUnionCap)
                ev.DeviceIds = ev.DeviceIds.Take(DeviceIdUnionCap).ToList();
            // The first row for a key is stored by reference. Later merges mutate this same event
            // object.
            merged[key] = ev;
            return;
        }

        // Null counts are treated as zero, so the sum stays defined when either side lacks an
        // EventCount.
        existing.EventCount = (existing.EventCount ?? 0) + (ev.EventCount ?? 0);

        if (ev.DeviceIds.Count > 0)
        {
            foreach (var did in ev.DeviceIds)
            {
                if (existing.DeviceIds.Count >= DeviceIdUnionCap) break;
                // Contains on a List makes each insert linear. Because of the cap, a merge costs
                // at most about 5000 × incoming IDs.
                if (!string.IsNullOrWhiteSpace(did) && !existing.DeviceIds.Contains(did))
                    existing.DeviceIds.Add(did);
            }
        }

        // While the union is below the cap it is an exact distinct set, so its size is the true
        // count. Once the cap is hit, or no IDs were retained, the union undercounts, so the
        // larger server-reported count is used instead. For example, with shards reporting 6000
        // and 7000 devices, the capped union of 5000 yields 7000.
        existing.DeviceCount = existing.DeviceIds.Count > 0 && existing.DeviceIds.Count < DeviceIdUnionCap
            ? existing.DeviceIds.Count
            : Math.Max(existing.DeviceCount ?? 0, ev.DeviceCount ?? 0);

        // Only a newer, non-null timestamp replaces the stored one, so the row keeps the latest
        // time seen across shards.
        if (ev.Timestamp is { } newTs && (existing.Timestamp is null || newTs > existing.Timestamp))
            existing.Timestamp = newTs;

        // The first shard to supply a non-blank value keeps it. Later shards fill only fields that
        // are still blank, so the result depends on shard order.
        existing.SHA1            = PreferFirstNonEmpty(existing.SHA1,            ev.SHA1);
        existing.IssuerTBSHash   = PreferFirstNonEmpty(existing.IssuerTBSHash,   ev.IssuerTBSHash);
        existing.PublisherTBSHash= PreferFirstNonEmpty(existing.PublisherTBSHash,ev.PublisherTBSHash);
        existing.AuthenticodeHash= PreferFirstNonEmpty(existing.AuthenticodeHash,ev.AuthenticodeHash);
        existing.PolicyId        = PreferFirstNonEmpty(existing.PolicyId,        ev.PolicyId);
        existing.PolicyName      = PreferFirstNonEmpty(existing.PolicyName,      ev.PolicyName);
        existing.OriginalFileName= PreferFirstNonEmpty(existing.OriginalFileName,ev.OriginalFileName);
        existing.ProductName     = PreferFirstNonEmpty(existing.ProductName,     ev.ProductName);
        existing.InternalName    = PreferFirstNonEmpty(existing.InternalName,    ev.InternalName);
        existing.FileDescription = PreferFirstNonEmpty(existing.FileDescription, ev.FileDescription);
        existing.FileVersion     = PreferFirstNonEmpty(existing.FileVersion,     ev.FileVersion);
        existing.HostProductName    = PreferFirstNonEmpty(existing.HostProductName,    ev.HostProductName);
        existing.HostProductVersion = PreferFirstNonEmpty(existing.HostProductVersion, ev.HostProductVersion);
        existing.HostCompanyName    = PreferFirstNonEmpty(existing.HostCompanyName,    ev.HostCompanyName);
        existing.HostFileName       = PreferFirstNonEmpty(existing.HostFileName,       ev.HostFileName);
        existing.ActionType      = PreferFirstNonEmpty(existing.ActionType,      ev.ActionType);
    }

    private static string PreferFirstNonEmpty(string a, string b)
        => string.IsNullOrWhiteSpace(a) ? b : a;

    /// <summary>
    /// Builds the default row-level WDAC query, with signer information correlated onto
    /// the decision rows.
    /// </summary>
    /// <param name="lookbackDays">Days of history to query, clamped to 1..30.</param>
    /// <param name="rowLimit">Server-side <c>take</c> cap.</param>
    public static string GetDefaultWdacQuery(int lookbackDays = 30, int rowLimit = 5000)
    {
        // Defender splits WDAC telemetry across two event types that only correlate via ETW:
        // Audited/Blocked rows carry the file identity but no signer fields, while the
        // signer detail arrives separately as AppControlCodeIntegritySigningInformation.
        // Signing rows are summarised to one row per correlation id before the join.
        return $"""
        // WDAC / App Control events - generated by Dalvoza.
        // Based on the canonical query from MicrosoftDocs/WDAC-Toolkit/.../advanced-hunting.md,
        // extended to correlate signer information onto the decision rows.
        //
        // Defender splits this telemetry across two event types linked by EtwActivityId:
        // the Audited/Blocked rows carry the file identity but no signer fields, while the
        // signer detail arrives separately as AppControlCodeIntegritySigningInformation.
        // Returning them unjoined makes every signed binary look unsigned, which pushes the
        // rule recommendation toward a fragile hash rule when a durable publisher rule exists.
        //
        // The signing rows are summarised before the join so the fan-out happens server side
        // and does not consume the result-row budget.
        let Lookback = {Math.Clamp(lookbackDays, 1, 30)}d;
        let SignerInfo = DeviceEvents
            | where Timestamp > ago(Lookback)
            | where ActionType == 'AppControlCodeIntegritySigningInformation'
            | extend CorrelationId = tostring(parse_json(AdditionalFields).EtwActivityId)
            | where isnotempty(CorrelationId)
            | extend
                SignerPublisherName = tostring(parse_json(AdditionalFields).PublisherName),
                SignerPublisherTBSHash = tostring(parse_json(AdditionalFields).PublisherTBSHash),
                SignerIssuerName = tostring(parse_json(AdditionalFields).IssuerName),
                SignerIssuerTBSHash = tostring(parse_json(AdditionalFields).IssuerTBSHash)
            | where isnotempty(SignerIssuerTBSHash) or isnotempty(SignerPublisherName)
            // A file can be signed by more than one chain. Every distinct signer is kept and
            // packed into one row per correlation id, so the caller can offer the choice rather
            // than the query silently picking a certificate on the operator's behalf.
            | summarize Signers = make_set(pack(
                'PublisherName', SignerPublisherName,
                'PublisherTBSHash', SignerPublisherTBSHash,
                'IssuerName', SignerIssuerName,
                'IssuerTBSHash', SignerIssuerTBSHash), 8)
                by CorrelationId;
        // Second source of signer detail. A SigningInformation event is only emitted when a
        // file is first seen, so a long-known binary blocked today may have no signing row
        // inside the retention window at all - and would read as unsigned however well signed
        // it is. DeviceFileCertificateInfo describes the file rather than a launch, so it
        // fills those gaps without needing the machine to be reachable or even powered on.
        //
        // Keyed on SHA1, which is what that table uses. Rows carrying no SHA1 cannot be
        // matched, which is a real limit rather than something to paper over.
        let CertInfo = DeviceFileCertificateInfo
            | where Timestamp > ago(Lookback)
            | where isnotempty(SHA1) and IsSigned
            | summarize arg_max(Timestamp, Signer, Issuer, CertificateCountersignatureTime) by SHA1
            | project CertSHA1 = SHA1, CertSigner = Signer, CertIssuer = Issuer;
        DeviceEvents
        | where Timestamp > ago(Lookback)
        | where ActionType == 'AppControlCodeIntegrityDriverRevoked'
            or ActionType == 'AppControlCodeIntegrityPolicyAudited'
            or ActionType == 'AppControlCodeIntegrityPolicyBlocked'
            or ActionType == 'AppControlCIScriptAudited'
            or ActionType == 'AppControlCIScriptBlocked'
        // Correlation Fields
        | extend EtwCorrelationId = tostring(parse_json(AdditionalFields).EtwActivityId)
        // SigningInfo Fields - present on some decision rows, blank on most.
        | extend IssuerName = tostring(parse_json(AdditionalFields).IssuerName)
        | extend IssuerTBSHash = tostring(parse_json(AdditionalFields).IssuerTBSHash)
        | extend PublisherName = tostring(parse_json(AdditionalFields).PublisherName)
        | extend PublisherTBSHash = tostring(parse_json(AdditionalFields).PublisherTBSHash)
        // Audit/Block Fields
        | extend AuthenticodeHash = tostring(parse_json(AdditionalFields).AuthenticodeHash)
        | extend PolicyId = tostring(parse_json(AdditionalFields).PolicyID)
        | extend PolicyName = tostring(parse_json(AdditionalFields).PolicyName)
        // PE Header Fields
        | extend OriginalFileName = tostring(parse_json(AdditionalFields).OriginalFileName)
        | extend ProductName = tostring(parse_json(AdditionalFields).ProductName)
        | extend InternalName = tostring(parse_json(AdditionalFields).InternalName)
        | extend FileDescription = tostring(parse_json(AdditionalFields).FileDescription)
        | extend FileVersion = tostring(parse_json(AdditionalFields).FileVersion)
        // Host application: the process that loaded the file. For DLLs and scripts this names the
        // application the file belongs to (its own ProductName is usually just the component name).
        | extend HostProductName = InitiatingProcessVersionInfoProductName, HostProductVersion = InitiatingProcessVersionInfoProductVersion,
            HostCompanyName = InitiatingProcessVersionInfoCompanyName, HostFileName = InitiatingProcessFileName
        // Attach the correlated signer set. leftouter so a decision with no matching signing
        // event still returns - a genuinely unsigned file and a file whose signing event fell
        // outside the window are both real, and dropping either would hide blocks entirely.
        | join kind=leftouter SignerInfo on $left.EtwCorrelationId == $right.CorrelationId
        // Promote the first correlated signer into the primary fields when the decision row
        // carried none of its own, so existing consumers see a signed file as signed.
        | extend PrimarySigner = iff(array_length(Signers) > 0, Signers[0], dynamic(null))
        | extend
            IssuerName = iff(isempty(IssuerName), tostring(PrimarySigner.IssuerName), IssuerName),
            IssuerTBSHash = iff(isempty(IssuerTBSHash), tostring(PrimarySigner.IssuerTBSHash), IssuerTBSHash),
            PublisherName = iff(isempty(PublisherName), tostring(PrimarySigner.PublisherName), PublisherName),
            PublisherTBSHash = iff(isempty(PublisherTBSHash), tostring(PrimarySigner.PublisherTBSHash), PublisherTBSHash)
        // Certificate data is consulted last and only fills what is still blank, so an observed
        // signer always wins. The two sources can legitimately disagree - the table describes the
        // file, the event describes a particular launch - and the launch is the better evidence.
        | join kind=leftouter CertInfo on $left.SHA1 == $right.CertSHA1
        | extend
            CertPublisherName = iff(isempty(PublisherName), CertSigner, ''),
            CertIssuerName = iff(isempty(IssuerName), CertIssuer, '')
        | project
            Timestamp,
            DeviceId,
            DeviceName,
            ActionType,
            FileName,
            FolderPath,
            SHA1,
            SHA256,
            IssuerName,
            IssuerTBSHash,
            PublisherName,
            PublisherTBSHash,
            AuthenticodeHash,
            PolicyId,
            PolicyName,
            OriginalFileName,
            ProductName,
            InternalName,
            FileDescription,
            FileVersion,
            HostProductName,
            HostProductVersion,
            HostCompanyName,
            HostFileName,
            EtwCorrelationId,
            Signers,
            CertPublisherName,
            CertIssuerName
        | take {Math.Clamp(rowLimit, 1, ShardRowCeiling)}
        """;
    }

    /// <summary>
    /// Server-side KQL that groups WDAC events across devices at the given aggregation
    /// level, so each row is one thing a rule would be written for rather than one raw event.
    ///
    /// DeviceName and DeviceId are left blank on the output rows; DeviceCount carries the
    /// number of distinct devices and DeviceIds a capped list of them. Rows are returned
    /// as the top <paramref name="rowLimit"/> by DeviceCount.
    /// </summary>
    public static string GetFleetImpactQuery(int lookbackDays = 30, int rowLimit = 5000, AppControlAggregationLevel level = AppControlAggregationLevel.Product)
    {
        return BuildFleetImpactQuery(
            $"| where Timestamp > ago({Math.Clamp(lookbackDays, 1, 30)}d)",
            rowLimit,
            extraFilterBlock: null,
            level: level);
    }

    /// <summary>
    /// Fleet Impact for an explicit UTC window [startUtc .. endUtc) - used for sharded
    /// sweeps. Same query shape as <see cref="GetFleetImpactQuery"/> but bounded on both
    /// ends so adjacent shards never overlap.
    /// </summary>
    /// <param name="extraFilterBlock">
    /// Optional extra KQL clauses, inserted before the summarize on their own lines.
    /// </param>
    public static string GetFleetImpactQueryForWindow(
        DateTime startUtc, DateTime endUtc, int rowLimit = 5000, string extraFilterBlock = null,
        AppControlAggregationLevel level = AppControlAggregationLevel.Product)
    {
        // ToUniversalTime treats Unspecified kinds as local time, so callers should pass UTC kinds
        // to get the intended bounds.
        var startStr = startUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
        var endStr   = endUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
        return BuildFleetImpactQuery(
            $"| where Timestamp >= datetime({startStr}) and Timestamp < datetime({endStr})",
            rowLimit, extraFilterBlock, level);
    }

    /// <summary>
    /// The aggregation key per level:
    /// • Publisher      - one row per (publisher, issuer)
    /// • Product        - one row per (publisher, issuer, product name)
    /// • FileIdentity   - one row per (publisher, issuer, original filename)
    /// • FileAndPath    - one row per (publisher, issuer, filename, folder with the user profile normalised)
    /// • otherwise      - one row per (SHA256, filename, folder, publisher, issuer)
    /// </summary>
    private static (string distExtract, string summarizeKey, string firstSeenBlock) BuildAggregation(AppControlAggregationLevel level)
    {
        switch (level)
        {
            case AppControlAggregationLevel.Publisher:
                return (
                    distExtract: "",
                    summarizeKey: "PublisherName, IssuerName",
                    firstSeenBlock: "    FileName         = AnyFileName,\n    FolderPath       = AnyFolderPath,\n    SHA256           = AnySHA256,"
                );
            case AppControlAggregationLevel.Product:
                return (
                    distExtract: "| extend ProductNameKey = ProductName\n",
                    summarizeKey: "PublisherName, IssuerName, ProductNameKey",
                    firstSeenBlock: "    FileName         = AnyFileName,\n    FolderPath       = AnyFolderPath,\n    SHA256           = AnySHA256,"
                );
            case AppControlAggregationLevel.FileIdentity:
                return (
                    distExtract: "| extend FileKey = iff(isempty(OriginalFileName), FileName, OriginalFileName)\n",
                    summarizeKey: "PublisherName, IssuerName, FileKey",
                    firstSeenBlock: "    FileName         = AnyFileName,\n    FolderPath       = AnyFolderPath,\n    SHA256           = AnySHA256,"
                );
            case AppControlAggregationLevel.FileAndPath:
                // Normalise the user-profile segment so the same install under different
                // accounts collapses to one row.
                return (
                    distExtract: "| extend FolderPath = replace_regex(FolderPath, @'(?i)\\\\Users\\\\[^\\\\]+\\\\', @'\\\\Users\\\\*\\\\')\n",
                    summarizeKey: "PublisherName, IssuerName, FileName, FolderPath",
                    firstSeenBlock: "    FileName,\n    FolderPath,\n    SHA256           = AnySHA256,"
                );
            default:
                return (
                    distExtract: "",
                    summarizeKey: "SHA256, FileName, FolderPath, PublisherName, IssuerName",
                    firstSeenBlock: "    FileName,\n    FolderPath,\n    SHA256,"
                );
        }
    }

    private static string BuildFleetImpactQuery(string whereClause, int rowLimit, string extraFilterBlock, AppControlAggregationLevel level = AppControlAggregationLevel.Product)
    {
        // Each clause occupies its own line so a multi-clause payload
        // can never dangle against another filter's tail and silently break the query.
        var extra = string.IsNullOrWhiteSpace(extraFilterBlock) ? "" : extraFilterBlock.TrimEnd() + System.Environment.NewLine;
        var (distExtract, summarizeKey, firstSeenBlock) = BuildAggregation(level);
        var keyed = summarizeKey;

        // Columns that are not part of the grouping key are carried through with any().
        string AnyIfNotKeyed(string col) => keyed.Contains(col, StringComparison.Ordinal)
            ? "" : $"    Any{col} = any({col}),\n";
        var guardedAnys = AnyIfNotKeyed("FileName") + AnyIfNotKeyed("FolderPath") + AnyIfNotKeyed("SHA256");
        // The correlation column reuses SHA256 when it is grouped, otherwise AnySHA256, which
        // exists only when SHA256 is not keyed.
        var correlationProjection = keyed.Contains("SHA256", StringComparison.Ordinal)
            ? "SHA256" : "AnySHA256";

        return $@"// WDAC Fleet Impact - generated by Dalvoza.
// Aggregates every AppControl event across the tenant at the '{level}' level so
// each row = 'one thing you would write a rule for', not one raw event.
//
// Signer detail arrives on separate AppControlCodeIntegritySigningInformation events
// correlated by EtwActivityId. Those rows carry a publisher but no file identity, so
// leaving them in the main stream would both split one application across two groups
// and leave the decision rows looking unsigned. They are summarised and joined on
// instead.
let SignerInfo = DeviceEvents
{whereClause}
| where ActionType == 'AppControlCodeIntegritySigningInformation'
| extend CorrelationId = tostring(parse_json(AdditionalFields).EtwActivityId)
| where isnotempty(CorrelationId)
| extend
    SignerPublisherName = tostring(parse_json(AdditionalFields).PublisherName),
    SignerPublisherTBSHash = tostring(parse_json(AdditionalFields).PublisherTBSHash),
    SignerIssuerName = tostring(parse_json(AdditionalFields).IssuerName),
    SignerIssuerTBSHash = tostring(parse_json(AdditionalFields).IssuerTBSHash)
| where isnotempty(SignerIssuerTBSHash) or isnotempty(SignerPublisherName)
| summarize
    CorrPublisherName = any(SignerPublisherName),
    CorrPublisherTBSHash = any(SignerPublisherTBSHash),
    CorrIssuerName = any(SignerIssuerName),
    CorrIssuerTBSHash = any(SignerIssuerTBSHash)
    by CorrelationId;
DeviceEvents
{whereClause}
| where ActionType == 'AppControlCodeIntegrityDriverRevoked'
    or ActionType == 'AppControlCodeIntegrityPolicyAudited'
    or ActionType == 'AppControlCodeIntegrityPolicyBlocked'
    or ActionType == 'AppControlCIScriptAudited'
    or ActionType == 'AppControlCIScriptBlocked'
// Correlation Fields
| extend EtwCorrelationId = tostring(parse_json(AdditionalFields).EtwActivityId)
// SigningInfo Fields - present on some decision rows, blank on most.
| extend IssuerName = tostring(parse_json(AdditionalFields).IssuerName)
| extend IssuerTBSHash = tostring(parse_json(AdditionalFields).IssuerTBSHash)
| extend PublisherName = tostring(parse_json(AdditionalFields).PublisherName)
| extend PublisherTBSHash = tostring(parse_json(AdditionalFields).PublisherTBSHash)
// Attach correlated signer detail, then fill only the fields the decision row lacked.
// Done before the summarize so grouping by publisher sees the real publisher rather
// than an empty string.
| join kind=leftouter SignerInfo on $left.EtwCorrelationId == $right.CorrelationId
| extend
    IssuerName = iff(isempty(IssuerName), CorrIssuerName, IssuerName),
    IssuerTBSHash = iff(isempty(IssuerTBSHash), CorrIssuerTBSHash, IssuerTBSHash),
    PublisherName = iff(isempty(PublisherName), CorrPublisherName, PublisherName),
    PublisherTBSHash = iff(isempty(PublisherTBSHash), CorrPublisherTBSHash, PublisherTBSHash)
// Audit/Block Fields
| extend AuthenticodeHash = tostring(parse_json(AdditionalFields).AuthenticodeHash)
| extend PolicyId = tostring(parse_json(AdditionalFields).PolicyID)
| extend PolicyName = tostring(parse_json(AdditionalFields).PolicyName)
// PE Header Fields
| extend OriginalFileName = tostring(parse_json(AdditionalFields).OriginalFileName)
| extend ProductName = tostring(parse_json(AdditionalFields).ProductName)
| extend InternalName = tostring(parse_json(AdditionalFields).InternalName)
| extend FileDescription = tostring(parse_json(AdditionalFields).FileDescription)
| extend FileVersion = tostring(parse_json(AdditionalFields).FileVersion)
// Host application: the process that loaded the file. For DLLs and scripts this names the
// application the file belongs to (its own ProductName is usually just the component name).
| extend HostProductName = InitiatingProcessVersionInfoProductName, HostProductVersion = InitiatingProcessVersionInfoProductVersion,
    HostCompanyName = InitiatingProcessVersionInfoCompanyName, HostFileName = InitiatingProcessFileName
{distExtract}{extra}| summarize
    DeviceCount      = count_distinct(DeviceId),
    EventCount       = count(),
    DeviceIds        = make_set(DeviceId, {DeviceIdUnionCap}),
    LastSeen         = max(Timestamp),
{guardedAnys}    AnyActionType    = any(ActionType),
    AnyPolicyId      = any(PolicyId),
    AnyPolicyName    = any(PolicyName),
    AnySHA1          = any(SHA1),
    AnyIssuerTBSHash = any(IssuerTBSHash),
    AnyPublisherTBSHash = any(PublisherTBSHash),
    AnyAuthenticodeHash = any(AuthenticodeHash),
    AnyOriginalFileName = any(OriginalFileName),
    AnyProductName      = any(ProductName),
    AnyInternalName     = any(InternalName),
    AnyFileDescription  = any(FileDescription),
    AnyFileVersion      = any(FileVersion),
    AnyHostProductName    = any(HostProductName),
    AnyHostProductVersion = any(HostProductVersion),
    AnyHostCompanyName    = any(HostCompanyName),
    AnyHostFileName       = any(HostFileName)
  by {summarizeKey}
| top {Math.Clamp(rowLimit, 1, ShardRowCeiling)} by DeviceCount desc
| project
    Timestamp        = LastSeen,
    DeviceId         = '',
    // Fleet Impact rows are aggregates, not a single device - leave
    // DeviceName blank so it doesn't duplicate the Devices column.
    DeviceName       = '',
    ActionType       = AnyActionType,
{firstSeenBlock}
    SHA1             = AnySHA1,
    IssuerName,
    IssuerTBSHash    = AnyIssuerTBSHash,
    PublisherName,
    PublisherTBSHash = AnyPublisherTBSHash,
    AuthenticodeHash = AnyAuthenticodeHash,
    PolicyId         = AnyPolicyId,
    PolicyName       = AnyPolicyName,
    OriginalFileName = AnyOriginalFileName,
    ProductName      = AnyProductName,
    InternalName     = AnyInternalName,
    FileDescription  = AnyFileDescription,
    FileVersion      = AnyFileVersion,
    HostProductName    = AnyHostProductName,
    HostProductVersion = AnyHostProductVersion,
    HostCompanyName    = AnyHostCompanyName,
    HostFileName       = AnyHostFileName,
    EtwCorrelationId = {correlationProjection},
    DeviceCount,
    EventCount,
    DeviceIds,
    AggregatedSource = true";
    }

    /// <summary>
    /// Parses one Advanced Hunting response body into <see cref="AdvancedHuntingEvent"/>
    /// objects.
    /// </summary>
    /// <param name="json">Raw response body.</param>
    /// <param name="rowCount">Number of result rows read.</param>
    private static List<AdvancedHuntingEvent> ParseAdvancedHuntingResponse(string json, out int rowCount)
    {
        rowCount = 0;
        var events = new List<AdvancedHuntingEvent>();
        // An empty body yields no events and a zero row count rather than a parse error.
        if (string.IsNullOrWhiteSpace(json)) return events;

        using var doc = JsonDocument.Parse(json);
        // Accepts either casing of the results property, because the endpoints differ. A body with
        // neither property yields no rows.
        if (!doc.RootElement.TryGetProperty("Results", out var results) &&
            !doc.RootElement.TryGetProperty("results", out results))
            return events;

        if (results.ValueKind != JsonValueKind.Array) return events;

        foreach (var row in results.EnumerateArray())
        {
            rowCount++;
            events.Add(new AdvancedHuntingEvent
            {
                Timestamp        = TryGetDateTime(row, "Timestamp"),
                DeviceId         = TryGetString(row, "DeviceId"),
                DeviceName       = TryGetString(row, "DeviceName"),
                ActionType       = TryGetString(row, "ActionType"),
                FileName         = TryGetString(row, "FileName"),
                FolderPath       = NormalizeFolderPath(TryGetString(row, "FolderPath")),
                SHA1             = TryGetString(row, "SHA1"),
                SHA256           = TryGetString(row, "SHA256"),
                IssuerName       = PreferFirstNonEmpty(TryGetString(row, "IssuerName"), TryGetString(row, "CertIssuerName")),
                IssuerTBSHash    = TryGetString(row, "IssuerTBSHash"),
                PublisherName    = PreferFirstNonEmpty(TryGetString(row, "PublisherName"), TryGetString(row, "CertPublisherName")),
                PublisherTBSHash = TryGetString(row, "PublisherTBSHash"),
                AuthenticodeHash = TryGetString(row, "AuthenticodeHash"),
                PolicyId         = TryGetString(row, "PolicyId"),
                PolicyName       = TryGetString(row, "PolicyName"),
                OriginalFileName = TryGetString(row, "OriginalFileName"),
                ProductName      = TryGetString(row, "ProductName"),
                InternalName     = TryGetString(row, "InternalName"),
                FileDescription  = TryGetString(row, "FileDescription"),
                FileVersion      = TryGetString(row, "FileVersion"),
                HostProductName    = TryGetString(row, "HostProductName"),
                HostProductVersion = TryGetString(row, "HostProductVersion"),
                HostCompanyName    = TryGetString(row, "HostCompanyName"),
                HostFileName       = TryGetString(row, "HostFileName"),
                EtwCorrelationId = TryGetString(row, "EtwCorrelationId"),
                DeviceCount      = TryGetInt64(row, "DeviceCount"),
                EventCount       = TryGetInt64(row, "EventCount"),
                DeviceIds        = TryGetStringList(row, "DeviceIds"),
                AggregatedSource = TryGetBool(row, "AggregatedSource") ?? false,
                Signers          = TryGetSigners(row),
            });
        }

        return events;
    }

    /// <summary>
    /// Reads the signer chains a row carries.
    ///
    /// Rows written by <see cref="GetDefaultWdacQuery"/> carry <c>Signers</c>, which holds every
    /// distinct chain observed for the file, either as a nested array or as a JSON string.
    /// The row's certificate-table signer, when present, is appended after them.
    /// </summary>
    private static List<AdvancedHuntingSigner> TryGetSigners(JsonElement row)
    {
        var signers = new List<AdvancedHuntingSigner>();
        if (!row.TryGetProperty("Signers", out var el))
            return AppendCertificateSigner(row, signers);
        try
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                // Some providers serialise the packed dynamic array as a JSON string rather than
                // a nested array.
                var raw = el.GetString();
                if (string.IsNullOrWhiteSpace(raw)) return AppendCertificateSigner(row, signers);
                using var doc = JsonDocument.Parse(raw);
                // The string form is parsed into its own document and read before the using scope
                // disposes it.
                AppendSigners(doc.RootElement, signers);
            }
            else
            {
                AppendSigners(el, signers);
            }
        }
        catch (JsonException)
        {
            // A malformed Signers value should not discard the row.
        }
        return AppendCertificateSigner(row, signers);
    }

    /// <summary>
    /// Adds the row's own DeviceFileCertificateInfo signer, alongside - never instead of - the
    /// chains a launch event reported. It lands after the observed chains.
    /// </summary>
    private static List<AdvancedHuntingSigner> AppendCertificateSigner(JsonElement row, List<AdvancedHuntingSigner> signers)
    {
        var publisher = TryGetString(row, "CertPublisherName");
        var issuer = TryGetString(row, "CertIssuerName");
        if (string.IsNullOrWhiteSpace(publisher) && string.IsNullOrWhiteSpace(issuer))
            return signers;
        signers.Add(new AdvancedHuntingSigner
        {
            PublisherName = publisher,
            IssuerName = issuer,
            Source = SignerSource.DeviceFileCertificate
        });
        return signers;
    }

    private static void AppendSigners(JsonElement element, List<AdvancedHuntingSigner> signers)
    {
        if (element.ValueKind != JsonValueKind.Array) return;
        foreach (var s in element.EnumerateArray())
        {
            if (s.ValueKind != JsonValueKind.Object) continue;
            var parsed = new AdvancedHuntingSigner
            {
                PublisherName    = TryGetString(s, "PublisherName"),
                PublisherTBSHash = TryGetString(s, "PublisherTBSHash"),
                IssuerName       = TryGetString(s, "IssuerName"),
                IssuerTBSHash    = TryGetString(s, "IssuerTBSHash")
            };
            // A chain is kept only if it has a publisher name or an issuer TBS hash, which matches
            // the server-side filter on signing rows.
            if (!string.IsNullOrWhiteSpace(parsed.PublisherName)
                || !string.IsNullOrWhiteSpace(parsed.IssuerTBSHash))
                signers.Add(parsed);
        }
    }

    /// <summary>
    /// Strips the <c>\??\</c> or <c>\\?\</c> device-path prefix from folder paths so
    /// grouping and display work off a single canonical form.
    /// </summary>
    internal static string NormalizeFolderPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        var trimmed = path.Trim();
        // UNC forms are checked first, because the generic prefix test would otherwise strip only
        // four characters and leave a leading UNC\. For example, \\?\UNC\srv\share becomes
        // \\srv\share.
        if (trimmed.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + trimmed.Substring(8);
        if (trimmed.StartsWith(@"\??\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + trimmed.Substring(8);
        // Ordinal comparison is enough here, because these four-character prefixes contain no
        // letters.
        if (trimmed.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            trimmed.StartsWith(@"\??\", StringComparison.Ordinal))
            return trimmed.Substring(4);
        return trimmed;
    }

    private static string? TryGetString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var el)) return null;
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Null   => null,
            JsonValueKind.Undefined => null,
            _ => el.ToString()
        };
    }

    private static List<string> TryGetStringList(JsonElement obj, string name)
    {
        var list = new List<string>();
        if (obj.ValueKind != JsonValueKind.Object) return list;
        if (!obj.TryGetProperty(name, out var el)) return list;

        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                var s = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
            }
            return list;
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString();
            if (string.IsNullOrWhiteSpace(raw)) return list;
            try
            {
                using var parsed = JsonDocument.Parse(raw);
                if (parsed.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in parsed.RootElement.EnumerateArray())
                    {
                        var s = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
                        if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
                    }
                }
            }
            catch { /* not JSON - ignore */ }
        }

        return list;
    }

    private static DateTime? TryGetDateTime(JsonElement obj, string name)
    {
        var s = TryGetString(obj, name);
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Parsing uses the current culture and may shift the kind to local time when the string
        // carries an offset.
        return DateTime.TryParse(s, out var dt) ? dt : null;
    }

    private static long? TryGetInt64(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var el)) return null;
        return el.ValueKind switch
        {
            JsonValueKind.Number => el.TryGetInt64(out var v) ? v : null,
            JsonValueKind.String => long.TryParse(el.GetString(), out var v) ? v : null,
            _ => null
        };
    }

    private static bool? TryGetBool(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var el)) return null;
        return el.ValueKind switch
        {
            JsonValueKind.True  => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(el.GetString(), out var v) ? v : null,
            JsonValueKind.Number => el.TryGetInt64(out var n) ? n != 0 : null,
            _ => null
        };
    }

    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= max ? s : s.Substring(0, max) + "…";
    }

    public sealed class FleetImpactShardProgress
    {
        public int ShardIndex { get; init; }
        public int ShardCount { get; init; }
        public DateTime WindowStartUtc { get; init; }
        public DateTime WindowEndUtc { get; init; }
        public int RowsInShard { get; init; }
        public int RowsMergedTotal { get; init; }
        public bool Retried { get; init; }
        public string Message { get; init; }
    }
}
