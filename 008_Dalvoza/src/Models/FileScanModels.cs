using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dalvoza.Models;

/// <summary>
/// Result of scanning a single file for WDAC/App Control status.
/// </summary>
public sealed class FileScanResult : INotifyPropertyChanged
{
    // Backing fields for properties that may be updated after construction
    private AppControlDisposition _disposition = AppControlDisposition.NoPolicies;
    /// <summary>
    /// Both fields start at non-evaluated defaults. The badge therefore reads "(no policies)"
    /// rather than "Not evaluated" until a disposition is assigned.
    /// </summary>
    private AppControlRuleType _recommendedRuleType = AppControlRuleType.None;
    private string _matchedPolicy = string.Empty;

    public string FilePath { get; init; } = "";
    public string FileName { get; init; } = "";
    public string Sha256Hash { get; init; } = "";
    public string Sha1Hash { get; init; } = "";
    public bool IsSigned { get; init; }
    /// <summary>
    /// Publisher, Issuer, Version and ProductName have no initializer, so they stay null unless the
    /// creator sets them.
    /// </summary>
    public string Publisher { get; init; }
    public string Issuer { get; init; }
    public string Version { get; init; }
    public string ProductName { get; init; }
    public long FileSize { get; init; }

    // Prediction from code integrity events
    public FileScanPrediction Prediction { get; init; }
    public string PredictionReason { get; init; } = "";
    public bool HasRecentWdacEvents { get; init; }
    public int RecentBlockCount { get; init; }
    public int RecentAuditCount { get; init; }
    public string SuggestedAction { get; init; }

    // AppControl policy evaluation. Mutable so the grid updates through PropertyChanged
    // without rebinding the list.
    public AppControlDisposition Disposition
    {
        get => _disposition;
        set
        {
            // Skipping equal values keeps the grid from redrawing a row when re-evaluation yields
            // the same disposition.
            if (_disposition != value)
            {
                _disposition = value;
                OnPropertyChanged();
                // DispositionDisplay and DispositionColor are computed from Disposition — must
                // notify them so bindings redraw the badge and its foreground with the new value.
                OnPropertyChanged(nameof(DispositionDisplay));
                OnPropertyChanged(nameof(DispositionColor));
            }
        }
    }

    /// <summary>
    /// Recommended App Control rule type for allowing this file.
    /// </summary>
    public AppControlRuleType RecommendedRuleType
    {
        get => _recommendedRuleType;
        set
        {
            if (_recommendedRuleType != value)
            {
                _recommendedRuleType = value;
                // Only this property is raised, because no computed display member reads
                // RecommendedRuleType.
                OnPropertyChanged();
            }
        }
    }

    public string MatchedPolicy
    {
        get => _matchedPolicy;
        set
        {
            if (_matchedPolicy != value)
            {
                _matchedPolicy = value;
                OnPropertyChanged();
            }
        }
    }

    // Original filename from the PE version resource.
    public string OriginalFileName { get; init; }

    // Authenticode verification result.
    public string SignatureStatus { get; init; }

    // TBS certificate hashes of the issuer and publisher certificates.
    public string IssuerTBSHash { get; init; }
    public string PublisherTBSHash { get; init; }

    public string SignedDisplay => IsSigned ? "Yes" : "No";
    /// <summary>
    /// Prediction is init-only, so PredictionDisplay and PredictionColor never change after
    /// construction and need no change notification.
    /// </summary>
    public string PredictionDisplay => Prediction switch
    {
        FileScanPrediction.Allowed => "✓ Allowed",
        FileScanPrediction.WouldBeBlocked => "✗ Would Block",
        FileScanPrediction.BlockedByPolicy => "✗ Blocked",
        FileScanPrediction.WouldBeAudited => "⚠ Audit",
        _ => "? Unknown"
    };
    /// <summary>
    /// Both blocked outcomes share one red. The strings are plain colour names or hex values handed
    /// to bindings.
    /// </summary>
    public string PredictionColor => Prediction switch
    {
        FileScanPrediction.Allowed => "#1E7D24",
        FileScanPrediction.WouldBeBlocked or FileScanPrediction.BlockedByPolicy => "#C42B1C",
        FileScanPrediction.WouldBeAudited => "Orange",
        _ => "Gray"
    };

    /// <summary>
    /// Display string for the AppControl disposition badge in the FileScan coverage grid.
    /// </summary>
    public string DispositionDisplay => Disposition switch
    {
        AppControlDisposition.AllowedBySelectedPolicy => "✓ Allowed",
        AppControlDisposition.DeniedBySelectedPolicy => "✗ Denied",
        AppControlDisposition.WouldStillBlock => "⚠ Would Block",
        AppControlDisposition.NoPolicies => "(no policies)",
        _ => "Not evaluated"
    };

    /// <summary>
    /// Denied uses a darker red than WouldBlock so the two stay distinguishable. NoPolicies and
    /// every other value fall through to Gray.
    /// </summary>
    public string DispositionColor => Disposition switch
    {
        AppControlDisposition.AllowedBySelectedPolicy => "#1E7D24",
        AppControlDisposition.DeniedBySelectedPolicy => "#8E1B14",
        AppControlDisposition.WouldStillBlock => "#C42B1C",
        _ => "Gray"
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Summary statistics for a folder scan.
/// </summary>
public sealed class FolderScanSummary
{
    public string FolderPath { get; init; } = "";
    public int TotalFiles { get; init; }
    public int SignedFiles { get; init; }
    public int UnsignedFiles { get; init; }
    public int PredictedAllowed { get; init; }
    public int PredictedBlocked { get; init; }
    public int PredictedAudited { get; init; }
    /// <summary>
    /// The list defaults to empty rather than null, so consumers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<string> UniquePublishers { get; init; } = Array.Empty<string>();
    public TimeSpan ScanDuration { get; init; }
}

/// <summary>
/// WDAC enforcement state check result.
/// </summary>
public sealed class WdacEnforcementState
{
    public bool IsWdacEnabled { get; init; }
    public bool IsAuditMode { get; init; }
    public int ActivePolicyCount { get; init; }
    /// <summary>
    /// Both lists default to empty, never null, when not set.
    /// </summary>
    public IReadOnlyList<string> TrustedSigners { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TrustedHashes { get; init; } = Array.Empty<string>();
    public bool HasManagedInstaller { get; init; }
}
