namespace FileAgent.Core;

/// <summary>
/// What a file really takes on disk. FileIdentity names the file itself (volume and file id), so
/// that a file with several hard links (LinkCount above 1) is counted once.
/// </summary>
public sealed record AllocatedFileInfo(
    long AllocatedSize,
    bool IsApproximate = false,
    string? Warning = null,
    int LinkCount = 1,
    string? FileIdentity = null);
