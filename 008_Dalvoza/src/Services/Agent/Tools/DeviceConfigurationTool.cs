using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// The investigated device's own recorded configuration, read from the newest snapshot its
/// collector wrote rather than inferred from telemetry. No snapshot means no answer: the tool
/// says so instead of guessing from events.
/// </summary>
public sealed class DeviceConfigurationTool : IAgentTool
{
    private readonly Func<string?> _deviceName;
    private readonly Func<string, CollectorSnapshotStore.Snapshot?> _fetchSnapshot;

    public DeviceConfigurationTool(Func<string?> deviceName, Func<string, CollectorSnapshotStore.Snapshot?> fetchSnapshot)
    {
        _deviceName = deviceName;
        _fetchSnapshot = fetchSnapshot;
    }

    public string Name => "get_device_configuration";

    public string Description =>
        "The device's configured protection state as its collector recorded it: antivirus, tamper and cloud " +
        "protection, ASR, network protection, controlled folder access, firewall, App Control, VBS and exclusions.";

    public IReadOnlyList<string> Triggers { get; } = new[]
    {
        "configured", "configuration", "config", "setting", "settings", "set to", "tamper", "real-time",
        "cloud protection", "exclusion", "exclusions", "network protection", "controlled folder", "firewall",
        "app control", "wdac", "vbs", "credential guard", "hvci", "powershell",
    };

    public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        var device = _deviceName();
        if (string.IsNullOrWhiteSpace(device))
            return Task.FromResult(AgentToolResult.Unavailable("No device is selected."));

        var snap = _fetchSnapshot(device);
        if (snap is null)
            return Task.FromResult(AgentToolResult.Unavailable(
                $"No collector snapshot has been collected for {device}, so its configured state could not be read. " +
                "The telemetry tools still describe what it did."));

        var s = snap.Summary;
        var sb = new StringBuilder();
        sb.AppendLine($"Recorded configuration of {snap.DeviceName} (collected {snap.CollectedUtc:yyyy-MM-dd HH:mm} UTC" +
                      $"{(snap.IsStale ? $", {snap.Age.TotalDays:0} days old" : "")}):");
        sb.AppendLine($"- Defender antivirus: {s.DefenderAvStatus}, running mode {Or(s.DefenderRunningMode)}");
        sb.AppendLine($"- Real-time protection: {OnOff(s.RealTimeProtectionEnabled)}; behaviour monitoring: {OnOff(s.BehaviorMonitorEnabled)}");
        sb.AppendLine($"- Tamper protection: {OnOff(s.TamperProtectionEnabled)}; cloud protection: {OnOff(s.CloudSyncEnabled)}");
        sb.AppendLine($"- Signature age: {s.SignatureAgeHours} hour(s); platform {Or(s.PlatformVersion)}");
        sb.AppendLine($"- ASR: {s.AsrStatus} ({s.AsrBlockModeRules} block, {s.AsrAuditModeRules} audit of {s.AsrTotalRules})");
        sb.AppendLine($"- Network protection: {s.NetworkProtectionStatus}; controlled folder access: {s.ControlledFolderAccessStatus}");
        sb.AppendLine($"- Firewall: domain {OnOff(s.FirewallDomainEnabled)}, private {OnOff(s.FirewallPrivateEnabled)}, public {OnOff(s.FirewallPublicEnabled)}");
        sb.AppendLine($"- Device Control: {s.DeviceControlStatus} ({s.DeviceControlRuleCount} rule(s), default {Or(s.DeviceControlDefaultEnforcement)})");
        sb.AppendLine($"- App Control: {s.AppControlStatus}, {s.AppControlEnforcementMode}, {s.AppControlPolicyCount} policy(ies)");
        sb.AppendLine($"- VBS: {s.VbsStatus}; HVCI running {OnOff(s.HvciRunning)}; Credential Guard running {OnOff(s.CredentialGuardRunning)}");
        sb.AppendLine($"- Exclusions: {s.ExclusionTotalCount} ({s.ExclusionPathCount} path, {s.ExclusionExtensionCount} extension, {s.ExclusionProcessCount} process)");
        sb.AppendLine($"- MDE: {s.MdeStatus}, onboarded {OnOff(s.IsOnboarded)}");

        string summary = $"{s.DefenderAvStatus} AV, tamper {OnOff(s.TamperProtectionEnabled)}, {s.ExclusionTotalCount} exclusion(s)";
        var cite = new AgentCitation
        {
            Label = $"Collector snapshot of {snap.DeviceName}",
            Source = snap.Path,
            Detail = $"collected {snap.CollectedUtc:yyyy-MM-dd HH:mm} UTC",
        };
        return Task.FromResult(AgentToolResult.Ok(sb.ToString().TrimEnd(), summary, new[] { cite }));
    }

    private static string OnOff(bool v) => v ? "on" : "off";

    private static string Or(string? v) => string.IsNullOrWhiteSpace(v) ? "unknown" : v;
}
