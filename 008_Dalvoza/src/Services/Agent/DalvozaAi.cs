namespace Dalvoza.Services.Agent;

/// <summary>
/// Dalvoza AI is the product's name for the assistant. This is the name and the version
/// number a person sees, kept in one place so the banner, the about box and the help agree.
/// </summary>
public static class DalvozaAi
{
    public const string Name = "Dalvoza AI";

    /// <summary>
    /// Change this one value to update every place the version is shown.
    /// </summary>
    public static readonly Version Version = new(1, 21, 0);

    /// <summary>
    /// A one-line account of where the assistant's answers come from.
    /// </summary>
    public const string Summary =
        "Runs on this machine. Answers come from local telemetry and the built-in knowledge " +
        "base; online sources are consulted only when Deep Thinking is switched on.";

    /// <summary>
    /// ToString(3) gives major.minor.build, so this reads "Dalvoza AI v1.21.0".
    /// </summary>
    public static string DisplayVersion => $"{Name} v{Version.ToString(3)}";
}
