using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What the device's Browse panes show: agent answers and admin events rolled
/// to one row per distinct executable identity, joined with live device counts.
/// </summary>
public sealed record AppControlApplicationPage
{
    /// <summary>
    /// Only the requested page of rows; Total counts every row that matched the filters, so
    /// Items.Count can be smaller.
    /// </summary>
    public required IReadOnlyList<AppControlApplicationRow> Items { get; init; }

    /// <summary>Rows matching the filters, before paging.</summary>
    public int Total { get; init; }

    /// <summary>Rows in the whole catalog for this device, ignoring every filter.</summary>
    public int CatalogSize { get; init; }

    /// <summary>
    /// Null means no ingest time is recorded for the page.
    /// </summary>
    public DateTimeOffset? IngestedAtUtc { get; init; }

    /// <summary>
    /// Describes the whole inventory, so it stays the same whatever the filters or page.
    /// </summary>
    public AppControlApplicationReadiness Readiness { get; init; }
}

/// <summary>
/// What is true of the inventory right now, independent of the filters: what
/// state the rung computes, how many devices report it, and where the
/// inventory round stands. Paging cannot change any of this.
/// </summary>
public sealed record AppControlApplicationReadiness
{
    /// <summary>
    /// Mode and the three switches are read as current settings, not as a record of past rounds.
    /// </summary>
    public AppControlManagementMode Mode { get; init; }
    public bool InventoryOn { get; init; }
    public bool EventsOn { get; init; }
    public bool ImportsOn { get; init; }

    /// <summary>Devices the same vocabulary counts as online, after mode discounts.</summary>
    public int ActiveDevices { get; init; }

    /// <summary>Devices with at least one stored row — the only absence that means anything.</summary>
    public int ReportingDevices { get; init; }

    /// <summary>
    /// These four counts track where the inventory round stands; they describe that round, not the
    /// stored rows.
    /// </summary>
    public int Requested { get; init; }
    public int Waiting { get; init; }
    public int Answered { get; init; }
    public int Failed { get; init; }
    /// <summary>
    /// Null when no failure code was recorded.
    /// </summary>
    public string? FailureCode { get; init; }

    /// <summary>Stored agent answers.</summary>
    public int StoredAnswers { get; init; }
    /// <summary>
    /// Null when no agent answer time is stored.
    /// </summary>
    public DateTimeOffset? LastAnswerUtc { get; init; }

    /// <summary>Valid SmartScreen/WDAC events on file for this device.</summary>
    public int ImportedEvents { get; init; }
}

/// <summary>One version and how many devices report it.</summary>
public sealed record AppControlApplicationVersion(string? Version, int Devices);

/// <summary>
/// One application event. Answer rows carry observed-execution fields;
/// event rows carry event fields. Fields that do not apply to the row's
/// provenance stay <c>null</c>.
/// </summary>
public sealed record AppControlApplicationEvent
{
    public AppControlEventSource Source { get; init; }
    public AppControlEventKind Kind { get; init; }

    public string? FileName { get; init; }
    public string? Path { get; init; }
    public string? Sha256 { get; init; }
    public string? Publisher { get; init; }
    public string? FileVersion { get; init; }

    /// <summary>Answer-only supporting signal: the active WDAC rule contradicting the observed execution.</summary>
    public string? Policy { get; init; }
    public string? PolicyId { get; init; }

    /// <summary>Answer-only supporting signal: the blocked parent process, when Windows recorded one.</summary>
    public string? Process { get; init; }

    /// <summary>
    /// Events and Devices are totals for this one event identity, seen between FirstSeenUtc and
    /// LastSeenUtc.
    /// </summary>
    public int Events { get; init; }
    public int Devices { get; init; }
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }

    /// <summary>WDAC User Name / SmartScreen User — supportive account context only.</summary>
    public string? FoundBy { get; init; }
}
