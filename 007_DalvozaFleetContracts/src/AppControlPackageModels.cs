using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One vulnerable application inside an approval line. A merge line has
/// several of these and <see cref="AppControlPackageTarget.NoLongerApproved"/>
/// is the sum across them: it is the per-application rows folded together,
/// because once they merge they are not separable and v1.1 has no per-member
/// remove.
/// </summary>
public sealed record AppControlPackageMember(
    Guid ApplicationId,
    string Name,
    int ApprovedRules);

/// <summary>
/// One approval line: a single application, or several merged from the
/// collisions panel (<see cref="AppControlPackageKind.Merge"/>).
/// </summary>
/// <remarks>
/// This replaces the inventory's per-application AppControlPackageRowModel.
/// The same three facts are there — drift, recorded approval, latest
/// proposal — but the row was one app and is now a line of one or more
/// apps, with the rules counted across all of them. A single-application
/// line still reads exactly as before: Applications holds one member and
/// the totals are that member's.
/// </remarks>
public sealed record AppControlPackageTarget
{
    /// <summary>
    /// Whether this line is a single application's approval or several
    /// merged from the collisions panel.
    /// </summary>
    public AppControlPackageKind Kind { get; init; }

    /// <summary>
    /// The build request that goes with this line — AppControlPackageLines.ForApplication
    /// for a single application, AppControlPackageLines.NewMerge for a merge. Empty when
    /// the line can never be built (a merge of collisions never resolved).
    /// </summary>
    public string LineKey { get; init; } = string.Empty;

    /// <summary>
    /// The application's display name, or "N applications merged".
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// The applications this line approves, in order, each with its own
    /// count. One member for a single-application line, several for a merge.
    /// </summary>
    public IReadOnlyList<AppControlPackageMember> Applications { get; init; }
        = Array.Empty<AppControlPackageMember>();

    /// <summary>Rules in the still-approved package for these tools that no
    /// longer appear in the latest scan. Zero when this level's sticking
    /// point is the guard. For a merge this is the sum across
    /// <see cref="Applications"/>.</summary>
    public int NoLongerApproved { get; init; }

    /// <summary>The package line that recorded that approval, when known.</summary>
    public Guid? ApprovedPackageId { get; init; }

    /// <summary>
    /// Version of the approved package, null when no approval is known.
    /// </summary>
    public string? ApprovedVersionEx { get; init; }

    public string? PolicyName { get; init; }

    /// <summary>
    /// Empty when no base policy is recorded for this line.
    /// </summary>
    public string BasePolicyId { get; init; } = string.Empty;

    public string? BasePolicyName { get; init; }

    /// <summary>Sum of <c>ApprovedApplication.RuleSummary.ExecutionRuleCount</c>
    /// across the applications on this line, for a line with an approval.</summary>
    public int ApprovedRules { get; init; }

    /// <summary>Applications with no non-draft package yet. For a merge this is
    /// a count of applications, not of this line.</summary>
    public int NotPackaged { get; init; }

    /// <summary>
    /// The newest package on this line, which may differ from the approved one.
    /// </summary>
    public Guid? LatestPackageId { get; init; }

    public string? LatestVersionEx { get; init; }

    /// <summary>
    /// Null when this line has no package yet.
    /// </summary>
    public AppControlPackageState? LatestState { get; init; }
}

/// <summary>The inventory, what the guard did, and what may be done about it.</summary>
public sealed record AppControlPackageList
{
    /// <summary>
    /// One line per single application or merge, each holding only its winning package; Packages
    /// holds all of them.
    /// </summary>
    public IReadOnlyList<AppControlPackageTarget> Targets { get; init; }
        = Array.Empty<AppControlPackageTarget>();

    /// <summary>
    /// Every non-draft package the caller can read, across every line —
    /// what a merge's line key points at, and what the zero-space reminder
    /// counts. <see cref="Targets"/> holds only the winning one per line.
    /// </summary>
    public IReadOnlyList<AppControlPolicyPackage> Packages { get; init; }
        = Array.Empty<AppControlPolicyPackage>();

    /// <summary>
    /// Why there is no guard column, when there is not. Empty means
    /// unknown rather than none of this.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether the caller may build a package from these lines.
    /// </summary>
    public bool CanBuild { get; init; }

