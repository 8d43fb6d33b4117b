using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Models;

public enum AppControlScrutinyLevel
{
    None,
    Info,
    Check,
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
    LegacyWindowsDefenderAtp
}

public enum AdvancedHuntingExportScope
{
    SelectedEvents,
    Publishers,
    AllEvents
}

/// <summary>
/// Aggregation tiers from broadest to most specific.
/// </summary>
public enum AppControlAggregationLevel
{
    Publisher,
    Product,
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
    NotEvaluated,
    BuiltIn,
    DeferToPublisherBlockRule,
    WouldBlockFileLocation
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
    Publisher, FileAttribute, FilePath, Hash, ManagedInstaller, ManualReview,
    None, Unsigned, DigestByType
}

/// <summary>
/// Where signer details came from; EmbeddedSignature (observed at launch) is the default value.
/// </summary>
public enum SignerSource
{
    EmbeddedSignature,
    /// <summary>Enumerated from the file's Authenticode certificate table on disk.</summary>
    DeviceFileCertificate,
    /// <summary>Signature chain-verified on this workstation against the live file.</summary>
    LiveVerification,
    Unknown
}
