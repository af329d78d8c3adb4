/*
 * One per-extension total row, as ScanResultSubtreeUpdater builds and sorts them.
 */
namespace FileAgent.Core;

public sealed record FileTypeSummary(
    string Extension,
    string Category,
    long FileCount,
    long AllocatedSize,
    bool IsApproximate);
