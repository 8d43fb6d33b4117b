/*
 * Translates raw event type strings into readable labels and one of three categories (people,
 * devices, service) so activity entries can be shown, grouped and filtered the same way
 * everywhere. A single static table built once when the type is first used holds every known event
 * with its label and default category. The table is never changed afterwards, and every public
 * member reads from it. `All` exposes the table sorted by label. `IsKnown` and `Label` look up a
 * single event. `CategoryOf` decides the category from the actor's identity first and falls back
 * to the table's category only when the identity says nothing. `Slug` and `ParseSlug` convert a
 * category to and from a lowercase text form.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Plain words and the three sections for everything the system records, so the
/// Activity page looks the same wherever it is open.
/// </summary>
public static class FleetActivityCatalog
{
    /// <summary>
    /// Keys use ordinal comparison, so lookups are case-sensitive: "AgentHeartbeat" is found but
    /// "agentheartbeat" is not, and `Label` then returns the raw string. Each entry's category is
    /// only a default, because `CategoryOf` can override it from the actor identity. No entry uses
    /// `FleetActivityCategory.Unknown`; that value only comes from the fallback in `CategoryOf`.
    /// The initializer assigns through the indexer, so a repeated key would quietly replace the
    /// earlier entry instead of throwing. `All` reorders these entries by label, ignoring case, so
    /// the order written here has no effect on what is displayed.
    /// </summary>
    static readonly Dictionary<string, (string Label, FleetActivityCategory Category)> Events =
        new(StringComparer.Ordinal)
        {
            ["FleetRegistrationAccepted"] = ("Device registered", FleetActivityCategory.Devices),
            ["AgentReregistered"] = ("Device registered again", FleetActivityCategory.Devices),
            ["AgentRegistrationApproved"] = ("Approved a device", FleetActivityCategory.People),
            ["FleetRegistrationRejected"] = ("Device registration refused", FleetActivityCategory.Devices),
            ["AgentAuthenticated"] = ("Device signed in", FleetActivityCategory.Devices),
            ["AgentAuthenticationFailed"] = ("Device sign-in failed", FleetActivityCategory.Devices),
            ["AgentHeartbeat"] = ("Device heartbeat", FleetActivityCategory.Devices),
            ["CapabilityPublished"] = ("Device published what it can answer", FleetActivityCategory.Devices),
            ["CapabilityRequested"] = ("Asked for device capabilities", FleetActivityCategory.People),
            ["AuthorizationDecision"] = ("Permission check", FleetActivityCategory.People),
            ["MessageSubmitted"] = ("Sent a request to a device", FleetActivityCategory.People),
            ["MessageDelivered"] = ("Device collected a request", FleetActivityCategory.Devices),
            ["MessageProcessing"] = ("Device working on a request", FleetActivityCategory.Devices),
            ["ResponseSubmitted"] = ("Device answered", FleetActivityCategory.Devices),
            ["RequestExpired"] = ("Request expired", FleetActivityCategory.Service),
            ["AgentDisabled"] = ("Disabled a device", FleetActivityCategory.People),
            ["AgentRevoked"] = ("Revoked a device", FleetActivityCategory.People),
            ["CertificateRotated"] = ("Device certificate rotated", FleetActivityCategory.Devices),
            ["TenantBoundaryRejected"] = ("Refused: wrong tenant", FleetActivityCategory.Devices),
            ["DomainBoundaryRejected"] = ("Refused: domain not authorized", FleetActivityCategory.Devices),
            ["ReplayRejected"] = ("Refused: replayed request", FleetActivityCategory.Devices),
            ["ContractVersionRejected"] = ("Refused: unsupported version", FleetActivityCategory.Devices),
            ["CapabilityClaimRejected"] = ("Refused: capability claim", FleetActivityCategory.Devices),
            ["CapabilityDiscovered"] = ("Viewed device capabilities", FleetActivityCategory.People),
            ["MessagePolled"] = ("Device checked for work", FleetActivityCategory.Devices),
            ["MessageFailed"] = ("Device request failed", FleetActivityCategory.Devices),
            ["RequestStatusRead"] = ("Read a request's status", FleetActivityCategory.People),
            ["QuerySubmitted"] = ("Ran a query", FleetActivityCategory.People),
            ["QueryCancelled"] = ("Cancelled a query", FleetActivityCategory.People),
            ["QueryResultRead"] = ("Read query results", FleetActivityCategory.People),
            ["ModelEgressAuthorized"] = ("AI analysis authorized", FleetActivityCategory.People),
            ["FleetModelEgressFailed"] = ("AI analysis refused", FleetActivityCategory.People),
            ["FleetModelEgressSucceeded"] = ("AI analysis performed", FleetActivityCategory.People),
            ["FleetEnrollmentAccepted"] = ("Device enrolled", FleetActivityCategory.Devices),
            ["FleetEnrollmentRejected"] = ("Enrollment refused", FleetActivityCategory.Devices),
            ["EnrollmentTokenIssued"] = ("Minted an enrollment secret", FleetActivityCategory.People),
            ["EnrollmentTokenRevoked"] = ("Revoked an enrollment secret", FleetActivityCategory.People),
            ["AgentReinstated"] = ("Reinstated a device", FleetActivityCategory.People),
            ["AgentEnumerated"] = ("Listed devices", FleetActivityCategory.People),
            ["CertificateRejected"] = ("Device certificate refused", FleetActivityCategory.Devices),
            ["CertificateBound"] = ("Device certificate bound", FleetActivityCategory.Devices),
            ["CertificateAuthorityRegistered"] = ("Registered a certificate authority", FleetActivityCategory.People),
            ["CertificateAuthorityDisabled"] = ("Disabled a certificate authority", FleetActivityCategory.People),

            ["DeviceAttested"] = ("Device attested (Entra)", FleetActivityCategory.Devices),
            ["DeviceAttestationRejected"] = ("Device attestation refused", FleetActivityCategory.Devices),
            ["DeviceCertificateIssued"] = ("Device certificate issued", FleetActivityCategory.Devices),
            ["DeviceRekeyed"] = ("Device key replaced", FleetActivityCategory.Devices),
            ["DeviceCertificateRevoked"] = ("Revoked a device certificate", FleetActivityCategory.People),
            ["DeviceSuspendedByDirectory"] = ("Device suspended (disabled in Entra)", FleetActivityCategory.Service),
            ["DeviceSignatureRejected"] = ("Device signature refused", FleetActivityCategory.Devices),
            ["DeviceAuthorityCreated"] = ("Created the device certificate authority", FleetActivityCategory.People),
            ["DeviceIdentitySettingsChanged"] = ("Changed device identity settings", FleetActivityCategory.People),
            ["PostureRefreshQueued"] = ("Posture refresh queued", FleetActivityCategory.Service),
            ["PostureRefreshRequested"] = ("Requested a posture sync", FleetActivityCategory.People),
            ["PostureRead"] = ("Viewed posture", FleetActivityCategory.People),
            ["SavedQueryChanged"] = ("Changed a saved or custom query", FleetActivityCategory.People),
            ["PostureBaselineChanged"] = ("Changed a baseline", FleetActivityCategory.People),
            ["ClientConfigurationChanged"] = ("Changed what devices report", FleetActivityCategory.People),
            ["NoiseFiltersChanged"] = ("Changed the noise filters", FleetActivityCategory.People),
            ["WatchListChanged"] = ("Changed the watch list", FleetActivityCategory.People),
            ["AlertSettingsChanged"] = ("Changed the fleet-wide alert settings", FleetActivityCategory.People),
            ["FleetWideChangeDetected"] = ("Saw a fleet-wide setting change", FleetActivityCategory.Service),
            ["RetentionChanged"] = ("Changed how long data is kept", FleetActivityCategory.People),
            ["AsrExclusionRequested"] = ("Asked for an ASR exclusion", FleetActivityCategory.People),
            ["AsrExclusionApproved"] = ("Approved an ASR exclusion", FleetActivityCategory.People),
            ["AsrExclusionDenied"] = ("Denied an ASR exclusion", FleetActivityCategory.People),
            ["AsrExclusionCancelled"] = ("Withdrew an ASR exclusion request", FleetActivityCategory.People),
            ["AsrExclusionOutcome"] = ("A device answered an ASR exclusion", FleetActivityCategory.Service),
            ["AsrExclusionRemovalRequested"] = ("Asked to take off an ASR exclusion", FleetActivityCategory.People),
            ["AsrExclusionSettingsChanged"] = ("Changed the ASR exclusion rules", FleetActivityCategory.People),
            ["PortalSignedIn"] = ("Signed in to the portal", FleetActivityCategory.People),
            ["PortalSignInRefused"] = ("Signed in but has no access", FleetActivityCategory.People),
            ["IntegrationConnected"] = ("Connected an integration", FleetActivityCategory.People),
            ["DataQueried"] = ("Ran a query on the Data page", FleetActivityCategory.People),
            ["DataQuerySaved"] = ("Saved a query on the Data page", FleetActivityCategory.People),
            ["DataQueryDeleted"] = ("Deleted a saved query on the Data page", FleetActivityCategory.People),
            ["IntegrationSyncRun"] = ("Synced Intune and Defender data now", FleetActivityCategory.People),
            ["OperatorScopeChanged"] = ("Changed access", FleetActivityCategory.People),
            ["TenantSettingsChanged"] = ("Changed tenant settings", FleetActivityCategory.People),
            ["PostureViewChanged"] = ("Changed a saved view", FleetActivityCategory.People),
            ["PostureExportScheduleChanged"] = ("Changed a scheduled export", FleetActivityCategory.People),
            ["PostureExportGenerated"] = ("Generated a scheduled export", FleetActivityCategory.Service),
            ["PostureExportDownloaded"] = ("Downloaded an export", FleetActivityCategory.People),
            ["PostureSnapshotTaken"] = ("Took the daily posture snapshot", FleetActivityCategory.Service),
            ["AuditLogRead"] = ("Viewed the activity log", FleetActivityCategory.People),
            ["AuditLogExported"] = ("Exported the activity log", FleetActivityCategory.People),
            ["AppControlSettingsChanged"] = ("Changed App Control management", FleetActivityCategory.People),
            ["AppControlExpectedPolicyChanged"] = ("Changed expected App Control policies", FleetActivityCategory.People),
            ["AppControlInventoryRefreshed"] = ("Rebuilt App Control inventory", FleetActivityCategory.Service),
            ["AppControlAlertChanged"] = ("Acted on an App Control alert", FleetActivityCategory.People),
            ["AppControlNotificationSettingsChanged"] = ("Changed App Control notifications", FleetActivityCategory.People),
            ["AppControlApplicationsIngested"] = ("Updated the App Control application catalog", FleetActivityCategory.Service),
            ["AppControlEventsImported"] = ("Imported App Control events", FleetActivityCategory.People),
            ["AppControlApplicationMerged"] = ("Merged or separated App Control applications", FleetActivityCategory.People),
            ["AppControlReviewChanged"] = ("Acted on an App Control review", FleetActivityCategory.People),
            ["AppControlFileScanRequested"] = ("Asked devices for an application's files", FleetActivityCategory.People),
            ["AppControlPolicyPackageChanged"] = ("Acted on an App Control policy package", FleetActivityCategory.People),
            ["AppControlDeploymentChanged"] = ("Acted on an App Control deployment plan", FleetActivityCategory.People),
            ["AppControlRegisterExported"] = ("Exported the App Control application register", FleetActivityCategory.People),
            ["LicenseImported"] = ("Imported a Dalvoza license", FleetActivityCategory.People),
            ["LicenseImportAttempted"] = ("Checked a Dalvoza license file before importing", FleetActivityCategory.People),
            ["LicenseImportFailed"] = ("Was refused importing a Dalvoza license", FleetActivityCategory.People),
            ["LicenseValidated"] = ("Validated the installed Dalvoza license", FleetActivityCategory.People),
            ["LicenseReplaced"] = ("Replaced the Dalvoza license", FleetActivityCategory.People),
            ["LicenseStatusChanged"] = ("Dalvoza license status changed", FleetActivityCategory.People),
            ["LicenseFeatureDenied"] = ("Was refused a feature the license does not include", FleetActivityCategory.People),
            ["LicenseLimitExceeded"] = ("Reached a Dalvoza license limit", FleetActivityCategory.People),
            ["LicenseSummaryDownloaded"] = ("Downloaded the Dalvoza license summary", FleetActivityCategory.People),
            ["LicenseSecurityRejected"] = ("A Dalvoza license failed a security check", FleetActivityCategory.People),
            ["LicenseHistoryViewed"] = ("Viewed the Dalvoza license history", FleetActivityCategory.People),
            ["PersistenceDecisionRecorded"] = ("Decided a persistence finding", FleetActivityCategory.People),
            ["McpDecisionRecorded"] = ("Decided an MCP server", FleetActivityCategory.People),
            ["RemediationProposed"] = ("Proposed a remediation", FleetActivityCategory.People),
            ["RemediationApproved"] = ("Approved a remediation", FleetActivityCategory.People),
            ["RemediationExecuted"] = ("Ran a remediation", FleetActivityCategory.People),
            ["RemediationVerified"] = ("Verified a remediation", FleetActivityCategory.People),
            ["RemediationRolledBack"] = ("Rolled back a remediation", FleetActivityCategory.People),
            ["RemediationCancelled"] = ("Cancelled a remediation", FleetActivityCategory.People),
            ["HorizonPolicyChanged"] = ("Changed the Horizon invariant policy", FleetActivityCategory.People),
            ["InternalNetworkChanged"] = ("Changed the firewall Internal IP Space", FleetActivityCategory.People),
            ["IpEnrichmentImported"] = ("Imported IP enrichment data", FleetActivityCategory.People),
        };

    /// <summary>Every event the portal knows, for the legend and the search box.</summary>
    public static IReadOnlyList<(string EventType, string Label, FleetActivityCategory Category)> All { get; } =
        [.. Events.Select(e => (e.Key, e.Value.Label, e.Value.Category)).OrderBy(e => e.Label, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Null gives false without touching the dictionary, since a null key would make the lookup
    /// throw. Matching is exact and case-sensitive, so "AgentRevoked" is known and "agentRevoked"
    /// is not. `Label` makes the same lookup but falls back to the input string, or to an empty
    /// string for null, instead of reporting the miss.
    /// </summary>
    public static bool IsKnown(string? eventType) => eventType is not null && Events.ContainsKey(eventType);

    /// <summary>The readable name, or the raw event type when it is not known.</summary>
    public static string Label(string? eventType) =>
        eventType is not null && Events.TryGetValue(eventType, out var entry) ? entry.Label : eventType ?? string.Empty;

    /// <summary>
    /// Who it was, judged first from the identity itself and only then from the
    /// event's default. A device identity is a device even on an event that
    /// is named for people.
    /// </summary>
    public static FleetActivityCategory CategoryOf(string? eventType, string? actorIdentity)
    {
        // Null and empty actors skip the identity checks and go straight to the event's default
        // category. A whitespace-only actor such as " " passes this guard but matches none of the
        // prefixes below, so it also ends at the default.
        if (!string.IsNullOrEmpty(actorIdentity))
        {
            // Working on a span lets the case-insensitive `Equals` and `StartsWith` checks below
            // run without creating lowered or trimmed copies of the identity string.
            var identity = actorIdentity.AsSpan();

            // The service test runs before the device tests, so an identity that could match both
            // is treated as service. It matches only the exact word "service" or text starting
            // with "service:", in any case. For example, "Service:expiry" matches, but "services"
            // does not; that identity fails every check and falls back to the event's default.
            if (identity.Equals("service", StringComparison.OrdinalIgnoreCase)
                || identity.StartsWith("service:", StringComparison.OrdinalIgnoreCase))
            {
                // This overrides the table. For example, `AgentRevoked` defaults to People, but
                // with actor "service:cleanup" it is counted as Service.
                return FleetActivityCategory.Service;
            }

            // A device is recognised by the prefix "device:" or "entra-device:", or by the whole
            // identity being "anonymous". Only the exact word counts: "anonymous:x" does not match
            // and falls through to the event default. Case is ignored throughout, so "DEVICE:42"
            // matches.
            if (identity.StartsWith("device:", StringComparison.OrdinalIgnoreCase)
                || identity.StartsWith("entra-device:", StringComparison.OrdinalIgnoreCase)
                || identity.Equals("anonymous", StringComparison.OrdinalIgnoreCase))
            {
                // This is why a device actor on a people-named event, such as "device:42" on
                // `MessageSubmitted` (default People), is counted under Devices.
                return FleetActivityCategory.Devices;
            }
        }

        // This line is reached when the actor is missing or is neither a service nor a device
        // identity. The event's stored category is used when the event is known. An unknown or
        // null event type gives `Unknown`; for example, an operator identity on an event named
        // "SomethingNew" yields `Unknown`.
        return eventType is not null && Events.TryGetValue(eventType, out var entry)
            ? entry.Category
            : FleetActivityCategory.Unknown;
    }

    /// <summary>
    /// Only the three real categories get their own text. `Unknown`, and any other value the enum
    /// may hold, becomes "all". Because `ParseSlug` returns null for "all", converting `Unknown` to
    /// text and back gives null rather than `Unknown`. Only People, Devices and Service survive
    /// that round trip unchanged.
    /// </summary>
    public static string Slug(FleetActivityCategory category) => category switch
    {
        FleetActivityCategory.People => "people",
        FleetActivityCategory.Devices => "devices",
        FleetActivityCategory.Service => "service",
        _ => "all",
    };

    /// <summary>
    /// Input is lowered with the invariant culture before matching, so "People" and "DEVICES" parse
    /// the same as their lowercase forms. A null slug short-circuits to null through the `?.`
    /// operator. "all", an empty string and any unrecognised text also give null, so callers cannot
    /// tell an unknown slug from a missing one by the result alone.
    /// </summary>
    public static FleetActivityCategory? ParseSlug(string? slug) => slug?.ToLowerInvariant() switch
    {
        "people" => FleetActivityCategory.People,
        "devices" => FleetActivityCategory.Devices,
        "service" => FleetActivityCategory.Service,
        _ => null,
    };
}
