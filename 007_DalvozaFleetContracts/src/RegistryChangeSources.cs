namespace Dalvoza.Fleet.Contracts;

/// <summary>Origin labels for non-policy host security surfaces.</summary>
public static class RegistryChangeSources
{
    public const string Registry = "Registry";
    public const string File = "File";
    /// <summary>
    /// Shown as "(absent)" with parentheses, unlike the two source names above.
    /// </summary>
    public const string Absent = "(absent)";
}
