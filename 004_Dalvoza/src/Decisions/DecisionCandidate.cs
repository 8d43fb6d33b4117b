/*
 * Holds one discovery result as init-only properties: a DecisionIdentity plus tenant, signer,
 * file, policy, observation and application fields. Strings default to empty and Versions to an
 * empty array, so readers need no null checks unless a caller assigns null explicitly.
 */
namespace Dalvoza.Decisions;

/// <summary>
/// Immutable discovery result converted into the canonical decision identity.
/// </summary>
public sealed class DecisionCandidate
{
    /// <summary>
    /// Each instance gets its own fresh DecisionIdentity, so candidates share an identity object
    /// only when one is assigned.
    /// </summary>
    public DecisionIdentity Identity { get; init; } = new();
    public string CloudEnvironment { get; init; } = "";
    public string TenantId { get; init; } = "";
    public string Title { get; init; } = "";
    public string PublisherName { get; init; } = "";
    public string IssuerName { get; init; } = "";
    public string PublisherTBSHash { get; init; } = "";
    public string IssuerTBSHash { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string FileName { get; init; } = "";
    public string OriginalFileName { get; init; } = "";
    public string InternalName { get; init; } = "";
    public string FileDescription { get; init; } = "";
    public string SHA256 { get; init; } = "";
    public string RecommendedRuleType { get; init; } = "";
    public string PolicyId { get; init; } = "";
    public string PolicyName { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate the versions without a null check.
    /// </summary>
    public IReadOnlyList<string> Versions { get; init; } = Array.Empty<string>();
    public long DeviceCount { get; init; }
    public long EventCount { get; init; }
    /// <summary>
    /// FirstSeen and LastSeen stay null unless set, unlike the string fields, which default to
    /// empty.
    /// </summary>
    public DateTime? FirstSeen { get; init; }
    public DateTime? LastSeen { get; init; }
    public string LastObservedActionType { get; init; } = "";
    public string LastObservedDisposition { get; init; } = "";
    public string LegacyLedgerKey { get; init; } = "";
    public string ApplicationKey { get; init; } = "";
    public string ApplicationName { get; init; } = "";
    public string ApplicationPublisher { get; init; } = "";
    public string ApplicationVersion { get; init; } = "";
    public int FileCount { get; init; }
    public string RuleSummary { get; init; } = "";
}
