/*
 * Merges a rescan of one folder into an existing scan result. CloneReplacing copies the current
 * tree and substitutes a copy of the refreshed tree where the folder paths match. Recalculate then
 * rebuilds all totals bottom-up, and CollectFileSummaries regenerates extension totals and the
 * largest-files list. Issues under the refreshed folder are replaced by the refreshed scan's
 * issues. Paths here are compared as stored text, case-insensitively, without being resolved to
 * full paths.
 */
namespace FileAgent.Core;

public static class ScanResultSubtreeUpdater
{
    private const int MaximumLargestFiles = 1000;

    public static ScanResult ReplaceSubtree(
        ScanResult current,
        ScanResult refreshed
    )
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(refreshed);

        var found = false;
        // found is set by whichever branch matches; with no match the refreshed folder lies
        // outside this result and the call throws instead of returning an unchanged copy.
        var root = CloneReplacing(current.Root, refreshed.Root, ref found);
        if (!found)
        {
            throw new ArgumentException(
                "Der aktualisierte Ordner gehört nicht zum aktuellen Analyseergebnis.",
                nameof(refreshed)
            );
        }

        // Cloned nodes carry no totals, so every directory is summed here before the files are
        // frozen.
        Recalculate(root);
        root.FreezeFilesRecursively();
        var fileTypes = new Dictionary<string, FileTypeAccumulator>(
            StringComparer.OrdinalIgnoreCase
        );
        var largestFiles = new List<LargestFileEntry>();
        CollectFileSummaries(root, fileTypes, largestFiles);
        // Old issues under the refreshed folder are counted so their share can be taken out of the
        // stored total.
        var removedIssueCount = current.Issues.Count(issue =>
            IsAtOrBelow(issue.Path, refreshed.RootPath)
        );
        var issues = current.Issues
            .Where(issue => !IsAtOrBelow(issue.Path, refreshed.RootPath))
            .Concat(refreshed.Issues)
            .ToArray();
        // Example: current total 50, 8 listed under the folder, refreshed total 3 gives 42 + 3 =
        // 45. The inner Max keeps the old part from going negative, and the outer one keeps the
        // total at least the list length.
        var totalIssueCount = Math.Max(
            issues.LongLength,
            Math.Max(0L, current.TotalIssueCount - removedIssueCount)
                + refreshed.TotalIssueCount
        );

        // The result is marked cancelled when either scan was, so partial data is not shown as
        // complete. The start time comes from the current scan and the completion time from the
        // refreshed one.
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
            current.IsCancelled || refreshed.IsCancelled,
            current.StartedAt,
            refreshed.CompletedAt
        );
    }

    /// <summary>
    /// Depth-first over the current tree. At the node whose Path equals the replacement's, the old
    /// children are skipped and a deep copy of the replacement is returned. Sibling branches are
    /// still traversed, and a matching root replaces the whole tree.
    /// </summary>
    private static DirectoryNode CloneReplacing(
        DirectoryNode source,
        DirectoryNode replacement,
        ref bool found
    )
    {
        if (string.Equals(
                source.Path,
                replacement.Path,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            found = true;
            return Clone(replacement);
        }

        var clone = CloneWithoutChildren(source);
        foreach (var child in source.Children)
        {
            clone.AddCachedChild(CloneReplacing(child, replacement, ref found));
        }

        return clone;
    }

    /// <summary>
    /// Deep copy of the directory structure; each new node gets its file entries through
    /// AddCachedFile.
    /// </summary>
    private static DirectoryNode Clone(DirectoryNode source)
    {
        var clone = CloneWithoutChildren(source);
        foreach (var child in source.Children)
        {
            clone.AddCachedChild(Clone(child));
        }

        return clone;
    }

    /// <summary>
    /// Copies path, name, last write time and files but no totals, which Recalculate supplies.
    /// </summary>
    private static DirectoryNode CloneWithoutChildren(
        DirectoryNode source
    )
    {
        var clone = new DirectoryNode(
            source.Path,
            source.Name,
            source.LastWriteTime
        );
        foreach (var file in source.Files)
        {
            clone.AddCachedFile(file);
        }

        return clone;
    }

    /// <summary>
    /// Post-order like the deletion updater: children first, each child adding its own descendant
    /// count plus one, and LastWriteTime only moving forward.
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
    /// Single walk that merges extensions case-insensitively and lists every file; ReplaceSubtree
    /// sorts the list and keeps the first 1000.
    /// </summary>
    private static void CollectFileSummaries(
        DirectoryNode node,
        IDictionary<string, FileTypeAccumulator> fileTypes,
        ICollection<LargestFileEntry> largestFiles
    )
    {
        foreach (var file in node.Files)
        {
            var extension = file.Extension;
            if (!fileTypes.TryGetValue(extension, out var accumulator))
            {
                accumulator = new FileTypeAccumulator();
                fileTypes.Add(extension, accumulator);
            }

            accumulator.Count++;
            accumulator.AllocatedSize += file.AllocatedSize;
            accumulator.IsApproximate |= file.IsApproximate;
            largestFiles.Add(new LargestFileEntry(
                file.Name,
                Path.Combine(node.Path, file.Name),
                extension,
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
    /// Only trailing separators are trimmed, so both paths must use the same form:
    /// D:\Scan\Sub\a.txt is below D:\Scan\Sub\ but D:\Scan\Subway is not.
    /// </summary>
    private static bool IsAtOrBelow(string path, string parentPath)
    {
        var normalizedPath = path.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        );
        var normalizedParent = parentPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        );
        return string.Equals(
                normalizedPath,
                normalizedParent,
                StringComparison.OrdinalIgnoreCase
            )
            || normalizedPath.StartsWith(
                normalizedParent + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase
            )
            || normalizedPath.StartsWith(
                normalizedParent + Path.AltDirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase
            );
    }

    /// <summary>
    /// Mutable per-extension running totals used only during the walk.
    /// </summary>
    private sealed class FileTypeAccumulator
    {
        public long Count { get; set; }

        public long AllocatedSize { get; set; }

        public bool IsApproximate { get; set; }
    }
}
