/*
 * Scans a directory tree in parallel and returns a DirectoryNode tree, per-extension totals, a
 * bounded list of the largest files and a capped list of issues. ScanAsync validates the request
 * and runs ScanCoreAsync on the thread pool. That method puts the root into an unbounded channel,
 * and WorkerCount consumers each take a directory, enumerate its entries, attach files to the node
 * and write subdirectories back into the channel. A pending-directory counter goes up before each
 * write and down when a directory finishes; when it reaches zero the channel is completed, which
 * ends every consumer. Sizes are then rolled up bottom-up, a final forced progress report is sent
 * and the result is built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace FileAgent.Core;

public sealed class ScanService : IScanService
{
    private IAllocatedSizeProvider _allocatedSizeProvider;

    /// <summary>
    /// Only this many issues are kept; issueCount still counts every issue, so the result carries
    /// the full total next to the stored subset.
    /// </summary>
    private const int MaxStoredIssues = 2000;

    public ScanService(IAllocatedSizeProvider allocatedSizeProvider)
    {
        _allocatedSizeProvider = allocatedSizeProvider;
    }

    public Task<ScanResult> ScanAsync(ScanRequest request, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.RootPath);

        // The check runs before the task is created, so a bad capacity throws to the caller
        // directly rather than through the returned task.
        if (request.MaxLargestFiles < 1 || request.MaxLargestFiles > 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Die Anzahl der größten Dateien muss zwischen 1 und 10.000 liegen.");
        }

        // Passing CancellationToken.None means the scan always starts; cancellation is observed
        // inside and reported through the result's cancelled flag.
        return Task.Run(() => ScanCoreAsync(request, progress, cancellationToken), CancellationToken.None);
    }

    private async Task<ScanResult> ScanCoreAsync(ScanRequest request, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var rootPath = Path.GetFullPath(request.RootPath);
        if (!Directory.Exists(rootPath))
        {
            throw new DirectoryNotFoundException($"Das Scan-Ziel wurde nicht gefunden: {rootPath}");
        }

        var startedAt = DateTimeOffset.Now;
        var stopwatch = Stopwatch.StartNew();
        var pauseController = request.PauseController;
        // Non-null only when the root is a whole drive root, and then it enables the byte-based
        // progress estimate.
        var expectedAllocatedBytes = TryGetExpectedAllocatedBytes(rootPath);
        var rootInfo = new DirectoryInfo(rootPath);
        var root = new DirectoryNode(rootPath, GetDisplayName(rootInfo), SafeLastWriteTime(rootInfo));
        var issues = new ConcurrentQueue<ScanIssue>();
        long issueCount = 0;

        void AddIssue(string path, string message, ScanIssueKind kind)
        {
            // Incrementing before comparing gives each concurrent caller a unique count, so
            // exactly the first 2000 issues are stored; for example, the 2001st is counted but not
            // enqueued.
            if (Interlocked.Increment(ref issueCount) <= MaxStoredIssues)
            {
                issues.Enqueue(new ScanIssue(path, message, kind));
            }
        }

        long filesScanned = 0;
        long directoriesScanned = 0;
        long directoriesCompleted = 0;
        long bytesScanned = 0;
        long lastProgressAt = 0;
        // Keyed by file identity, so the second and later paths of a hard-linked file can be
        // recognised.
        var seenHardLinks = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        var fileTypes = new ConcurrentDictionary<string, FileTypeAccumulator>(StringComparer.OrdinalIgnoreCase);
        var largestFiles = new LargestFileCollector(request.MaxLargestFiles);

        var channel = Channel.CreateUnbounded<DirectoryWorkItem>(new UnboundedChannelOptions
        {
            AllowSynchronousContinuations = false,
            SingleReader = false,
            SingleWriter = false
        });
        // Starts at 1 for the root written below and counts directories queued but not yet
        // finished; zero means no further work can appear.
        long pendingDirectories = 1;

        void ReportProgress(string currentPath, bool force = false)
        {
            if (progress is null)
            {
                return;
            }

            var currentElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            var lastElapsedMilliseconds = Interlocked.Read(ref lastProgressAt);
            // Throttles reports to at most one per 100 ms of stopwatch time unless forced.
            if (!force && currentElapsedMilliseconds - lastElapsedMilliseconds < 100)
            {
                return;
            }

            // Only the thread whose compare-exchange succeeds reports in a given window; threads
            // that lose the race skip, so there are no duplicate reports.
            if (!force && Interlocked.CompareExchange(ref lastProgressAt, currentElapsedMilliseconds, lastElapsedMilliseconds) != lastElapsedMilliseconds)
            {
                return;
            }

            // Paused time is subtracted so that estimates are based on active scanning time only.
            var activeElapsed = stopwatch.Elapsed - (pauseController?.TotalPausedDuration ?? TimeSpan.Zero);
            if (activeElapsed < TimeSpan.Zero)
            {
                activeElapsed = TimeSpan.Zero;
            }

            var completed = Interlocked.Read(ref directoriesCompleted);
            // Clamped so that a transient negative value never reaches the estimate.
            var pending = Math.Max(0, Interlocked.Read(ref pendingDirectories));
            var allocatedBytes = Interlocked.Read(ref bytesScanned);
            var estimate = EstimateProgress(activeElapsed, allocatedBytes, completed, pending, expectedAllocatedBytes, force);
            progress.Report(new ScanProgress(
                currentPath,
                Interlocked.Read(ref filesScanned),
                Interlocked.Read(ref directoriesScanned),
                allocatedBytes,
                Interlocked.Read(ref issueCount),
                stopwatch.Elapsed,
                root,
                estimate.Fraction,
                estimate.Remaining,
                estimate.Completion));
        }

        async Task ProcessDirectoryAsync(DirectoryWorkItem workItem)
        {
            await Task.CompletedTask.ConfigureAwait(false);
            var node = workItem.Node;
            try
            {
                if (pauseController is not null)
                {
                    await pauseController.WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
                }

                // Returning here still runs the finally block, so the pending count drops and the
                // channel can complete after cancellation.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                Interlocked.Increment(ref directoriesScanned);
                ReportProgress(node.Path);

                // AttributesToSkip None includes hidden and system entries, IgnoreInaccessible
                // false turns access errors into exceptions that become issues, and subdirectories
                // are queued as separate work items instead of being recursed.
                var options = new EnumerationOptions
                {
                    AttributesToSkip = FileAttributes.None,
                    IgnoreInaccessible = false,
                    MatchCasing = MatchCasing.PlatformDefault,
                    RecurseSubdirectories = false,
                    ReturnSpecialDirectories = false
                };

                // An enumeration error stops only the rest of this directory; entries already
                // processed stay in the node.
                try
                {
                    foreach (var entry in new DirectoryInfo(node.Path).EnumerateFileSystemInfos("*", options))
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        if (pauseController is not null)
                        {
                            await pauseController.WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
                        }

                        ProcessEntry(entry);
                    }
                }
                catch (UnauthorizedAccessException exception)
                {
                    AddIssue(node.Path, exception.Message, ScanIssueKind.AccessDenied);
                }
                catch (DirectoryNotFoundException exception)
                {
                    AddIssue(node.Path, exception.Message, ScanIssueKind.NotFound);
                }
                catch (IOException exception)
                {
                    AddIssue(node.Path, exception.Message, ScanIssueKind.IoError);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                // Any other failure, except out-of-memory and stack overflow, is recorded as an
                // issue instead of faulting this consumer and with it Task.WhenAll; cancellation
                // above ends the directory without an issue.
                AddIssue(node.Path, exception.Message, ScanIssueKind.Unknown);
            }
            finally
            {
                Interlocked.Increment(ref directoriesCompleted);
                // Subdirectories were already counted in ProcessEntry before this decrement, so
                // zero means the whole tree is done. Example: root finds two subfolders, 1→3, root
                // finishes →2, each child →1→0, and TryComplete ends ReadAllAsync for all
                // consumers.
                if (Interlocked.Decrement(ref pendingDirectories) == 0)
                {
                    channel.Writer.TryComplete();
                }
            }

            void ProcessEntry(FileSystemInfo entry)
            {
                FileAttributes attributes;
                try
                {
                    // Reading attributes can fail on its own; such an entry is recorded as an
                    // issue and skipped.
                    attributes = entry.Attributes;
                }
                catch (Exception exception) when (exception is UnauthorizedAccessException or FileNotFoundException or IOException)
                {
                    AddIssue(entry.FullName, exception.Message, MapIssueKind(exception));
                    return;
                }

                // Reparse points, whether files or directories, are neither followed nor counted,
                // so link cycles are never traversed.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    AddIssue(entry.FullName, "Reparse Point wurde übersprungen.", ScanIssueKind.ReparsePointSkipped);
                    return;
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // The child is attached before it is queued, so the tree is complete by the
                    // time FinalizeDirectory walks it.
                    var child = new DirectoryNode(entry.FullName, entry.Name, SafeLastWriteTime(entry));
                    node.AddChild(child);
                    // The increment happens before the write so the counter cannot reach zero
                    // while the child is in the channel; a failed write undoes it.
                    Interlocked.Increment(ref pendingDirectories);
                    if (!channel.Writer.TryWrite(new DirectoryWorkItem(child)))
                    {
                        Interlocked.Decrement(ref pendingDirectories);
                        AddIssue(entry.FullName, "Der Ordner konnte nicht in die Scan-Warteschlange aufgenommen werden.", ScanIssueKind.Unknown);
                    }
                    return;
                }

                AllocatedFileInfo fileInfo;
                try
                {
                    fileInfo = _allocatedSizeProvider.GetFileInfo(entry.FullName);
                }
                catch (Exception exception) when (exception is UnauthorizedAccessException or FileNotFoundException or IOException)
                {
                    AddIssue(entry.FullName, exception.Message, MapIssueKind(exception));
                    return;
                }

                Interlocked.Increment(ref filesScanned);

                // The first path processed for a given identity counts the bytes. Later links are
                // still listed and counted as files and file-type entries, but with size 0 and not
                // as largest files; which path comes first depends on worker timing.
                var duplicateHardLink = fileInfo.LinkCount > 1
                    && fileInfo.FileIdentity is not null
                    && !seenHardLinks.TryAdd(fileInfo.FileIdentity, 0);
                // Negative sizes from the provider are clamped to 0.
                var allocatedSize = duplicateHardLink ? 0L : Math.Max(0, fileInfo.AllocatedSize);
                var lastWriteTime = SafeLastWriteTime(entry);
                node.AddFile(new ScannedFileEntry(entry.Name, allocatedSize, lastWriteTime, fileInfo.IsApproximate));
                Interlocked.Add(ref bytesScanned, allocatedSize);

                if (fileInfo.IsApproximate)
                {
                    // The generic message is used only when the provider supplies no warning.
                    AddIssue(entry.FullName, fileInfo.Warning ?? "Der belegte Speicher wurde geschätzt.", ScanIssueKind.SizeEstimated);
                }

                var extension = FileTypeClassifier.NormalizeExtension(entry.Name);
                fileTypes.GetOrAdd(extension, static key => new FileTypeAccumulator(key)).Add(allocatedSize, fileInfo.IsApproximate);
                if (!duplicateHardLink)
                {
                    largestFiles.Add(new LargestFileEntry(entry.Name, entry.FullName, extension, allocatedSize, lastWriteTime, fileInfo.IsApproximate));
                }

                ReportProgress(entry.FullName);
            }
        }

        // Seeds the root before the consumers start, matching the initial pending count of 1.
        channel.Writer.TryWrite(new DirectoryWorkItem(root));

        async Task ConsumeAsync()
        {
            await foreach (var workItem in channel.Reader.ReadAllAsync())
            {
                await ProcessDirectoryAsync(workItem).ConfigureAwait(false);
            }
        }

        // Each consumer exits once the channel is completed and drained.
        await Task.WhenAll(Enumerable.Range(0, request.WorkerCount).Select(_ => Task.Run(ConsumeAsync))).ConfigureAwait(false);
        // The roll-up runs only after all workers have finished, so no node is mutated
        // concurrently.
        FinalizeDirectory(root);
        root.FreezeFilesRecursively();
        stopwatch.Stop();
        // A forced report always carries fraction 1 and zero remaining time, even for a cancelled
        // scan.
        ReportProgress(root.Path, force: true);

        return new ScanResult(
            rootPath,
            root,
            fileTypes.Values
                .Select(static value => value.ToSummary())
                .OrderByDescending(static value => value.AllocatedSize)
                .ThenBy(static value => value.Extension, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            largestFiles.GetDescending(),
            issues.ToArray(),
            issueCount,
            cancellationToken.IsCancellationRequested,
            startedAt,
            DateTimeOffset.Now);
    }

    /// <summary>
    /// Lock-free totals per extension; the approximate flag is an int so Interlocked can set it,
    /// and once set to 1 it is never cleared.
    /// </summary>
    private sealed class FileTypeAccumulator
    {
        private string _extension;

        private long _count;
        private long _allocatedSize;
        private int _isApproximate;

        public FileTypeAccumulator(string extension)
        {
            _extension = extension;
        }

        public void Add(long allocatedSize, bool isApproximate)
        {
            Interlocked.Increment(ref _count);
            Interlocked.Add(ref _allocatedSize, allocatedSize);
            if (isApproximate)
            {
                Interlocked.Exchange(ref _isApproximate, 1);
            }
        }

        public FileTypeSummary ToSummary()
        {
            return new FileTypeSummary(
                _extension,
                FileTypeClassifier.GetCategory(_extension),
                Interlocked.Read(ref _count),
                Interlocked.Read(ref _allocatedSize),
                Volatile.Read(ref _isApproximate) != 0);
        }
    }

    /// <summary>
    /// Keeps the N largest files in a min-heap keyed by size, so the smallest kept entry is always
    /// at the top and can be evicted.
    /// </summary>
    private sealed class LargestFileCollector
    {
        private int _capacity;

        private readonly object _lock = new();
        private readonly PriorityQueue<LargestFileEntry, long> _queue = new();

        public LargestFileCollector(int capacity)
        {
            _capacity = capacity;
        }

        public void Add(LargestFileEntry entry)
        {
            lock (_lock)
            {
                if (_queue.Count < _capacity)
                {
                    _queue.Enqueue(entry, entry.AllocatedSize);
                    return;
                }

                // Example with capacity 3 holding 10, 20 and 30: adding 15 evicts 10, while adding
                // 10 is ignored because ties with the smallest are rejected, so the earlier entry
                // of equal size stays.
                if (!_queue.TryPeek(out _, out var smallest) || entry.AllocatedSize <= smallest)
                {
                    return;
                }

                _queue.Dequeue();
                _queue.Enqueue(entry, entry.AllocatedSize);
            }
        }

        public IReadOnlyList<LargestFileEntry> GetDescending()
        {
            lock (_lock)
            {
                // UnorderedItems is heap order, so results are sorted by size descending, then by
                // path, for stable output.
                return _queue.UnorderedItems
                    .Select(static item => item.Element)
                    .OrderByDescending(static item => item.AllocatedSize)
                    .ThenBy(static item => item.Path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }
    }

    /// <summary>
    /// Post-order recursion: children are finalised first, then their totals are added to this
    /// directory's own direct-file values. DirectoryCount counts all descendants; for root→A→B, B
    /// is 0, A is 1 and root is 2. LastWriteTime becomes the newest among this directory and its
    /// descendant directories.
    /// </summary>
    private static void FinalizeDirectory(DirectoryNode node)
    {
        var allocatedSize = Interlocked.Read(ref node.OwnAllocatedSize);
        var fileCount = Interlocked.Read(ref node.OwnFileCount);
        long directoryCount = 0;
        var approximate = Volatile.Read(ref node.OwnIsApproximate) == 1;
        var lastWriteTime = node.LastWriteTime;

        foreach (var child in node.Children)
        {
            FinalizeDirectory(child);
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

    private readonly record struct ProgressEstimate(
        double? Fraction,
        TimeSpan? Remaining,
        DateTimeOffset? Completion);

    /// <summary>
    /// Cases are tried in order: forced gives a finished estimate, under 2 s of active time gives
    /// none, then the byte-based estimate, then the directory-count estimate once at least 5
    /// directories are done and work is pending.
    /// </summary>
    private static ProgressEstimate EstimateProgress(
        TimeSpan activeElapsed,
        long allocatedBytes,
        long completedDirectories,
        long pendingDirectories,
        long? expectedAllocatedBytes,
        bool force)
    {
        if (force)
        {
            return new ProgressEstimate(1, TimeSpan.Zero, DateTimeOffset.Now);
        }

        if (activeElapsed < TimeSpan.FromSeconds(2))
        {
            return default;
        }

        if (expectedAllocatedBytes is > 0 && allocatedBytes > 0 && allocatedBytes < expectedAllocatedBytes.Value)
        {
            // The clamp keeps the fraction above zero for the division below and below 1 until the
            // forced final report.
            var fraction = Math.Clamp(allocatedBytes / (double)expectedAllocatedBytes.Value, 0.001, 0.98);
            // Example: a fraction of 0.25 after 30 s gives 30 × 0.75 / 0.25 = 90 s remaining.
            var secondsRemaining = activeElapsed.TotalSeconds * (1 - fraction) / fraction;
            return CreateEstimate(fraction, secondsRemaining);
        }

        var discoveredDirectories = completedDirectories + pendingDirectories;
        if (completedDirectories >= 5 && pendingDirectories > 0)
        {
            var fraction = Math.Clamp(completedDirectories / (double)discoveredDirectories, 0.01, 0.98);
            // Example: 20 completed, 5 pending and 40 s elapsed give a fraction of 20/25 = 0.8 and
            // 40 × 5 / 20 = 10 s remaining.
            var secondsRemaining = activeElapsed.TotalSeconds * pendingDirectories / completedDirectories;
            return CreateEstimate(fraction, secondsRemaining);
        }

        return default;
    }

    private static ProgressEstimate CreateEstimate(double fraction, double secondsRemaining)
    {
        // NaN, infinite or negative values keep the fraction but drop the time estimates.
        if (!double.IsFinite(secondsRemaining) || secondsRemaining < 0)
        {
            return new ProgressEstimate(fraction, null, null);
        }

        // Capped at 99 days so that the TimeSpan and the completion date stay in range.
        var remaining = TimeSpan.FromSeconds(Math.Min(secondsRemaining, TimeSpan.FromDays(99).TotalSeconds));
        return new ProgressEstimate(fraction, remaining, DateTimeOffset.Now + remaining);
    }

    private sealed record DirectoryWorkItem(DirectoryNode Node);

    private static long? TryGetExpectedAllocatedBytes(string rootPath)
    {
        try
        {
            var root = Path.GetPathRoot(rootPath);
            // Applies only when the scan root equals its path root, such as a drive root itself;
            // any subfolder returns null.
            if (string.IsNullOrWhiteSpace(root) || !string.Equals(Path.TrimEndingDirectorySeparator(rootPath), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var drive = new DriveInfo(root);
            // Used space, total minus available free space, serves as the expected byte total; a
            // drive that is not ready gives null.
            return drive.IsReady ? Math.Max(0, drive.TotalSize - drive.AvailableFreeSpace) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string GetDisplayName(DirectoryInfo directoryInfo)
    {
        // Falls back to the full path when Name is blank.
        return string.IsNullOrWhiteSpace(directoryInfo.Name) ? directoryInfo.FullName : directoryInfo.Name;
    }

    private static DateTime SafeLastWriteTime(FileSystemInfo info)
    {
        try
        {
            return info.LastWriteTime;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or FileNotFoundException or IOException)
        {
            // DateTime.MinValue ranks as oldest in FinalizeDirectory's newest-time comparison.
            return DateTime.MinValue;
        }
    }

    private static ScanIssueKind MapIssueKind(Exception exception)
    {
        return exception switch
        {
            UnauthorizedAccessException => ScanIssueKind.AccessDenied,
            FileNotFoundException or DirectoryNotFoundException => ScanIssueKind.NotFound,
            IOException => ScanIssueKind.IoError,
            _ => ScanIssueKind.Unknown
        };
    }

}
