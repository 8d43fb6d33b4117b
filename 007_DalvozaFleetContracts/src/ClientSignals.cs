using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Every switch a console administrator can turn on or off, in the order they are asked
/// for. The agent hard-codes its own copy of this list, so adding or renaming an entry
/// here is a protocol change and both sides must move together.
/// Only one key per privacy boundary, and never the value of a secret.
/// </summary>
public static class ClientSignals
{
    /// <summary>
    /// The order here is the order the switches are asked for, and the agent keeps its own copy, so
    /// keys must not be renamed or reordered on one side only.
    /// </summary>
    public static IReadOnlyList<ClientSignal> All { get; } =
    [
        // Settings
        new ("FleetPolicySettingsEnabled",
            "Policy settings",
            "Every Group Policy, Intune and Defender setting, with its value and what set it.",
            "Settings"),
        new ("FleetPolicyProvenanceEnabled",
            "Management sources",
            "Whether Intune, Group Policy or Configuration Manager manage the device, and which policy stores hold settings.",
            "Settings"),
        new ("FleetRegistryWatchEnabled",
            "Registry changes",
            "Changes to policy and security registry keys, with what likely made them. Values only; secrets are hidden.",
            "Settings"),

        // Network and application control
        new ("FleetFirewallReportingEnabled",
            "Firewall",
            "Firewall profiles, rules and grouped allow and block activity. No packet contents.",
            "Network"),
        new ("FleetAppControlReportingEnabled",
            "App Control events",
            "Installed applications and local App Control audit and block events.",
            "App Control"),
        new ("FleetAppControlFileScanEnabled",
            "App Control file scans",
            "The program files of one installed application, with hashes and signers, when asked.",
            "App Control"),

        // Security
        new ("FleetKernelAssuranceEnabled",
            "Kernel protections",
            "Kernel protections and loaded drivers.",
            "Security"),
        new ("FleetPersistenceAuditEnabled",
            "Persistence audit",
            "Local administrators, scheduled tasks, Run values and Startup files.",
            "Security"),
        new ("FleetSoftwareTrustEnabled",
            "Software trust",
            "Signing evidence and certificate chains of running programs.",
            "Security"),
        new ("FleetAiSecurityEnabled",
            "AI security",
            "AI products, MCP server configuration and model files.",
            "Security"),
        // One key, two switches. Event counts and the attack surface reduction rules that
        // fired share a privacy boundary and a code path, so one could not be turned off
        // without the other without making this sentence false.
        new ("FleetHealthSignalsEnabled",
            "Health signals",
            "Hourly counts of crashes, failures and security events, plus which attack surface reduction rules fired (file and program names only).",
            "Health"),

        // Health and queries.
        new ("FleetCustomChecksEnabled",
            "Custom queries",
            "Registry, file and service checks an administrator wrote.",
            "Health"),

        new ("FleetReportLastLoggedOnUser",
            "Last signed-in user",
            "The last user who signed in to the device.",
            "Health"),
    ];

    /// <summary>
    /// Keys match ordinally and case-sensitively, so "fleetfirewallreportingenabled" is not known;
    /// a null key returns false instead of throwing.
    /// </summary>
    public static bool IsKnown(string key) =>
        key is not null && All.Any(s => s.Key.Equals(key, StringComparison.Ordinal));

    /// <summary>
    /// A short, stable fingerprint of the effective switch values. The agent reads the
    /// last one it applied from its own ledger, and skips the server checks for any
    /// feature whose value has not changed since then. Twelve hex characters, which is
    /// ample: this is not a security control, only a change detector.
    /// </summary>
    public static string Revision(IReadOnlyDictionary<string, bool> settings)
        => Revision(settings, null);

    /// <summary>
    /// A fingerprint of the settings AND of the watches, because both change what the
    /// agent does and so both must move the value the agent compares. A change that
    /// every client reports by skipping the apply is the one kind of change that cannot
    /// be allowed to slip through.
    /// </summary>
    public static string Revision(IReadOnlyDictionary<string, bool> settings, IReadOnlyList<WatchEntry>? watchEntries)
    {
        // Null settings throw; an empty map gives the hash of an empty string, which is still a
        // stable value.
        ArgumentNullException.ThrowIfNull(settings);
        // Keys are sorted ordinally so the fingerprint does not depend on dictionary order. For
        // example, {B=false, A=true} becomes "A=1;B=0".
        var canon = string.Join(';', settings.OrderBy(s => s.Key, StringComparer.Ordinal)
                                             .Select(s => s.Key + "=" + (s.Value ? "1" : "0")));
        // A separate section, so adding a watch cannot reorder how the switches are read.
        if (watchEntries is { Count: > 0 })
        {
            // Watches are sorted and upper-cased without regard to case, so entries that differ
            // only in case or order give the same fingerprint. With no watches, or an empty list,
            // nothing is appended, so the value matches the settings-only overload.
            canon += "|watch:" + string.Join(';', watchEntries
                .OrderBy(e => e.Kind, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Location, StringComparer.OrdinalIgnoreCase)
                .Select(e => $"{e.Kind.ToUpperInvariant()}={e.Location.ToUpperInvariant()}"));
        }
        // Keeps the first 12 hex characters, 48 bits of the SHA-256, in lower case. Changing the
        // canonical form or the length changes every fingerprint, and each agent will then see a
        // change and apply again.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canon))).Substring(0, 12).ToLowerInvariant();
    }
}
