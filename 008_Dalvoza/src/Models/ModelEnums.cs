/*
 * Shared model enums. Those marked Flags use power-of-two values that combine with bitwise OR, and
 * None is 0. The rest are single choices, most numbered implicitly from 0 in declared order.
 */
using System;

namespace Dalvoza.Models;

public enum AiAuthMode
{
    Default,
    InteractiveBrowser,
    ManagedIdentity
}

public enum AiKeyStorageMode
{
    DpapiUser = 0,
    DpapiMachine = 1,
    AzureKeyVault = 2,
    EntraSignIn = 3,
    /// <summary>
    /// ManagedIdentity has the same value 3 as EntraSignIn, so the two compare equal and a stored 3
    /// reads back as that one value. Passing false to Obsolete makes its use a compiler warning,
    /// not an error.
    /// </summary>
    [Obsolete("Renamed to EntraSignIn - the mode uses an interactive user sign-in, not an Azure Managed Identity.", false)]
    ManagedIdentity = EntraSignIn
}

/// <summary>
/// Security | Troubleshooting gives 3. HasFlag checks each bit separately.
/// </summary>
[Flags]
public enum AiSummaryFocus
{
    None = 0,
    Security = 1,
    Troubleshooting = 2
}

public enum AsrExclusionKind
{
    Permanent,
    Temporary
}

public enum AsrExclusionScope
{
    PerRule,
    Global
}

public enum AsrMode
{
    /// <summary>
    /// The explicit values are not contiguous (-1, 0, 1, 2, 6), so casting an unlisted int such as
    /// 3 yields an unnamed value. -1 leaves 0 for Disabled.
    /// </summary>
    NotConfigured = -1,
    Disabled = 0,
    Block = 1,
    Audit = 2,
    Warn = 6
}

public enum AsrSource
{
    NotConfigured,
    PolicyManager,
    GroupPolicy,
    Local,
    Unknown
}

[Flags]
public enum ExportFormat
{
    None = 0,
    Pdf = 1,
    Html = 2
}

[Flags]
public enum ExportSections
{
    None = 0,
    Dashboard = 1,
    SystemInfo = 2,
    DefenderStatus = 4,
    DeviceGuard = 8,
    AppControlStatus = 16,
    IntuneEnrollment = 32,
    FirewallProfiles = 64,
    DeviceControlPolicy = 128,
    WfpFilters = 256,
    CollectionNotes = 512,
    FirewallEvents = 1024,
    DeviceControlEvents = 2048,
    AppControlEvents = 4096,
    DefenderPolicies = 8192,
    DefenderLogs = 16384,
    WdacPolicies = 32768,
    AdvancedHunting = 65536,
    FleetImpact = 131072,
    ImpactScanner = 262144,
    Storage = 524288,
    /// <summary>
    /// -1 has every bit set, so All includes all twenty sections (1 through 524288), and HasFlag on
    /// All is true for each of them.
    /// </summary>
    All = -1
}

public enum FileScanPrediction
{
    Unknown,
    Allowed,
    WouldBeBlocked,
    WouldBeAudited,
    BlockedByPolicy
}

public enum LatestFetchState
{
    Pending,
    Success,
    Failed
}

public enum RebootSeverity
{
    Informational,
    Warning,
    Critical
}

[Flags]
public enum RedactionOptions
{
    None = 0,
    MachineName = 1,
    Upn = 2,
    SerialNumber = 4,
    IpAddresses = 8
}

public enum SecurityControlPriority
{
    /// <summary>
    /// Critical is 0, so sorting by numeric value puts it first.
    /// </summary>
    Critical,
    High,
    Medium,
    Low
}

public enum SecurityControlStatus
{
    Unknown,
    NotImplemented,
    PartiallyImplemented,
    FullyImplemented,
    NotApplicable
}

public enum SecurityProductHealth
{
    Unknown,
    Healthy,
    SignaturesOutOfDate,
    Disabled,
    Expired
}

public enum VersionHealth
{
    Unknown,
    UpToDate,
    OutOfDate
}
