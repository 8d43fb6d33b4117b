using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Dalvoza.AI;

/// <summary>Where and how an Azure OpenAI chat deployment is called.</summary>
public sealed class AzureOpenAiOptions
{
    /// <summary>The resource endpoint, for example https://name.openai.azure.com/.</summary>
    public string Endpoint { get; init; } = string.Empty;

    /// <summary>The chat model deployment name.</summary>
    public string Deployment { get; init; } = string.Empty;

    /// <summary>Sent as the api-key header when no <see cref="BearerTokenAsync"/> is set.</summary>
    public string? ApiKey { get; init; }

    /// <summary>When set, supplies an Entra ID token for each call, sent as a Bearer authorization.</summary>
    public Func<CancellationToken, Task<string>>? BearerTokenAsync { get; init; }

    /// <summary>The REST API version, the same one the streaming path uses.</summary>
    public string ApiVersion { get; init; } = "2024-02-15-preview";
}

/// <summary>
/// Chat completions against an Azure OpenAI deployment over a caller-owned <see cref="HttpClient"/>. Non-success
/// replies and unreadable bodies come back as a failed <see cref="AiChatResult"/>; cancellation still throws.
/// </summary>
public sealed class AzureOpenAiChatProvider : IAiChatProvider
{
    private readonly HttpClient _http;
    private readonly AzureOpenAiOptions _options;

    public AzureOpenAiChatProvider(HttpClient http, AzureOpenAiOptions options)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <inheritdoc />
    public async Task<AiChatResult> CompleteAsync(AiChatRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var body = new
        {
            messages = request.Messages.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
            temperature = request.Temperature,
            max_tokens = request.MaxTokens,
            top_p = 0.95,
        };

        using var message = new HttpRequestMessage(HttpMethod.Post,
            $"{_options.Endpoint.TrimEnd('/')}/openai/deployments/{_options.Deployment}/chat/completions?api-version={_options.ApiVersion}");
        message.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        try
        {
            // A bearer token wins over the key, as in the streaming path; with neither no auth header is sent.
            if (_options.BearerTokenAsync is { } bearer)
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await bearer(cancellationToken).ConfigureAwait(false));
            }
            else if (!string.IsNullOrEmpty(_options.ApiKey))
            {
                message.Headers.Add("api-key", _options.ApiKey);
            }

            using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return AiChatResult.Failure($"{(int)response.StatusCode} {response.StatusCode}: {text}");
            }

            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("choices", out var choices)
                || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            {
                return AiChatResult.Failure("The reply carried no choices.");
            }

            // A choice without message content (for example one stopped by a content filter) is a success with
            // no text; the caller decides what to show.
            var first = choices[0];
            string? content = first.TryGetProperty("message", out var m)
                && m.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString()
                : null;
            return AiChatResult.Success(content);
        }
        catch (HttpRequestException ex)
        {
            return AiChatResult.Failure(ex.Message);
        }
        catch (JsonException ex)
        {
            return AiChatResult.Failure("The reply was not valid JSON: " + ex.Message);
        }
    }
}
