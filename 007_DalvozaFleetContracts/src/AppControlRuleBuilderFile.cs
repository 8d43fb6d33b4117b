using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One file the rule designer can build a rule from, with the trust
/// signals detected for it and the levels a publisher rule can be bound at.
/// </summary>
public sealed record AppControlRuleBuilderFile
{
    /// <summary>Short id, e.g. "microsoft-word".</summary>
    public string Key { get; init; }

    /// <summary>File description or software name.</summary>
    public string Name { get; init; }

    /// <summary>Install path straight from the catalog.</summary>
    public string Path { get; init; }

    /// <summary>Code-signing publisher from the trust scan.</summary>
    public string Signer { get; init; }

    /// <summary>File version taken from the path.</summary>
    public string Version { get; init; }

    /// <summary>How strict a publisher rule must be; null when none was chosen.</summary>
    public CiPolicyLevel? Level { get; init; }

    /// <summary>Whether a choice was made for this file.</summary>
    public bool Chosen { get; init; }

    /// <summary>Levels this file can be bound at.</summary>
    public IReadOnlyList<CiPolicyLevel> Options { get; init; }

    /// <summary>
    /// Empty <c>Key</c>/<c>Name</c>/<c>Options</c> so an instance can be
    /// created and filled by member assignment.
    /// </summary>
    public AppControlRuleBuilderFile()
    {
        // Path, Signer and Version are left unset, so they stay null until assigned; only these
        // three members start non-null.
        Key = string.Empty;
        Name = string.Empty;
        // A shared empty array rather than null, so callers can enumerate Options without a null
        // check.
        Options = System.Array.Empty<CiPolicyLevel>();
    }
}
