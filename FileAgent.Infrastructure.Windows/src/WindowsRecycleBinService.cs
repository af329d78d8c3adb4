/*
 * Moves files and folders to the Windows Recycle Bin and restores them later. Deletion goes
 * through the Visual Basic FileSystem helpers, while reading and undeleting bin entries goes
 * through the Shell.Application COM object. Both public methods check their input first and then
 * run the core work on a new STA thread. Moving takes a snapshot of the bin before and after the
 * deletes and pairs each new entry with its original path to build an undo token. Restoring walks
 * that token, finds each entry by its bin path or original location, invokes "undelete" and waits
 * for the path to reappear.
 */
using System.Runtime.InteropServices;
using FileAgent.Core;
using Microsoft.VisualBasic.FileIO;

namespace FileAgent.Infrastructure.Windows;

public sealed class WindowsRecycleBinService : IRecycleBinService
{
    /// <summary>
    /// Shell special-folder number passed to NameSpace to open the Recycle Bin.
    /// </summary>
    private const int RecycleBinFolder = 10;

    /// <summary>
    /// Validation runs before anything is deleted, so a single rejected path refuses the whole
    /// batch and leaves every path untouched.
    /// </summary>
    public Task<RecycleResult> MoveToRecycleBinAsync(
        IReadOnlyList<string> paths,
        string scanRoot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paths);

        if (paths.Count == 0)
        {
            return Task.FromResult(new RecycleResult(
                false,
                0,
                "Es wurden keine Dateien oder Ordner ausgewählt.",
                null));
        }

        foreach (var path in paths)
        {
            var validationError = DeletionPolicy.Validate(path, scanRoot);
            if (validationError is not null)
            {
                return Task.FromResult(new RecycleResult(false, 0, validationError, null));
            }
        }

