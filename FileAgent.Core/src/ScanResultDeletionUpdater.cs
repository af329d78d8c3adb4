/*
 * Builds a new scan result with given files and directories taken out, without rescanning.
 * RemovePaths clones the directory tree minus those entries, Recalculate rebuilds every
 * directory's totals bottom-up, and CollectFileSummaries regenerates extension totals and the
 * largest-files list from the pruned tree. Issues at or below a removed path are dropped. Paths
 * are compared after Normalize and case-insensitively, and new directory nodes are built instead
 * of editing the current ones.
 */
namespace FileAgent.Core;

public static class ScanResultDeletionUpdater
{
    private const int MaximumLargestFiles = 1000;

    public static ScanResult RemovePaths(
        ScanResult current,
        IReadOnlyCollection<string> removedPaths
    )
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(removedPaths);

        // An empty collection returns the same instance; a collection of only blank paths still
        // goes on and yields a rebuilt result with a new completion time.
        if (removedPaths.Count == 0)
        {
            return current;
        }

        // Blank entries are skipped, and entries differing only in case or trailing separators
        // collapse to one.
        var normalizedPaths = removedPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Removing the scan root itself is refused before any cloning.
        if (
            normalizedPaths.Any(path =>
                string.Equals(path, Normalize(current.RootPath), StringComparison.OrdinalIgnoreCase)
            )
        )
        {
            throw new ArgumentException(
                "Das aktuelle Scan-Ziel kann nicht aus dem Ergebnis entfernt werden.",
                nameof(removedPaths)
            );
        }

        // Null only happens when the root matches a removed path, which the check above already
        // excludes.
        var root = CloneWithoutRemovedEntries(current.Root, normalizedPaths)
            ?? throw new InvalidOperationException(
                "Das Scan-Ziel darf nicht entfernt werden."
            );
        // Cloned nodes carry none of the source's totals, so the whole tree is summed before the
        // files are frozen.
        Recalculate(root);
        root.FreezeFilesRecursively();

        var fileTypes = new Dictionary<string, FileTypeAccumulator>(
            StringComparer.OrdinalIgnoreCase
        );
        var largestFiles = new List<LargestFileEntry>();
        CollectFileSummaries(root, fileTypes, largestFiles);
        // Each issue is tested against every removed path, so deleting a folder also drops the
        // issues recorded inside it.
        var removedIssueCount = current.Issues.Count(issue =>
            normalizedPaths.Any(path => IsAtOrBelow(issue.Path, path))
        );
        var issues = current.Issues
            .Where(issue => !normalizedPaths.Any(path => IsAtOrBelow(issue.Path, path)))
            .ToArray();
        // Example: stored total 120 with 5 of 20 listed issues removed gives max(15, 115) = 115;
        // the larger value keeps the total from falling below the retained list.
        var totalIssueCount = Math.Max(
            issues.LongLength,
            current.TotalIssueCount - removedIssueCount
        );

        // StartedAt and the cancelled flag carry over, while the completion time becomes now.
        return new ScanResult(
            current.RootPath,
            root,
            fileTypes.Select(pair => new FileTypeSummary(
                    pair.Key,
                    FileTypeClassifier.GetCategory(pair.Key),
                    pair.Value.Count,
                    pair.Value.AllocatedSize,
                    pair.Value.IsApproximate
                ))
                .OrderByDescending(item => item.AllocatedSize)
                .ThenBy(item => item.Extension, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            largestFiles
                .OrderByDescending(item => item.AllocatedSize)
                .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .Take(MaximumLargestFiles)
                .ToArray(),
            issues,
            totalIssueCount,
            current.IsCancelled,
            current.StartedAt,
            DateTimeOffset.Now
        );
    }

