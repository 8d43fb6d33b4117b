using System.Diagnostics;
using Dalvoza.Decisions;
using Dalvoza.Decisions.SharePoint;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// Drives the SharePoint decision store for the Advanced Hunting page: opens the store with the
/// Advanced Hunting sign-in when it is configured, synchronises the query's files and
/// applications into it, and answers the page's per-row questions (decision, sync state,
/// conflict, source, application grouping). With no store, decisions come from the local ledger
/// through <see cref="LegacyLookup"/>.
/// </summary>
public sealed class SharePointDecisionsViewModel
{
    private readonly AdvancedHuntingService _ah;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private readonly DecisionCandidateFactory _candidates = new(new DecisionIdentityService());
    private readonly object _gate = new();

    private SharePointDecisionSession? _session;
    private DecisionCommandService? _commands;
    private List<AppControlApplicationEntry> _applications = new();
    private List<AdvancedHuntingEvent> _events = new();

    // Ledger key (AppControlApplicationEntry.Key) -> store DecisionKey, and the application each file belongs to.
    private readonly Dictionary<string, string> _decisionKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _groupOf = new(StringComparer.OrdinalIgnoreCase);
    // Application DecisionKey -> display name, and its member ledger keys.
    private readonly Dictionary<string, string> _applicationNames = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _members = new(StringComparer.Ordinal);

    public SharePointDecisionsViewModel(AdvancedHuntingService ah)
    {
        _ah = ah ?? throw new ArgumentNullException(nameof(ah));
    }

    /// <summary>Decision for a ledger key when no store is connected (the local decision ledger).</summary>
    public Func<string, AppControlDecision?>? LegacyLookup { get; init; }

    /// <summary>Raised when a decision changed (a save, a conflict resolution); may come off the UI thread.</summary>
    public event EventHandler? DecisionsChanged;

    /// <summary>Raised when a fresh snapshot of the store has been read.</summary>
    public event EventHandler? DecisionsReloaded;

    public bool HasStore => _session != null && _commands != null;

    /// <summary>True when the last query's inventory has not been mapped to store keys yet.</summary>
    public bool NeedsMap { get; private set; } = true;

    /// <summary>The status of the last open or sync, for the page's status line.</summary>
    public string StatusText { get; private set; } = "SharePoint decision store not connected.";

    // ------------------------------------------------------------------ lifecycle

    /// <summary>The query finished: remember its inventory and, with a store open, synchronise it.</summary>
    public void OnQueryCompleted(List<AppControlApplicationEntry> applications, List<AdvancedHuntingEvent> events)
    {
        _applications = applications ?? new();
        _events = events ?? new();
        NeedsMap = true;
        if (HasStore)
            _ = SynchronizeAsync();
    }

    /// <summary>The operator is signed in: open the configured store (silently) and synchronise; an open store was synchronised by OnQueryCompleted.</summary>
    public void OnSignedIn()
    {
        if (!HasStore)
            _ = OpenAndSynchronizeAsync();
    }

    private async Task OpenAndSynchronizeAsync()
    {
        try
        {
            var tenant = _ah.AuthenticatedTenantId ?? _ah.TenantId ?? "";
            var settings = SharePointDecisionStoreSettingsStore.Load(_ah.Environment.Environment.ToString(), tenant);
            if (!settings.Enabled)
            {
                StatusText = "SharePoint decision store not configured; decisions stay in the local ledger.";
                return;
            }
            var open = await SharePointDecisionSession.OpenAsync(_http, _ah, settings, null, allowInteractive: false, CancellationToken.None).ConfigureAwait(false);
            if (!open.IsOpen)
            {
                StatusText = "SharePoint decision store not opened: " + open.Error;
                return;
            }
            lock (_gate)
            {
                _session = open.Session;
                _commands = new DecisionCommandService(open.Session!.Sync, open.Session.Store, _ah.AuthenticatedUser ?? Environment.UserName);
            }
            StatusText = $"Connected to {settings.ListName} on {settings.SiteDisplayName}.";
            await SynchronizeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            StatusText = "SharePoint decision store not opened: " + ex.Message;
            Trace.WriteLine("SharePoint open failed: " + ex.GetType().Name);
        }
    }

    private DecisionQueryContext Context() => new()
    {
        TenantId = _session?.Settings.TenantId ?? _ah.AuthenticatedTenantId ?? "",
        CloudEnvironment = _ah.Environment.Environment.ToString(),
        Actor = _ah.AuthenticatedUser ?? Environment.UserName,
        QueryTimeUtc = DateTime.UtcNow,
    };

