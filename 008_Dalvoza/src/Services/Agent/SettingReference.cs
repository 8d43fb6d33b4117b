/*
 * Describes one setting and where its value comes from as an init-only record whose unset fields
 * read as empty.
 */
namespace Dalvoza.Services.Agent;

/// <summary>
/// Where a setting's value comes from, and how it is described.
/// </summary>
public sealed record SettingReference
{
    public string Title { get; init; } = "";
    public string What { get; init; } = "";

    public string Intune { get; init; } = "";

    public string Csp { get; init; } = "";

    public string Gpo { get; init; } = "";

    public string PolicyKey { get; init; } = "";

    public string LocalKey { get; init; } = "";
    public string ValueName { get; init; } = "";
    public string Values { get; init; } = "";

    /// <summary>
    /// Defaults to an empty array rather than null, so an unset list enumerates as nothing.
    /// </summary>
    public string[] Causes { get; init; } = Array.Empty<string>();

    public string Attribution { get; init; } = "";

    public bool NotInRegistry { get; init; }
}
