/*
 * Immutable records for internal networks: a stored network with audit fields and warnings, a
 * request whose members are all nullable so callers may send only some fields, and a validation
 * result holding errors, warnings, previews and normalized ranges.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

public sealed record InternalNetworkInfo
{
    public Guid NetworkId { get; init; }
    /// <summary>
    /// Object initializers must set Name, the only required member in this record.
    /// </summary>
    public required string Name { get; init; }
    public IReadOnlyList<string> Ranges { get; init; } = Array.Empty<string>();
    public string? Description { get; init; }
    public string? Site { get; init; }
    public string Kind { get; init; } = "Corporate";
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public int Priority { get; init; } = 100;
    public bool Enabled { get; init; } = true;
    public string? CreatedBy { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public string? UpdatedBy { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed record InternalNetworkRequest
{
    public string? Name { get; init; }
    public IReadOnlyList<string>? Ranges { get; init; }
    public string? Description { get; init; }
    public string? Site { get; init; }
    public string? Kind { get; init; }
    public IReadOnlyList<string>? Tags { get; init; }
    /// <summary>
    /// Nullable, so an omitted priority stays distinct from zero.
    /// </summary>
    public int? Priority { get; init; }
    public bool? Enabled { get; init; }
    public IReadOnlyList<string>? PreviewAddresses { get; init; }
}

public sealed record InternalNetworkValidation
{
    /// <summary>
    /// Valid is its own flag and is not computed from Errors within these records.
    /// </summary>
    public bool Valid { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<InternalNetworkPreview> Preview { get; init; } = Array.Empty<InternalNetworkPreview>();
    public IReadOnlyList<string> Normalized { get; init; } = Array.Empty<string>();
}
