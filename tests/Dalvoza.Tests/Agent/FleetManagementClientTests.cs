using System.Net;
using System.Text;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Tests.Agent;

public sealed class FleetManagementClientTests
{
    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen = request;
            return Task.FromResult(respond(request));
        }
    }

    [Theory]
    [InlineData(401, "{\"errorCode\":\"HW-AUTH-001\",\"message\":\"Authentication failed.\",\"correlationId\":\"00000000-0000-0000-0000-000000000000\",\"timestampUtc\":\"2026-01-01T00:00:00+00:00\"}", "HW-AUTH-001", 401)]
    [InlineData(502, "<html>bad gateway</html>", null, 502)]
    [InlineData(200, "{\"unexpected\":1}", null, 200)]
    [InlineData(0, "", null, null)]
    public async Task Refusals_come_back_with_the_service_error_code_and_status(int status, string body, string? errorCode, int? httpStatus)
    {
        var handler = new Answer(_ => status == 0
            ? throw new HttpRequestException("refused")
            : new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        var client = new FleetManagementClient(new HttpClient(handler), new Uri("https://fleet.test/api/fleet"), NullFleetLog.Instance);

        FleetClientResult<AgentHeartbeatResponse> result = await client.HeartbeatAsync(
            new AgentHeartbeatRequest { TenantId = Guid.NewGuid(), DeviceId = "d", ContractVersion = "1.0", AgentVersion = "1" }, CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Equal(errorCode, result.ErrorCode);
        Assert.Equal(httpStatus, result.HttpStatusCode);
        Assert.Equal("https://fleet.test/api/fleet/heartbeat", handler.Seen!.RequestUri!.AbsoluteUri);
    }
}
