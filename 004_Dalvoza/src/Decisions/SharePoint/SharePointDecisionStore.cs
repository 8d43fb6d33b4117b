using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// The SharePoint decision store. It stores records; interpretation belongs to
/// the committed inputs of the appraisal (section 11.5). Every method trusts
/// only what the caller supplies as the expected TenantId.
/// </summary>
public sealed class SharePointDecisionStore : IAppControlDecisionStore
{
    private readonly SharePointGraphClient _graph;
    private readonly string _siteId;
    private readonly string _listId;
    private readonly string _tenantId;

    public int PageSize { get; init; } = 500;
    public int MaxPages { get; init; } = 2000;

    /// <summary>
    /// Optional fields that the reader confirmed to be absent from the list.
    /// Decision fields are optional site columns: asking Graph to expand a
    /// column that does not exist fails the whole request (HTTP 400
    /// "invalidRequest"), which would make a minimal list unreadable. The
    /// caller derives this set from the list schema and the column mapping,
    /// so a missing optional column degrades the way an unknown field does
    /// (fail-safe) instead of bricking enforcement (sections 7.1.4, 11.3.6).
    /// </summary>
    public System.Collections.Generic.IReadOnlySet<string> OmittedFields { get; init; } =
        new System.Collections.Generic.HashSet<string>();

    /// <summary>
    /// Items of the configured list that carry a different TenantId inside the
    /// tenant boundary are skipped rather than read. This hardens against
    /// shared lists (section 11.3.3); it is NOT a defence against a
    /// compromised tenant administrator, who can edit the binding anyway
    /// (section 5.13.3).
    /// </summary>
    public int ForeignTenantItemsSkipped { get; private set; }

    public string SiteId => _siteId;
    public string ListId => _listId;

    public SharePointDecisionStore(SharePointGraphClient graph, string siteId, string listId, string tenantId)
    {
        _graph = graph ?? throw new System.ArgumentNullException(nameof(graph));
        // IsSafeId runs on the untrimmed values, which are then trimmed and interpolated straight
        // into every request path, so both ids must pass it before any URL is built.
        if (string.IsNullOrWhiteSpace(siteId) || string.IsNullOrWhiteSpace(listId)
            || !SharePointConnectionService.IsSafeId(siteId) || !SharePointConnectionService.IsSafeId(listId))
            throw new System.ArgumentException("Valid site and list identifiers are required.");
        _siteId = siteId.Trim();
        _listId = listId.Trim();
        // The tenant is normalized once here; IsForeign compares it against the parsed item
        // TenantId in "D" form, and CreateAsync compares it ignoring case.
        _tenantId = DecisionIdentityService.NormalizeTenant(tenantId);
    }

    private string Items => $"v1.0/sites/{_siteId}/lists/{_listId}/items";

    /// <summary>
    /// Omitted columns are filtered out of the $select list, because expanding a column the list
    /// lacks fails the whole request.
    /// </summary>
    private string ExpandFields =>
        "$expand=fields($select=" +
        string.Join(",", DecisionFieldCatalog.All.Select(f => f.Name).Where(n => !OmittedFields.Contains(n))) + ")";