    private async Task SynchronizeAsync()
    {
        var session = _session;
        var commands = _commands;
        if (session == null || commands == null) return;
        try
        {
            if (NeedsMap) MapInventory(_applications, _events);
            var summary = await session.SynchronizeQueryAsync(_applications, _events, Context(), null, CancellationToken.None).ConfigureAwait(false);
            commands.Load(summary.Records.Values);
            StatusText = summary.Describe();
            DecisionsReloaded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed sync leaves the previous snapshot in place; the page keeps working on it.
            StatusText = "SharePoint synchronisation failed: " + ex.Message;
            Trace.WriteLine("SharePoint sync failed: " + ex.GetType().Name);
        }
    }

    // ------------------------------------------------------------------ mapping

    /// <summary>Maps the inventory's ledger keys to store keys and to the application each file belongs to.</summary>
    public void MapInventory(List<AppControlApplicationEntry> applications, List<AdvancedHuntingEvent> events)
    {
        var context = Context();
        var files = _candidates.Build(applications, events, context);
        var apps = _candidates.BuildApplications(files, context);
        lock (_gate)
        {
            _decisionKeys.Clear();
            _groupOf.Clear();
            _applicationNames.Clear();
            _members.Clear();
            foreach (var f in files)
            {
                if (f.LegacyLedgerKey.Length == 0) continue;
                _decisionKeys[f.LegacyLedgerKey] = f.Identity.Key;
                if (f.ApplicationKey.Length == 0) continue;
                _groupOf[f.LegacyLedgerKey] = f.ApplicationKey;
                if (!_members.TryGetValue(f.ApplicationKey, out var list)) _members[f.ApplicationKey] = list = new List<string>();
                list.Add(f.LegacyLedgerKey);
            }
            foreach (var a in apps)
                _applicationNames[a.ApplicationKey] = (a.ApplicationName + " " + a.ApplicationVersion).Trim();
        }
        NeedsMap = false;
    }

    private DecisionEntry? EntryFor(string key)
    {
        var commands = _commands;
        if (commands == null) return null;
        lock (_gate)
        {
            var storeKey = _decisionKeys.TryGetValue(key, out var k) ? k : key;
            return commands.Find(storeKey);
        }
    }

    public bool IsApplicationKey(string key)
    {
        lock (_gate) return _members.ContainsKey(key);
    }

    public string ApplicationGroupKeyFor(string appKey)
    {
        lock (_gate) return _groupOf.TryGetValue(appKey, out var g) ? g : "";
    }

    public string ApplicationNameFor(string key)
    {
        lock (_gate) return _applicationNames.TryGetValue(key, out var n) ? n : key;
    }

    /// <summary>Group header: the application's name with its own decision, when it has one.</summary>
    public string ApplicationHeaderFor(string groupKey)
    {
        if (string.IsNullOrEmpty(groupKey)) return "Files without an application";
        var name = ApplicationNameFor(groupKey);
        var decision = EntryFor(groupKey)?.Effective.Decision;
        return string.IsNullOrEmpty(decision) || decision == "Undecided" ? name : $"{name} - {decision}";
    }

