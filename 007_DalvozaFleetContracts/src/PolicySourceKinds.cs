/*
 * Holds display labels naming where a Windows setting came from, plus a nested set of confidence
 * labels for that attribution.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>Stable labels for the source of a Windows policy-ish setting.</summary>
public static class PolicySourceKinds
{
    public const string Intune = "Intune";
    /// <summary>
    /// These values hold spaces and differ from their member names, so comparisons must use the
    /// constants.
    /// </summary>
    public const string GroupPolicy = "Group Policy";
    public const string LocalGroupPolicy = "Local Group Policy";
    public const string Provisioning = "Provisioning package";
    public const string Local = "Local setting";
    public const string UnknownProvider = "Unknown provider";
    public const string Unattributed = "Not attributed";

    /// <summary>
    /// Unknown here is a confidence label, separate from UnknownProvider and Unattributed above.
    /// </summary>
    public static class Confidence
    {
        public const string Confirmed = "Confirmed";
        public const string Likely = "Likely";
        public const string Unknown = "Unknown";
    }
}
