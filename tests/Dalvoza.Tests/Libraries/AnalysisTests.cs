using Dalvoza.Fleet.Analysis;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Tests.Libraries;

public class FleetAnalysisServiceTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly Guid AgentA = Guid.Parse("00000000-0000-0000-0000-00000000000a");
    private static readonly Guid AgentB = Guid.Parse("00000000-0000-0000-0000-00000000000b");

    private sealed class Model(Func<string, string>? reply = null) : IFleetAnalysisModel
    {
        public string? UserPrompt { get; private set; }
        public Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        {
            UserPrompt = userPrompt;
            return Task.FromResult(reply?.Invoke(userPrompt) ?? "**DEVICE-002 has no tamper protection.**");
        }
    }

    private sealed class Authorizer(Func<FleetModelEgressRequest, FleetModelEgressDecision>? decide = null) : IFleetModelEgressAuthorizer
    {
        public FleetModelEgressRequest? Request { get; private set; }
        public Task<FleetModelEgressDecision> RequestAsync(FleetModelEgressRequest request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(decide?.Invoke(request) ?? FleetModelEgressDecision.Allow(Grant(request.BundleHash)));
        }
    }

    private static FleetModelEgressGrant Grant(string hash, DateTimeOffset? expires = null) => new()
    {
        GrantId = Guid.NewGuid(), TenantId = Guid.NewGuid(), QueryId = Guid.NewGuid(), BundleHash = hash,
        ExpiresAtUtc = expires ?? Now.AddMinutes(5), ContractVersion = FleetContractVersion.Current,
    };

    private static FleetQueryResult Result(params FleetQueryAgentResult[] results) => new()
    {
        QueryId = Guid.NewGuid(), Operation = FleetOperations.GetDefenderStatus, ContractVersion = FleetContractVersion.Current,
        TargetCount = results.Length + 1, SucceededCount = results.Count(r => r.Status == FleetMessageStatus.Succeeded), OutstandingCount = 1,
        SubmittedBy = "operator@contoso.com", Results = results,
    };

    // Results arrive B before A; labels follow agent id order, so A is DEVICE-001.
    private static readonly FleetQueryResult Fleet = Result(
        new FleetQueryAgentResult
        {
            AgentId = AgentB, DeviceName = "FIN-LAPTOP-7", DeviceId = "dev-b", Status = FleetMessageStatus.Succeeded,
            ResultJson = "{\"computerName\":\"FIN-LAPTOP-7\",\"tamperProtection\":false,\"lastUser\":\"eve@contoso.com\",\"proxy\":\"10.20.30.40\",\"note\":\"peer FIN-LAPTOP-7.corp seen; apikey=SuperSecret123\"}",
        },
        new FleetQueryAgentResult { AgentId = AgentA, DeviceName = "HR-DESK-1", Status = FleetMessageStatus.Succeeded, ResultJson = "{\"tamperProtection\":true,\"serialNumber\":\"SN-99887766\"}" });

    private static FleetAnalysisService Service(Model model, Authorizer authorizer, InMemoryAuditEventWriter audit)
        => new(model, authorizer, audit, new FixedClock(Now));

    [Fact]
    public async Task AnalyzeAsync_sends_only_the_sanitised_pseudonymised_bundle_the_grant_names()
    {
        var model = new Model();
        var authorizer = new Authorizer();
        var audit = new InMemoryAuditEventWriter();

        var outcome = await Service(model, authorizer, audit).AnalyzeAsync(Fleet, "Which devices lack tamper protection?", Guid.NewGuid(), "operator@contoso.com", "incident 42", null, default);

        Assert.True(outcome.Succeeded, outcome.ErrorCode);
        Assert.Equal(AgentA, outcome.PseudonymMap["DEVICE-001"]);
        Assert.Equal(AgentB, outcome.PseudonymMap["DEVICE-002"]);
        var prompt = model.UserPrompt!;
        Assert.Contains("Which devices lack tamper protection?", prompt);
        Assert.Contains("DEVICE-002 | Succeeded", prompt);
        Assert.Contains("\"tamperProtection\":false", prompt);
        foreach (var secret in new[] { "FIN-LAPTOP-7", "HR-DESK-1", "eve@contoso.com", "10.20.30.40", "SuperSecret123", "SN-99887766", "operator@contoso.com", AgentA.ToString() })
            Assert.DoesNotContain(secret, prompt, StringComparison.OrdinalIgnoreCase);

        // The hash the grant was asked for is the hash of exactly the evidence that was sent.
        var evidence = prompt[(prompt.IndexOf("<<<EVIDENCE\n", StringComparison.Ordinal) + "<<<EVIDENCE\n".Length)..prompt.LastIndexOf("EVIDENCE>>>", StringComparison.Ordinal)];
        Assert.Equal(FleetAnalysisBundleHash.Compute(evidence), authorizer.Request!.BundleHash);
        Assert.Equal(2, authorizer.Request.DeviceCount);
        Assert.Equal(FleetAnalysisRedaction.All, authorizer.Request.Redaction);
        Assert.Equal(AuditEventType.FleetModelEgressSucceeded, Assert.Single(audit.Events).EventType);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData(@"CONTOSO\jdoe at 09:00", "HW-AI-002")]   // free text repeating the account is refused
    public async Task User_names_in_the_compliance_summary_never_reach_the_model(string? note, string? code)
    {
        var summary = System.Text.Json.JsonSerializer.Serialize(new
        {
            percentPassed = 75,
            lastLoggedOnUser = Dalvoza.Services.Fleet.WindowsSecurityOperationHandlers.LastLoggedOnUserFrom(@"CONTOSO\jdoe", null, "Jane Doe"),
            note,
        }, FleetJson.Options);
        var model = new Model();
        var outcome = await Service(model, new Authorizer(), new InMemoryAuditEventWriter()).AnalyzeAsync(
            Result(new FleetQueryAgentResult { AgentId = AgentA, Status = FleetMessageStatus.Succeeded, ResultJson = summary }),
            "Who logged on?", Guid.NewGuid(), "op", "why", null, default);
        Assert.Equal(code, outcome.ErrorCode);
        Assert.DoesNotContain("jdoe", model.UserPrompt ?? "");
        Assert.DoesNotContain("Jane Doe", model.UserPrompt ?? "");
    }

    [Theory]
    [InlineData("mismatch", "HW-AI-002")]
    [InlineData("expired", "HW-AI-002")]
    [InlineData("denied", "HW-AI-009")]
    [InlineData("nogrant", "HW-AI-001")]
    public async Task AnalyzeAsync_refuses_without_a_grant_that_covers_the_bundle(string case_, string code)
    {
        var model = new Model();
        var audit = new InMemoryAuditEventWriter();
        var authorizer = new Authorizer(r => case_ switch
        {
            "mismatch" => FleetModelEgressDecision.Allow(Grant(new string('0', 64))),
            "expired" => FleetModelEgressDecision.Allow(Grant(r.BundleHash, Now)),
            "denied" => FleetModelEgressDecision.Deny("HW-AI-009"),
            _ => new FleetModelEgressDecision { Authorized = true },
        });
        var outcome = await Service(model, authorizer, audit).AnalyzeAsync(Fleet, "q", Guid.NewGuid(), "op", "why", null, default);
        Assert.False(outcome.Succeeded);
        Assert.Equal(code, outcome.ErrorCode);
        Assert.Null(model.UserPrompt);
    }

    [Theory]
    [InlineData("What is wrong with FIN-LAPTOP-7?", "why", "HW-AI-002")]   // the question names a device
    [InlineData("q", " ", "HW-REQUEST-006")]
    public async Task AnalyzeAsync_refuses_before_asking_for_a_grant(string question, string justification, string code)
    {
        var authorizer = new Authorizer();
        var audit = new InMemoryAuditEventWriter();
        var outcome = await Service(new Model(), authorizer, audit).AnalyzeAsync(Fleet, question, Guid.NewGuid(), "op", justification, null, default);
        Assert.Equal(code, outcome.ErrorCode);
        Assert.Null(authorizer.Request);
    }

    [Fact]
    public async Task A_failing_model_is_audited_as_a_disclosure_that_failed()
    {
        var audit = new InMemoryAuditEventWriter();
        var outcome = await Service(new Model(_ => throw new HttpRequestException("down")), new Authorizer(), audit)
            .AnalyzeAsync(Fleet, "q", Guid.NewGuid(), "op", "why", null, default);
        Assert.Equal("HW-CAP-001", outcome.ErrorCode);
        var entry = Assert.Single(audit.Events);
        Assert.False(entry.Allowed);
        Assert.Contains("HttpRequestException", entry.Reason);
    }

    [Fact]
    public void Budgets_cut_each_device_and_omit_devices_past_the_bundle_and_say_so()
    {
        var many = Result(Enumerable.Range(1, 5).Select(i => new FleetQueryAgentResult
        {
            AgentId = Guid.NewGuid(), Status = FleetMessageStatus.Succeeded, ResultJson = $"{{\"value\":\"{new string('x', 100)}\"}}",
        }).Append(new FleetQueryAgentResult { AgentId = Guid.Empty, Status = FleetMessageStatus.Failed, ErrorCode = "HW-TIMEOUT" }).ToArray());
        var prepared = FleetAnalysisSanitizer.Create(many, FleetAnalysisRedaction.All, maxDeviceCharacters: 50, maxBundleCharacters: 100);
        Assert.Equal(2, prepared.Bundle.Devices.Count);
        Assert.Equal("DEVICE-001 | Failed | error: HW-TIMEOUT", prepared.Bundle.ToPromptText().Split('\n')[3]);
        Assert.All(prepared.Bundle.Devices.Skip(1), d => Assert.True(d.Truncated && d.Evidence.Length == 50));
        Assert.True(prepared.Bundle.IsPartialSample);
        Assert.Contains("PARTIAL SAMPLE - 2 device results included, 4 omitted for size.", prepared.Bundle.ToPromptText());
        Assert.Equal(FleetAnalysisBundleHash.Compute(prepared.Bundle.ToPromptText()),
            FleetAnalysisBundleHash.Compute(FleetAnalysisSanitizer.Create(many, FleetAnalysisRedaction.All, 50, 100).Bundle.ToPromptText()));
    }

    [Fact]
    public void Redaction_flags_decide_what_is_removed_and_secrets_always_go()
    {
        var text = FleetAnalysisSanitizer.Create(Fleet, FleetAnalysisRedaction.None, 2000, 24000).Bundle.ToPromptText();
        Assert.Contains("FIN-LAPTOP-7", text);
        Assert.Contains("10.20.30.40", text);
        Assert.DoesNotContain("SuperSecret123", text);
        Assert.DoesNotContain(AgentB.ToString(), text);
        Assert.Contains("HR-DESK-1", FleetAnalysisSanitizer.CollectIdentifierLiterals(Fleet, FleetAnalysisRedaction.DeviceNames));
        Assert.DoesNotContain("HR-DESK-1", FleetAnalysisSanitizer.CollectIdentifierLiterals(Fleet, FleetAnalysisRedaction.None));
    }

    [Theory]
    [InlineData("all quiet", false)]
    [InlineData("host FIN-LAPTOP-7 again", true)]
    [InlineData("host FIN-LAPTOP-71 again", false)]
    [InlineData("Authorization: Bearer abcdefghijkl", true)]
    [InlineData("password=[redacted]", false)]
    [InlineData("client_secret: hunter2hunter2", true)]
    public void The_final_screen_finds_literals_and_secret_shapes(string text, bool sensitive)
        => Assert.Equal(sensitive, FleetAnalysisSanitizer.ContainsSensitiveValue(text, ["FIN-LAPTOP-7"]));

    [Theory]
    [InlineData(null, false)]
    [InlineData("abc", false)]
    [InlineData("upper", true)]
    public void Bundle_hash_matches_only_the_same_well_formed_hash(string? granted, bool expected)
    {
        var hash = FleetAnalysisBundleHash.Compute("evidence");
        Assert.Equal(expected, FleetAnalysisBundleHash.Matches(granted == "upper" ? hash.ToUpperInvariant() : granted, hash));
    }
}
