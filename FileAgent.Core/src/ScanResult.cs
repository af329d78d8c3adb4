/*
 * Holds one scan's output: the root directory tree, file-type and largest-file summaries, issues,
 * cancellation flag and timing.
 */
namespace FileAgent.Core;

using System;
using System.Collections.Generic;

public sealed record ScanResult(
    string RootPath,
    DirectoryNode Root,
    IReadOnlyList<FileTypeSummary> FileTypes,
    IReadOnlyList<LargestFileEntry> LargestFiles,
    IReadOnlyList<ScanIssue> Issues,
    long TotalIssueCount,
    bool IsCancelled,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt)
{
    /// <summary>
    /// Elapsed time from start to completion.
    /// </summary>
    public TimeSpan Duration => CompletedAt - StartedAt;
}
