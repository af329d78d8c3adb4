/*
 * Builds a squarified treemap of one directory's direct children, fitted into a given rectangle.
 * Create subtracts hidden bytes from each child, keeps the largest folders as tiles, merges the
 * rest into one overflow tile, and adds a tile for bytes not in any listed folder. It then sorts
 * the tiles by size and turns each size into an area. Squarify groups the tiles into rows using
 * WorstAspectRatio, and LayoutRow cuts each row off the remaining rectangle until every tile is
 * placed.
 */
namespace FileAgent.WinForms;

using FileAgent.Core;

internal static class TreemapLayoutEngine
{
    /// <summary>
    /// Cap on individual folder tiles. Folders past it share one overflow tile, so Create builds at
    /// most 81 entries (79 folders, one overflow tile, one direct-files tile).
    /// </summary>
    private const int MaximumFolderTiles = 79;

    /// <summary>
    /// hiddenEntries maps the paths of entries the view hides (already in the recycle bin) to their
    /// sizes. Hidden folders get no tile, and hidden bytes leave the folder tiles holding them and
    /// the direct-files tile.
    /// </summary>
    public static IReadOnlyList<TreemapLayoutItem> Create(DirectoryNode root, RectangleF bounds,
        IReadOnlyDictionary<string, long>? hiddenEntries = null)
    {
        // A rectangle one unit or less on either side returns no tiles rather than slivers.
        if (bounds.Width <= 1f || bounds.Height <= 1f)
        {
            return [];
        }

        // A null map means nothing is hidden, so every size below stays unchanged.
        hiddenEntries ??= new Dictionary<string, long>();
        var sizes = root.Children
            .Where(node => !hiddenEntries.ContainsKey(node.Path))
            .ToDictionary(node => node, node => node.AllocatedSize - HiddenBytesInside(node.Path, hiddenEntries));
        // Children whose adjusted size is zero or less get no tile. The descending order decides
        // which 79 folders are kept.
        var folders = sizes.Keys
            .Where(node => sizes[node] > 0)
            .OrderByDescending(node => sizes[node])
            .ThenBy(node => node.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        var entries = new List<TreemapEntry>(Math.Min(folders.Length + 2, MaximumFolderTiles + 2));
        foreach (var folder in folders.Take(MaximumFolderTiles))
        {
            entries.Add(new TreemapEntry(folder, folder.Name, folder.Path, sizes[folder], folder.IsApproximate));
        }

        if (folders.Length > MaximumFolderTiles)
        {
            // The overflow tile has no node and points at the root path. Its size saturates
            // through SumSizes.
            var remaining = folders.Skip(MaximumFolderTiles).ToArray();
            entries.Add(new TreemapEntry(
                Node: null,
                Label: $"Weitere {remaining.Length:N0} Ordner",
                Path: root.Path,
                AllocatedSize: SumSizes(remaining.Select(node => sizes[node])),
                IsApproximate: remaining.Any(node => node.IsApproximate)));
        }

        var subfolderBytes = SumSizes(folders.Select(node => sizes[node]));
        // Bytes left after hidden ones and every positive folder, including the overflow ones, are
        // removed; the result is clamped at zero. Example: root 1000, 100 hidden inside A (600
        // becomes 500), B 200: 1000 - 100 - 700 = 200.
        var filesHere = Math.Max(0L, root.AllocatedSize - HiddenBytesInside(root.Path, hiddenEntries) - subfolderBytes);
        if (filesHere > 0)
        {
            entries.Add(new TreemapEntry(
                Node: null,
                Label: "Dateien direkt hier",
                Path: root.Path,
                AllocatedSize: filesHere,
                IsApproximate: root.IsApproximate));
        }

        // Sorting again places the overflow and direct-files tiles by size. Squarify needs the
        // largest entries first, and ColorIndex follows this order.
        entries = entries
            .Where(entry => entry.AllocatedSize > 0)
            .OrderByDescending(entry => entry.AllocatedSize)
            .ThenBy(entry => entry.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Summed as double so a total of many long sizes cannot overflow.
        var totalSize = entries.Sum(entry => (double)entry.AllocatedSize);
        if (entries.Count == 0 || totalSize <= 0)
        {
            return [];
        }

        var availableArea = bounds.Width * bounds.Height;
        // Area is in squared bounds units. Example: bounds 100x50 (5000) with an entry of 200 out
        // of 1000 gives Area 1000 and Share 0.2.
        var weightedEntries = entries
            .Select((entry, index) => new WeightedEntry(
                entry,
                Area: availableArea * entry.AllocatedSize / totalSize,
                Share: entry.AllocatedSize / totalSize,
                ColorIndex: index))
            .ToArray();

        return Squarify(weightedEntries, bounds);
    }

    /// <summary>
    /// Greedy pass: each entry joins the current row while the row's worst aspect ratio does not
    /// grow. Otherwise the row is laid out without it, and the entry starts the next row. The short
    /// side is read from the rectangle that is still free.
    /// </summary>
    private static IReadOnlyList<TreemapLayoutItem> Squarify(IReadOnlyList<WeightedEntry> entries, RectangleF bounds)
    {
        var result = new List<TreemapLayoutItem>(entries.Count);
        var row = new List<WeightedEntry>();
        var remaining = bounds;

        foreach (var entry in entries)
        {
            if (row.Count == 0)
            {
                row.Add(entry);
                continue;
            }

            var shortSide = Math.Min(remaining.Width, remaining.Height);
            var currentWorst = WorstAspectRatio(row, shortSide);
            row.Add(entry);
            var newWorst = WorstAspectRatio(row, shortSide);
            // A tie keeps the entry in the row.
            if (newWorst <= currentWorst)
            {
                continue;
            }

            row.RemoveAt(row.Count - 1);
            LayoutRow(row, ref remaining, result);
            row.Clear();
            row.Add(entry);
        }

        if (row.Count > 0)
        {
            LayoutRow(row, ref remaining, result);
        }

        return result;
    }

    /// <summary>
    /// Uses s² * max / sum² and sum² / (s² * min). Example: short side 50 and one area of 1000
    /// gives max(2.5, 0.4) = 2.5, which is a 20x50 strip. An empty or zero-sized row returns
    /// double.MaxValue, so the next entry is always accepted.
    /// </summary>
    private static double WorstAspectRatio(IReadOnlyList<WeightedEntry> row, float shortSide)
    {
        if (row.Count == 0 || shortSide <= 0)
        {
            return double.MaxValue;
        }

        var sum = row.Sum(entry => entry.Area);
        var max = row.Max(entry => entry.Area);
        var min = row.Min(entry => entry.Area);
        if (sum <= 0 || min <= 0)
        {
            return double.MaxValue;
        }

        var shortSideSquared = shortSide * shortSide;
        return Math.Max((shortSideSquared * max) / (sum * sum), (sum * sum) / (shortSideSquared * min));
    }

    /// <summary>
    /// A wide remaining rectangle gets the row as a column on its left edge, stacked top to bottom.
    /// A tall one gets it as a strip along the top, placed left to right. The row is then cut off
    /// remaining.
    /// </summary>
    private static void LayoutRow(IReadOnlyList<WeightedEntry> row, ref RectangleF remaining, ICollection<TreemapLayoutItem> result)
    {
        if (row.Count == 0 || remaining.Width <= 0 || remaining.Height <= 0)
        {
            return;
        }

        var sum = row.Sum(entry => entry.Area);
        if (remaining.Width >= remaining.Height)
        {
            // Example: remaining 100x50 and a row area of 1000 give a column 20 wide, clamped so
            // it cannot pass the right edge.
            var rowWidth = (float)Math.Min(remaining.Width, sum / remaining.Height);
            var y = remaining.Y;
            for (var index = 0; index < row.Count; index++)
            {
                // The last tile takes whatever height is left, so rounding gaps are filled.
                var height = index == row.Count - 1
                    ? remaining.Bottom - y
                    : (float)Math.Min(remaining.Bottom - y, row[index].Area / rowWidth);

                AddResult(row[index], new RectangleF(remaining.X, y, rowWidth, height), result);
                y += height;
            }

            remaining = new RectangleF(remaining.X + rowWidth, remaining.Y, Math.Max(0, remaining.Width - rowWidth), remaining.Height);
            return;
        }

        // The same as the column case, turned 90 degrees: the height is the row area divided by
        // the remaining width.
        var rowHeight = (float)Math.Min(remaining.Height, sum / remaining.Width);
        var x = remaining.X;
        for (var index = 0; index < row.Count; index++)
        {
            var width = index == row.Count - 1
                ? remaining.Right - x
                : (float)Math.Min(remaining.Right - x, row[index].Area / rowHeight);

            AddResult(row[index], new RectangleF(x, remaining.Y, width, rowHeight), result);
            x += width;
        }

        remaining = new RectangleF(remaining.X, remaining.Y + rowHeight, remaining.Width, Math.Max(0, remaining.Height - rowHeight));
    }

    /// <summary>
    /// Zero-sized rectangles are dropped, so the result can hold fewer items than entries.
    /// </summary>
    private static void AddResult(WeightedEntry weightedEntry, RectangleF bounds, ICollection<TreemapLayoutItem> result)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var (entry, _, share, colorIndex) = weightedEntry;
        result.Add(new TreemapLayoutItem(
            entry.Node,
            entry.Label,
            entry.Path,
            entry.AllocatedSize,
            entry.IsApproximate,
            share,
            bounds,
            colorIndex));
    }

    /// <summary>
    /// Bytes of the hidden entries below folder, at any depth; the folder itself does not count.
    /// </summary>
    private static long HiddenBytesInside(string folder, IReadOnlyDictionary<string, long> hiddenEntries)
    {
        // Trailing separators are trimmed so a key must continue with a separator right after the
        // prefix. Example: "C:\Data\" matches "C:\Data\x" but not "C:\Database" or "C:\Data"
        // itself.
        var prefix = folder.TrimEnd('\\', '/');
        return SumSizes(hiddenEntries
            .Where(entry => entry.Key.Length > prefix.Length + 1 && entry.Key[prefix.Length] is '\\' or '/' &&
                entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Value));
    }

    /// <summary>
    /// Negative sizes count as zero. The total stops at long.MaxValue instead of wrapping around.
    /// </summary>
    private static long SumSizes(IEnumerable<long> sizes)
    {
        long total = 0;
        foreach (var size in sizes)
        {
            var value = Math.Max(0, size);
            if (long.MaxValue - total < value)
            {
                return long.MaxValue;
            }

            total += value;
        }

        return total;
    }

    /// <summary>
    /// Node is null for the overflow and direct-files tiles. Both point at the root path.
    /// </summary>
    private sealed record TreemapEntry(
        DirectoryNode? Node,
        string Label,
        string Path,
        long AllocatedSize,
        bool IsApproximate);

    /// <summary>
    /// Area is the tile's target area, and Share is its fraction of all visible bytes. ColorIndex
    /// is its place in the size-sorted list.
    /// </summary>
    private sealed record WeightedEntry(
        TreemapEntry Entry,
        double Area,
        double Share,
        int ColorIndex);
}
