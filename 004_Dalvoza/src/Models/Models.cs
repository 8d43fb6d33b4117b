using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Models;

public enum AppControlScrutinyLevel
{
    None,
    Low,
    Medium,
    High
}

public enum AdvancedHuntingEnvironment
{
    Commercial,
    Gcc,
    GccHigh,
    Dod
}

public enum AdvancedHuntingAuthPath
{
    DirectMde,
    MicrosoftGraph,
    LegacyWdatp
}

public enum AdvancedHuntingExportScope
{
    CheckedEvents,
    CheckedPublisherGroups
}

/// <summary>
/// Undecided is the default value, so a new or reset item starts without a decision.
/// </summary>
public enum AppControlDecisionState
{
    Undecided,
    Allow,
    Block,
    Defer,
    NeedInfo
}

/// <summary>
/// Aggregation tiers from broadest to most specific.
/// </summary>
public enum AppControlAggregationLevel
{
    Publisher,
    PublisherProduct,
    FileIdentity,
    FileAndPath,
    Hash
}

public enum AppControlDisposition
{
    WouldStillBlock,
    AllowedBySelectedPolicy,
    DeniedBySelectedPolicy,
    NoPolicies,
    NotEvaluated
}

/// <summary>
/// Names follow the policy rule levels they stand for, so renaming a member changes its serialized
/// text.
/// </summary>
public enum AppControlFileRuleLevel
{
    Hash, FileName, FilePath, SignedVersion, Publisher,
    FilePublisher, LeafCertificate, PcaCertificate, RootCertificate,
    WHQL, WHQLPublisher, WHQLFilePublisher, PFN, FileAttribute
}

public enum AppControlRuleType
{
    Publisher, FileAttribute, FilePath, Hash, ManagedInstaller, ManualReview
}

/// <summary>
/// Where signer details came from; Observed is the default value.
/// </summary>
public enum SignerSource
{
    Observed,
    /// <summary>Enumerated from the file's Authenticode certificate table on disk.</summary>
    CertificateTable,
    /// <summary>Signature chain-verified on this workstation against the live file.</summary>
    LiveVerification
}
