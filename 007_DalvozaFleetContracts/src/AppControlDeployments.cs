namespace Dalvoza.Fleet.Contracts;


/// <summary>An approved package the console can deploy.</summary>
public sealed record AppControlDeployablePackage(
    Guid PackageId,
    string Name,
    AppControlPackageKind Kind,
    string PolicyId,
    string VersionEx,
    bool AuditMode,
    DateTimeOffset? ApprovedAtUtc);

/// <summary>Deployment plans, the package list, ring presets and tags.</summary>
public sealed record AppControlDeploymentList
{
    /// <summary>
    /// Every list here starts empty rather than null, so a list left unset by the sender still
    /// reads as an empty list.
    /// </summary>
    public IReadOnlyList<AppControlDeploymentSummary> Plans { get; init; } = [];

    public IReadOnlyList<AppControlDeployablePackage> Packages { get; init; } = [];

    public IReadOnlyList<AppControlRingDefinition> DefaultRings { get; init; } = [];

    public IReadOnlyList<string> KnownTags { get; init; } = [];

    /// <summary>
    /// CanCreate and RingsEnabled stay false unless they are set.
    /// </summary>
    public bool CanCreate { get; init; }

    public bool RingsEnabled { get; init; }
}

/// <summary>What a deployment targets and which rings gate it.</summary>
public sealed record AppControlDeploymentCreateRequest
{
    /// <summary>
    /// Upper bound on the number of entries in Rings. The default ladder uses four of these six.
    /// </summary>
    public const int MaxRings = 6;

    public Guid PackageId { get; init; }

    public string? Name { get; init; }

    public AppControlDeploymentChannel Channel { get; init; }

    /// <summary>
    /// Left empty, this list gives a request with no rings; per the DefaultRings comment, the
    /// default ladder applies when none is supplied.
    /// </summary>
    public IReadOnlyList<AppControlRingDefinition> Rings { get; init; } = [];
}

/// <summary>A lifecycle action against a plan, its ring decision or its remediation proposal.</summary>
public sealed record AppControlDeploymentActionRequest
{
    /// <summary>
    /// Length limit for Note. Reference has its own, shorter limit of 256.
    /// </summary>
    public const int MaxText = 1000;

    public const int MaxReference = 256;

    public AppControlDeploymentAction Action { get; init; }

    /// <summary>The ring number for the ring actions; null otherwise.</summary>
    public int? Ring { get; init; }

    public string? Note { get; init; }

    public string? Reference { get; init; }

    /// <summary>
    /// The plan's concurrency stamp, so a decision made against a plan another admin has since changed
    /// is refused rather than applied.
    /// </summary>
    public string ConcurrencyStamp { get; init; } = string.Empty;
}

/// <summary>
/// Display labels, channel instructions and the default ring ladder shared by the console and the
/// backend.
/// </summary>
public static class AppControlDeployments
{
    /// <summary>A deployment that can still move.</summary>
    public static bool IsOpen(AppControlDeploymentState state) => state <= AppControlDeploymentState.Validating;

    /// <summary>
    /// Every Describe overload falls back to the enum name, so a value added later still displays
    /// something instead of throwing.
    /// </summary>
    public static string Describe(AppControlDeploymentState state) => state switch
    {
        AppControlDeploymentState.AwaitingApproval => "Awaiting approval",
        AppControlDeploymentState.Approved => "Approved",
        AppControlDeploymentState.InProgress => "In progress",
        AppControlDeploymentState.Validating => "Post-deployment validation",
        AppControlDeploymentState.Completed => "Completed",
        AppControlDeploymentState.RolledBack => "Rolled back",
        AppControlDeploymentState.Cancelled => "Cancelled",
        AppControlDeploymentState.Rejected => "Rejected",
        _ => state.ToString(),
    };

    public static string Describe(AppControlRingState state) => state switch
    {
        AppControlRingState.Pending => "Pending",
        AppControlRingState.Deployed => "Deployed, observing",
        AppControlRingState.Passed => "Passed",
        AppControlRingState.RolledBack => "Rolled back",
        _ => state.ToString(),
    };

    /// <summary>
    /// Unlike the others, the unnamed arm of Instructions below is not a fallback to the name.
    /// CustomerProcess and any channel without its own arm get the generic hand-off steps.
    /// </summary>
    public static string Describe(AppControlDeploymentChannel channel) => channel switch
    {
        AppControlDeploymentChannel.Intune => "Microsoft Intune",
        AppControlDeploymentChannel.ConfigurationManager => "Configuration Manager",
        AppControlDeploymentChannel.CustomerProcess => "Your policy publishing process",
        AppControlDeploymentChannel.LabScript => "Lab script (CiTool)",
        _ => channel.ToString(),
    };