    /// <summary>
    /// Returns null when this directory is itself removed, dropping its whole subtree. Otherwise it
    /// keeps files whose full path is not listed exactly and recurses into children, so entries
    /// inside a removed directory need not be listed.
    /// </summary>
    private static DirectoryNode? CloneWithoutRemovedEntries(
        DirectoryNode source,
        IReadOnlyList<string> removedPaths
    )
    {
        if (removedPaths.Any(path => string.Equals(
                Normalize(source.Path),
                path,
                StringComparison.OrdinalIgnoreCase
            )))
        {
            return null;
        }

        var clone = new DirectoryNode(
            source.Path,
            source.Name,
            source.LastWriteTime
        );
        foreach (var file in source.Files)
        {
            var filePath = Normalize(Path.Combine(source.Path, file.Name));
            if (!removedPaths.Contains(filePath, StringComparer.OrdinalIgnoreCase))
            {
                clone.AddCachedFile(file);
            }
        }

        foreach (var child in source.Children)
        {
            var updatedChild = CloneWithoutRemovedEntries(child, removedPaths);
            if (updatedChild is not null)
            {
                clone.AddCachedChild(updatedChild);
            }
        }

        return clone;
    }

    /// <summary>
    /// Post-order: each child is recalculated before its totals are added. A child holding two
    /// subdirectories adds 2 + 1 = 3 to DirectoryCount. LastWriteTime only moves forward from the
    /// node's stored value.
    /// </summary>
    private static void Recalculate(DirectoryNode node)
    {
        long allocatedSize = 0;
        long fileCount = 0;
        long directoryCount = 0;
        var approximate = false;
        var lastWriteTime = node.LastWriteTime;

        foreach (var file in node.Files)
        {
            allocatedSize += file.AllocatedSize;
            fileCount++;
            approximate |= file.IsApproximate;
            if (file.LastWriteTime > lastWriteTime)
            {
                lastWriteTime = file.LastWriteTime;
            }
        }

        foreach (var child in node.Children)
        {
            Recalculate(child);
            allocatedSize += child.AllocatedSize;
            fileCount += child.FileCount;
            directoryCount += child.DirectoryCount + 1;
            approximate |= child.IsApproximate;
            if (child.LastWriteTime > lastWriteTime)
            {
                lastWriteTime = child.LastWriteTime;
            }
        }

        node.AllocatedSize = allocatedSize;
        node.FileCount = fileCount;
        node.DirectoryCount = directoryCount;
        node.IsApproximate = approximate;
        node.LastWriteTime = lastWriteTime;
    }

    /// <summary>
    /// One walk over the whole tree; the case-insensitive dictionary merges .JPG with .jpg, and
    /// every file is listed unsorted, because sorting and the cap are applied in RemovePaths.
    /// </summary>
    private static void CollectFileSummaries(
        DirectoryNode node,
        IDictionary<string, FileTypeAccumulator> fileTypes,
        ICollection<LargestFileEntry> largestFiles
    )
    {
        foreach (var file in node.Files)
        {
            if (!fileTypes.TryGetValue(file.Extension, out var accumulator))
            {
                accumulator = new FileTypeAccumulator();
                fileTypes.Add(file.Extension, accumulator);
            }

            accumulator.Count++;
            accumulator.AllocatedSize += file.AllocatedSize;
            accumulator.IsApproximate |= file.IsApproximate;
            largestFiles.Add(new LargestFileEntry(
                file.Name,
                Path.Combine(node.Path, file.Name),
                file.Extension,
                file.AllocatedSize,
                file.LastWriteTime,
                file.IsApproximate
            ));
        }

        foreach (var child in node.Children)
        {
            CollectFileSummaries(child, fileTypes, largestFiles);
        }
    }

    /// <summary>
    /// parentPath must already be normalized; the separator suffix keeps C:\Data from matching
    /// C:\Database\x.
    /// </summary>
    private static bool IsAtOrBelow(string path, string parentPath)
    {
        var normalizedPath = Normalize(path);
        return string.Equals(normalizedPath, parentPath, StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith(
                parentPath + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase
            )
            || normalizedPath.StartsWith(
                parentPath + Path.AltDirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase
            );
    }

    /// <summary>
    /// Strips every trailing separator, in either direction, after resolving against the current
    /// directory.
    /// </summary>
    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        );

    /// <summary>
    /// Mutable per-extension running totals used only while the tree is walked.
    /// </summary>
    private sealed class FileTypeAccumulator
    {
        public long Count { get; set; }

        public long AllocatedSize { get; set; }

        public bool IsApproximate { get; set; }
    }
}
