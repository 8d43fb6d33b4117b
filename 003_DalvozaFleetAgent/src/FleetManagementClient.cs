using System.Net.Http.Json;
using System.Text.Json;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>The device credential exchanges: challenge, attestation, secret enrolment and renewal.</summary>
public interface IDeviceCredentialClient
{
    /// <summary>Asks for a fresh challenge to sign into an attestation statement. Unsigned.</summary>
    Task<FleetClientResult<DeviceChallengeResponse>> GetChallengeAsync(CancellationToken cancellationToken);

    /// <summary>Exchanges an Entra-signed attestation for a device certificate. Unsigned.</summary>
    Task<FleetClientResult<DeviceCertificateResponse>> AttestAsync(DeviceAttestationRequest request,
        CancellationToken cancellationToken);

    /// <summary>Exchanges a single-use enrolment secret for a device certificate. Unsigned.</summary>
    Task<FleetClientResult<DeviceCertificateResponse>> EnrollWithSecretAsync(DeviceSecretEnrollmentRequest request,
        CancellationToken cancellationToken);

    /// <summary>Renews the device certificate; signed with the current one.</summary>
    Task<FleetClientResult<DeviceCertificateResponse>> RenewAsync(DeviceCertificateRenewalRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// The agent's HTTP client for the management service. Every route sits under
/// <see cref="FleetAgentOptions.ManagementServiceUri"/>, the only base path the device signature
/// covers. Bodies travel as <see cref="FleetJson.Options"/> both ways; a refusal's
/// <see cref="FleetErrorResponse"/> and the status code come back in the result, never thrown.
/// </summary>
public sealed class FleetManagementClient : IAgentEnrollmentClient, IAgentRegistrationClient, IAgentHeartbeatClient,
    IAgentMessageClient, IDeviceCredentialClient
{
    public const string EnrollPath = "enroll";
    public const string RegisterPath = "register";
    public const string HeartbeatPath = "heartbeat";
    public const string PollPath = "messages/poll";
    public const string ResultPath = "messages/result";
    public const string ChallengePath = "device/challenge";
    public const string AttestPath = "device/attest";
    public const string SecretEnrollPath = "device/enroll";
    public const string RenewPath = "device/renew";

    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly IFleetLog _log;

    /// <param name="http">The client whose handler chain authenticates (bearer, client certificate or device signature).</param>
    /// <param name="managementServiceUri">The absolute base URI of the management API.</param>
    /// <param name="log">Where transport failures are reported.</param>
    public FleetManagementClient(HttpClient http, Uri managementServiceUri, IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(managementServiceUri);
        ArgumentNullException.ThrowIfNull(log);
        _http = http;
        // Relative routes resolve under the base path only when it ends in a slash.
        _base = managementServiceUri.AbsoluteUri.EndsWith('/') ? managementServiceUri : new Uri(managementServiceUri.AbsoluteUri + "/");
        _log = log;
    }

    public Task<FleetClientResult<AgentEnrollmentResponse>> EnrollAsync(AgentEnrollmentRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<AgentEnrollmentRequest, AgentEnrollmentResponse>(EnrollPath, request, anonymous: false, cancellationToken);

    public Task<FleetClientResult<AgentRegistrationResponse>> RegisterAsync(AgentRegistrationRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<AgentRegistrationRequest, AgentRegistrationResponse>(RegisterPath, request, anonymous: false, cancellationToken);

    public Task<FleetClientResult<AgentHeartbeatResponse>> HeartbeatAsync(AgentHeartbeatRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<AgentHeartbeatRequest, AgentHeartbeatResponse>(HeartbeatPath, request, anonymous: false, cancellationToken);

    public Task<FleetClientResult<AgentMessagePollResponse>> PollAsync(AgentMessagePollRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<AgentMessagePollRequest, AgentMessagePollResponse>(PollPath, request, anonymous: false, cancellationToken);

    public Task<FleetClientResult<AgentMessageResultAccepted>> SubmitResultAsync(AgentMessageResultSubmission submission,
        CancellationToken cancellationToken) =>
        PostAsync<AgentMessageResultSubmission, AgentMessageResultAccepted>(ResultPath, submission, anonymous: false, cancellationToken);

    public Task<FleetClientResult<DeviceChallengeResponse>> GetChallengeAsync(CancellationToken cancellationToken) =>
        SendAsync<DeviceChallengeResponse>(new HttpRequestMessage(HttpMethod.Post, new Uri(_base, ChallengePath)), anonymous: true, cancellationToken);

    public Task<FleetClientResult<DeviceCertificateResponse>> AttestAsync(DeviceAttestationRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<DeviceAttestationRequest, DeviceCertificateResponse>(AttestPath, request, anonymous: true, cancellationToken);

    public Task<FleetClientResult<DeviceCertificateResponse>> EnrollWithSecretAsync(DeviceSecretEnrollmentRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<DeviceSecretEnrollmentRequest, DeviceCertificateResponse>(SecretEnrollPath, request, anonymous: true, cancellationToken);

    public Task<FleetClientResult<DeviceCertificateResponse>> RenewAsync(DeviceCertificateRenewalRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<DeviceCertificateRenewalRequest, DeviceCertificateResponse>(RenewPath, request, anonymous: false, cancellationToken);

    private Task<FleetClientResult<TResponse>> PostAsync<TRequest, TResponse>(string path, TRequest body, bool anonymous,
        CancellationToken cancellationToken)
        where TResponse : class
    {
        var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, path))
        {
            Content = JsonContent.Create(body, options: FleetJson.Options)
        };
        return SendAsync<TResponse>(message, anonymous, cancellationToken);
    }

    private async Task<FleetClientResult<TResponse>> SendAsync<TResponse>(HttpRequestMessage message, bool anonymous,
        CancellationToken cancellationToken)
        where TResponse : class
    {
        using (message)
        {
            if (anonymous)
            {
                // Challenge, attestation and secret enrolment happen before there is anything to sign with.
                message.Options.Set(DeviceSignatureHandler.AnonymousRequest, true);
            }

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException
                || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Unreachable, refused TLS, or the client's own timeout: no status, so the caller retries.
                _log.Write(FleetLogLevel.Warning, $"The management service could not be reached ({message.RequestUri?.AbsolutePath}).", exception);
                return FleetClientResult<TResponse>.Failure(null, exception.Message, null);
            }

            using (response)
            {
                int status = (int)response.StatusCode;
                string text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        if (JsonSerializer.Deserialize<TResponse>(text, FleetJson.Options) is { } value)
                        {
                            return FleetClientResult<TResponse>.Success(value, status);
                        }
                    }
                    catch (JsonException exception)
                    {
                        _log.Write(FleetLogLevel.Warning, $"The management service's answer to {message.RequestUri?.AbsolutePath} could not be read.", exception);
                    }

                    return FleetClientResult<TResponse>.Failure(null, "The management service's answer could not be read.", status);
                }

                FleetErrorResponse? error = null;
                try
                {
                    error = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<FleetErrorResponse>(text, FleetJson.Options);
                }
                catch (JsonException)
                {
                    // A refusal without the error contract (a proxy page) still carries its status.
                }

                return FleetClientResult<TResponse>.Failure(error?.ErrorCode, error?.Message ?? $"HTTP {status} {response.ReasonPhrase}", status);
            }
        }
    }
}

/// <summary>
/// Adds the Entra access token to management service requests in EntraId mode; requests to any
/// other origin go without it.
/// </summary>
public sealed class FleetBearerTokenHandler : DelegatingHandler
{
    private readonly IFleetTokenProvider _tokens;
    private readonly string _scope;
    private readonly Uri _managementServiceUri;

    /// <param name="tokens">Acquires the token.</param>
    /// <param name="scope">The scope asked for: the management audience's <c>/.default</c>.</param>
    /// <param name="managementServiceUri">Only requests to this origin carry the token.</param>
    public FleetBearerTokenHandler(IFleetTokenProvider tokens, string scope, Uri managementServiceUri)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        ArgumentNullException.ThrowIfNull(managementServiceUri);
        _tokens = tokens;
        _scope = scope;
        _managementServiceUri = managementServiceUri;
    }

    /// <summary>The scope for an audience: an Application ID URI or resource id with <c>/.default</c>.</summary>
    public static string ScopeFor(string audience) =>
        audience.EndsWith("/.default", StringComparison.Ordinal) ? audience : audience.TrimEnd('/') + "/.default";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { IsAbsoluteUri: true } target
            && Uri.Compare(target, _managementServiceUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
        {
            FleetAccessToken token = await _tokens.GetAccessTokenAsync(_scope, cancellationToken).ConfigureAwait(false);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Token);
        }

        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
