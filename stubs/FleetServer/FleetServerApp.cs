// Stand-in for the fleet management server that commands Dalvoza fleet agents (in memory, for
// running and testing the agent here). It accepts a secret enrolment or an Entra attestation and
// issues the device certificate from the CSR (001 DeviceCsrReader, DeviceCertificateFactory),
// registers the agent, answers heartbeats with a client configuration, hands out queued
// operations on poll and takes their results, verifying every signed request with 001
// DeviceRequestSignature. A person queues an operation for a device and reads its result through
// the plain /api/operator routes.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;
using Dalvoza.Fleet.Security.DeviceCredentials;

namespace Dalvoza.Stubs.FleetServer;

/// <summary>Builds the stand-in server: its state and its routes.</summary>
public static class FleetServerApp
{
    /// <summary>The base path every agent route sits under; the agent's ManagementServiceUri ends here.</summary>
    public const string BasePath = "/api/fleet";

    private static readonly TimeSpan AllowedSkew = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxSignatureLifetime = TimeSpan.FromMinutes(5);

    /// <param name="args">Command line: --urls and FleetServer:* settings.</param>
    /// <param name="configure">Lets a test set the TLS certificate or other host settings.</param>
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        configure?.Invoke(builder);
        var section = builder.Configuration.GetSection("FleetServer");
        var state = new FleetServerState(
            Guid.TryParse(section["TenantId"], out var tenant) ? tenant : Guid.Parse("11111111-1111-1111-1111-111111111111"),
            (section["EnrollmentSecrets"] ?? "dev-enrollment-secret").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            int.TryParse(section["HeartbeatSeconds"], out var heartbeat) ? heartbeat : 60,
            int.TryParse(section["PollSeconds"], out var poll) ? poll : 10);
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        var fleet = app.MapGroup(BasePath);

        // Unsigned: the device has nothing to sign with yet.
        fleet.MapPost("/device/challenge", () => Json(state.IssueChallenge()));
        fleet.MapPost("/device/enroll", async (HttpContext context) =>
        {
            var request = await ReadAsync<DeviceSecretEnrollmentRequest>(context);
            if (request is null)
                return Error(400, FleetErrorCodes.InvalidRequest);
            if (request.TenantId != state.TenantId)
                return Error(403, FleetErrorCodes.TenantMismatch);
            if (!state.SpendSecret(request.EnrollmentSecret))
                return Error(401, FleetErrorCodes.EnrollmentTokenInvalid);
            if (!TryDecode(request.SigningRequest, out var csr) || !DeviceCsrReader.TryRead(csr, out var publicKey, out _))
                return Error(400, FleetErrorCodes.InvalidRequest);
            return Json(state.Issue(Guid.NewGuid(), request.Device, null, publicKey));
        });
        fleet.MapPost("/device/attest", async (HttpContext context) =>
        {
            var request = await ReadAsync<DeviceAttestationRequest>(context);
            if (request is null || !TryDecode(request.Statement, out var statement) || !TryDecode(request.Signature, out var signature)
                || !TryDecode(request.DeviceCertificate, out var certificateDer) || !TryDecode(request.SigningRequest, out var csr))
                return Error(400, FleetErrorCodes.InvalidRequest);
            DeviceAttestationStatement? claimed;
            try
            {
                claimed = JsonSerializer.Deserialize<DeviceAttestationStatement>(statement);
            }
            catch (JsonException)
            {
                return Error(400, FleetErrorCodes.InvalidRequest);
            }

            // The challenge must be one this server issued and has not seen answered.
            if (claimed is null || !state.SpendChallenge(claimed.Challenge) || !TryDecode(claimed.Challenge, out var challenge))
                return Error(401, FleetErrorCodes.AuthenticationFailed);
            using var deviceCertificate = X509CertificateLoader.LoadCertificate(certificateDer);
            var verified = DeviceAttestationVerifier.Verify(statement, signature, deviceCertificate, csr,
                new DeviceAttestationExpectations(Audience(context), challenge, DateTimeOffset.UtcNow, AllowedSkew));
            if (!verified.Decision.IsAllowed || verified.Statement is null || verified.FleetPublicKey is null)
                return Error(401, verified.Decision.ErrorCode ?? FleetErrorCodes.AuthenticationFailed);
            if (verified.Statement.TenantId != state.TenantId)
                return Error(403, FleetErrorCodes.TenantMismatch);
            return Json(state.Issue(Guid.NewGuid(), request.Device, verified.Statement.EntraDeviceId, verified.FleetPublicKey));
        });

