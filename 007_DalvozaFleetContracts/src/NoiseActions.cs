namespace Dalvoza.Fleet.Contracts;

/// <summary>Actions accepted by the noise-hide admin surface.</summary>
public static class NoiseActions
{
    /// <summary>
    /// Lowercase, unlike the other vocabularies here; ordinal string comparison is case-sensitive.
    /// </summary>
    public const string Hide = "hide";
    public const string Show = "show";
}
