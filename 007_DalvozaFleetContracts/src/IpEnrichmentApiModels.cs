/*
 * Defines immutable records for IP enrichment: one address's lookup result with optional location
 * and network fields, and the request and result shapes of a CSV import.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record IpEnrichmentInfo
{
    /// <summary>
    /// Address and Class must be set in every object initializer, while all the other fields may
    /// stay null.
    /// </summary>
    public required string Address { get; init; }

    public required string Class { get; init; }

    public string? Network { get; init; }

    public bool Available { get; init; }

    public string? Unavailable { get; init; }

    public string? Country { get; init; }

    public string? Region { get; init; }

    public string? City { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public string? Asn { get; init; }

    public string? Organization { get; init; }

    public string? Source { get; init; }

    public DateTimeOffset? LookedUpUtc { get; init; }

    public DateTimeOffset? ExpiresUtc { get; init; }

    public DateTimeOffset? FirstObservedUtc { get; init; }

    public DateTimeOffset? LastObservedUtc { get; init; }

    /// <summary>
    /// Holds this fixed disclaimer unless an initializer replaces it.
    /// </summary>
    public string Note { get; init; } =
        "Approximate location based on IP registration and enrichment data. It does not identify who is behind a connection or where a person is.";
}

public sealed record IpEnrichmentImportRequest
{
    public string? Csv { get; init; }

    public bool Replace { get; init; }
}

public sealed record IpEnrichmentImportResult
{
    public int Imported { get; init; }

    /// <summary>
    /// Starts as an empty array, not null, when an initializer leaves it out.
    /// </summary>
    public IReadOnlyList<string> Skipped { get; init; } = Array.Empty<string>();
}