        // Signed with the device certificate.
        MapSigned<DeviceCertificateRenewalRequest>(fleet, "/device/renew", state, (device, request) =>
            TryDecode(request.SigningRequest, out var csr) && DeviceCsrReader.TryRead(csr, out var publicKey, out _)
                ? Json(state.Issue(device.AgentId, device.Device, device.EntraDeviceId, publicKey))
                : Error(400, FleetErrorCodes.InvalidRequest));
        MapSigned<AgentEnrollmentRequest>(fleet, "/enroll", state, (device, request) =>
            request.TenantId != state.TenantId
                ? Error(403, FleetErrorCodes.TenantMismatch)
                : Json(new AgentEnrollmentResponse
                {
                    AgentId = device.AgentId,
                    TenantId = state.TenantId,
                    Status = device.Status,
                    EnrolledAtUtc = DateTimeOffset.UtcNow,
                    ContractVersion = "1.0",
                    CorrelationId = request.CorrelationId
                }));
        MapSigned<AgentRegistrationRequest>(fleet, "/register", state, (device, request) =>
        {
            if (request.TenantId != state.TenantId)
                return Error(403, FleetErrorCodes.TenantMismatch);
            bool isNew = state.Register(device, request);
            return Json(new AgentRegistrationResponse
            {
                AgentId = device.AgentId,
                TenantId = state.TenantId,
                Status = device.Status,
                TrustLevel = device.EntraDeviceId is null ? DeviceTrustLevel.TenantVerified : DeviceTrustLevel.Attested,
                ContractVersion = "1.0",
                RegisteredAtUtc = device.RegisteredAtUtc ?? DateTimeOffset.UtcNow,
                IsNewRegistration = isNew,
                HeartbeatIntervalSeconds = state.HeartbeatSeconds,
                ApprovedOperations = FleetOperations.Approved.ToList(),
                CorrelationId = request.CorrelationId
            });
        });
        MapSigned<AgentHeartbeatRequest>(fleet, "/heartbeat", state, (device, request) =>
        {
            device.LastHeartbeatUtc = DateTimeOffset.UtcNow;
            device.LastHealth = request.Health;
            return Json(new AgentHeartbeatResponse
            {
                AgentId = device.AgentId,
                TenantId = state.TenantId,
                Status = device.Status,
                AcknowledgedSequence = request.Sequence,
                NextHeartbeatSeconds = state.HeartbeatSeconds,
                ClientConfiguration = state.ClientConfiguration,
                ServerTimeUtc = DateTimeOffset.UtcNow,
                ContractVersion = "1.0",
                CorrelationId = request.CorrelationId
            });
        });
        MapSigned<AgentMessagePollRequest>(fleet, "/messages/poll", state, (device, request) =>
            Json(new AgentMessagePollResponse
            {
                Messages = state.Dequeue(device, Math.Clamp(request.MaxMessages, 1, 25)),
                ServerTimeUtc = DateTimeOffset.UtcNow,
                NextPollSeconds = state.PollSeconds,
                ContractVersion = "1.0",
                CorrelationId = request.CorrelationId
            }));
        MapSigned<AgentMessageResultSubmission>(fleet, "/messages/result", state, (device, submission) =>
        {
            if (!FleetNonce.IsWellFormed(submission.Nonce) || !state.SpendNonce(submission.Nonce))
                return Error(409, FleetErrorCodes.ReplayDetected);
            if (!state.Complete(device, submission))
                return Error(404, FleetErrorCodes.RequestNotFound);
            return Json(new AgentMessageResultAccepted
            {
                MessageId = submission.MessageId,
                Status = submission.Succeeded ? FleetMessageStatus.Succeeded : FleetMessageStatus.Failed,
                ServerTimeUtc = DateTimeOffset.UtcNow,
                ContractVersion = "1.0",
                CorrelationId = submission.CorrelationId
            });
        });