        // The lambda captures the validated list; the actual deletes and shell reads happen on the
        // STA thread.
        return RunOnStaThreadAsync(() => MoveCore(paths, cancellationToken), cancellationToken);
    }

    public Task<RestoreResult> RestoreFromRecycleBinAsync(
        RecycleUndoToken undoToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(undoToken);

        // An empty token is reported as a failed restore with zero items rather than as an error.
        if (undoToken.Items.Count == 0)
        {
            return Task.FromResult(new RestoreResult(
                false,
                0,
                Array.Empty<string>(),
                "Für diesen Vorgang sind keine Papierkorb-Einträge verfügbar."));
        }

        return RunOnStaThreadAsync(() => RestoreCore(undoToken, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Stops at the first path that fails, but paths already moved stay in the bin and still go
    /// into the undo token, so a partial batch can be undone. Example: three paths with the second
    /// missing moves one, the FileNotFoundException is caught as an IOException, and the result is
    /// unsuccessful with a count of 1 and a one-item token.
    /// </summary>
    private static RecycleResult MoveCore(
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
    {
        // Snapshot taken before deleting. If the shell cannot be read it is empty, and every entry
        // present afterwards then counts as new when building the token.
        var before = TryReadRecycleBinItems();
        var movedPaths = new List<string>(paths.Count);
        string? errorMessage = null;

        try
        {
            foreach (var path in paths)
            {
                // Cancellation is caught below and turned into a message, so the caller still
                // receives the undo token for the items already moved.
                cancellationToken.ThrowIfCancellationRequested();

                if (Directory.Exists(path))
                {
                    FileSystem.DeleteDirectory(
                        path,
                        UIOption.OnlyErrorDialogs,
                        RecycleOption.SendToRecycleBin);
                }
                else if (File.Exists(path))
                {
                    FileSystem.DeleteFile(
                        path,
                        UIOption.OnlyErrorDialogs,
                        RecycleOption.SendToRecycleBin);
                }
                else
                {
                    throw new FileNotFoundException("Der Eintrag wurde nicht gefunden.", path);
                }

                // The full path is stored because it is later compared with the bin's original
                // folder plus name, which is also a full path.
                movedPaths.Add(Path.GetFullPath(path));
            }
        }
        catch (OperationCanceledException)
        {
            errorMessage = "Der Vorgang wurde abgebrochen.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            errorMessage = exception.Message;
        }

        // The second snapshot is only taken when something was moved.
        var undoToken = movedPaths.Count == 0
            ? null
            : BuildUndoToken(movedPaths, before, TryReadRecycleBinItems());

        return new RecycleResult(
            errorMessage is null && movedPaths.Count == paths.Count,
            movedPaths.Count,
            errorMessage,
            undoToken);
    }

    /// <summary>
    /// Each item is handled on its own, so one failure is recorded and the loop continues.
    /// Cancellation is not caught here; it leaves the method and RunOnStaThreadAsync turns it into
    /// a cancelled task. Success requires every item to be restored, and all messages are joined
    /// with newlines.
    /// </summary>
    private static RestoreResult RestoreCore(
        RecycleUndoToken undoToken,
        CancellationToken cancellationToken)
    {
        var restoredPaths = new List<string>(undoToken.Items.Count);
        var errors = new List<string>();

        foreach (var item in undoToken.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An item is skipped when something already occupies its original path, so the
            // undelete never collides with it.
            if (File.Exists(item.OriginalPath) || Directory.Exists(item.OriginalPath))
            {
                errors.Add("Am ursprünglichen Pfad ist bereits ein Eintrag vorhanden: " + item.OriginalPath);
                continue;
            }

            if (!TryRestoreItem(item, out var errorMessage))
            {
                errors.Add(errorMessage ?? "Der Papierkorb-Eintrag wurde nicht gefunden: " + item.OriginalPath);
                continue;
            }

            // The undelete verb is only counted as done once the path actually exists again.
            if (!WaitUntilRestored(item.OriginalPath, cancellationToken))
            {
                errors.Add("Die Wiederherstellung wurde von Windows nicht rechtzeitig bestätigt: " + item.OriginalPath);
                continue;
            }

            restoredPaths.Add(item.OriginalPath);
        }

        return new RestoreResult(
            restoredPaths.Count == undoToken.Items.Count,
            restoredPaths.Count,
            restoredPaths,
            errors.Count == 0 ? null : string.Join(Environment.NewLine, errors));
    }

    /// <summary>
    /// Entries in the after snapshot whose bin path was absent before are treated as new. Entries
    /// with a blank bin path always count as new. Each deleted path first looks for an exact
    /// original-location match and otherwise falls back to a match on name alone. A matched entry
    /// is removed from the candidates, so two deleted files with the same name cannot claim the
    /// same bin entry.
    /// </summary>
    private static RecycleUndoToken BuildUndoToken(
        IReadOnlyList<string> deletedPaths,
        IReadOnlyList<RecycleBinItem> before,
        IReadOnlyList<RecycleBinItem> after)
    {
        var previousRecyclePaths = before
            .Where(item => !string.IsNullOrWhiteSpace(item.RecyclePath))
            .Select(item => item.RecyclePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var newItems = after
            .Where(item => string.IsNullOrWhiteSpace(item.RecyclePath) || !previousRecyclePaths.Contains(item.RecyclePath))
            .ToList();

        var undoItems = new List<RecycleUndoItem>(deletedPaths.Count);

        foreach (var originalPath in deletedPaths)
        {
            var index = newItems.FindIndex(item => IsOriginalPath(item, originalPath));
            if (index < 0)
            {
                // The trailing separator is trimmed so a folder path such as C:\data\logs\ yields
                // "logs" instead of an empty name.
                index = newItems.FindIndex(item => string.Equals(
                    item.Name,
                    Path.GetFileName(originalPath.TrimEnd(Path.DirectorySeparatorChar)),
                    StringComparison.OrdinalIgnoreCase));
            }

            // An unmatched path keeps an empty bin path, and restoring it then falls back to
            // matching by original location.
            var recyclePath = string.Empty;
            if (index >= 0)
            {
                recyclePath = newItems[index].RecyclePath;
                newItems.RemoveAt(index);
            }

            undoItems.Add(new RecycleUndoItem(originalPath, recyclePath));
        }

        return new RecycleUndoToken(undoItems, DateTimeOffset.Now);
    }

    /// <summary>
    /// Creates a fresh shell object for each restore and scans the whole bin. The first entry that
    /// matches is undeleted and the method returns. Every COM object it obtains, including each
    /// item, is released in a finally block.
    /// </summary>
    private static bool TryRestoreItem(RecycleUndoItem reference, out string? errorMessage)
    {
        object? shellApplication = null;
        object? recycleBinFolder = null;
        object? recycleBinItems = null;

        try
        {
            shellApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", throwOnError: true)!);
            dynamic shell = shellApplication!;
            recycleBinFolder = shell.NameSpace(RecycleBinFolder);

            if (recycleBinFolder is null)
            {
                errorMessage = "Der Windows-Papierkorb ist nicht verfügbar.";
                return false;
            }

            dynamic recycleBin = recycleBinFolder;
            recycleBinItems = recycleBin.Items();

            dynamic itemsForCount = recycleBinItems;
            // Count arrives as a dynamic COM value, so it is converted before it bounds the loop.
            var count = Convert.ToInt32(itemsForCount.Count);

            for (var index = 0; index < count; index++)
            {
                object? itemObject = null;

                try
                {
                    dynamic items = recycleBinItems;
                    itemObject = items.Item(index);
                    if (itemObject is null)
                    {
                        continue;
                    }

                    var item = ReadRecycleBinItem(recycleBin, itemObject);
                    // An exact bin path is preferred. Without one, the entry is matched by the
                    // folder it was deleted from plus its name.
                    var matches = string.IsNullOrWhiteSpace(reference.RecyclePath)
                        ? IsOriginalPath(item, reference.OriginalPath)
                        : string.Equals(item.RecyclePath, reference.RecyclePath, StringComparison.OrdinalIgnoreCase);

                    if (!matches)
                    {
                        continue;
                    }

                    dynamic itemForRestore = itemObject;
                    itemForRestore.InvokeVerb("undelete");
                    errorMessage = null;
                    return true;
                }
                finally
                {
                    ReleaseComObject(itemObject);
                }
            }

            // Reached when the scan finishes without a match, for example when the entry was
            // already restored or emptied from the bin.
            errorMessage = "Der Papierkorb-Eintrag wurde nicht gefunden: " + reference.OriginalPath;
            return false;
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            errorMessage = exception.Message;
            return false;
        }
        finally
        {
            ReleaseComObject(recycleBinItems);
            ReleaseComObject(recycleBinFolder);
            ReleaseComObject(shellApplication);
        }
    }

    /// <summary>
    /// The COM failures caught here yield an empty list, so a failed snapshot does not abort the
    /// move.
    /// </summary>
    private static IReadOnlyList<RecycleBinItem> TryReadRecycleBinItems()
    {
        try
        {
            return ReadRecycleBinItems();
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            return Array.Empty<RecycleBinItem>();
        }
    }

    /// <summary>
    /// Returns an empty list when the bin folder cannot be opened. COM errors propagate to
    /// TryReadRecycleBinItems.
    /// </summary>
    private static IReadOnlyList<RecycleBinItem> ReadRecycleBinItems()
    {
        object? shellApplication = null;
        object? recycleBinFolder = null;
        object? recycleBinItems = null;
        var result = new List<RecycleBinItem>();

        try
        {
            shellApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", throwOnError: true)!);
            dynamic shell = shellApplication!;
            recycleBinFolder = shell.NameSpace(RecycleBinFolder);

            if (recycleBinFolder is null)
            {
                return result;
            }

            dynamic recycleBin = recycleBinFolder;
            recycleBinItems = recycleBin.Items();
            dynamic itemsForCount = recycleBinItems;
            var count = Convert.ToInt32(itemsForCount.Count);

            for (var index = 0; index < count; index++)
            {
                object? itemObject = null;

                try
                {
                    dynamic items = recycleBinItems;
                    itemObject = items.Item(index);
                    if (itemObject is not null)
                    {
                        result.Add(ReadRecycleBinItem(recycleBin, itemObject));
                    }
                }
                finally
                {
                    ReleaseComObject(itemObject);
                }
            }
        }
        finally
        {
            ReleaseComObject(recycleBinItems);
            ReleaseComObject(recycleBinFolder);
            ReleaseComObject(shellApplication);
        }

        return result;
    }

    /// <summary>
    /// Builds the comparison record for one bin entry. Detail column 1 of the bin folder is read as
    /// the folder the entry was deleted from.
    /// </summary>
    private static RecycleBinItem ReadRecycleBinItem(object folder, object itemObject)
    {
        dynamic item = itemObject;
        var path = Convert.ToString(item.Path) ?? string.Empty;
        var name = Convert.ToString(item.Name) ?? string.Empty;
        // The shell hides known extensions in the display name, but the bin's own file keeps the
        // original one, so it is added back for the comparisons with the original path.
        var extension = Path.GetExtension(path);
        // With no extension, EndsWith of an empty string is true and nothing is added. Example:
        // display name "report" with bin path ending ".docx" becomes "report.docx".
        if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            name += extension;
        }

        dynamic folderForDetails = folder;
        var deletedFrom = Convert.ToString(folderForDetails.GetDetailsOf(itemObject, 1)) ?? string.Empty;

        return new RecycleBinItem(path, name, deletedFrom);
    }

    /// <summary>
    /// Rebuilds the entry's original full path from its folder and name and compares it
    /// case-insensitively with the normalized original path. Blank fields or a malformed path give
    /// false instead of throwing.
    /// </summary>
    private static bool IsOriginalPath(RecycleBinItem item, string originalPath)
    {
        if (string.IsNullOrWhiteSpace(item.DeletedFrom) || string.IsNullOrWhiteSpace(item.Name))
        {
            return false;
        }

        try
        {
            var candidatePath = Path.GetFullPath(Path.Combine(item.DeletedFrom, item.Name));
            return string.Equals(candidatePath, Path.GetFullPath(originalPath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Polls every 50 ms for up to 3 seconds, about 60 checks. A cancellation request throws rather
    /// than returning false.
    /// </summary>
    private static bool WaitUntilRestored(string path, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (File.Exists(path) || Directory.Exists(path))
            {
                return true;
            }

            Thread.Sleep(50);
        }

        return false;
    }

    /// <summary>
    /// Each call gets its own background STA thread, and the shell COM objects are created and used
    /// only on that thread. The thread's result, cancellation or exception is passed through the
    /// completion source. Background means the thread does not keep the process alive.
    /// </summary>
    private static Task<T> RunOnStaThreadAsync<T>(
        Func<T> action,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<T>(cancellationToken);
        }

        // Asynchronous continuations keep awaiting code from running on this short-lived STA
        // thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // Checked again because the token may be cancelled between the earlier check and
                // the thread starting.
                cancellationToken.ThrowIfCancellationRequested();
                completion.TrySetResult(action());
            }
            catch (OperationCanceledException)
            {
                completion.TrySetCanceled(cancellationToken);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = "FileAgent Papierkorb"
        };

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return completion.Task;
    }

    /// <summary>
    /// Releases every runtime reference to the COM object at once instead of waiting for garbage
    /// collection. Null and non-COM values are ignored.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }

    /// <summary>
    /// RecyclePath is the entry's path inside the bin, Name is the display name with the extension
    /// restored, and DeletedFrom is the original folder.
    /// </summary>
    private sealed record RecycleBinItem(
        string RecyclePath,
        string Name,
        string DeletedFrom);
}
