namespace FileAgent.Core;

/// <summary>
/// Contains scan output including directory size data and file type summaries.
/// </summary>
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
    /// Wall-clock span between the two timestamps; e.g. 10:00:00 to 10:02:30 gives 2 min 30 s.
    /// </summary>
    public TimeSpan Duration => CompletedAt - StartedAt;
}
