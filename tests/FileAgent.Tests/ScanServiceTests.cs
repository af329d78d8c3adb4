/*
 * Checks the scan service end to end on a real temporary tree: totals per folder, file-type
 * groups, the largest-files list, pausing, cancelling and the refusal of bad requests. The
 * scanning tests build the sample tree from TestFolder and measure it with the Windows
 * allocated-size provider, so the byte figures assume 4 KiB clusters.
 */
using System.IO;
using FileAgent.Core;
using Xunit;

namespace FileAgent.Tests;

public sealed class ScanServiceTests
{
    [Fact]
    public async Task ScanCountsTotalsFoldersFileTypesAndLargestFiles()
    {
        using var folder = TestFolder.CreateSampleTree();

        var result = await TestFolder.ScanAsync(folder.Root);

        Assert.False(result.IsCancelled);
        Assert.Empty(result.Issues);
        // 4,096 + 0 + 20,480 + 8,192 + 12,288 = 45,056; the three folders counted are sub,
        // sub/deep and emptyfolder.
        Assert.Equal(45_056, result.Root.AllocatedSize);
        Assert.Equal(5, result.Root.FileCount);
        Assert.Equal(3, result.Root.DirectoryCount);
        var sub = Assert.Single(result.Root.Children, child => child.Name == "sub");
        Assert.Equal(40_960, sub.AllocatedSize);
        Assert.Equal(1, sub.DirectoryCount);
        var empty = Assert.Single(result.Root.Children, child => child.Name == "emptyfolder");
        Assert.Equal(0, empty.AllocatedSize);
        Assert.Empty(empty.Files);

        // Groups come largest first: the two .jpg files give 20,480 + 8,192 = 28,672, and the file
        // without an extension gets a group of its own.
        Assert.Equal(
            [(".jpg", FileTypeClassifier.Images, 2L, 28_672L), (FileTypeClassifier.NoExtension, FileTypeClassifier.Other, 1L, 12_288L), (".txt", FileTypeClassifier.Documents, 1L, 4096L), (".bin", FileTypeClassifier.Other, 1L, 0L)],
            result.FileTypes.Select(type => (type.Extension, type.Category, type.FileCount, type.AllocatedSize)));
        Assert.Equal(["b.jpg", "noext", "c.jpg", "a.txt", "empty.bin"], result.LargestFiles.Select(file => file.Name));
        Assert.Equal(folder.Path("sub", "b.jpg"), result.LargestFiles[0].Path);
    }

    [Fact]
    public async Task PausedScanWaitsUntilResumed()
    {
        using var folder = TestFolder.CreateSampleTree();
        var pause = new ScanPauseController();
        Assert.True(pause.Pause());

        var scan = TestFolder.ScanAsync(folder.Root, pause);
        // The scan must still be pending after this wait; the paused-time check below allows 50 ms
        // less than the wait.
        await Task.Delay(300);

        Assert.False(scan.IsCompleted);
        Assert.True(pause.Resume());
        var result = await scan;
        Assert.False(result.IsCancelled);
        Assert.Equal(5, result.Root.FileCount);
        Assert.True(pause.TotalPausedDuration >= TimeSpan.FromMilliseconds(250));
    }

    [Fact]
    public async Task CancelledScanReturnsPartialResultMarkedCancelled()
    {
        using var folder = TestFolder.CreateSampleTree();
        var pause = new ScanPauseController();
        pause.Pause();
        using var cancellation = new CancellationTokenSource();

        var scan = TestFolder.ScanAsync(folder.Root, pause, cancellation.Token);
        // Cancelling while paused ends the wait: the scan returns a result flagged as cancelled
        // instead of throwing, with no file counted yet.
        cancellation.Cancel();
        var result = await scan;

        Assert.True(result.IsCancelled);
        Assert.Equal(0, result.Root.FileCount);
    }

    [Fact]
    public async Task MissingTargetAndInvalidRequestAreRefused()
    {
        // A null size provider is enough here because each of these requests must be refused
        // before any file is measured.
        var service = new ScanService(null!);

        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => service.ScanAsync(new ScanRequest(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))), null, default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.ScanAsync(new ScanRequest(" "), null, default));
        // Assert.Throws rather than ThrowsAsync: the limit check must throw while the call itself
        // runs, not inside the returned task.
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = service.ScanAsync(new ScanRequest(Path.GetTempPath()) { MaxLargestFiles = 0 }, null, default); });
    }
}
