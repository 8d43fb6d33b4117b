using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Stubs.FleetServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalvoza.Tests.Agent;

/// <summary>A temporary folder for an agent's files, removed afterwards.</summary>
internal sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dalvoza-agent-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Collects log lines so a test can say what happened when it fails.</summary>
internal sealed class ListFleetLog : IFleetLog
{
    private readonly List<string> _lines = [];

    public void Write(FleetLogLevel level, string message, Exception? exception = null)
    {
        lock (_lines) _lines.Add($"{level}: {message} {exception?.Message}");
    }

    public override string ToString()
    {
        lock (_lines) return string.Join(Environment.NewLine, _lines);
    }
}

internal sealed class TestDeviceIdentityProvider(Guid? entraTenant = null) : IDeviceIdentityProvider
{
    public DeviceIdentity GetDeviceIdentity() => new()
    {
        DeviceId = "test-device-id",
        DeviceName = "test-device",
        EntraTenantId = entraTenant,
        JoinType = DeviceJoinType.Workgroup,
        OperatingSystem = "test"
    };
}

/// <summary>The fleet server stand-in started in-process on 127.0.0.1 with its own certificate.</summary>
internal sealed class InProcessFleetServer : IAsyncDisposable
{
    public static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");

    private readonly WebApplication _app;
    private readonly X509Certificate2 _certificate;

    private InProcessFleetServer(WebApplication app, X509Certificate2 certificate, Uri address)
    {
        _app = app;
        _certificate = certificate;
        Address = address;
    }

    public Uri Address { get; }

    public Uri ManagementServiceUri => new(Address, FleetServerApp.BasePath + "/");

    public FleetServerState State => _app.Services.GetRequiredService<FleetServerState>();

    public static async Task<InProcessFleetServer> StartAsync(params string[] args)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

        var app = FleetServerApp.Build(args, builder =>
        {
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        });
        await app.StartAsync();
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new InProcessFleetServer(app, certificate, new Uri(address));
    }

    /// <summary>An agent transport that trusts exactly this server's certificate.</summary>
    public HttpMessageHandler CreateTransport() => new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, _) => presented is not null && presented.GetCertHashString() == _certificate.GetCertHashString() }
    };

    public HttpClient CreateOperatorClient() => new(CreateTransport()) { BaseAddress = Address };

    /// <summary>
    /// What an agent that enrols here by its secret runs with: the options for this server and the
    /// platform keeping its files in <paramref name="data"/>, where the secret is written.
    /// </summary>
    public (FleetAgentOptions Options, FleetAgentPlatform Platform) AgentSetup(TempDirectory data)
    {
        File.WriteAllText(data.File("enrollment.secret"), "dev-enrollment-secret");
        var options = new FleetAgentOptions
        {
            Features = new FleetFeatureFlags
            {
                DistributedAgentsEnabled = true, AgentRegistrationEnabled = true, BrokeredMessagingEnabled = true, CapabilityDiscoveryEnabled = true
            },
            ManagementServiceUri = ManagementServiceUri,
            AuthenticationMode = FleetAuthenticationMode.DeviceCertificate,
            ExpectedTenantId = TenantId,
            RequireHardwareKey = false,
            RequestPollIntervalSeconds = 10
        };
        return (options, new FleetAgentPlatform
        {
            DeviceIdentity = new TestDeviceIdentityProvider(),
            DataDirectory = data.Path,
            CreateTransport = CreateTransport
        });
    }

    /// <summary>Waits until <paramref name="done"/> holds; fails when the agent stopped first.</summary>
    public static async Task WaitUntilAsync(Func<bool> done, Task running, ListFleetLog log, CancellationToken cancellationToken)
    {
        while (!done())
        {
            Assert.False(running.IsCompleted, log.ToString());
            await Task.Delay(100, cancellationToken);
        }
    }

    /// <summary>Queues one operation for the test device as an operator and waits for its final state.</summary>
    public static async Task<JsonElement> RunOperationAsync(HttpClient person, string operation, Task running, ListFleetLog log,
        CancellationToken cancellationToken)
    {
        var queued = await person.PostAsJsonAsync("/api/operator/operations", new { device = "test-device", operation }, cancellationToken);
        string id = (await queued.Content.ReadFromJsonAsync<JsonElement>(cancellationToken)).GetProperty("messageId").GetString()!;
        JsonElement state;
        do
        {
            Assert.False(running.IsCompleted, log.ToString());
            await Task.Delay(200, cancellationToken);
            state = await person.GetFromJsonAsync<JsonElement>($"/api/operator/operations/{id}", cancellationToken);
        }
        while (state.GetProperty("status").GetString() is "Queued" or "Delivered");

        return state;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        _certificate.Dispose();
    }
}
