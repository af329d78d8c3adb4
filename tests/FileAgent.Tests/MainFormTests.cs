/*
 * Drives MainForm on a UI thread through UiThread, reading its private fields and calling its
 * private methods by reflection, to check a startup scan with a later folder refresh, recycling
 * with undo, and closing while a scan runs. CreateForm wires the form with settings, cache and
 * logs in a per-test folder; where timing matters a nested scan double takes the place of the real
 * scan: one that has finished before it is awaited, one held until Release and one that runs until
 * cancelled. The tests wait on the form's state with UiThread.WaitUntil, except where a late
 * progress report must be let in.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using FileAgent.Core;
using FileAgent.Infrastructure.Windows;
using FileAgent.WinForms;
using Xunit;

namespace FileAgent.Tests;

/// <summary>
/// The main window run as the program runs it, with the real scan, stores and logger in test
/// folders; only the recycle bin (absent here) and the privilege service are test doubles.
/// </summary>
[Collection("UI")]
public sealed class MainFormTests
{
    [Fact]
    public async Task StartupScanShowsTheResultAndAFolderRefreshMergesWithoutRescan()
    {
        using var folder = TestFolder.CreateSampleTree();
        using var data = new TestFolder();

        await UiThread.RunAsync(async () =>
        {
            // Once shown, the form scans its startup path by itself; a result with the scan flag
            // cleared means that scan is over.
            using var form = CreateForm(data, new RecycleBinDouble(), folder.Root, new FinishedBeforeAwaited());
            form.Show();
            await UiThread.WaitUntil(() => Field<ScanResult?>(form, "_result") is not null && !Field<bool>(form, "_isScanning"));
            // 45,056 bytes is the whole sample tree.
            Assert.Equal(45_056, Field<ScanResult>(form, "_result").Root.AllocatedSize);
            // The scanned path is recorded in the settings.
            Assert.Equal(folder.Root, Field<AppSettings>(form, "_settings").LastScanPath);

            // 5,000 bytes take two 4096-byte units, so the refresh should add 8,192.
            folder.File("sub/neu.docx", 5_000);
            // Only sub is rescanned, and it is merged into the existing result.
            await Call(form, "RefreshFolderAsync", folder.Path("sub"));
            // The last progress report of the refresh arrives after it ended and must not replace
            // the final status.
            await Task.Delay(300);

            Assert.Equal(45_056 + 8_192, Field<ScanResult>(form, "_result").Root.AllocatedSize);
            // The final status must survive the late progress report.
            Assert.Equal("Ordner erfolgreich aktualisiert", Field<Label>(form, "_statusLabel").Text);
        });
    }

    [Fact]
    public async Task RecycleAsksWithSelectionAndSizeRemovesTheEntryAndUndoRestoresIt()
    {
        using var folder = TestFolder.CreateSampleTree();
        using var data = new TestFolder();
        var recycleBin = new RecycleBinDouble();

        await UiThread.RunAsync(async () =>
        {
            using var form = CreateForm(data, recycleBin, folder.Root);
            MainForm.RecycleConfirmation? asked = null;
            // Replacing ConfirmRecycle records what the dialog would show and answers Yes without
            // a modal window.
            form.ConfirmRecycle = confirmation =>
            {
                asked = confirmation;
                return DialogResult.Yes;
            };
            form.Show();
            await UiThread.WaitUntil(() => Field<ScanResult?>(form, "_result") is not null && !Field<bool>(form, "_isScanning"));
            // Undo with nothing recycled only sets a status.
            await Call(form, "UndoRecycleAsync");
            Assert.Equal("Nichts zum Rückgängigmachen", Field<Label>(form, "_statusLabel").Text);

            var file = folder.Path("sub", "b.jpg");
            // One selected file of 20,480 bytes, the allocated size of b.jpg in the sample tree.
            await Call(form, "RecycleAsync", (IReadOnlyList<RecycleSelection>)[new RecycleSelection(file, false, 20_480, 1)]);

            // The confirmation carries the selection and its total allocated size.
            Assert.Equal([file], asked!.Selection.Select(item => item.Path));
            Assert.Equal(20_480, asked.AllocatedSize);
            Assert.Equal([file], recycleBin.Moved);
            // The double deletes nothing, so the smaller total comes from the form updating its
            // result, not from a rescan, which would still find b.jpg.
            Assert.Equal(45_056 - 20_480, Field<ScanResult>(form, "_result").Root.AllocatedSize);

            // Undo hands the token from the move to the bin, which reports the original path; the
            // total returns to 45,056.
            await Call(form, "UndoRecycleAsync");
            Assert.Equal([file], recycleBin.Restored);
            Assert.Equal(45_056, Field<ScanResult>(form, "_result").Root.AllocatedSize);
        });
    }

    [Fact]
    public async Task ClosingDuringAScanAsksCancelsTheScanClosesAndSavesTheSettings()
    {
        using var folder = TestFolder.CreateSampleTree();
        using var data = new TestFolder();

        await UiThread.RunAsync(async () =>
        {
            // With a scan that ends only when cancelled, closing can complete only if the form
            // cancels it; Close disposes the form, so there is no using block.
            var form = CreateForm(data, new RecycleBinDouble(), folder.Root, new ScanUntilCancelled());
            var asked = 0;
            // Counts confirmations: the close must ask once, although it completes only after the
            // scan has stopped.
            form.ConfirmCloseDuringScan = () =>
            {
                asked++;
                return DialogResult.Yes;
            };
            form.Show();
            // Close only once the scan is running, so the confirmation is reached.
            await UiThread.WaitUntil(() => Field<bool>(form, "_isScanning"));

            form.Close();
            // A closed window is disposed.
            await UiThread.WaitUntil(() => form.IsDisposed);

            Assert.Equal(1, asked);
            // A new store reads the file from disk, so this proves the settings were saved; the
            // path is there although the scan never finished.
            Assert.Equal(folder.Root, (await new JsonSettingsStore(data.Root).LoadAsync()).LastScanPath);
        });
    }

    [Fact]
    public async Task ClosingConfirmedAfterTheScanEndedClosesAndSavesTheSettings()
    {
        using var folder = TestFolder.CreateSampleTree();
        using var data = new TestFolder();
        var scan = new ScanAfterRelease();

        await UiThread.RunAsync(async () =>
        {
            var form = CreateForm(data, new RecycleBinDouble(), folder.Root, scan);
            // Releases the scan and pumps messages until the form reports no scan, as a modal
            // dialog's own message loop would, then confirms; the form must still close although
            // there is no longer a scan to cancel.
            form.ConfirmCloseDuringScan = () =>
            {
                // The confirmation is modal: the scan ends while it is open.
                scan.Release();
                while (Field<bool>(form, "_isScanning"))
                {
                    Application.DoEvents();
                }

                return DialogResult.Yes;
            };
            form.Show();
            await UiThread.WaitUntil(() => Field<bool>(form, "_isScanning"));

            form.Close();
            await UiThread.WaitUntil(() => form.IsDisposed, 10);

            Assert.Equal(folder.Root, (await new JsonSettingsStore(data.Root).LoadAsync()).LastScanPath);
        });
    }

    /// <summary>
    /// The startup path makes the form scan it once shown; without a scan service given, the real
    /// scan is used.
    /// </summary>
    private static MainForm CreateForm(TestFolder data, IRecycleBinService recycleBin, string startupPath, IScanService? scanService = null) =>
        new(
            scanService ?? new ScanService(new WindowsAllocatedSizeProvider()),
            new CsvExportService(),
            recycleBin,
            new PrivilegeDouble(),
            new JsonSettingsStore(data.Root),
            new JsonScanCacheStore(data.Root),
            new FileAppLogger(data.Path("Logs")),
            startupPath);

    /// <summary>
    /// Reads a private instance field by name; after a rename GetField returns null and the test
    /// fails with a NullReferenceException rather than a clear message.
    /// </summary>
    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>
    /// Invokes a private method by name and returns its Task, so the method must return Task and
    /// take the arguments in this order; an exception thrown before its first await arrives wrapped
    /// in a TargetInvocationException.
    /// </summary>
    private static Task Call(object target, string name, params object[] arguments) =>
        (Task)target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments)!;

    /// <summary>
    /// Records what it is asked to move or restore and reports success, as the Windows recycle
    /// bin would; it deletes nothing.
    /// </summary>
    private sealed class RecycleBinDouble : IRecycleBinService
    {
        /// <summary>
        /// Paths in the order they were asked to move, over all calls.
        /// </summary>
        public List<string> Moved { get; } = [];

        public List<string> Restored { get; } = [];

        public Task<RecycleResult> MoveToRecycleBinAsync(IReadOnlyList<string> paths, string scanRoot, CancellationToken cancellationToken)
        {
            Moved.AddRange(paths);
            // The undo token maps each path to a made-up recycled location, the path with
            // .recycled appended.
            var token = new RecycleUndoToken(paths.Select(path => new RecycleUndoItem(path, path + ".recycled")).ToArray(), DateTimeOffset.Now);
            // Reports every path as moved, with no error message.
            return Task.FromResult(new RecycleResult(true, paths.Count, null, token));
        }

        public Task<RestoreResult> RestoreFromRecycleBinAsync(RecycleUndoToken undoToken, CancellationToken cancellationToken)
        {
            // Records the original paths the token holds; the result counts the token's items.
            Restored.AddRange(undoToken.OriginalPaths);
            return Task.FromResult(new RestoreResult(true, undoToken.Items.Count, undoToken.OriginalPaths));
        }
    }

    /// <summary>
    /// Never an administrator, and the restart always fails.
    /// </summary>
    private sealed class PrivilegeDouble : IPrivilegeService
    {
        public bool IsAdministrator => false;

        public bool RestartAsAdministrator(string scanPath) => false;
    }

    /// <summary>
    /// The real scan of a folder so small that it has finished, and posted its last progress
    /// report, before the window awaits it.
    /// </summary>
    private sealed class FinishedBeforeAwaited : IScanService
    {
        public Task<ScanResult> ScanAsync(ScanRequest request, IProgress<ScanProgress> progress, CancellationToken cancellationToken)
        {
            // The whole scan runs here to completion, blocking the calling thread, with no
            // progress reported during it.
            var result = new ScanService(new WindowsAllocatedSizeProvider()).ScanAsync(request, null, cancellationToken).GetAwaiter().GetResult();
            // One final report built from the finished result is posted before the completed task
            // is returned, so a caller can receive it after its await has already resumed.
            progress.Report(new ScanProgress(result.RootPath, result.Root.FileCount, result.Root.DirectoryCount, result.Root.AllocatedSize, 0, result.Duration, result.Root, 1, TimeSpan.Zero, DateTimeOffset.Now));
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// The real scan, started only once Release is called.
    /// </summary>
    private sealed class ScanAfterRelease : IScanService
    {
        /// <summary>
        /// Completes when Release is called; until then every scan waits.
        /// </summary>
        private readonly TaskCompletionSource<bool> _released = new();

        /// <summary>
        /// TrySetResult makes a second Release do nothing instead of throwing.
        /// </summary>
        public void Release() => _released.TrySetResult(true);

        public async Task<ScanResult> ScanAsync(ScanRequest request, IProgress<ScanProgress> progress, CancellationToken cancellationToken)
        {
            // Cancellation is not observed while waiting for Release, only during the real scan.
            await _released.Task;
            return await new ScanService(new WindowsAllocatedSizeProvider()).ScanAsync(request, progress, cancellationToken);
        }
    }

    /// <summary>
    /// A scan that runs until it is cancelled.
    /// </summary>
    private sealed class ScanUntilCancelled : IScanService
    {
        public async Task<ScanResult> ScanAsync(ScanRequest request, IProgress<ScanProgress> progress, CancellationToken cancellationToken)
        {
            // The delay ends only when the token is cancelled, and then throws
            // TaskCanceledException out of ScanAsync.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException();
        }
    }
}
