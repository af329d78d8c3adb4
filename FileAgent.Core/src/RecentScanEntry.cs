/*
 * Immutable summary of one completed or cancelled scan of a path.
 */
namespace FileAgent.Core;

public sealed record RecentScanEntry(
    string Path,
    DateTimeOffset CompletedAt,
    long AllocatedSize,
    long FileCount,
    long DirectoryCount,
    long IssueCount,
    bool IsCancelled);
