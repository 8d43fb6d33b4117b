/*
 * Numbered implicitly from 0, so an unset PromptKind reads LocalInsights.
 */
namespace Dalvoza;

public enum PromptKind
{
    LocalInsights,
    QuickTriage,
    DeepAvReview,
    AttackSurface,
    NetworkFirewall,
    FirewallRuleReview,
    AppControl,
    DeviceControlDeepDive,
    ComplianceDeepDive,
    ThreatReview,
    PlainEnglish,
    RemediationTicket
}
