/*
 * Checks the two ways a finished scan result is changed without a full rescan: removing deleted
 * paths and merging a freshly scanned subfolder. Both tests start from a real scan of the sample
 * tree, whose root holds 45,056 allocated bytes, then check totals, file types, largest files,
 * issues and times, and that the input result itself stays unchanged.
 */
using System.IO;
using FileAgent.Core;
using Xunit;

namespace FileAgent.Tests;

public sealed class ScanResultUpdaterTests
{
    [Fact]
    public async Task RemovePathsDropsEntriesAndRecalculatesTotalsTypesLargestAndIssues()
    {
        using var folder = TestFolder.CreateSampleTree();
        var scanned = await TestFolder.ScanAsync(folder.Root);
        // Two issues, one inside sub and one on a.txt, and a total of 10 that counts more issues
        // than are listed.
        var current = scanned with
        {
            Issues = [new ScanIssue(folder.Path("sub", "deep", "x"), "gesperrt", ScanIssueKind.AccessDenied), new ScanIssue(folder.Path("a.txt"), "geschätzt", ScanIssueKind.SizeEstimated)],
            TotalIssueCount = 10
        };

        // Trailing separators and letter case do not matter; the "sub" folder goes with "deep".
        var updated = ScanResultDeletionUpdater.RemovePaths(current, [folder.Path("sub") + Path.DirectorySeparatorChar, folder.Path("empty.bin")]);

        // Only a.txt's 4096 bytes remain, with one file and one folder, emptyfolder; the root
        // itself is not counted.
        Assert.Equal(4096, updated.Root.AllocatedSize);
        Assert.Equal(1, updated.Root.FileCount);
        Assert.Equal(1, updated.Root.DirectoryCount);
        Assert.Equal(["a.txt"], updated.LargestFiles.Select(file => file.Name));
        Assert.Equal([".txt"], updated.FileTypes.Select(type => type.Extension));
        // The issue under the removed sub folder is dropped, and the total falls by that one
        // issue, from 10 to 9.
        Assert.Equal([folder.Path("a.txt")], updated.Issues.Select(issue => issue.Path));
        Assert.Equal(9, updated.TotalIssueCount);
        // The input result keeps its totals; RemovePaths builds a new one.
        Assert.Equal(45_056, current.Root.AllocatedSize);
        // An empty list returns the same instance.
        Assert.Same(current, ScanResultDeletionUpdater.RemovePaths(current, []));
        // Removing the scan root itself is refused.
        Assert.Throws<ArgumentException>(() => ScanResultDeletionUpdater.RemovePaths(current, [folder.Root + Path.DirectorySeparatorChar]));
    }

    [Fact]
    public async Task ReplaceSubtreeMergesARefreshedFolderIntoTheResult()
    {
        using var folder = TestFolder.CreateSampleTree();
        var current = await TestFolder.ScanAsync(folder.Root);
        // The current result is marked cancelled, with one issue under sub and a total of 4.
        current = current with { Issues = [new ScanIssue(folder.Path("sub", "old"), "alt", ScanIssueKind.IoError)], TotalIssueCount = 4, IsCancelled = true };
        // On disk, sub gains a 30,000-byte video in deep and loses b.jpg, and then only sub is
        // rescanned.
        folder.File("sub/deep/new.mp4", 30_000);
        File.Delete(folder.Path("sub", "b.jpg"));
        var refreshed = await TestFolder.ScanAsync(folder.Path("sub"));
        refreshed = refreshed with { Issues = [new ScanIssue(folder.Path("sub", "new"), "neu", ScanIssueKind.IoError)], TotalIssueCount = 2 };

        var merged = ScanResultSubtreeUpdater.ReplaceSubtree(current, refreshed);

        // a.txt 4096, c.jpg 8192, noext 12,288, and new.mp4 with 30,000 bytes rounded up to eight
        // 4096-byte units, 32,768.
        Assert.Equal(4096 + 8192 + 12_288 + 32_768, merged.Root.AllocatedSize);
        Assert.Equal(5, merged.Root.FileCount);
        Assert.Equal(3, merged.Root.DirectoryCount);
        Assert.Equal(["new.mp4", "noext", "c.jpg", "a.txt", "empty.bin"], merged.LargestFiles.Select(file => file.Name));
        Assert.Equal(".mp4", merged.FileTypes[0].Extension);
        // The old issue under sub gives way to the refreshed one; the total is 4 minus that issue
        // plus the refreshed total of 2.
        Assert.Equal([folder.Path("sub", "new")], merged.Issues.Select(issue => issue.Path));
        Assert.Equal(3 + 2, merged.TotalIssueCount);
        // A partial scan stays partial after a folder refresh.
        Assert.True(merged.IsCancelled);
        // The start comes from the whole scan, the completion from the refresh.
        Assert.Equal(current.StartedAt, merged.StartedAt);
        Assert.Equal(refreshed.CompletedAt, merged.CompletedAt);
        Assert.Equal(45_056, current.Root.AllocatedSize);

        using var other = TestFolder.CreateSampleTree();
        var foreign = await TestFolder.ScanAsync(other.Path("sub"));
        // A subtree scanned under another root does not belong to this result and is refused.
        Assert.Throws<ArgumentException>(() => ScanResultSubtreeUpdater.ReplaceSubtree(current, foreign));
    }
}
