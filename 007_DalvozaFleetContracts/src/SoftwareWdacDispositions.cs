namespace Dalvoza.Fleet.Contracts;

/// <summary>The software change impact coverage vocabulary, rendered as their UI labels.</summary>
public static class SoftwareWdacDispositions
{
    /// <summary>
    /// Each value doubles as a UI label per the summary, so renaming one changes what users see.
    /// </summary>
    public const string NoPolicy = "NoPolicy";
    public const string SignerAllowed = "SignerAllowed";
    public const string SignerDenied = "SignerDenied";
    public const string NoSignerRule = "NoSignerRule";
    public const string PolicyNotCollected = "PolicyNotCollected";
    public const string NotSigned = "NotSigned";
    public const string NotEvaluated = "NotEvaluated";
}
