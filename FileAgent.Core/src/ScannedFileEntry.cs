namespace FileAgent.Core;

using System;

/// <summary>
/// One file of a scanned folder; the full path is the folder's path combined with Name.
/// </summary>
public sealed record ScannedFileEntry(
    string Name,
    long AllocatedSize,
    DateTime LastWriteTime,
    bool IsApproximate)
{
    public string Extension { get; } = FileTypeClassifier.NormalizeExtension(Name);
}
