using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Review 상세 — Application·당사자·근거·감사이력을 한 화면의 부품으로. History 가 관여 이력의 증거입니다. ConcurrencyStamp 는 동시 갱신
/// 방지 토큰이며 응답에 그대로 실려 옵니다. 호출자는 이 값을 다음 쓰기 요청에 그대로 되돌려야 하며 형식은 불투명합니다.
/// </summary>
public sealed record AppControlReviewDetail
{
    public required AppControlReviewRow Review { get; init; }

    public AppControlApplicationRow Application { get; init; }

    public string BusinessJustification { get; init; }

    public string Conditions { get; init; }

    public string SecurityReviewedByName { get; init; }

    public string TechnicalReviewedByName { get; init; }

    public string DecidedByName { get; init; }

    public DateTimeOffset? DecidedAtUtc { get; init; }

    /// <summary>
    /// Opaque concurrency token carried on the response; the caller must echo it unchanged in its
    /// next write request. Required, so every detail always carries one.
    /// </summary>
    public required string ConcurrencyStamp { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<AppControlReviewEntry> History { get; init; } = [];

    public IReadOnlyList<AppControlReviewAction> AvailableActions { get; init; } = [];

    public string NextStep { get; init; }

    public AppControlGovernanceAccess Access { get; init; } = new();
}

/// <summary>
/// 신청(심사 건) 열기 본문 — <see cref="ApplicationId"/> 는 심사 대상 응용프로그램 식별자입니다.
/// </summary>
public sealed record AppControlReviewOpenRequest
{
    public Guid ApplicationId { get; init; }

    public string Text { get; init; }
}

/// <summary>
/// Review 전이 본문 — 심사 동작과 결정을 담습니다.
/// </summary>
public sealed record AppControlReviewActionRequest
{
    /// <summary>
    /// Length cap for a text field in this request, shared as a constant so the same number can be
    /// used wherever that text is checked.
    /// </summary>
    public const int MaxText = 4000;

    public AppControlReviewAction Action { get; init; }

    public string Text { get; init; }

    public string Person { get; init; }

    public AppControlDecisionOutcome? Outcome { get; init; }

    public string Conditions { get; init; }

    public DateTimeOffset? ExpiresAtUtc { get; init; }

    public DateTimeOffset? RecertifyAtUtc { get; init; }

    public string Classification { get; init; }

    /// <summary>
    /// The detail view's ConcurrencyStamp, returned as received; its format is opaque, so never
    /// build or alter it on the client.
    /// </summary>
    public string ConcurrencyStamp { get; init; }
}
