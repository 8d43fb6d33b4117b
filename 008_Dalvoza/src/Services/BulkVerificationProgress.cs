using System;

namespace Dalvoza.Services;

/// <summary>
/// Progress snapshot for a bulk Authenticode verification run.
/// </summary>
public sealed record BulkVerificationProgress(
    int Completed,
    int Total,
    int Recovered)
{
    /// <summary>
    /// True while we are still discovering what to verify rather than verifying.
    /// Once files are known this flips off and we report real progress.
    /// </summary>
    public bool IsIndexing { get; init; }

    /// <summary>
    /// While indexing, the counts are not yet meaningful, so only the indexing message is shown.
    /// </summary>
    public string Display =>
        IsIndexing
            ? "Indexing local files..."
            : $"Checked {Completed} of {Total} - {Recovered} signer(s) recovered";
}
