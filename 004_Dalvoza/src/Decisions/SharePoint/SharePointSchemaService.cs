/*
 * Turns the decision field catalogue into Microsoft Graph column definitions, reads a SharePoint
 * list's columns back, and compares the two to classify the list as valid, needing upgrade,
 * incompatible or newer than this build supports. Column reading pages through Graph results and
 * falls back to the list's content types for catalogue columns the list enumeration leaves out.
 * ProvisionAsync checks the caller's confirmation, finds or creates the list, and then repairs it
 * in a fixed order: add missing columns, re-read, index, rename headings, unhide, and finally
 * write the version marker. Evaluate is pure and is re-run on fresh column data between stages, so
 * validation and provisioning apply exactly the same rules. The schema version lives in the
 * DecisionKey column's description, so the marker can only be written once that column exists.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// Reads, validates, creates and upgrades the SharePoint Dalvoza decisions list.
/// </summary>
public sealed class SharePointSchemaService
{
    /// <summary>
    /// The marker is stored in the DecisionKey column's description as prefix plus an
    /// invariant-culture integer, for example "DalvozaSchemaVersion=2".
    /// </summary>
    public const string VersionMarkerPrefix = "DalvozaSchemaVersion=";
    /// <summary>
    /// Every server call goes through this client, using relative "v1.0/sites/..." paths or, when
    /// following pager links, absolute URIs.
    /// </summary>
    private readonly SharePointGraphClient _graph;

    public SharePointSchemaService(SharePointGraphClient graph) => _graph = graph ?? throw new ArgumentNullException(nameof(graph));

    /// <summary>
    /// When set, only these columns are used for validation and provisioning.
    /// </summary>
    public IReadOnlySet<string>? Columns { get; init; }

    /// <summary>
    /// With Columns null every catalogue field counts; otherwise membership uses whatever comparer
    /// the caller's set has. Both Evaluate and list creation use this filter, so a restricted set
    /// limits what is reported missing and what is created.
    /// </summary>
    private bool InSet(DecisionFieldDefinition f) => Columns == null || Columns.Contains(f.Name);

    /// <summary>
    /// Builds the JSON-ready Graph column body: common keys first, then one type facet chosen by
    /// Kind, and for DecisionKey the uniqueness flag and version marker. Because the marker is
    /// included, a list created from these definitions is already stamped with the current version.
    /// </summary>
    public static Dictionary<string, object?> ColumnDefinition(DecisionFieldDefinition f)
    {
        // displayName is set explicitly: SharePoint humanises InternalNames for display
        // (SHA256 becomes "S H A 256"), so Dalvoza's headings are given, not derived.
        var d = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = f.Name,
            ["displayName"] = FriendlyName(f.Name),
            ["indexed"] = f.Indexed,
            // Dalvoza columns are everyday data, not hidden metadata.
            ["hidden"] = false,
        };

        // Parse maps these same facet keys back to kind names that Evaluate compares with the enum
        // name, so a facet written here must be one Parse recognises, or the column would later
        // read as the wrong type.
        switch (f.Kind)
        {
            case DecisionFieldKind.Text:
                // A MaxLength of zero or below falls back to 255, so MaxLength 0 sends 255 and
                // MaxLength 64 sends 64.
                d["text"] = new Dictionary<string, object?>
                {
                    ["maxLength"] = f.MaxLength > 0 ? f.MaxLength : 255,
                };
                break;

            case DecisionFieldKind.Note:
                // allowMultipleLines is what Parse uses to tell Note from Text; without it a Note
                // column would read back as Text and be reported as the wrong type.
                d["text"] = new Dictionary<string, object?>
                {
                    ["allowMultipleLines"] = true,
                    ["textType"] = "plain",
                    ["linesForEditing"] = 6,
                };
                break;

            case DecisionFieldKind.Number:
                // No decimal places, so the column holds whole numbers.
                d["number"] = new Dictionary<string, object?> { ["decimalPlaces"] = "none" };
                break;

            case DecisionFieldKind.DateTime:
                d["dateTime"] = new Dictionary<string, object?> { ["format"] = "dateTime" };
                break;

            case DecisionFieldKind.Boolean:
                d["boolean"] = new Dictionary<string, object?>();
                break;

            case DecisionFieldKind.Choice:
                // Free text entry is off, so only the catalogue's choice values can be stored.
                d["choice"] = new Dictionary<string, object?>
                {
                    ["choices"] = f.Choices.ToArray(),
                    ["displayAs"] = "dropDownMenu",
                    ["allowTextEntry"] = false,
                };
                break;
        }

        if (f.Name == DecisionFieldCatalog.DecisionKeyName)
        {
            d["enforceUniqueValues"] = true;
            // Invariant culture keeps the digits plain, matching the NumberStyles.None parse in
            // Evaluate whatever the user's culture.
            d["description"] = VersionMarkerPrefix + DecisionFieldCatalog.CurrentSchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return d;
    }

    /// <summary>The name Dalvoza gives a column; SharePoint's own humanisation mangles acronyms.</summary>
    public static string FriendlyName(string internalName) => internalName switch
    {
        "SHA256" => "SHA256",
        _ => Regex.Replace(internalName, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " "),
    };

    /// <summary>
    /// The columns Dalvoza adds: every catalogue column except Title, in catalogue order, with
    /// the ones SharePoint keeps hidden last. Title already exists on every SharePoint list.
    /// </summary>
    public static IEnumerable<DecisionFieldDefinition> ProvisionedFields =>
        DecisionFieldCatalog.All.Where(f => f.Name != "Title" && f.IntroducedInSchemaVersion <= DecisionFieldCatalog.CurrentSchemaVersion)
            .OrderBy(f => SharePointColumnSets.Hidden.Contains(f.Name) ? 1 : 0);

    /// <summary>
    /// A failed column read becomes ListNotFound for NotFound and AccessDenied for any other
    /// failure status, keeping the transport status and message; reads here never allow interactive
    /// sign-in. A successful read is judged by Evaluate.
    /// </summary>
    public async Task<SchemaValidationResult> ValidateAsync(string siteId, string listId, CancellationToken ct)
    {
        var (cols, failure) = await ReadColumnsAsync(siteId, listId, ct).ConfigureAwait(false);
        if (failure != null)
        {
            return new SchemaValidationResult
            {
                Status = failure.Status == DecisionStoreStatus.NotFound
                    ? SchemaValidationStatus.ListNotFound
                    : SchemaValidationStatus.AccessDenied,
                TransportStatus = failure.Status,
                Message = failure.Message,
            };
        }
        return Evaluate(cols!);
    }

    /// <summary>
    /// Makes no server calls. Status precedence is newer version, then wrong type, then anything
    /// repairable, then valid, so a list at a higher version is refused even if it also has missing
    /// columns.
    /// </summary>
    private SchemaValidationResult Evaluate(IReadOnlyList<ServerColumn> cols)
    {
        // Matching is case-insensitive, so a server column "decisionkey" satisfies the catalogue's
        // DecisionKey.
        var byName = new Dictionary<string, ServerColumn>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first of two server columns whose names differ only by case.
        foreach (var c in cols) byName.TryAdd(c.Name, c);

        var missing = new List<string>();
        var wrongType = new List<SchemaColumnIssue>();
        var notIndexed = new List<string>();
        var hidden = new List<string>();

        // Only fields introduced at or below the current version and within the Columns filter are
        // checked.
        foreach (var f in DecisionFieldCatalog.All.Where(f => f.IntroducedInSchemaVersion <= DecisionFieldCatalog.CurrentSchemaVersion && InSet(f)))
        {
            if (!byName.TryGetValue(f.Name, out var actual))
            {
                missing.Add(f.Name);
                continue;
            }
            // Title is exempt here. A hidden column is still type- and index-checked, so it can
            // appear in more than one list.
            if (actual.Hidden && f.Name != DecisionFieldCatalog.Title)
            {
                hidden.Add(f.Name);
            }
            var expected = f.Kind.ToString();
            // Parse's kind string is compared ordinally with the enum name; a wrong type skips the
            // index check, since indexing a column that Dalvoza will not change is pointless.
            if (!string.Equals(actual.Kind, expected, StringComparison.Ordinal))
            {
                wrongType.Add(new SchemaColumnIssue { Name = f.Name, Expected = expected, Actual = actual.Kind });
                continue;
            }
            if (f.Indexed && !actual.Indexed)
            {
                notIndexed.Add(f.Name);
            }
        }

        var known = DecisionFieldCatalog.All.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unknown columns are measured against the whole catalogue, not just current-version or
        // filtered fields, and exclude read-only and hidden ones; they are reported but never
        // change the status.
        var unknown = cols.Where(c => !c.ReadOnly && !c.Hidden && !known.Contains(c.Name)).Select(c => c.Name).ToList();

        // Stays 0 when DecisionKey is absent or its description lacks the prefix, so an unmarked
        // list always reads as below the current version.
        int version = 0;
        if (byName.TryGetValue(DecisionFieldCatalog.DecisionKeyName, out var key)
            && key.Description.StartsWith(VersionMarkerPrefix, StringComparison.Ordinal))
        {
            // NumberStyles.None accepts digits only, with no sign or whitespace. If parsing fails,
            // version is 0, so a marker such as "DalvozaSchemaVersion=2 " reads as version 0 and
            // the list reports NeedsUpgrade.
            int.TryParse(key.Description.AsSpan(VersionMarkerPrefix.Length), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out version);
        }

        SchemaValidationStatus status;
        string message;
        // Example: with current version 2, a marker of 3 gives NewerThanSupported even if columns
        // are also missing.
        if (version > DecisionFieldCatalog.CurrentSchemaVersion)
        {
            status = SchemaValidationStatus.NewerThanSupported;
            message = $"The list is at schema version {version}; this Dalvoza supports version {DecisionFieldCatalog.CurrentSchemaVersion}. Update Dalvoza before synchronising.";
        }
        else if (wrongType.Count > 0)
        {
            status = SchemaValidationStatus.Incompatible;
            // Each issue is formatted through SchemaColumnIssue's own string conversion.
            message = "Columns exist with the wrong type and will not be changed by Dalvoza: " + string.Join("; ", wrongType);
        }
        else if (missing.Count > 0 || notIndexed.Count > 0 || hidden.Count > 0 || version < DecisionFieldCatalog.CurrentSchemaVersion)
        {
            // Repairable metadata on an otherwise correct list: the server must be upgraded before
            // Dalvoza changes any server data (FR-5.4).
            status = SchemaValidationStatus.NeedsUpgrade;
            message = $"The list needs a schema upgrade ({missing.Count} missing column(s), {notIndexed.Count} missing index(es), version {version} of {DecisionFieldCatalog.CurrentSchemaVersion}).";
            if (hidden.Count > 0)
            {
                // Hidden columns add to the message but, being repairable, keep the status at
                // NeedsUpgrade.
                message = message + " Hidden column(s) that Microsoft Graph cannot write: " + string.Join(", ", hidden) + ". Run Create or Validate List to unhide them.";
            }
        }
        else
        {
            status = SchemaValidationStatus.Valid;
            message = $"Schema version {version} is valid.";
        }

        return new SchemaValidationResult
        {
            Status = status,
            ServerSchemaVersion = version,
            MissingColumns = missing,
            WrongTypeColumns = wrongType,
            NotIndexedColumns = notIndexed,
            HiddenColumns = hidden,
            UnknownColumns = unknown,
            Message = message,
        };
    }

    /// <summary>
    /// Create or upgrade a list. Never deletes anything and never changes the data.
    /// </summary>
    public async Task<ProvisioningResult> ProvisionAsync(
        string siteId, string listName, string listId, ProvisioningConfirmation confirmation, CancellationToken ct)
    {
        // siteId must be non-blank, while a blank listId is handled further down as find-or-create
        // by name.
        if (string.IsNullOrWhiteSpace(siteId) || !SharePointConnectionService.IsSafeId(siteId)
            || !SharePointConnectionService.IsSafeId(listId))
        {
            return Refused("The site or list identifier is invalid.");
        }
        // The trimmed or default name is what the confirmation must match. The site id is compared
        // case-insensitively, the list name case-sensitively, so "dalvoza app control decisions"
        // does not confirm the default name.
        listName = string.IsNullOrWhiteSpace(listName) ? "Dalvoza App Control Decisions" : listName.Trim();
        // FR-13.2: a syntactically valid identifier is not authority to change it - the signed-in
        // user must have deliberately confirmed THIS site, THIS list and THE requested actions.
        if (confirmation == null || string.IsNullOrWhiteSpace(confirmation.ConfirmedBy)
            || !string.Equals(confirmation.SiteId?.Trim(), siteId.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(confirmation.ListName?.Trim(), listName, StringComparison.Ordinal))
        {
            return Refused("The confirmation does not match the site and list to be modified. Nothing was changed.");
        }

        var createdColumns = new List<string>();
        var indexed = new List<string>();
        bool createdList = false;
        string webUrl = "";

        // A blank listId means locate the list by display name, or create it when none exists.
        if (string.IsNullOrWhiteSpace(listId))
        {
            // FR-4.3: refuse an ambiguous list name rather than guess.
            string odata = Uri.EscapeDataString("displayName eq '" + SharePointGraphClient.ODataString(listName) + "'");
            // The whole filter expression is URL-escaped after the name is passed through
            // ODataString.
            var found = await _graph.SendAsync(HttpMethod.Get, $"v1.0/sites/{siteId}/lists?$filter={odata}&$select=id,displayName,webUrl", ct: ct)
                .ConfigureAwait(false);
            if (!found.IsSuccess)
            {
                return FromTransport(found, "find the list");
            }

            // Zero matches lead to creation, one is adopted with its id and web URL, and more than
            // one is blocked. A response body without a value array counts as zero matches.
            var matches = Values(found.Body).ToList();
            if (matches.Count > 1)
            {
                return Blocked($"More than one list named '{listName}' exists. Specify the List ID.");
            }
            if (matches.Count == 1)
            {
                listId = SharePointGraphClient.Str(matches[0], "id");
                webUrl = SharePointGraphClient.Str(matches[0], "webUrl");
            }
            else
            {
                // A new list gets every in-scope provisioned column in one request, including
                // DecisionKey's uniqueness constraint and version marker, with the hidden set
                // ordered last.
                var body = new Dictionary<string, object?>
                {
                    ["displayName"] = listName,
                    ["description"] = "App Control decisions managed by Dalvoza. Do not rename or delete the Dalvoza columns.",
                    ["list"] = new Dictionary<string, object?> { ["template"] = "genericList" },
                    ["columns"] = ProvisionedFields.Where(InSet).Select(ColumnDefinition).ToArray(),
                };
                var created = await _graph.SendAsync(HttpMethod.Post, "v1.0/sites/" + siteId + "/lists", body, ct: ct)
                    .ConfigureAwait(false);
                if (!created.IsSuccess)
                {
                    return FromTransport(created, "create the list");
                }
                listId = SharePointGraphClient.Str(created.Body, "id");
                webUrl = SharePointGraphClient.Str(created.Body, "webUrl");
                createdList = true;
                // Recorded from the request rather than read back; the column read below still
                // validates what the server actually holds.
                createdColumns.AddRange(ProvisionedFields.Where(InSet).Select(f => f.Name));
            }
        }

        // Interactive sign-in is allowed here, unlike ValidateAsync. The list is read even when
        // just created, so every repair below works from server state.
        var columnsFetched = await ReadColumnsAsync(siteId, listId, ct, allowInteractive: true).ConfigureAwait(false);
        if (columnsFetched.Failure != null)
        {
            return FromTransport(columnsFetched.Failure, "read the list columns");
        }
        var cols = columnsFetched.Columns!;

        // Create only the columns that are actually missing.
        var validation = Evaluate(cols);
        // Checked before anything is written, so Dalvoza never alters a list that carries a higher
        // schema version.
        if (validation.Status == SchemaValidationStatus.NewerThanSupported)
        {
            // A server schema newer than this build is refused before any other check, so Dalvoza
            // never rewrites or downgrades a list it does not fully understand.
            return new ProvisioningResult
            {
                Status = ProvisioningStatus.Refused,
                ListId = listId,
                Validation = validation,
                Message = validation.Message + " Dalvoza never downgrades a schema.",
            };
        }
        // Wrong-type columns block provisioning outright, because Dalvoza never changes an
        // existing column's type.
        if (validation.Status == SchemaValidationStatus.Incompatible)
        {
            return new ProvisioningResult
            {
                Status = ProvisioningStatus.Blocked,
                ListId = listId,
                Validation = validation,
                Message = validation.Message,
                Remediation = "Rename or remove the conflicting columns in SharePoint (after preserving any data), then run Create or Validate List again.",
            };
        }

        var failedColumns = new List<string>();
        // MissingColumns only holds catalogue names; Title is skipped because every SharePoint
        // list has one.
        foreach (var name in validation.MissingColumns)
        {
            if (!DecisionFieldCatalog.TryGet(name, out var f) || name == DecisionFieldCatalog.Title)
            {
                continue; // Title already exists.
            }

            var def = ColumnDefinition(f);
            if (name == DecisionFieldCatalog.DecisionKeyName)
            {
                // When DecisionKey is added to an existing list the uniqueness constraint is left
                // out of the request, so only lists created in the single request above carry it.
                def.Remove("enforceUniqueValues");
            }

            var added = await _graph.SendAsync(HttpMethod.Post, $"v1.0/sites/{siteId}/lists/{listId}/columns", def, ct: ct)
                .ConfigureAwait(false);
            if (!added.IsSuccess)
            {
                // Forbidden or NotFound aborts the whole run, returning the columns created so
                // far.
                if (added.Status is DecisionStoreStatus.Forbidden or DecisionStoreStatus.NotFound)
                {
                    // A permission or list error stops everything; it will not be different for the next column.
                    return FromTransport(added, "add column " + name, listId, createdList, createdColumns, indexed);
                }
                // Other columns can still succeed, so keep trying.
                failedColumns.Add(name + " (" + added.Message + ")");
                continue;
            }
            createdColumns.Add(name);
        }

        // Refresh now that columns exist, then index the ones that need it.
        if (validation.MissingColumns.Count > 0)
        {
            // A re-read is needed only when columns were missing, so the new columns' ids are
            // known before indexing.
            var reread = await ReadColumnsAsync(siteId, listId, ct, allowInteractive: true).ConfigureAwait(false);
            if (reread.Failure != null)
            {
                return FromTransport(reread.Failure, "re-read the list columns", listId, createdList, createdColumns, indexed);
            }
            cols = reread.Columns!;
        }

        // Evaluate is recomputed on the fresh columns. First matches case-insensitively like
        // Evaluate's lookup, so each reported name has a match.
        foreach (var name in Evaluate(cols).NotIndexedColumns)
        {
            var column = cols.First(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            var patched = await _graph.SendAsync(
                HttpMethod.Patch,
                $"v1.0/sites/{siteId}/lists/{listId}/columns/{column.Id}",
                new Dictionary<string, object?> { ["indexed"] = true },
                ct: ct).ConfigureAwait(false);
            // Unlike column creation, any indexing failure stops the run.
            if (!patched.IsSuccess)
            {
                return FromTransport(patched, "index column " + name, listId, createdList, createdColumns, indexed);
            }
            indexed.Add(name);
        }

        // Dalvoza columns whose heading is still their internal name get Dalvoza's readable
        // heading; a heading an administrator has changed is left alone.
        foreach (var headed in cols.Where(c => !c.ReadOnly && c.Name != DecisionFieldCatalog.Title && c.DisplayName == c.Name
                     && DecisionFieldCatalog.TryGet(c.Name, out _) && FriendlyName(c.Name) != c.Name).ToList())
        {
            // Example: a column named "DecisionKey" still headed "DecisionKey" is renamed
            // "Decision Key"; a heading already different from the internal name is left alone, as
            // is a name FriendlyName leaves unchanged.
            var renamed = await _graph.SendAsync(
                HttpMethod.Patch,
                $"v1.0/sites/{siteId}/lists/{listId}/columns/{headed.Id}",
                new Dictionary<string, object?> { ["displayName"] = FriendlyName(headed.Name) },
                ct: ct).ConfigureAwait(false);
            // Only Forbidden or NotFound stops the run; any other rename failure is ignored and
            // not reported.
            if (renamed.Status is DecisionStoreStatus.Forbidden or DecisionStoreStatus.NotFound)
            {
                return FromTransport(renamed, "rename column headings", listId, createdList, createdColumns, indexed);
            }
        }

        // Dalvoza columns are unhidden: Graph cannot write hidden columns, and metadata must
        // never hide data. The identifier must be well-formed before it goes in a path (FR-15.2),
        // exactly as for list items.
        var unhidden = new List<string>();
        var stillHidden = new List<string>();
        // The column data from before the renames is still used; renaming changes headings only,
        // not names or hidden flags.
        foreach (var name in Evaluate(cols).HiddenColumns)
        {
            var hiddenColumn = cols.First(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            // An empty or malformed column id is never put into a request path; that column is
            // reported as still hidden.
            if (hiddenColumn.Id.Length == 0 || !SharePointConnectionService.IsSafeId(hiddenColumn.Id))
            {
                stillHidden.Add(name);
                continue;
            }

            var unhide = await _graph.SendAsync(
                HttpMethod.Patch,
                $"v1.0/sites/{siteId}/lists/{listId}/columns/{hiddenColumn.Id}",
                new Dictionary<string, object?> { ["hidden"] = false },
                ct: ct).ConfigureAwait(false);
            // Forbidden or NotFound stops the run; other failures are collected and the remaining
            // columns are still tried.
            if (unhide.Status is DecisionStoreStatus.Forbidden or DecisionStoreStatus.NotFound)
            {
                return FromTransport(unhide, "unhide Dalvoza columns", listId, createdList, createdColumns, indexed);
            }
            if (unhide.IsSuccess)
            {
                unhidden.Add(name);
            }
            else
            {
                stillHidden.Add(name + " (" + unhide.Message + ")");
            }
        }
        if (stillHidden.Count > 0)
        {
            // Folded into failedColumns so it reaches the final message when validation still
            // fails.
            failedColumns.Add("could not unhide " + string.Join(", ", stillHidden)
                + " (in PnP PowerShell: Set-PnPField -List '" + listName + "' -Identity DecisionKey -Values @{Hidden=$false} for each column, or delete the list and create it again)");
        }

        // The marker is written only when DecisionKey exists and its version is below current; if
        // DecisionKey could not be created, no marker is written and the final validation still
        // reports NeedsUpgrade.
        var current = cols.FirstOrDefault(c => string.Equals(c.Name, DecisionFieldCatalog.DecisionKeyName, StringComparison.OrdinalIgnoreCase));
        if (current != null && Evaluate(cols).ServerSchemaVersion < DecisionFieldCatalog.CurrentSchemaVersion)
        {
            var mark = await _graph.SendAsync(
                HttpMethod.Patch,
                $"v1.0/sites/{siteId}/lists/{listId}/columns/{current.Id}",
                new Dictionary<string, object?> { ["description"] = VersionMarkerPrefix + DecisionFieldCatalog.CurrentSchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                ct: ct).ConfigureAwait(false);
            if (!mark.IsSuccess)
            {
                // Failing to record the version stops the run with the partial progress so far.
                return FromTransport(mark, "record the schema version", listId, createdList, createdColumns, indexed);
            }
        }

        // Final verdict comes from a fresh, non-interactive read, not from the lists gathered
        // above.
        var final = await ValidateAsync(siteId, listId, ct).ConfigureAwait(false);
        // Heading renames do not count as changes; an outdated version at the start does, because
        // reaching this line means the marker was written.
        bool changedSomething = createdList || createdColumns.Count > 0 || indexed.Count > 0
            || unhidden.Count > 0 || validation.ServerSchemaVersion < DecisionFieldCatalog.CurrentSchemaVersion;
        // Example: a final result that can synchronise with nothing changed gives Unchanged; one
        // that cannot, but can run degraded, gives Degraded; otherwise Failed.
        return new ProvisioningResult
        {
            Status = !final.CanSynchronize
                ? final.CanSynchronizeDegraded ? ProvisioningStatus.Degraded : ProvisioningStatus.Failed
                : changedSomething ? ProvisioningStatus.Succeeded : ProvisioningStatus.Unchanged,
            ListId = listId,
            ListWebUrl = webUrl,
            CreatedList = createdList,
            CreatedColumns = createdColumns,
            IndexedColumns = indexed,
            Validation = final,
            Message = final.CanSynchronize
                ? changedSomething ? $"List is ready at schema version {DecisionFieldCatalog.CurrentSchemaVersion}."
                    : "List already matches the schema; nothing was changed."
                : (failedColumns.Count > 0 ? "SharePoint refused to create: " + string.Join("; ", failedColumns) + ". " : "")
                  + (final.CanSynchronizeDegraded ? "Synchronisation can run without these optional column(s)." : "Validation still fails: " + final.Message),
            FailedColumns = failedColumns,
            Remediation = createdList
                ? "Version history is on by default for new SharePoint Online lists; confirm it under List settings > Versioning settings."
                : "",
        };
    }

    // Column identity and kinds only - exactly enough for validation and provisioning
    // (FR-4.3/4.4). Values are never read here.
    private sealed class ServerColumn
    {
        /// <summary>
        /// Only identity, kind and flags are kept; column values are never read into this type.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Kind = "";
        public bool Indexed;
        public bool ReadOnly;
        public bool Hidden;
        /// <summary>
        /// For DecisionKey this holds the schema version marker that Evaluate parses.
        /// </summary>
        public string Description = "";
        /// <summary>
        /// Compared with Name to decide whether a heading still needs Dalvoza's readable form.
        /// </summary>
        public string DisplayName = "";
    }

    /// <summary>
    /// Returns either columns or a failure, never both. Invalid or blank identifiers fail before
    /// any request is sent.
    /// </summary>
    private async Task<(IReadOnlyList<ServerColumn>? Columns, GraphResponse? Failure)>
        ReadColumnsAsync(string siteId, string listId, CancellationToken ct, bool allowInteractive = false)
    {
        if (!SharePointConnectionService.IsSafeId(siteId) || !SharePointConnectionService.IsSafeId(listId)
            || string.IsNullOrWhiteSpace(listId))
        {
            return (null, new GraphResponse { Status = DecisionStoreStatus.Failed, Message = "Invalid site or list identifier." });
        }

        var columns = new List<ServerColumn>();
        var page = await _graph.SendAsync(HttpMethod.Get,
            $"v1.0/sites/{siteId}/lists/{listId}/columns", ct: ct, allowInteractive: allowInteractive).ConfigureAwait(false);
        // Pager links are followed, within a bound.
        for (int pages = 0; ; pages++)
        {
            // Any failed page, including a later pager page, discards everything read so far and
            // returns that response as the failure.
            if (!page.IsSuccess)
            {
                return (null, page);
            }
            foreach (var c in Values(page.Body))
            {
                columns.Add(Parse(c));
            }
            var next = SharePointGraphClient.Str(page.Body, "@odata.nextLink");
            // The pager stops on an empty or non-absolute nextLink, or once pages exceeds 50, so
            // at most 52 pages are read.
            if (next.Length == 0 || pages > 50 || !Uri.TryCreate(next, UriKind.Absolute, out var nextUri))
            {
                break;
            }
            page = await _graph.SendAbsoluteAsync(HttpMethod.Get, nextUri, ct: ct, allowInteractive: allowInteractive).ConfigureAwait(false);
        }

        // Dalvoza columns SharePoint keeps out of the list's column enumeration are discovered
        // through the content type, which shows the real column definitions.
        var missing = SharePointColumnSets.Hidden
            .Where(h => !columns.Any(c => string.Equals(c.Name, h, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Hidden-set columns absent from the enumeration are searched for in the content types; a
        // failed lookup adds nothing, so those columns then read as missing.
        if (missing.Count > 0)
        {
            var extra = await FindContentTypeColumnsAsync(siteId, listId, missing, allowInteractive, ct).ConfigureAwait(false);
            foreach (var col in extra)
            {
                // Forced hidden so Evaluate reports them and ProvisionAsync tries to unhide them.
                col.Hidden = true;
                columns.Add(col);
            }
        }

        return (columns, null);
    }

    /// <summary>
    /// Looks only at the first 10 content types, skipping any type whose id is unsafe or whose
    /// column request fails, and keeps only the first match for each requested name.
    /// </summary>
    private async Task<List<ServerColumn>> FindContentTypeColumnsAsync(
        string siteId, string listId, IReadOnlyCollection<string> names, bool allowInteractive, CancellationToken ct)
    {
        var found = new List<ServerColumn>();
        var types = await _graph.SendAsync(HttpMethod.Get,
            $"v1.0/sites/{siteId}/lists/{listId}/contentTypes?$select=id", ct: ct, allowInteractive: allowInteractive).ConfigureAwait(false);
        if (!types.IsSuccess)
        {
            // A failed content type request is not an error; the caller simply gets no extra
            // columns.
            return found;
        }
        // A bounded number of content types: each is one request, and a list should have few.
        foreach (var t in Values(types.Body).Take(10))
        {
            var cid = SharePointGraphClient.Str(t, "id");
            if (cid.Length == 0 || !SharePointConnectionService.IsSafeId(cid))
            {
                continue;
            }
            var defs = await _graph.SendAsync(HttpMethod.Get,
                $"v1.0/sites/{siteId}/lists/{listId}/contentTypes/{cid}/columns", ct: ct, allowInteractive: allowInteractive).ConfigureAwait(false);
            if (!defs.IsSuccess)
            {
                continue;
            }
            foreach (var c in Values(defs.Body))
            {
                var col = Parse(c);
                if (names.Contains(col.Name, StringComparer.OrdinalIgnoreCase)
                    && !found.Any(x => string.Equals(x.Name, col.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    found.Add(col);
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Text is checked first and split into Note or Text by allowMultipleLines; a column with none
    /// of the known facets reads as Other.
    /// </summary>
    private static ServerColumn Parse(JsonElement c)
    {
        string kind = "Other";
        if (c.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.Object)
        {
            kind = t.TryGetProperty("allowMultipleLines", out var m) && m.ValueKind == JsonValueKind.True ? "Note" : "Text";
        }
        else if (Has(c, "number")) kind = "Number";
        else if (Has(c, "dateTime")) kind = "DateTime";
        else if (Has(c, "boolean")) kind = "Boolean";
        else if (Has(c, "choice")) kind = "Choice";

        return new ServerColumn
        {
            Id = SharePointGraphClient.Str(c, "id"),
            Name = SharePointGraphClient.Str(c, "name"),
            Kind = kind,
            Indexed = Bool(c, "indexed"),
            ReadOnly = Bool(c, "readOnly"),
            Hidden = Bool(c, "hidden"),
            Description = SharePointGraphClient.Str(c, "description"),
            DisplayName = SharePointGraphClient.Str(c, "displayName"),
        };
    }

    /// <summary>
    /// True only when the property exists and is an object; a missing or null facet does not count.
    /// </summary>
    private static bool Has(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// Only a JSON true counts; a missing property, false or any other value reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Yields nothing for a null body, a non-object body or one without a value array, so callers
    /// see an empty result rather than an error.
    /// </summary>
    internal static IEnumerable<JsonElement> Values(JsonElement? body)
    {
        if (body is { ValueKind: JsonValueKind.Object } b
            && b.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in v.EnumerateArray())
            {
                yield return e;
            }
        }
    }

    /// <summary>
    /// Used for precondition failures where nothing has been sent to the server.
    /// </summary>
    private static ProvisioningResult Refused(string m) => new() { Status = ProvisioningStatus.Refused, Message = m };

    /// <summary>
    /// Used when the list exists in a state only an administrator can resolve.
    /// </summary>
    private static ProvisioningResult Blocked(string m) => new() { Status = ProvisioningStatus.Blocked, Message = m };

    /// <summary>
    /// Forbidden maps to InsufficientPermission with a remediation note, and any other status maps
    /// to Failed. Partial progress is carried through so the caller can see what was already
    /// changed.
    /// </summary>
    private static ProvisioningResult FromTransport(GraphResponse r, string action, string listId = "", bool createdList = false, List<string>? created = null, List<string>? indexed = null) => new()
    {
        Status = r.Status == DecisionStoreStatus.Forbidden ? ProvisioningStatus.InsufficientPermission : ProvisioningStatus.Failed,
        ListId = listId,
        CreatedList = createdList,
        CreatedColumns = created ?? [],
        IndexedColumns = indexed ?? [],
        Message = "Could not " + action + ". " + r.Message,
        Remediation = r.Status == DecisionStoreStatus.Forbidden
            ? "Creating or upgrading the list needs the specialist setup permission (one-off; a narrower one takes over afterwards). Normal synchronisation does not need it. See the README for the per-site and the tenant-wide instructions."
            : ""
    };

    /// <summary>Required identity and workflow columns (FR-4.5 acceptance set).</summary>
    public static readonly IReadOnlySet<string> EssentialFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        DecisionFieldCatalog.Title, DecisionFieldCatalog.DecisionKeyName, "TenantId", "SchemaVersion", "DecisionScope", "Decision",
        "DecisionOwner", "Ticket", "DecisionNotes", "ReviewStatus", "ReviewDate", "DecisionDate",
        "DecidedBy", "DecisionRevision", "IsArchived",
    };
}
