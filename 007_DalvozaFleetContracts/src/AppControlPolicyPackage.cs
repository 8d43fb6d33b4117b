using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One deployable package: the whole policy it belongs to as the selected agents receive it, scoped for
/// record-keeping at the members it was aimed at. A policy base plus its additive rule packages are
/// overlays of one agent-side policy, so the policy as an agent evaluates it is the union of the base
/// package and every additive package that shares its policy id.
/// </summary>
public sealed record AppControlPolicyPackage
{
    /// <summary>
    /// Required so every package record has an identity set at construction.
    /// </summary>
    public required Guid PackageId { get; init; }

    public AppControlPackageKind Kind { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Packages sharing this id are overlays of one agent-side policy; the evaluated policy is the
    /// union of the base and every additive package with it.
    /// </summary>
    public string PolicyId { get; init; } = string.Empty;

    public string BasePolicyId { get; init; } = string.Empty;

    public string BasePolicyName { get; init; }

    public string LineKey { get; init; } = string.Empty;

    /// <summary>The agents the package was generated for, which fleet scoping never changes.</summary>
    public IReadOnlyList<Guid> Members { get; init; } = Array.Empty<Guid>();

    public string VersionEx { get; init; } = string.Empty;

    public bool AuditMode { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    public int SizeBytes { get; init; }

    public AppControlPackageState State { get; init; }

    /// <summary>Which reviewed application each new rule answers, when the fleet reports it.</summary>
    public IReadOnlyList<AppControlPackageRule> Rules { get; init; } = Array.Empty<AppControlPackageRule>();

    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Policy ids the base package authorizes that its predecessor did not.</summary>
    public IReadOnlyList<string> Added { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Counterpart of Added: policy ids the predecessor authorized that this base package no longer
    /// does.
    /// </summary>
    public IReadOnlyList<string> Removed { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Null when the package has no predecessor, in which case Added and Removed have nothing to
    /// compare against.
    /// </summary>
    public Guid? PreviousPackageId { get; init; }

    public string PreviousVersionEx { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    public string CreatedByName { get; init; }

    public string DecidedByName { get; init; }

    /// <summary>
    /// Null until a decision is recorded; DecidedByName is set alongside it.
    /// </summary>
    public DateTimeOffset? DecidedAtUtc { get; init; }

    public string Note { get; init; }

    public string Xml { get; init; }

    /// <summary>
    /// Sent back with an update so a change made from a stale copy of the package can be detected.
    /// </summary>
    public string ConcurrencyStamp { get; init; } = string.Empty;
}
