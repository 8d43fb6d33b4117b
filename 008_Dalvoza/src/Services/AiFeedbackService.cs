/*
 * Sends chat prompts to an Azure OpenAI deployment and returns the model's reply, either as one
 * string or as a stream of text pieces. Non-streaming calls go through CompleteAsync, which hands
 * them to a lazily built AzureOpenAiChatProvider configured with this service's endpoint,
 * deployment, credentials and HttpClient. Streaming builds its own HTTP request, adds credentials
 * through ApplyAuth and parses the server-sent event lines as they arrive. Credentials are either
 * a bearer token or an api-key header, fixed at construction. BuildPrompt turns SecurityFacts into
 * the plain-text user message that GetAdviceAsync sends.
 */
using Dalvoza.AI;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Dalvoza.Services;

public sealed class AiFeedbackService
{
    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly string _deployment;
    private readonly string _apiKey;
    private readonly string? _bearerToken;
    private IAiChatProvider? _provider;

    /// <summary>
    /// Bearer mode holds only when a non-empty token was stored, so every other case falls back to
    /// the api-key path.
    /// </summary>
    private bool UseBearer => !string.IsNullOrEmpty(_bearerToken);

    /// <summary>
    /// Lazily builds a shared <see cref="AzureOpenAiChatProvider"/> so all existing non-streaming call
    /// sites can delegate to the common provider while keeping the per-call HttpClient/bearer semantics
    /// used by this service.
    /// </summary>
    private IAiChatProvider Provider =>
        _provider ??= new AzureOpenAiChatProvider(_http, new AzureOpenAiOptions
        {
            Endpoint = _endpoint,
            Deployment = _deployment,
            ApiKey = UseBearer ? null : _apiKey,
            BearerTokenAsync = UseBearer ? (_ => Task.FromResult(_bearerToken!)) : null,
        });

    /// <summary>
    /// Turns a failed provider result into an HttpRequestException carrying the provider's error
    /// text, so callers see failures as exceptions. A successful result with null Text comes back
    /// as "(no content)".
    /// </summary>
    private async Task<string> CompleteAsync(IEnumerable<(string Role, string Content)> messages, double temperature, int maxTokens, CancellationToken ct)
    {
        var request = new AiChatRequest(
            messages.Select(m => new AiChatMessage(m.Role, m.Content)).ToArray(),
            Temperature: temperature,
            MaxTokens: maxTokens);
        AiChatResult result = await Provider.CompleteAsync(request, ct);
        if (!result.Succeeded)
            throw new HttpRequestException($"Chat request failed: {result.Error}");
        return result.Text ?? "(no content)";
    }

    /// <summary>
    /// In the api-key constructor the bearer token is always null. When no HttpClient is passed, a
    /// new one is created for this service.
    /// </summary>
    public AiFeedbackService(string endpoint, string deployment, string apiKey, HttpClient? http = null)
    {
        _endpoint = endpoint; _deployment = deployment; _apiKey = apiKey; _bearerToken = null;
        _http = http ?? new HttpClient();
    }
    /// <summary>Bearer-token auth when <paramref name="useBearer"/> is true; otherwise the token is used as API key.</summary>
    public AiFeedbackService(string endpoint, string deployment, string bearerToken, bool useBearer, HttpClient? http = null)
    {
        _endpoint = endpoint; _deployment = deployment;
        // _apiKey stays null and is replaced by the token only in the non-bearer case, so exactly
        // one of the two credentials is set.
        _apiKey = null!; _bearerToken = useBearer ? bearerToken : null;
        if (!useBearer) _apiKey = bearerToken;
        _http = http ?? new HttpClient();
    }

    /// <summary>
    /// Matches the provider's credential choice for the streaming request. If there is neither a
    /// token nor a non-empty key, no auth header is added.
    /// </summary>
    private void ApplyAuth(HttpRequestMessage req)
    {
        if (UseBearer) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
        else if (!string.IsNullOrEmpty(_apiKey)) req.Headers.Add("api-key", _apiKey!);
    }

    public Task<string> GetAdviceAsync(SecurityFacts facts, CancellationToken ct = default)
    {
        // The system prompt fixes the section layout of the reply. The low temperature of 0.2 and
        // the 800-token cap keep the answer short and steady.
        var sys = "You are a concise Windows security configuration analyst. Output sections: SUMMARY, HIGH_RISKS, MEDIUM_RISKS, RECOMMENDATIONS (numbered), VALIDATION_REFERENCES. Be factual; if data missing say 'Unknown'.";
        return CompleteAsync(new[] { ("system", sys), ("user", BuildPrompt(facts)) }, temperature: 0.2, maxTokens: 800, ct);
    }

