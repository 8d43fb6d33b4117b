using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.Decisions.SharePoint;

/// <summary>The columns actually available to a session: the full schema when the list can take
/// uploads, the applications schema when it cannot.</summary>
public static class SharePointColumnSets
{
    public const string ApplicationsLevel = "Applications";
    public const string FilesLevel = "Files";

    /// <summary>Every column in the field catalog.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> Files =
        new System.Collections.Generic.HashSet<string>(DecisionFieldCatalog.All.Select(f => f.Name), System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Application decision columns.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> Applications =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Title", "DecisionKey", "TenantId",
            "SchemaVersion", "DecisionScope", "ApplicationName",
            "ApplicationVersion", "PublisherName",
            "DeviceCount", "FileCount", "FirstSeen", "LastSeen",
            "Decision", "DecisionOwner", "Ticket", "DecisionNotes",
            "ReviewStatus", "ReviewDate", "DecisionDate", "DecidedBy",
            "DecisionRevision", "IsArchived"
        };

    /// <summary>The column set that matches the store's configuration.</summary>
    public static System.Collections.Generic.IReadOnlySet<string> For(SharePointDecisionStoreSettings s)
        => s.UploadsFiles ? Files : Applications;

    /// <summary>The columns a writer must not send: every catalog column outside the set, plus the columns the live list lacks.</summary>
    public static System.Collections.Generic.IReadOnlySet<string> OmittedFrom(
        System.Collections.Generic.IReadOnlySet<string> set,
        System.Collections.Generic.IEnumerable<string> missing)
        => new System.Collections.Generic.HashSet<string>(
            DecisionFieldCatalog.All.Select(f => f.Name).Where(n => !set.Contains(n)).Concat(missing ?? System.Linq.Enumerable.Empty<string>()),
            System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Columns never shown to the user.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> Hidden =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "DecisionKey", "TenantId", "SchemaVersion", "DecisionScope"
        };

}

/// <summary>Result of attempting to open a store. The session wires the one validated store and
/// sync service used for every read and write.</summary>
public sealed class SharePointSessionOpenResult
{
    public SharePointDecisionSession? Session { get; init; }
    public SharePointConnectionResult? Connection { get; init; }
    public SchemaValidationResult? Schema { get; init; }
    public bool IsOpen => Session != null;
    public string Error { get; init; } = "";
    public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// An open, validated SharePoint decision store session. There is exactly one store and one sync
/// service instance, created here and reused for every read, write, sync and diagnostic check.
/// </summary>
public sealed class SharePointDecisionSession
{
    public SharePointDecisionStoreSettings Settings { get; }
    public SharePointConnectionResult Connection { get; }
    public SchemaValidationResult Schema { get; }
    public SharePointDecisionStore Store { get; }
    public DecisionSyncService Sync { get; }
    public SharePointGraphClient Graph { get; }

    public SharePointDecisionStore? AppStore { get; private set; }
    public DecisionSyncService? AppSync { get; private set; }
    public SchemaValidationResult? AppSchema { get; private set; }
    public string AppListDisplayName { get; private set; } = "";

    readonly DecisionCandidateFactory _candidates = new(new DecisionIdentityService());

    SharePointDecisionSession(SharePointDecisionStoreSettings settings, SharePointConnectionResult connection,
        SchemaValidationResult schema, SharePointGraphClient graph, SharePointDecisionStore store, DecisionSyncService sync)
    {
        Settings = settings;
        Connection = connection;
        Schema = schema;
        Graph = graph;
        Store = store;
        Sync = sync;
    }

