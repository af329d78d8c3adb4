/*
 * Checks the layout and insight rules behind the views on hand-built DirectoryNode trees, without
 * touching the disk: treemap tiling with hidden entries and a tile limit, and the dominant
 * category and largest file of a folder.
 */
using System.Drawing;
using System.IO;
using FileAgent.Core;
using FileAgent.WinForms;
using Xunit;

namespace FileAgent.Tests;

public sealed class ViewRuleTests
{
    private static DirectoryNode Folder(DirectoryNode? parent, string name, long size)
    {
        // Sizes are set directly instead of being summed from files, so each test controls the
        // totals exactly.
        var node = new DirectoryNode(parent is null ? name : parent.Path + "\\" + name, name, DateTime.MinValue) { AllocatedSize = size };
        parent?.AddChild(node);
        return node;
    }

    [Fact]
    public void TreemapTilesFillTheBoundsInProportionAndLeaveHiddenEntriesOut()
    {
        // 1000 bytes: a 500 (100 of them hidden), b 200, c 100 (hidden), 200 directly in the root.
        var root = Folder(null, "C:\\r", 1000);
        Folder(root, "a", 500);
        Folder(root, "b", 200);
        Folder(root, "c", 100);
        var hidden = new Dictionary<string, long> { ["C:\\r\\c"] = 100, ["C:\\r\\a\\x.iso"] = 100 };
        var bounds = new RectangleF(10, 20, 100, 80);

        var items = TreemapLayoutEngine.Create(root, bounds, hidden);

        Assert.Equal(["a", "b", "Dateien direkt hier"], items.Select(item => item.Label).OrderBy(label => label));
        // a loses its 100 hidden bytes, and c is hidden whole and gets no tile. The visible total
        // is 400 + 200 + 200 = 800, so a has share 0.5 and an area of 0.5 × 100 × 80 = 4,000.
        Assert.Equal(400, items.Single(item => item.Label == "a").AllocatedSize);
        Assert.Null(items.Single(item => item.Label == "Dateien direkt hier").Node);
        foreach (var item in items)
        {
            Assert.True(RectangleF.Inflate(bounds, 0.01f, 0.01f).Contains(item.Bounds));
            Assert.Equal(item.Share * bounds.Width * bounds.Height, item.Bounds.Width * item.Bounds.Height, 1);
        }

        Assert.Equal(1, items.Sum(item => item.Share), 6);
        // Bounds only one unit wide yield no tiles at all.
        Assert.Empty(TreemapLayoutEngine.Create(root, new RectangleF(0, 0, 1, 80)));
    }

    [Fact]
    public void TreemapFoldsFoldersBeyondTheTileLimitIntoOneTile()
    {
        var root = Folder(null, "C:\\r", 100);
        for (var index = 0; index < 100; index++)
        {
            Folder(root, "f" + index, 1);
        }

        var items = TreemapLayoutEngine.Create(root, new RectangleF(0, 0, 400, 300));

        // 79 folders keep their own tile and the remaining 21 bytes share the 80th.
        Assert.Equal(80, items.Count);
        Assert.Equal(21, items.Single(item => item.Label == "Weitere 21 Ordner").AllocatedSize);
    }

    [Fact]
    public void FolderInsightFindsTheDominantCategoryAndLargestFileWithinItsBudget()
    {
        var root = Folder(null, "C:\\r", 0);
        var sub = Folder(root, "sub", 0);
        root.AddFile(new ScannedFileEntry("a.jpg", 300, DateTime.MinValue, false));
        root.AddFile(new ScannedFileEntry("b.pdf", 100, DateTime.MinValue, false));
        sub.AddFile(new ScannedFileEntry("c.png", 200, DateTime.MinValue, false));

        var insight = FolderInsightCalculator.Compute(root);
        // With a budget of two, only a.jpg and b.pdf are read, the root's own files before sub's,
        // so the share is 300 / 400 = 0.75 and the last field turns true.
        var truncated = FolderInsightCalculator.Compute(root, fileBudget: 2);

        Assert.Equal(new FolderInsight(FileTypeClassifier.Images, 500 / 600.0, "a.jpg", Path.Combine("C:\\r", "a.jpg"), 300, false), insight);
        Assert.Equal(new FolderInsight(FileTypeClassifier.Images, 0.75, "a.jpg", Path.Combine("C:\\r", "a.jpg"), 300, true), truncated);
        Assert.Same(FolderInsight.Empty, FolderInsightCalculator.Compute(Folder(null, "C:\\leer", 0)));
        var zero = Folder(null, "C:\\z", 0);
        zero.AddFile(new ScannedFileEntry("n.txt", 0, DateTime.MinValue, false));
        // With no bytes at all no category dominates, yet the largest file is still reported.
        Assert.Equal(new FolderInsight(null, 0, "n.txt", Path.Combine("C:\\z", "n.txt"), 0, false), FolderInsightCalculator.Compute(zero));
    }
}