    /// <summary>
    /// Passes the caller's role and content pairs through unchanged; roles are not checked here.
    /// </summary>
    public Task<string> SendChatAsync(IEnumerable<(string Role, string Content)> messages, double temperature = 0.2, int maxTokens = 800, CancellationToken ct = default)
        => CompleteAsync(messages, temperature, maxTokens, ct);

    /// <summary>Streaming chat completion. Yields content deltas as they arrive.</summary>
    public async IAsyncEnumerable<string> SendChatStreamingAsync(
        IEnumerable<(string Role, string Content)> messages,
        double temperature = 0.2, int maxTokens = 800,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // stream = true makes the service answer with server-sent events. The anonymous property
        // names become JSON keys exactly as written, such as max_tokens.
        var body = new
        {
            messages = messages.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
            temperature, max_tokens = maxTokens, top_p = 0.95, stream = true
        };
        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"{_endpoint.TrimEnd('/')}/openai/deployments/{_deployment}/chat/completions?api-version=2024-02-15-preview");
        ApplyAuth(req);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        // ResponseHeadersRead returns once the headers arrive, so the body can be read line by
        // line instead of being buffered whole.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // On a failed status the whole error body is read and put into the exception with the
            // numeric and named status, and nothing is yielded.
            var txt = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Chat request failed {(int)resp.StatusCode} {resp.StatusCode}: {txt}");
        }

        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        while (!reader.EndOfStream)
        {
            // Cancellation is checked before each line, so a cancelled token stops the loop
            // between events.
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(ct);
            if (line is null) break;
            if (line.Length == 0 || line[0] == ':') continue;            // blank / SSE comment
            // Other SSE fields, such as "event:" or "id:" lines, are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

            // Drops the five-character "data:" prefix and the surrounding spaces, so "data: {...}"
            // becomes "{...}".
            var payload = line[5..].Trim();
            if (payload.Length == 0) continue;
            // The "[DONE]" marker ends the enumeration even if more lines follow.
            if (payload == "[DONE]") break;

            string? delta = null;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                // Chunks with no choices, or an empty choices array, produce nothing.
                if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0) continue;
                var first = choices[0];
                // Only a string delta.content is taken, so chunks that carry just a role or finish
                // data yield nothing.
                if (first.TryGetProperty("delta", out var d) &&
                    d.TryGetProperty("content", out var c) &&
                    c.ValueKind == JsonValueKind.String)
                {
                    delta = c.GetString();
                }
            }
            catch (JsonException)
            {
                // A line that is not valid JSON is dropped, and the stream goes on.
                continue;
            }

            // Empty deltas are not yielded, so consumers only receive non-empty text.
            if (!string.IsNullOrEmpty(delta)) yield return delta!;
        }
    }

    private string BuildPrompt(SecurityFacts f)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DEFENDER STATUS:");
        sb.AppendLine($"  RealTimeProtection: {f.RealTimeProtection}");
        sb.AppendLine($"  CloudProtection: {f.CloudProtection}");
        sb.AppendLine($"  TamperProtection: {f.TamperProtection}");
        // Missing signature ages print as -1: AV null and AS 12 give "AV=-1, AS=12".
        sb.AppendLine($"  SignatureAgeHours: AV={(f.AntivirusSignatureAgeHours ?? -1)}, AS={(f.AntispywareSignatureAgeHours ?? -1)}");
        sb.AppendLine();
        sb.AppendLine("POLICIES (selected):");
        // At most 30 policies are listed. For example, 45 policies give 30 lines followed by the
        // "... (truncated)" marker.
        foreach (var p in f.PolicySummaries.Take(30)) sb.AppendLine($"  {p.Name}={p.Value}");
        if (f.PolicySummaries.Count > 30) sb.AppendLine("  ... (truncated)");
        sb.AppendLine();
        sb.AppendLine("DEVICE CONTROL:");
        sb.AppendLine($"  Groups={f.DeviceControlGroupCount} Rules={f.DeviceControlRuleCount} DefaultEnforcement={f.DeviceControlDefault}");
        sb.AppendLine();
        sb.AppendLine("WDAC:");
        sb.AppendLine($"  Policies={f.WdacPolicyCount} FileRulesTotal={f.WdacFileRuleTotal} SignersTotal={f.WdacSignerTotal}");
        sb.AppendLine();
        sb.AppendLine("FIREWALL:");
        // Profile names are joined with commas, and an empty list gives "ProfilesEnabled=".
        sb.AppendLine($"  ProfilesEnabled={string.Join(',', f.FirewallProfilesEnabled)} RecentDrops={f.FirewallRecentDropCount}");
        sb.AppendLine();
        sb.AppendLine("NOTES:");
        sb.AppendLine("  Provide prioritized remediation. Reference exact setting names when possible.");
        return sb.ToString();
    }
}