    public bool IsApplicationAllowed(string groupKey) =>
        string.Equals(EntryFor(groupKey)?.Effective.Decision, nameof(AppControlDecisionState.Allow), StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------ reads

    /// <summary>The store's decision for the row, or the local ledger's when the store has none.</summary>
    public AppControlDecision? GetDecision(string key, AppControlApplicationEntry entry)
    {
        var e = EntryFor(key);
        if (e == null) return LegacyLookup?.Invoke(key);
        var values = e.Effective;
        return new AppControlDecision
        {
            Key = key,
            Publisher = entry.Publisher,
            ProductName = entry.ProductName,
            FileName = entry.FileName,
            State = Enum.TryParse<AppControlDecisionState>(e.Server.EffectiveDecision is { Length: > 0 } eff && values.Decision == "Undecided" ? eff : values.Decision, true, out var s)
                ? s : AppControlDecisionState.Undecided,
            Owner = values.DecisionOwner,
            Reference = values.Ticket,
            Rationale = values.DecisionNotes,
            DecidedBy = e.Server.DecidedBy,
            DecidedUtc = e.Server.Modified?.UtcDateTime,
        };
    }

    public string GetSyncStatus(string key)
    {
        if (!HasStore) return "Local";
        var e = EntryFor(key);
        return e == null ? "Not in store" : e.State.ToString();
    }

    public string DescribeConflict(string key)
    {
        var e = EntryFor(key);
        if (e == null || e.State != DecisionRowState.Conflict) return "";
        var fields = e.Conflicts.Select(c => $"{c.Field}: server '{c.ServerValue}', yours '{c.LocalValue}'");
        return $"Changed on the server by {e.ConflictServer?.ModifiedBy ?? "someone else"} - " + string.Join("; ", fields);
    }

    public string GetDecisionSource(string key)
    {
        var e = EntryFor(key);
        if (e == null) return HasStore ? "" : "Local ledger";
        return e.Server.DecisionSource == "Direct" ? "SharePoint" : $"SharePoint ({e.Server.DecisionSource})";
    }

    /// <summary>Every file decision the store holds, with its application, for a page with no query loaded.</summary>
    public IEnumerable<(AppControlApplicationEntry Entry, string GroupKey)> LedgerApplications()
    {
        var commands = _commands;
        if (commands == null) yield break;
        foreach (var e in commands.Entries.Where(e => e.Server.DecisionScope != "Application"))
        {
            var r = e.Server;
            yield return (new AppControlApplicationEntry
            {
                Key = r.DecisionKey,
                Publisher = r.PublisherName,
                Issuer = r.IssuerName,
                ProductName = r.ProductName,
                FileName = r.FileName,
                OriginalFileName = r.OriginalFileName,
                FileDescription = r.FileDescription,
                Sha256Hashes = string.IsNullOrEmpty(r.SHA256) ? new List<string>() : new List<string> { r.SHA256 },
            }, r.ApplicationKey);
        }
    }

    /// <summary>Decision counts over <paramref name="apps"/>.</summary>
    public AppControlDecisionProgress Progress(IEnumerable<AppControlApplicationEntry> apps)
    {
        var states = apps.Select(a => GetDecision(a.Key, a)?.State ?? AppControlDecisionState.Undecided).ToList();
        return new AppControlDecisionProgress
        {
            Total = states.Count,
            Allowed = states.Count(s => s == AppControlDecisionState.Allow),
            Blocked = states.Count(s => s == AppControlDecisionState.Block),
            Deferred = states.Count(s => s == AppControlDecisionState.Defer),
            NeedInfo = states.Count(s => s == AppControlDecisionState.NeedInfo),
        };
    }

    // ------------------------------------------------------------------ writes

    /// <summary>Stages and saves a decision with its owner, ticket and notes.</summary>
    public async Task<string> ApplyDecisionAsync(string key, AppControlDecisionState state, string owner, string reference, string rationale)
    {
        var commands = _commands;
        var e = EntryFor(key);
        if (commands == null || e == null) return "No SharePoint decision store is connected; the decision is kept in the local ledger.";
        commands.Stage(e.Key, v => v with { Decision = state.ToString(), DecisionOwner = owner ?? "", Ticket = reference ?? "", DecisionNotes = rationale ?? "" });
        var saved = await commands.SaveAsync(e.Key, CancellationToken.None).ConfigureAwait(false);
        DecisionsChanged?.Invoke(this, EventArgs.Empty);
        return saved.Message.Length > 0 ? saved.Message : $"{state} saved ({saved.State}).";
    }

    /// <summary>Sets the application's own decision; its files inherit it.</summary>
    public async Task<string> ApplyApplicationStateAsync(string groupKey, AppControlDecisionState state)
    {
        var commands = _commands;
        var e = EntryFor(groupKey);
        if (commands == null || e == null) return "No SharePoint decision store is connected.";
        var saved = await commands.SetDecisionAsync(e.Key, state, CancellationToken.None).ConfigureAwait(false);
        DecisionsChanged?.Invoke(this, EventArgs.Empty);
        return $"{ApplicationNameFor(groupKey)}: {state} ({saved.State}). {saved.Message}".Trim();
    }

    /// <summary>Resolves a conflict: keep the server's version, or re-apply this edit over it.</summary>
    public async Task<string> ResolveConflictAsync(string key, bool reapplyMine)
    {
        var commands = _commands;
        var e = EntryFor(key);
        if (commands == null || e == null) return "No SharePoint decision store is connected.";
        var result = reapplyMine
            ? await commands.ReapplyAfterReviewAsync(e.Key, CancellationToken.None).ConfigureAwait(false)
            : commands.KeepServerVersion(e.Key);
        DecisionsChanged?.Invoke(this, EventArgs.Empty);
        return reapplyMine ? $"Your change was re-applied ({result.State})." : "The server's version was kept.";
    }

    public async Task ReloadRowAsync(string key)
    {
        var commands = _commands;
        var e = EntryFor(key);
        if (commands == null || e == null) return;
        await commands.ReloadAsync(e.Key, CancellationToken.None).ConfigureAwait(false);
        DecisionsChanged?.Invoke(this, EventArgs.Empty);
    }
}