    /// <summary>
    /// Advance is labelled "Pass ring", and it moves a ring to the Passed state.
    /// </summary>
    public static string Describe(AppControlDeploymentAction action) => action switch
    {
        AppControlDeploymentAction.Approve => "Approve plan",
        AppControlDeploymentAction.Reject => "Reject plan",
        AppControlDeploymentAction.ApproveRing => "Approve ring",
        AppControlDeploymentAction.MarkDeployed => "Record deployment",
        AppControlDeploymentAction.Advance => "Pass ring",
        AppControlDeploymentAction.Validate => "Validate and close",
        AppControlDeploymentAction.Rollback => "Roll back",
        AppControlDeploymentAction.Cancel => "Cancel plan",
        _ => action.ToString(),
    };

    /// <summary>The steps an operator takes in the publishing channel once the deployment is approved.</summary>
    public static IReadOnlyList<string> Instructions(
        AppControlDeploymentChannel channel, string policyId, string versionEx, string sha256) => channel switch
    {
        AppControlDeploymentChannel.Intune =>
        [
            $"Download the approved XML from the package page and check its SHA-256 is {sha256}.",
            "Intune admin center → Endpoint security → App Control for Business → Create Policy (platform Windows).",
            "Configuration settings → Enter XML data → upload the XML. Intune compiles it; supplemental policies need a base that allows supplementals.",
            "Assign the policy to the Entra group of the next ring only (create one group per ring that mirrors its Dalvoza tag).",
            "Record the deployment here with the Intune policy name and group as the reference, then watch the ring's gate.",
            "For the next ring, add its group to the same policy's assignments; never jump straight to all devices.",
        ],
        AppControlDeploymentChannel.ConfigurationManager =>
        [
            $"Download the XML, check its SHA-256 is {sha256}, and compile it: ConvertFrom-CIPolicy -XmlFilePath <file>.xml -BinaryFilePath {policyId}.cip.",
            "Distribute the .cip with your usual package or script to the next ring's collection (CiTool --update-policy).",
            "Record the deployment here with the collection name as the reference.",
        ],
        AppControlDeploymentChannel.LabScript =>
        [
            $"On each lab device, as an administrator: compile the XML (ConvertFrom-CIPolicy) and run CiTool --update-policy {policyId}.cip.",
            "Use only on lab devices. Dalvoza never runs this for you.",
            "Record the deployment here with the device names as the reference.",
        ],
        _ =>
        [
            $"Hand the approved XML and manifest (SHA-256 {sha256}, version {versionEx}) to your policy publishing process.",
            "Deploy to the next ring only, then record the deployment here with your change reference.",
        ],
    };

    /// <summary>
    /// The default ladder when none is supplied: Lab, then IT pilot, pre-production, and production.
    /// </summary>
    public static IReadOnlyList<AppControlRingDefinition> DefaultRings { get; } =
    [
        new()
        {
            // The Lab ring allows no new blocks and no affected devices and needs every device
            // converged, so any block at all holds the plan at the first ring. It sets no
            // RequiredApprovals, unlike the later rings.
            Name = "Lab",
            Tags = ["Lab"],
            MinimumObservationHours = 24,
            MaxNewBlocks = 0,
            MaxAffectedDevices = 0,
            MinimumConvergedPercent = 100,
            RollbackPlan = "Remove the policy from the lab devices.",
        },
        new()
        {
            Name = "IT pilot",
            Tags = ["IT"],
            MinimumObservationHours = 72,
            MaxNewBlocks = 10,
            MaxAffectedDevices = 3,
            MinimumConvergedPercent = 95,
            RequiredApprovals = 1,
        },
        new()
        {
            Name = "Pre-production",
            Tags = ["PreProd"],
            MinimumObservationHours = 72,
            MaxNewBlocks = 25,
            MaxAffectedDevices = 10,
            MinimumConvergedPercent = 95,
            RequiredApprovals = 1,
        },
        new()
        {
            Name = "Broad production",
            MinimumObservationHours = 168,
            MaxNewBlocks = 100,
            MaxAffectedDevices = 50,
            MinimumConvergedPercent = 95,
            RequiredApprovals = 2,
        },
    ];
}
