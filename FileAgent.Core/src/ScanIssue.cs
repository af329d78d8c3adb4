/*
 * A scan problem with its path, message and kind.
 */
namespace FileAgent.Core;

public sealed record ScanIssue(string Path, string Message, ScanIssueKind Kind);
