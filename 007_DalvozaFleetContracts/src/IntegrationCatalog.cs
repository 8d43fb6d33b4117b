namespace Dalvoza.Fleet.Contracts;

/// <summary>
///     A Microsoft 365 service Dalvoza can be connected to.
/// </summary>
public sealed record FleetIntegrationDefinition(
    string Key,
    string Name,
    string Summary,
    string ResourceAppId,
    IReadOnlyList<(string Scope, string Purpose)> Permissions);

/// <summary>
///     The services Dalvoza knows how to connect to, and the permissions each asks for.
/// </summary>
/// <remarks>
///     Microsoft Graph and Microsoft Defender for Endpoint are different resources, so each
///     has its own resource identifier.
/// </remarks>
public static class FleetIntegrationCatalog
{
    /// <summary>The Microsoft Graph resource.</summary>
    public const string GraphAppId = "00000003-0000-0000-c000-000000000000";

    /// <summary>Microsoft Defender for Endpoint.</summary>
    /// <remarks>
    ///     It is a first-party resource, so it has this identifier in every tenant there
    ///     is, commercial and government alike.
    /// </remarks>
    public const string DefenderAppId = "fc780465-2017-40d4-a0c5-307022471b92";

    /// <summary>Every connection Dalvoza offers.</summary>
    public static IReadOnlyList<FleetIntegrationDefinition> All { get; } =
    [
        new("entra", "Microsoft Entra ID",
            "Find people and groups by name on Access.", GraphAppId,
        [
            ("User.Read.All", "Find people by name."),
            ("GroupMember.Read.All", "Find security groups by name.")
        ]),
        new("intune", "Microsoft Intune",
            "Read managed devices, their configuration and apps.", GraphAppId,
        [
            ("DeviceManagementManagedDevices.Read.All", "Managed devices and their compliance."),
            ("DeviceManagementConfiguration.Read.All", "Configuration and compliance policies."),
            ("DeviceManagementApps.Read.All", "Apps and their install state.")
        ]),
        new("defender", "Microsoft Defender for Endpoint",
            "Read machines, alerts, vulnerabilities and software.", DefenderAppId,
        [
            ("Machine.Read.All", "Machines Defender knows about."),
            ("Alert.Read.All", "Alerts and incidents."),
            ("Vulnerability.Read.All", "Known vulnerabilities."),
            ("Software.Read.All", "Installed software inventory."),
            ("Score.Read.All", "The exposure score over time.")
        ])
    ];

    /// <summary>The connection with this key, or <c>null</c>.</summary>
    public static FleetIntegrationDefinition? Find(string? key) =>
        All.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>The resource to ask a token for.</summary>
    /// <remarks>
    ///     Graph's resource is the endpoint itself, so a sovereign cloud's endpoint is its
    ///     own resource with no second address kept alongside it. Defender's resource is a
    ///     separate host again in a sovereign cloud, so it is chosen by which cloud the
    ///     endpoint looks like rather than kept as another setting that would have to be
    ///     changed in step with it.
    /// </remarks>
    public static string Audience(FleetIntegrationDefinition definition, string graphEndpoint)
    {
        // A null definition throws here before its ResourceAppId is read. Any ResourceAppId other
        // than GraphAppId, not only DefenderAppId, falls through to the Defender hosts.
        ArgumentNullException.ThrowIfNull(definition);
        var endpoint = (graphEndpoint ?? string.Empty).TrimEnd('/');

        // Graph definitions use the trimmed endpoint itself as the audience, so a sovereign Graph
        // endpoint needs no separate mapping here. A null endpoint gives an empty audience, not an
        // exception, and nothing checks that the endpoint is a URL.
        if (definition.ResourceAppId == GraphAppId)
            return endpoint;

        return endpoint.Contains(".us", StringComparison.OrdinalIgnoreCase)
            ? "https://api-gov.securitycenter.microsoft.us"
            : "https://api.securitycenter.microsoft.com";
    }
}

/// <summary>One permission a connection asks for, and whether the tenant agreed to it.</summary>
public sealed record FleetIntegrationPermission
{
    /// <summary>The Microsoft name for the permission.</summary>
    public required string Name { get; init; } = string.Empty;

    /// <summary>What it is asked for, in words the administrator can form an opinion on.</summary>
    public required string Purpose { get; init; } = string.Empty;

    /// <summary>True when the tenant has granted it.</summary>
    public required bool Granted { get; init; }
}

/// <summary>Whether a Microsoft 365 service is connected, and how that turned out.</summary>
public sealed record FleetIntegrationStatus
{
    /// <summary>The connection's key.</summary>
    public required string Key { get; init; } = string.Empty;

    /// <summary>How it is named.</summary>
    public required string Name { get; init; } = string.Empty;

    /// <summary>What connecting it brings.</summary>
    public required string Summary { get; init; } = string.Empty;

    /// <summary>True when this can say anything about the connection at all.</summary>
    public required bool Available { get; init; }

    /// <summary>True when a tenant has connected and Microsoft has granted the permissions.</summary>
    public required bool Connected { get; init; }

    /// <summary>Each permission asked for, whether it was granted, and why it is needed.</summary>
    public IReadOnlyList<FleetIntegrationPermission> Permissions { get; init; } = [];

    /// <summary>Why it cannot be connected, or what the store actually said.</summary>
    public string? Message { get; init; }

    /// <summary>When it was last synchronised, or <c>null</c> if it never has been.</summary>
    public DateTimeOffset? SyncedUtc { get; init; }

    /// <summary>How many records it brought in last time.</summary>
    public int SyncedRows { get; init; }

    /// <summary>Why the last synchronisation failed, or <c>null</c> if it succeeded.</summary>
    public string? SyncProblem { get; init; }
}

/// <summary>The answer to asking a connection to bring the data now.</summary>
public sealed record FleetIntegrationSyncResult
{
    /// <summary>True when the record has been queued to be brought in.</summary>
    public required bool Started { get; init; }

    /// <summary>What to say when it did not start.</summary>
    public string? Message { get; init; } = string.Empty;
}
