/*
 * Turns package kinds, states and actions into display labels, with one overload per enum; each
 * switch maps known members to fixed text and falls back to the enum's own name.
 */
namespace Dalvoza.Fleet.Contracts;

public static class AppControlPackages
{
    /// <summary>
    /// Any other kind falls back to ToString, so a value cast from an undefined number, such as
    /// (AppControlPackageKind)99, prints "99".
    /// </summary>
    public static string Describe(AppControlPackageKind kind) =>
        kind switch
        {
            AppControlPackageKind.Supplemental => "Supplemental (allow)",
            AppControlPackageKind.DenyBase => "Deny base",
            _ => kind.ToString(),
        };

    /// <summary>
    /// Draft is labelled "Draft (errors)" rather than its bare name.
    /// </summary>
    public static string Describe(AppControlPackageState state) =>
        state switch
        {
            AppControlPackageState.Draft => "Draft (errors)",
            AppControlPackageState.Validated => "Validated",
            AppControlPackageState.Approved => "Approved",
            AppControlPackageState.Rejected => "Rejected",
            AppControlPackageState.Superseded => "Superseded",
            _ => state.ToString(),
        };

    public static string Describe(AppControlPackageAction action) =>
        action switch
        {
            AppControlPackageAction.Approve => "Approve package",
            AppControlPackageAction.Reject => "Reject package",
            _ => action.ToString(),
        };
}