        // The person's side: which devices there are, queue an operation, read its result.
        app.MapGet("/api/operator/devices", () => Results.Json(state.Devices.Select(d => new
        {
            agentId = d.AgentId,
            deviceId = d.Device.DeviceId,
            deviceName = d.Device.DeviceName,
            status = d.Status.ToString(),
            registered = d.RegisteredAtUtc is not null,
            lastHeartbeatUtc = d.LastHeartbeatUtc,
            health = d.LastHealth?.ToString()
        })));
        app.MapPost("/api/operator/operations", (QueueOperation request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Operation) || !FleetOperations.IsApproved(request.Operation))
                return Results.BadRequest(new { error = "operation must be one of: " + string.Join(", ", FleetOperations.Approved) });
            var queued = state.Queue(request.Device, request.Operation, request.Parameters, TimeSpan.FromSeconds(request.ExpiresInSeconds ?? 600));
            return queued is null
                ? Results.NotFound(new { error = $"no enrolled device matches '{request.Device}'" })
                : Results.Accepted($"/api/operator/operations/{queued.MessageId}", Describe(queued));
        });
        app.MapGet("/api/operator/operations/{messageId:guid}", (Guid messageId) =>
            state.Find(messageId) is { } operation ? Results.Json(Describe(operation)) : Results.NotFound());

        return app;
    }

    private static object Describe(QueuedOperation operation) => new
    {
        messageId = operation.MessageId,
        agentId = operation.AgentId,
        operation = operation.Envelope.Operation,
        status = operation.Result is null ? (operation.Delivered ? "Delivered" : "Queued") : operation.Result.Succeeded ? "Succeeded" : "Failed",
        errorCode = operation.Result?.ErrorCode,
        result = operation.Result?.ResultJson
    };

    private static void MapSigned<T>(RouteGroupBuilder group, string pattern, FleetServerState state, Func<EnrolledDevice, T, IResult> handle)
        where T : class =>
        group.MapPost(pattern, (Func<HttpContext, Task<IResult>>)(context => Signed(context, state, handle)));

    /// <summary>
    /// Verifies the device signature over this exact request (audience, method, path, body, time),
    /// then runs the route with the device it belongs to.
    /// </summary>
    private static async Task<IResult> Signed<T>(HttpContext context, FleetServerState state, Func<EnrolledDevice, T, IResult> handle)
        where T : class
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
        byte[] body = buffer.ToArray();

        string? header = context.Request.Headers.Authorization;
        string prefix = DeviceRequestSignature.Scheme + " ";
        if (header is null || !header.StartsWith(prefix, StringComparison.Ordinal)
            || !DeviceRequestSignature.TryParse(header[prefix.Length..], out var token, out _) || token is null)
            return Error(401, FleetErrorCodes.AuthenticationFailed);

        EnrolledDevice? device = state.FindByKeyId(token.KeyId);
        if (device is null)
            return Error(401, FleetErrorCodes.AuthenticationFailed);

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(device.PublicKey, out _);
        var expected = new DeviceRequestExpectations(Audience(context), context.Request.Method,
            context.Request.PathBase + context.Request.Path + context.Request.QueryString,
            DeviceRequestSignature.ComputeBodyHash(body), DateTimeOffset.UtcNow, AllowedSkew, MaxSignatureLifetime);
        TrustDecision decision = DeviceRequestSignature.Verify(token, key, expected);
        if (!decision.IsAllowed || !state.SpendNonce("jti:" + token.Claims.TokenId))
            return Error(401, decision.ErrorCode ?? FleetErrorCodes.ReplayDetected);
        if (device.Status is AgentStatus.Revoked)
            return Error(403, FleetErrorCodes.AgentRevoked);

        T? request;
        try
        {
            request = JsonSerializer.Deserialize<T>(body, FleetJson.Options);
        }
        catch (JsonException)
        {
            request = null;
        }

        return request is null ? Error(400, FleetErrorCodes.InvalidRequest) : handle(device, request);
    }

    /// <summary>What the agent's ManagementServiceUri is for this request: scheme, host as it called, base path.</summary>
    private static string Audience(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}{BasePath}";

    private static async Task<T?> ReadAsync<T>(HttpContext context)
        where T : class
    {
        try
        {
            return await context.Request.ReadFromJsonAsync<T>(FleetJson.Options, context.RequestAborted);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool TryDecode(string? value, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrEmpty(value))
            return false;
        try
        {
            bytes = Base64Url.DecodeFromChars(value);
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static IResult Json<T>(T value) => Results.Json(value, FleetJson.Options);

    private static IResult Error(int status, string errorCode) =>
        Results.Json(FleetErrorResponse.Create(errorCode, Guid.NewGuid(), DateTimeOffset.UtcNow), FleetJson.Options, statusCode: status);
}

/// <summary>A person's request to run an operation on a device (agent id, device id or device name).</summary>
public sealed record QueueOperation(string Device, string Operation, string? Parameters, int? ExpiresInSeconds);
