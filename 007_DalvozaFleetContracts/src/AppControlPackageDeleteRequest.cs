namespace Dalvoza.Fleet.Contracts;

/// <summary>Retires a package's rules.</summary>
public sealed record AppControlPackageDeleteRequest
{
    /// <summary>
    /// Limits only, nothing in this record applies them: MaxText for text such as Note,
    /// MaxApplications for the ResetApplications count.
    /// </summary>
    public const int MaxText = 2000;
    public const int MaxApplications = 500;

    public string? Note { get; init; }

    /// <summary>The applications whose reviews are reset.</summary>
    public IReadOnlyList<Guid> ResetApplications { get; init; } = Array.Empty<Guid>();

    /// <summary>Optional token the request is checked against.</summary>
    public string? ConcurrencyStamp { get; init; }
}
