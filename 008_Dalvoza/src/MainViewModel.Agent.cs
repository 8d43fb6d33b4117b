using Dalvoza.Models;
using Dalvoza.Models.Agent;

namespace Dalvoza;

public partial class MainViewModel
{
    /// <summary>
    /// The security assistant's read-only view of what the dashboard has already loaded: App
    /// Control, firewall profiles, compliance and Device Control. Nothing is read from the
    /// machine here; a family the dashboard has not loaded is left null, so its tool says the
    /// data has not been collected rather than reporting against nothing.
    /// </summary>
    public AgentMachineSnapshot? BuildAgentSnapshot()
    {
        var status = DefenderStatus;

        var policies = WdacPolicySummaries
            .Select(p => new AppControlPolicyFact
            {
                PolicyId = p.PolicyId,
                Name = p.PolicyId,
                Mode = p.Status.Contains("Audit", StringComparison.OrdinalIgnoreCase) ? "Audit" : "Enforced",
                PolicyType = p.PolicyType,
                IsSigned = p.IsSigned,
                FileRuleCount = p.FileRuleCount,
                SignerCount = p.SignerCount,
                Scope = p.PolicyScope,
                Status = p.Status,
            })
            .ToList();
        AppControlFacts? appControl = policies.Count == 0 && string.IsNullOrWhiteSpace(status?.SmartAppControl)
            ? null
            : new AppControlFacts
            {
                SmartAppControl = status?.SmartAppControl,
                TotalPolicies = policies.Count,
                EnforcedCount = policies.Count(p => p.Mode == "Enforced"),
                AuditCount = policies.Count(p => p.Mode == "Audit"),
                BasePolicyCount = policies.Count(p => p.PolicyType.Contains("Base", StringComparison.OrdinalIgnoreCase)),
                SupplementalCount = policies.Count(p => p.PolicyType.Contains("Supplemental", StringComparison.OrdinalIgnoreCase)),
                TotalFileRules = policies.Sum(p => p.FileRuleCount),
                TotalSigners = policies.Sum(p => p.SignerCount),
                SignedPolicyCount = policies.Count(p => p.IsSigned),
                Policies = policies,
            };

        var profiles = ((IEnumerable<FirewallProfileStatus>?)FirewallProfileStatusesDisplay ?? Array.Empty<FirewallProfileStatus>()).ToList();
        FirewallFacts? firewall = profiles.Count == 0 ? null : new FirewallFacts
        {
            Profiles = profiles.Select(p => new FirewallProfileFact
            {
                Profile = p.Profile,
                Enabled = p.Enabled,
                InboundAction = string.IsNullOrWhiteSpace(p.EffectiveInbound) ? p.InboundPolicy : p.EffectiveInbound,
                OutboundAction = string.IsNullOrWhiteSpace(p.EffectiveOutbound) ? p.OutboundPolicy : p.EffectiveOutbound,
            }).ToList(),
        };

        var items = ((IEnumerable<Dalvoza.Services.ComplianceItem>?)ComplianceItems ?? Array.Empty<Dalvoza.Services.ComplianceItem>()).ToList();
        ComplianceFacts? compliance = items.Count == 0 ? null : new ComplianceFacts
        {
            PolicyName = "Defender baseline",
            TotalItems = items.Count,
            CompliantItems = items.Count(i => i.Compliant),
            Percentage = items.Count == 0 ? 0 : 100.0 * items.Count(i => i.Compliant) / items.Count,
            StigTotal = items.Count(i => i.IsStig),
            StigCompliant = items.Count(i => i.IsStig && i.Compliant),
            StigPercentage = items.Count(i => i.IsStig) == 0 ? 0
                : 100.0 * items.Count(i => i.IsStig && i.Compliant) / items.Count(i => i.IsStig),
            Failures = items.Where(i => !i.Compliant).Select(i => new ComplianceFailureFact
            {
                Id = i.StigId,
                Name = i.Name,
                Expected = i.RequiredDisplay,
                Actual = i.CurrentDisplay,
                IsStig = i.IsStig,
            }).ToList(),
        };

        var events = ((IEnumerable<DeviceControlEvent>?)DeviceControlEvents ?? Array.Empty<DeviceControlEvent>()).ToList();
        DeviceControlFacts? deviceControl = string.IsNullOrWhiteSpace(status?.DeviceControlState) && events.Count == 0
            ? null
            : new DeviceControlFacts
            {
                State = status?.DeviceControlState,
                DefaultEnforcement = status?.DeviceControlDefaultEnforcement,
                Events = events.Select(e => new DeviceControlEventFact
                {
                    Timestamp = e.Timestamp,
                    InstancePathId = e.InstancePathId ?? "",
                    Vid = e.VID ?? "",
                    Pid = e.PID ?? "",
                    GrantedAccess = e.GrantedAccess ?? "",
                    DeniedAccess = e.DeniedAccess ?? "",
                }).ToList(),
            };

        return new AgentMachineSnapshot
        {
            LastRefreshedLocal = LastRefreshed,
            TargetMachine = IsRemote ? TargetMachine : null,
            AppControl = appControl,
            Firewall = firewall,
            Compliance = compliance,
            DeviceControl = deviceControl,
        };
    }
}
