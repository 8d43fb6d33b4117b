using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Fleet.Contracts;

// AppControlDeviceFinding is declared once, as [Flags], in Vocabulary.cs (Findings combine on a device).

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