    /// <summary>
    /// Returns the field map with the absent optional columns dropped. On the
    /// write path "absent" means "not part of this list", for which a patch or
    /// create must omit the property: sending null for it would be rejected
    /// exactly as the metadata expand was.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, object?> Without(
        System.Collections.Generic.IReadOnlyDictionary<string, object?> fields)
    {
        if (OmittedFields.Count == 0) return fields;
        return fields.Where(kv => !OmittedFields.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value, System.StringComparer.Ordinal);
    }

    public async Task<(DecisionStoreResult Result, IReadOnlyList<DecisionRecord> Records)> LoadAllAsync(
        CancellationToken ct)
    {
        var records = new List<DecisionRecord>();
        int foreign = 0;

        var first = await _graph.SendAsync(HttpMethod.Get,
            $"{Items}?{ExpandFields}&$top={PageSize.ToString(CultureInfo.InvariantCulture)}", ct: ct).ConfigureAwait(false);

        var response = first;
        int page = 0;
        while (true)
        {
            if (!response.IsSuccess)
                return (Fail(response), System.Array.Empty<DecisionRecord>());

            foreach (var item in SharePointSchemaService.Values(response.Body))
            {
                var record = ParseItem(item);
                // Foreign items are only counted, never returned, so one shared list cannot leak
                // another tenant's decisions into this load.
                if (IsForeign(record)) { foreign++; continue; }
                records.Add(record);
            }

            // An empty nextLink marks the last page; it is followed only as an absolute URI.
            var next = SharePointGraphClient.Str(response.Body, "@odata.nextLink");
            if (next.Length == 0) break;
            // A page cap or an unparseable link fails the whole load with no records, so callers
            // never act on a partial list.
            if (page >= MaxPages || !System.Uri.TryCreate(next, System.UriKind.Absolute, out var nextUri))
                return (DecisionStoreResult.Fail(DecisionStoreStatus.Failed,
                    "The decision list could not be read completely."), System.Array.Empty<DecisionRecord>());
            response = await _graph.SendAbsoluteAsync(HttpMethod.Get, nextUri, ct: ct).ConfigureAwait(false);
            page++;
        }

        // The counter is set only after a complete load; a failed load leaves the previous value
        // in place.
        ForeignTenantItemsSkipped = foreign;
        return (DecisionStoreResult.Ok(), records);
    }

    public async Task<DecisionStoreResult> GetAsync(string itemId, CancellationToken ct)
    {
        if (!IsItemId(itemId))
            return DecisionStoreResult.Fail(DecisionStoreStatus.Failed, "Invalid item identifier.");

        var response = await _graph.SendAsync(HttpMethod.Get,
            $"{Items}/{itemId}?{ExpandFields}", ct: ct).ConfigureAwait(false);
        if (!response.IsSuccess) return Fail(response);

        // A successful response is assumed to carry a body here; Body is dereferenced without a
        // null check.
        var record = ParseItem(response.Body!.Value);
        // A foreign item is reported as Forbidden rather than returned, so a guessed item id
        // cannot read another tenant's record.
        return IsForeign(record)
            ? DecisionStoreResult.Fail(DecisionStoreStatus.Forbidden, "The item belongs to another tenant.")
            : DecisionStoreResult.Ok(record);
    }

    public async Task<(DecisionStoreResult Result, IReadOnlyList<DecisionRecord> Records)> FindByKeyAsync(
        string decisionKey, CancellationToken ct)
    {
        if (!DecisionIdentityService.IsValidKey(decisionKey))
            return (DecisionStoreResult.Fail(DecisionStoreStatus.Failed, "Invalid DecisionKey."), System.Array.Empty<DecisionRecord>());

        // The key is validated before it reaches the filter, so no text from a
        // user or administrator is interpolated into the query (section 11.6.3).
        var filter = System.Uri.EscapeDataString("fields/DecisionKey eq '" + decisionKey + "'");
        var response = await _graph.SendAsync(HttpMethod.Get,
            $"{Items}?{ExpandFields}&$filter={filter}", ct: ct).ConfigureAwait(false);
        if (!response.IsSuccess) return (Fail(response), System.Array.Empty<DecisionRecord>());

        // The server filter is rechecked locally: foreign items are dropped and only exact,
        // case-sensitive key matches are kept.
        var matches = SharePointSchemaService.Values(response.Body)
            .Select(ParseItem)
            .Where(r => !IsForeign(r) && r.DecisionKey == decisionKey)
            .ToList();
        // An empty match list is still a success; "not found" is not an error here.
        return (DecisionStoreResult.Ok(), matches);
    }

    public async Task<DecisionStoreResult> CreateAsync(
        System.Collections.Generic.IReadOnlyDictionary<string, object?> fields, CancellationToken ct)
    {
        if (fields is null) throw new System.ArgumentNullException(nameof(fields));

        // A record may only be created under the caller's own tenant. The
        // library never trusts a TenantId it receives for another purpose.
        if (!fields.TryGetValue("TenantId", out var rawTenant)
            || !string.Equals(DecisionFieldCatalog.AsString(rawTenant), _tenantId, System.StringComparison.OrdinalIgnoreCase))
            return DecisionStoreResult.Fail(DecisionStoreStatus.Forbidden,
                "Refused to create an item for a different tenant.");

        // On create, null values are left out so that Graph applies its defaults instead of
        // receiving explicit nulls.
        var payload = new Dictionary<string, object?> { ["fields"] = Serialize(Without(fields), omitNulls: true) };
        var response = await _graph.SendAsync(HttpMethod.Post, Items, payload, ct: ct).ConfigureAwait(false);
        // A 409 is reported as Indeterminate, because the item may already exist from an earlier
        // attempt whose reply was lost.
        if (response.HttpStatus == 409)
            return DecisionStoreResult.Fail(DecisionStoreStatus.Indeterminate,
                "An item with this DecisionKey may already exist.");
        if (!response.IsSuccess) return Fail(response);
        return DecisionStoreResult.Ok(ParseItem(response.Body!.Value));
    }

    public async Task<DecisionStoreResult> UpdateAsync(
        string itemId,
        string ifMatchETag,
        System.Collections.Generic.IReadOnlyDictionary<string, object?> fields,
        CancellationToken ct)
    {
        if (!IsItemId(itemId))
            return DecisionStoreResult.Fail(DecisionStoreStatus.Failed, "Invalid item identifier.");
        if (string.IsNullOrWhiteSpace(ifMatchETag))
            return DecisionStoreResult.Fail(DecisionStoreStatus.Failed,
                "Refused an unconditional update: an eTag is required.");
        if (fields is null || fields.Count == 0)
            return DecisionStoreResult.Fail(DecisionStoreStatus.Failed, "Nothing to update.");

        // The identity fields are never changed on an existing item (§ 8.3).
        if (fields.Keys.Any(k => k == "DecisionKey" || k == "TenantId"))
            return DecisionStoreResult.Fail(DecisionStoreStatus.Failed,
                "Refused to change the identity of an existing item.");

        var effective = Without(fields);
        // Only absent columns were supplied, so there is nothing to send.
        if (effective.Count == 0)
            return new DecisionStoreResult { Status = DecisionStoreStatus.Success, NoOp = true };

        // An absent eTag would make the request unconditional; we always send
        // the one we read, and a missing one is a caller error.
        var response = await _graph.SendAsync(HttpMethod.Patch,
            Items + "/" + itemId + "/fields", Serialize(effective, false), ifMatchETag, ct: ct).ConfigureAwait(false);
        if (!response.IsSuccess) return Fail(response);

        // The new eTag is taken from the response so the caller can chain a further conditional
        // update.
        var updated = new DecisionRecord { ItemId = itemId, ETag = response.ETag };
        if (response.Body is { } body && body.ValueKind == JsonValueKind.Object)
        {
            // PATCH .../fields returns the changed field set only (same shape
            // as POST), so applying it must not clear the other fields.
            ApplyFields(updated, body);
        }
        return DecisionStoreResult.Ok(updated);
    }

    // ---------------------------------------------------------------------
    // Mapping
    // ---------------------------------------------------------------------

    private bool IsForeign(DecisionRecord r) =>
        !System.Guid.TryParse(r.TenantId, out var g) || g.ToString("D") != _tenantId;

    private static bool IsItemId(string? id) =>
        !string.IsNullOrEmpty(id) && id.All(char.IsAsciiDigit);

    internal static DecisionRecord ParseItem(JsonElement item)
    {
        var record = new DecisionRecord
        {
            ItemId = SharePointGraphClient.Str(item, "id"),
            ETag = SharePointGraphClient.Str(item, "eTag"),
        };
        if (System.DateTimeOffset.TryParse(SharePointGraphClient.Str(item, "lastModifiedDateTime"),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var modified))
            record.Modified = modified;

        if (item.TryGetProperty("lastModifiedBy", out var by) && by.ValueKind == JsonValueKind.Object
            && by.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
        {
            var email = SharePointGraphClient.Str(user, "email");
            record.ModifiedBy = email.Length > 0 ? email : SharePointGraphClient.Str(user, "displayName");
        }

        if (item.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object)
        {
            ApplyFields(record, fields);
            // When the item has no top-level eTag, the fields' @odata.etag is used instead.
            if (record.ETag.Length == 0)
                record.ETag = SharePointGraphClient.Str(fields, "@odata.etag");
        }
        return record;
    }

    private static void ApplyFields(DecisionRecord record, JsonElement fields)
    {
        var raw = new Dictionary<string, object?>(System.StringComparer.Ordinal);
        foreach (var property in fields.EnumerateObject())
        {
            // Properties not in the catalog are ignored, for example SharePoint system columns.
            if (!DecisionFieldCatalog.TryGet(property.Name, out _)) continue;
            raw[property.Name] = ToObject(property.Value);
        }
        record.Apply(raw);
    }

    private static object? ToObject(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.TryGetInt64(out var l) ? l : v.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        _ => v.GetRawText(),
    };

    internal static Dictionary<string, object?> Serialize(
        System.Collections.Generic.IReadOnlyDictionary<string, object?> fields, bool omitNulls)
    {
        var result = new Dictionary<string, object?>(System.StringComparer.Ordinal);
        foreach (var (name, value) in fields)
        {
            if (!DecisionFieldCatalog.TryGet(name, out _))
                throw new System.ArgumentException($"Unknown decision field '{name}'.");
            if (value is null && omitNulls) continue;
            // Dates are written as UTC with a literal Z. A Local DateTime is converted first; Utc
            // and Unspecified values are written unchanged. Example: 14:30 local at UTC+2 becomes
            // 12:30:00Z.
            result[name] = value is System.DateTime d
                ? (d.Kind == System.DateTimeKind.Local ? d.ToUniversalTime() : d)
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                : value is System.DateTimeOffset o
                    ? o.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                    : value;
        }
        return result;
    }

    private static DecisionStoreResult Fail(GraphResponse r) =>
        DecisionStoreResult.Fail(r.Status, r.Message, r.RetryAfter);
}
