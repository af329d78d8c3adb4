namespace FileAgent.Core;

using System;

/// <summary>
/// A snapshot of a running scan. Root is the live tree the scan is still filling. The estimates
/// are null while ScanService cannot give one yet.
/// </summary>
public sealed record ScanProgress(
    string CurrentPath,
    long FilesScanned,
    long DirectoriesScanned,
    long AllocatedBytesScanned,
    long IssueCount,
    TimeSpan Elapsed,
    DirectoryNode Root,
    double? EstimatedFraction,
    TimeSpan? EstimatedRemaining,
    DateTimeOffset? EstimatedCompletion);
