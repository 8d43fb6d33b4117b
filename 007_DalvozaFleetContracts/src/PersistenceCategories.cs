namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Closed vocabulary of persistence categories. Always prefer one of these over
/// free text when posture or evidence tells you what it is; the gallery keys its
/// investigation advice off the exact value.
/// </summary>
public static class PersistenceCategories
{
    /// <summary>
    /// Same text as HorizonAuthorities.LocalAdministrator, but a separate vocabulary; renaming
    /// breaks the gallery's exact-value lookup.
    /// </summary>
    public const string LocalAdministrator = "LocalAdministrator";
    public const string ScheduledTask = "ScheduledTask";
    public const string RunKey = "RunKey";
    public const string StartupFolder = "StartupFolder";
}
