/*
 * Merges a rescanned folder into an existing scan result without rescanning the whole tree.
 * ReplaceSubtree clones the current tree and swaps in the refreshed node whose path matches. It
 * then recomputes directory totals bottom-up, freezes the files and rebuilds the per-extension and
 * largest-file summaries from the merged tree. Issues are merged by dropping current ones under
 * the refreshed root and appending the refreshed ones. Recalculation runs only on the new nodes,
 * so the totals of both input trees stay as they were.
 */
namespace FileAgent.Core;

public static class ScanResultSubtreeUpdater
{
    /// <summary>
    /// Limit on largest-file entries kept after sorting by allocated size.
    /// </summary>
    private const int MaximumLargestFiles = 1000;

    public static ScanResult ReplaceSubtree(ScanResult current, ScanResult refreshed)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(refreshed);

        var found = false;
        var mergedRoot = CloneReplacing(current.Root, refreshed.Root, ref found);
        // found stays false when no node of the current tree has the refreshed root's path, and
        // the call then rejects the refreshed result.
        if (!found)
        {
            throw new ArgumentException("Der aktualisierte Ordner gehört nicht zum aktuellen Analyseergebnis.", nameof(refreshed));
        }

        // Ancestors of the swapped node still carry old sizes and counts, so totals are recomputed
        // before freezing and before building summaries.
        Recalculate(mergedRoot);
        mergedRoot.FreezeFilesRecursively();

        var fileTypes = new Dictionary<string, FileTypeAccumulator>(StringComparer.OrdinalIgnoreCase);
        var largestFiles = new List<LargestFileEntry>();
        CollectFileSummaries(mergedRoot, fileTypes, largestFiles);

        // Stored current issues inside the replaced subtree are counted so they can be removed
        // from the total.
        var currentIssuesInRefreshedSubtree = current.Issues
            .Count(issue => IsAtOrBelow(issue.Path, refreshed.RootPath));
        var mergedIssues = current.Issues
            .Where(issue => !IsAtOrBelow(issue.Path, refreshed.RootPath))
            .Concat(refreshed.Issues)
            .ToArray();
        // TotalIssueCount can exceed the stored Issues list, so the total is rebuilt from counts.
        // Example: total 50, 5 stored under the subtree and a refreshed total of 8 give 45 + 8 =
        // 53. Max keeps it no lower than the merged list length.
        var mergedIssueCount = Math.Max(
            mergedIssues.Length,
            Math.Max(0, current.TotalIssueCount - currentIssuesInRefreshedSubtree) + refreshed.TotalIssueCount);

        // The current root path and start time are kept, but the refreshed completion time is
        // used, so ScanCachePolicy measures age from the partial rescan.
        return new ScanResult(
            current.RootPath,
            mergedRoot,
            fileTypes.Select(pair => new FileTypeSummary(
                    pair.Key,
                    FileTypeClassifier.GetCategory(pair.Key),
                    pair.Value.Count,
                    pair.Value.AllocatedSize,
                    pair.Value.IsApproximate))
                .OrderByDescending(item => item.AllocatedSize)
                .ThenBy(item => item.Extension, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            largestFiles
                .OrderByDescending(item => item.AllocatedSize)
                .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .Take(MaximumLargestFiles)
                .ToArray(),
            mergedIssues,
            mergedIssueCount,
            current.IsCancelled || refreshed.IsCancelled,
            current.StartedAt,
            refreshed.CompletedAt);
    }

    /// <summary>
    /// At a case-insensitive path match, the whole refreshed subtree replaces that node and its
    /// descendants are not visited. Other nodes keep their own files and are recursed into.
    /// </summary>
    private static DirectoryNode CloneReplacing(DirectoryNode source, DirectoryNode replacement, ref bool found)
    {
        if (string.Equals(source.Path, replacement.Path, StringComparison.OrdinalIgnoreCase))
        {
            found = true;
            return Clone(replacement);
        }

        var clone = CloneWithoutChildren(source);
        foreach (var child in source.Children)
        {
            var clonedChild = CloneReplacing(child, replacement, ref found);
            clone.AddCachedChild(clonedChild);
        }

        return clone;
    }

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
    /// Copies path, name, timestamp and file entries but no children, and leaves the totals for
    /// Recalculate.
    /// </summary>
    private static DirectoryNode CloneWithoutChildren(DirectoryNode source)
    {
        var clone = new DirectoryNode(source.Path, source.Name, source.LastWriteTime);
        foreach (var file in source.Files)
        {
            clone.AddCachedFile(file);
        }

        return clone;
    }

    /// <summary>
    /// Post-order: each child is recalculated before its totals are added. DirectoryCount counts
    /// all descendants, so each child adds its own count plus one. A node with two leaf children
    /// gets 2, and its parent gets 3. LastWriteTime becomes the newest of the node's own time, its
    /// files and its subtrees.
    /// </summary>
    private static void Recalculate(DirectoryNode node)
    {
        long allocated = 0;
        long files = 0;
        long directories = 0;
        var approximate = false;
        var newest = node.LastWriteTime;

        foreach (var file in node.Files)
        {
            allocated += file.AllocatedSize;
            files++;
            approximate |= file.IsApproximate;
            if (file.LastWriteTime > newest)
            {
                newest = file.LastWriteTime;
            }
        }

        foreach (var child in node.Children)
        {
            Recalculate(child);
            allocated += child.AllocatedSize;
            files += child.FileCount;
            directories += child.DirectoryCount + 1;
            approximate |= child.IsApproximate;
            if (child.LastWriteTime > newest)
            {
                newest = child.LastWriteTime;
            }
        }

        node.AllocatedSize = allocated;
        node.FileCount = files;
        node.DirectoryCount = directories;
        node.IsApproximate = approximate;
        node.LastWriteTime = newest;
    }

    /// <summary>
    /// Extensions are grouped case-insensitively through the dictionary comparer. Every file goes
    /// into the unbounded list, which the caller sorts and trims.
    /// </summary>
    private static void CollectFileSummaries(
        DirectoryNode node,
        Dictionary<string, FileTypeAccumulator> fileTypes,
        List<LargestFileEntry> largestFiles)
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
                file.IsApproximate));
        }

        foreach (var child in node.Children)
        {
            CollectFileSummaries(child, fileTypes, largestFiles);
        }
    }

    /// <summary>
    /// Text-only prefix test on segment boundaries: after trailing separators are trimmed, C:\a\b
    /// is below C:\a but C:\ab is not, because the parent must be followed by a separator.
    /// </summary>
    private static bool IsAtOrBelow(string path, string parentPath)
    {
        var normalizedPath = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedParent = parentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(normalizedPath, normalizedParent, StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.StartsWith(normalizedParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.StartsWith(normalizedParent + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Running totals for one extension, which ReplaceSubtree turns into a FileTypeSummary.
    /// </summary>
    private sealed class FileTypeAccumulator
    {
        public long Count { get; set; }
        public long AllocatedSize { get; set; }
        public bool IsApproximate { get; set; }
    }
}