    /// <summary>
    /// Whether the caller may approve or change the state of a package.
    /// </summary>
    public bool CanApprove { get; init; }

    public AppControlGovernanceAccess Access { get; init; } = new();
}

/// <summary>
/// A control package built from one or more vulnerable applications (P0055,
/// P0058).
/// </summary>
public sealed record AppControlPackageBuildRequest
{
    /// <summary>
    /// One application, or several merged from the collisions panel: a
    /// merge passes several ids and a LineKey minted once by
    /// AppControlPackageLines.NewMerge, so a build that is retried after
    /// publish failed lands on the same line instead of minting a second
    /// merge of the same applications.
    /// </summary>
    public AppControlPackageKind Kind { get; init; }

    /// <summary>Blank means the approved base: current platform plus every
    /// approved line for these devices' platform, weekday and paths. See
    /// <see cref="AppControlPolicyPackageRequest.BasePolicyId"/>.</summary>
    public string? BasePolicyId { get; init; }

    /// <summary>Optional; generated when blank.</summary>
    public string? Name { get; init; }

    /// <summary>The guard's own default.</summary>
    public bool AuditMode { get; init; } = true;

    /// <summary>
    /// Required for <see cref="AppControlPackageKind.Merge"/>: the line's
    /// stable key, minted at assignment and editable at build.
    /// </summary>
    public string? LineKey { get; init; }

    /// <summary>
    /// One id for a single-application line, several for a merge, which must also carry a LineKey.
    /// </summary>
    public IReadOnlyList<Guid> ApplicationIds { get; init; } = Array.Empty<Guid>();

    /// <summary>
    /// Longest allowed name; a blank name is generated instead.
    /// </summary>
    public const int MaxName = 100;
    /// <summary>
    /// The most application ids one build request may name, merged or not.
    /// </summary>
    public const int MaxApplications = 100;
}

/// <summary>Stable keys for the two kinds of line.</summary>
public static class AppControlPackageLines
{
    /// <summary>
    /// Both prefixes end in a colon and neither starts the other, so no key can pass both IsMerge
    /// and Application.
    /// </summary>
    private const string AppPrefix = "app:";
    private const string MergePrefix = "merge:";

    /// <summary>
    /// The "N" format has no hyphens or braces, so the key is always "app:" plus 32 hex digits and
    /// is the same every time for a given application id.
    /// </summary>
    public static string ForApplication(Guid applicationId) =>
        AppPrefix + applicationId.ToString("N");

    /// <summary>
    /// A fresh key for a merge that is still anonymous: minted on the
    /// merge's first build, before a human has named it.
    /// </summary>
    public static string NewMerge() => MergePrefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// True only for "merge:" followed by exactly 32 hex digits, the "N" form NewMerge writes; a
    /// hyphenated or braced GUID after the prefix fails, and so does null. The prefix match is
    /// ordinal, so "Merge:" is not a merge key.
    /// </summary>
    public static bool IsMerge(string? key) =>
        key is not null
        && key.StartsWith(MergePrefix, StringComparison.Ordinal)
        && Guid.TryParseExact(key[MergePrefix.Length..], "N", out _);

    /// <summary>
    /// Returns the application id only for a key shaped like ForApplication's output, "app:" plus
    /// 32 hex digits; merge keys, null and anything else give null rather than throwing.
    /// </summary>
    public static Guid? Application(string? key) =>
        key is not null
        && key.StartsWith(AppPrefix, StringComparison.Ordinal)
        && Guid.TryParseExact(key[AppPrefix.Length..], "N", out var id)
            ? id
            : null;
}

/// <summary>
/// State move on an existing package. A change the guard must act on
/// (Stage, Retire) has to say why — the explorer keeps that record;
/// the register only keys it.
/// </summary>
public sealed record AppControlPackageActionRequest
{
    public AppControlPackageAction Action { get; init; }

    /// <summary>
    /// The reason text that Stage and Retire must carry.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>
    /// Passed back with the action so the change applies to the package as it was read.
    /// </summary>
    public string? ConcurrencyStamp { get; init; }

    /// <summary>
    /// Upper length for the note and concurrency stamp text on an action request.
    /// </summary>
    public const int MaxText = 2000;
}
