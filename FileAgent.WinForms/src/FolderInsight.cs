using FileAgent.Core;

namespace FileAgent.WinForms;

/// <summary>
/// Aggregate drawn from one directory's files. The category mix says what kind of
/// content lives here; the largest file is the most concrete thing to point at.
/// </summary>
internal sealed record FolderInsight(
    string? DominantCategory,
    double DominantShare,
    string? LargestFileName,
    string? LargestFilePath,
    long LargestFileSize,
    bool IsApproximate)
{
    public static readonly FolderInsight Empty = new(null, 0, null, null, 0, false);
}

/// <summary>
/// Computes a folder's <see cref="FolderInsight"/>. <paramref name="fileBudget"/>
/// caps the work so that enormous subtrees still answer in a bounded time.
/// </summary>
internal static class FolderInsightCalculator
{
    /// <summary>
    /// Walks the tree with an explicit stack, so deep trees need no recursion. The budget counts
    /// files, not directories. Once it is reached the walk stops and IsApproximate is set. Children
    /// are popped last-pushed first, and that order decides which files a truncated run covers.
    /// </summary>
    public static FolderInsight Compute(DirectoryNode node, int fileBudget = 250_000)
    {
        var byCategory = new Dictionary<string, long>(StringComparer.Ordinal);
        // Starting at -1 lets a zero-byte file still become the largest. Math.Max clamps the
        // reported size back to 0.
        long largestSize = -1;
        string? largestName = null;
        string? largestPath = null;
        var examined = 0;
        var truncated = false;

        var stack = new Stack<DirectoryNode>();
        stack.Push(node);
        while (stack.Count > 0 && !truncated)
        {
            var current = stack.Pop();
            foreach (var file in current.Files)
            {
                var category = FileTypeClassifier.GetCategory(file.Extension);
                byCategory[category] = byCategory.TryGetValue(category, out var existing)
                    ? existing + file.AllocatedSize
                    : file.AllocatedSize;

                // Strict comparison keeps the first file seen when sizes tie.
                if (file.AllocatedSize > largestSize)
                {
                    largestSize = file.AllocatedSize;
                    largestName = file.Name;
                    largestPath = Path.Combine(current.Path, file.Name);
                }

                // Checked after counting, so exactly fileBudget files are examined. At least one
                // is examined even with a budget of zero or less.
                if (++examined >= fileBudget)
                {
                    truncated = true;
                    break;
                }
            }

            if (truncated)
            {
                break;
            }
            foreach (var child in current.Children)
            {
                stack.Push(child);
            }
        }

        var total = byCategory.Values.Sum();
        // Happens when there are no files or all are zero-sized. Then there is no dominant
        // category, but a largest file can still be reported.
        if (total <= 0)
        {
            return largestName is not null
                ? new FolderInsight(null, 0, largestName, largestPath, Math.Max(0, largestSize), truncated)
                : FolderInsight.Empty;
        }

        var dominant = byCategory.MaxBy(pair => pair.Value);
        return new FolderInsight(
            dominant.Key,
            (double)dominant.Value / total,
            largestName,
            largestPath,
            Math.Max(0, largestSize),
            truncated);
    }
}
