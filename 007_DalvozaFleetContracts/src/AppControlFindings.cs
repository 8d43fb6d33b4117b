using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The kinds of thing that can be wrong with one device against its expected
/// set. Kept separate from the ledger's assignment-health codes because these
/// and those are <em>different questions</em>, and one of them came later:
///
/// <list type="bullet">
/// <item><description>assignment health (slice 18/19) asks whether the <b>inventory</b> found a set for the device;</description></item>
/// <item><description>drift (slice 19) only ever asked "is the policy the device says it supports present and new enough";</description></item>
/// <item><description>this asks the remaining question — is the device <b>actually enforcing</b> what it is expected to run.</description></item>
/// </list>
///
/// <para>
/// Collapsing them, or letting any one of them gate another, is how slice 17's
/// <c>Update</c> button came to present a key that could not do the job — "is
/// this passkey bound" and "is this machine's auth key honoured" were the same
/// boolean (<c>docs/map/decisions.md#slice-16</c>).
/// </para>
/// </summary>
public enum AppControlDeviceFinding
{
    /// <summary>An expected policy is on neither list — not on the disk, not enforcing.</summary>
    Missing = 0,

    /// <summary>Present, but older than the set's <see cref="AppControlExpectedPolicy.MinimumVersion"/>.</summary>
    BelowMinimumVersion,

    /// <summary>On the disk but not in the active list: present, yet not enforced.</summary>
    NotActive,

    /// <summary>
    /// In the active list in <see cref="AppControlPolicyAction.Audit"/> where the
    /// set expected enforcement — reporting, not blocking. Possible once multiple
    /// policies are active at once: one can set the merged action while a source
    /// still says audit.
    /// </summary>
    AuditOnly,

    /// <summary>
    /// A policy on the device that is outside any known lineage — never derived
    /// from the flag silently; see <see cref="AppControlExpectedSet.FlagUnexpected"/>.
    /// </summary>
    Unexpected,

    /// <summary>
    /// A policy the set says must <b>not</b> be present, and it is
    /// (<see cref="AppControlRequiredState.Absent"/>). The same answer as
    /// <see cref="Unexpected"/>, reached deliberately: "this policy must go" and
    /// "this policy is unknown" are checked through the same path so they cannot
    /// disagree.
    /// </summary>
    Forbidden,

    /// <summary>The device could not read either list, so nothing was concluded.</summary>
    NoPolicyList,
}

/// <summary>Label and slug for each finding.</summary>
public static class AppControlFindings
{
    /// <summary>Every finding, in the order a console lists them.</summary>
    public static IReadOnlyList<AppControlDeviceFinding> All { get; } =
    [
        AppControlDeviceFinding.Missing,
        AppControlDeviceFinding.BelowMinimumVersion,
        AppControlDeviceFinding.NotActive,
        AppControlDeviceFinding.AuditOnly,
        AppControlDeviceFinding.Forbidden,
        AppControlDeviceFinding.Unexpected,
        AppControlDeviceFinding.NoPolicyList,
    ];

    /// <summary>
    /// Values outside the enum fall back to their own name, so a newer finding still shows
    /// something readable in an older console.
    /// </summary>
    public static string Describe(AppControlDeviceFinding finding)
    {
        // Wording only; Slug is the stable identifier, so these labels can change without breaking
        // any route.
        return finding switch
        {
            AppControlDeviceFinding.Missing => "Expected policy missing",
            AppControlDeviceFinding.BelowMinimumVersion => "Policy below minimum version",
            AppControlDeviceFinding.NotActive => "Policy on disk but not active",
            AppControlDeviceFinding.AuditOnly => "Auditing where enforcement is expected",
            AppControlDeviceFinding.Forbidden => "Policy that must not be present",
            AppControlDeviceFinding.Unexpected => "Unexpected policy",
            AppControlDeviceFinding.NoPolicyList => "Could not list policies",
            _ => finding.ToString(),
        };
    }

    /// <summary>
    /// An underscore-free name for a finding, for the finding-detail route.
    ///
    /// <para>
    /// This is <b>its own</b> identifier, independent of the service's
    /// <c>drift_issue</c> codes — which are historical API, this contract cannot
    /// change them, and the product override is documented (slice 19,
    /// <c>docs/map/decisions.md#slice-19</c>). Two vocabularies for related
    /// ideas is a known cost; the alternative was to keep the underscores and
    /// fix the rendering in every console that gets this wrong.
    /// </para>
    /// </summary>
    public static string Slug(AppControlDeviceFinding finding)
    {
        // Each slug must stay unique and non-empty, because Parse finds a finding by comparing
        // slugs. An unknown value gives the empty string, which no member of All produces.
        return finding switch
        {
            AppControlDeviceFinding.Missing => "missing",
            AppControlDeviceFinding.BelowMinimumVersion => "version",
            AppControlDeviceFinding.NotActive => "inactive",
            AppControlDeviceFinding.AuditOnly => "audit",
            AppControlDeviceFinding.Unexpected => "unexpected",
            AppControlDeviceFinding.Forbidden => "forbidden",
            AppControlDeviceFinding.NoPolicyList => "nolist",
            _ => string.Empty,
        };
    }

    /// <summary>Case-insensitive, and <c>null</c> for anything unrecognised.</summary>
    public static AppControlDeviceFinding? Parse(string slug)
    {
        // Only the findings in All can be parsed, so a new enum member needs adding there as well
        // as to Slug. The nullable cast lets FirstOrDefault return null on no match instead of
        // Missing, the zero value; an empty or null slug also gives null.
        return All
            .Cast<AppControlDeviceFinding?>()
            .FirstOrDefault(f => string.Equals(Slug(f!.Value), slug, StringComparison.OrdinalIgnoreCase));
    }
}
