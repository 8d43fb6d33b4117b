using System.Net;
using System.Text;
using System.Text.Json;
using Dalvoza.AI;

namespace Dalvoza.Tests.Libraries;

public class AzureOpenAiChatProviderTests
{
    private sealed class Handler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public string? RequestBody { get; private set; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            RequestBody = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    private static readonly AiChatRequest Chat = new([new AiChatMessage("system", "be brief"), new AiChatMessage("user", "hi")], Temperature: 0.2, MaxTokens: 50);

    [Fact]
    public async Task Sends_the_chat_to_the_deployment_and_reads_the_reply()
    {
        var handler = new Handler(HttpStatusCode.OK, "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"Hello.\"}}]}");
        var provider = new AzureOpenAiChatProvider(new HttpClient(handler), new AzureOpenAiOptions { Endpoint = "https://res.test/", Deployment = "gpt", ApiKey = "k1" });

        var result = await provider.CompleteAsync(Chat, default);

        Assert.Equal(new AiChatResult(true, "Hello.", null), result);
        Assert.Equal("https://res.test/openai/deployments/gpt/chat/completions?api-version=2024-02-15-preview", handler.Request!.RequestUri!.ToString());
        Assert.Equal("k1", handler.Request.Headers.GetValues("api-key").Single());
        using var body = JsonDocument.Parse(handler.RequestBody!);
        Assert.Equal("user", body.RootElement.GetProperty("messages")[1].GetProperty("role").GetString());
        Assert.Equal(50, body.RootElement.GetProperty("max_tokens").GetInt32());
    }

    [Fact]
    public async Task A_bearer_token_is_sent_instead_of_the_key()
    {
        var handler = new Handler(HttpStatusCode.OK, "{\"choices\":[{\"message\":{\"content\":\"x\"}}]}");
        await new AzureOpenAiChatProvider(new HttpClient(handler), new AzureOpenAiOptions
        {
            Endpoint = "https://res.test", Deployment = "gpt", ApiKey = "k1", BearerTokenAsync = _ => Task.FromResult("tok"),
        }).CompleteAsync(Chat, default);
        Assert.Equal("Bearer tok", handler.Request!.Headers.Authorization!.ToString());
        Assert.False(handler.Request.Headers.Contains("api-key"));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{\"error\":\"no\"}", "401 Unauthorized: {\"error\":\"no\"}")]
    [InlineData(HttpStatusCode.OK, "{\"choices\":[]}", "The reply carried no choices.")]
    [InlineData(HttpStatusCode.OK, "<html>", "The reply was not valid JSON")]
    public async Task Failures_come_back_as_a_result(HttpStatusCode status, string body, string error)
    {
        var result = await new AzureOpenAiChatProvider(new HttpClient(new Handler(status, body)), new AzureOpenAiOptions { Endpoint = "https://res.test", Deployment = "gpt" })
            .CompleteAsync(Chat, default);
        Assert.False(result.Succeeded);
        Assert.Null(result.Text);
        Assert.StartsWith(error, result.Error);
    }
}

public class AiLibraryTests
{
    [Theory]
    [InlineData("Authorization: Bearer abcdefgh12345", "Authorization: Bearer [redacted]")]
    [InlineData("id eyJhbGciOiJI.eyJzdWIiOiIx.c2lnbmF0", "id [redacted]")]
    [InlineData("password=\"hunter22\" user=bob", "password=\"[redacted]\" user=bob")]
    [InlineData("{\"password\": \"hunter22\"}", "{\"password\": \"[redacted]\"}")]
    [InlineData("pwd=abc", "pwd=abc")]   // short values stay visible
    [InlineData(null, "")]
    public void Redactor_masks_secrets(string? text, string expected)
        => Assert.Equal(expected, Redactor.Redact(text));

    [Fact]
    public void Conversation_window_keeps_the_newest_turns_within_both_caps_and_redacts()
    {
        var window = new ConversationWindow(maxTurns: 2, maxCharacters: 250);
        window.Add("user", "first");
        window.Add("assistant", "second");
        window.Add("user", "token=abcd1234 third");
        Assert.Equal(["second", "token=[redacted] third"], window.Turns.Select(t => t.Text));
        window.Add("user", new string('x', 300));
        Assert.Equal(250, Assert.Single(window.Turns).Text.Length);
        Assert.Equal(1, new ConversationWindow(0, 0).MaxTurns);
    }

    [Theory]
    [InlineData("/fleet/devices/1", true)]
    [InlineData("/", true)]
    [InlineData("//evil.test/x", false)]
    [InlineData("/\\evil", false)]
    [InlineData("https://evil.test", false)]
    [InlineData("/a b", false)]
    [InlineData("", false)]
    public void Evidence_routes_must_be_local(string route, bool local)
    {
        Assert.Equal(local, EvidenceReference.IsLocalRoute(route));
        Assert.Equal(local, new EvidenceReference("e1", default, "label", route).IfSafe() is not null);
    }
}