    /// <summary>
    /// Verifies the configured site and list, validates the schema and constructs the single store
    /// and sync instance. Creates nothing on the server.
    /// </summary>
    public static async Task<SharePointSessionOpenResult> OpenAsync(
        HttpClient http, IGraphTokenProvider tokens, SharePointDecisionStoreSettings settings,
        IDecisionAuditSink? audit, bool allowInteractive, CancellationToken ct,
        System.Func<System.TimeSpan, CancellationToken, Task>? delay = null)
    {
        if (http == null) throw new System.ArgumentNullException(nameof(http));
        if (tokens == null) throw new System.ArgumentNullException(nameof(tokens));
        if (settings == null) throw new System.ArgumentNullException(nameof(settings));

        if (!settings.Enabled)
            return new SharePointSessionOpenResult { Error = "The SharePoint Decision Store is not enabled." };

        var service = new SharePointConnectionService(http, tokens);
        var connection = await service.TestConnectionAsync(settings, allowInteractive, ct).ConfigureAwait(false);
        if (!connection.IsConnected)
            return new SharePointSessionOpenResult { Connection = connection, Error = connection.Message };

        // A configured List ID must match the resolved list; the ID remains authoritative.
        if (!string.IsNullOrWhiteSpace(settings.ListId) && !string.Equals(settings.ListId.Trim(), connection.ListId, System.StringComparison.OrdinalIgnoreCase))
            return new SharePointSessionOpenResult { Connection = connection, Error = "The resolved list does not match the configured List ID." };

        // The resolved IDs go into settings before the schema check, so the schema service, store
        // and graph client below all use the same site and list IDs.
        SharePointConnectionService.ApplyResolved(settings, connection);

        // Parse is used without a check, because TestConnectionAsync has already refused an
        // unknown environment before this point.
        var cloud = System.Enum.Parse<AdvancedHuntingEnvironment>(settings.CloudEnvironment);
        var profile = SharePointCloudProfile.For(cloud);
        var graph = new SharePointGraphClient(http, tokens, profile,
            settings.PermissionMode, settings.TenantId);

        var schemaService = new SharePointSchemaService(graph) { Columns = SharePointColumnSets.For(settings) };
        var schema = await schemaService.ValidateAsync(settings.SiteId, settings.ListId, ct).ConfigureAwait(false);
        // A degraded schema is accepted; only a list that can take no synchronisation at all stops
        // the open and records an audit event.
        if (!schema.CanSynchronize && !schema.CanSynchronizeDegraded)
        {
            audit?.Record(new DecisionAuditEvent
            {
                Action = DecisionAuditAction.SchemaValidationFailed,
                Actor = connection.Username,
                Outcome = schema.Status.ToString()
            });
            return new SharePointSessionOpenResult { Connection = connection, Schema = schema, Error = schema.Message };
        }

        // The server's schema version is recorded in settings only after validation succeeds.
        settings.SchemaVersion = schema.ServerSchemaVersion;

        var store = new SharePointDecisionStore(graph, settings.SiteId, settings.ListId, settings.TenantId)
        {
            // Optional columns the list lacks must be omitted from writes, or the whole write fails.
            OmittedFields = SharePointColumnSets.OmittedFrom(SharePointColumnSets.For(settings), schema.MissingColumns)
        };
        var sync = new DecisionSyncService(store, new DecisionMergeService(), settings.TenantId, audit, delay);

        var warnings = new List<string>();
        if (!schema.CanSynchronize)
            warnings.Add("Running without optional column(s): " + string.Join(", ", schema.MissingColumns) + ". Use Create or validate list to add them.");

        // The applications-list members stay null here, so SynchronizeApplicationsAsync returns
        // null for a session opened this way.
        SharePointDecisionStore? appStore = null;
        DecisionSyncService? appSync = null;
        SchemaValidationResult? appSchema = null;
        string appListName = "";

        return new SharePointSessionOpenResult
        {
            Session = new SharePointDecisionSession(settings, connection, schema, graph, store, sync)
            {
                AppStore = appStore, AppSync = appSync, AppSchema = appSchema, AppListDisplayName = appListName
            },
            Connection = connection,
            Schema = schema,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Synchronises the candidates built from the Advanced Hunting results. Refuses when the query
    /// belongs to another tenant.
    /// </summary>
    public Task<DecisionSyncSummary> SynchronizeQueryAsync(
        IEnumerable<AppControlApplicationEntry>? applications,
        IEnumerable<AdvancedHuntingEvent>? events,
        DecisionQueryContext context, System.IProgress<DecisionSyncProgress>? progress, CancellationToken ct)
    {
        if (context == null) throw new System.ArgumentNullException(nameof(context));
        // Both tenant IDs are normalised before an ordinal comparison, so differences in
        // formatting between the query and the settings do not block synchronisation.
        if (!string.Equals(DecisionIdentityService.NormalizeTenant(context.TenantId),
                DecisionIdentityService.NormalizeTenant(Settings.TenantId), System.StringComparison.Ordinal))
            return Task.FromResult(new DecisionSyncSummary
            {
                CorrelationId = context.CorrelationId,
                FatalStatus = DecisionStoreStatus.Forbidden,
                FatalMessage = "Tenant mismatch: the Advanced Hunting results belong to a different tenant than the decision list."
            });

        // Candidates are built only after the tenant check, so results from another tenant never
        // reach the store.
        var all = _candidates.Build(applications, events, context);
        return SynchronizeCandidatesAsync(all, context, progress, ct);
    }

    /// <summary>
    /// Synchronises application decisions to the applications-only list. Returns null when no
    /// such list is configured.
    /// </summary>
    public async Task<DecisionSyncSummary?> SynchronizeApplicationsAsync(IReadOnlyCollection<DecisionCandidate> applications,
        DecisionQueryContext context, System.IProgress<DecisionSyncProgress>? progress, CancellationToken ct)
        => AppSync == null
            ? null
            : await AppSync.SyncCandidatesAsync(applications, context, progress, ct).ConfigureAwait(false);

    /// <summary>Synchronises prepared candidates with the primary list.</summary>
    public Task<DecisionSyncSummary> SynchronizeCandidatesAsync(IReadOnlyCollection<DecisionCandidate> candidates,
        DecisionQueryContext context, System.IProgress<DecisionSyncProgress>? progress, CancellationToken ct)
        => Sync.SyncCandidatesAsync(candidates, context, progress, ct);

    /// <summary>
    /// Reads the complete decision set for cache bootstrap and manual refresh: every record in
    /// this store, without restricting to any query.
    /// </summary>
    public async Task<(DecisionStoreResult Result, IReadOnlyList<DecisionRecord> Records)> RefreshAsync(CancellationToken ct)
        => await Store.LoadAllAsync(ct).ConfigureAwait(false);
}
