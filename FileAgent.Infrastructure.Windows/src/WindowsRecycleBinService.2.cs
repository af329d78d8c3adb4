/*
 * Sends files and folders to the recycle bin one at a time after checking each path against the
 * deletion policy for the scan root, and reports the outcome, the recycled count and any message
 * in a RecycleResult instead of throwing for expected failures.
 */
using FileAgent.Core;
using Microsoft.VisualBasic.FileIO;

namespace FileAgent.Infrastructure.Windows;

public sealed class WindowsRecycleBinService : IRecycleBinService
{
    public async Task<RecycleResult> MoveToRecycleBinAsync(
        IReadOnlyList<string> paths,
        string scanRoot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paths);

        if (paths.Count == 0)
        {
            return new RecycleResult(false, 0, "Es wurden keine Dateien oder Ordner ausgewählt.");
        }

        // Every path is validated before the first deletion, so one rejected path leaves all
        // entries untouched and reports 0.
        foreach (var path in paths)
        {
            var validationError = DeletionPolicy.Validate(path, scanRoot);
            if (validationError is not null)
            {
                return new RecycleResult(false, 0, validationError);
            }
        }

        var deleted = 0;

        try
        {
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The blocking call runs on the thread pool, and the token only stops work that
                // has not yet started.
                await Task.Run(() =>
                {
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
                }, cancellationToken).ConfigureAwait(false);

                // The count is raised only after the call returns, so if the third of five paths
                // fails, the result reports 2.
                deleted++;
            }

            return new RecycleResult(true, deleted, null);
        }
        catch (OperationCanceledException)
        {
            return new RecycleResult(false, deleted, "Der Vorgang wurde abgebrochen.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RecycleResult(false, deleted, ex.Message);
        }
    }
}
