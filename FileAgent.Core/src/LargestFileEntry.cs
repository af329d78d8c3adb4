/*
 * A largest-files row; Path is the folder path combined with Name.
 */
namespace FileAgent.Core;

using System;

public sealed record LargestFileEntry(
    string Name,
    string Path,
    string Extension,
    long AllocatedSize,
    DateTime LastWriteTime,
    bool IsApproximate);
