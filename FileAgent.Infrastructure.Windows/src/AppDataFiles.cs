namespace FileAgent.Infrastructure.Windows;

/// <summary>
/// The folder UsageTerms names for settings, cache and logs (%LocalAppData%\FileAgent), and the
/// write that replaces a file only once the new content is complete.
/// </summary>
internal static class AppDataFiles
{
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileAgent");

    /// <summary>
    /// Writes to a temporary file beside the target and swaps it in afterwards, so a failed write
    /// leaves the old file whole.
    /// </summary>
    public static async Task WriteAtomicallyAsync(string path, Func<Stream, Task> write)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await write(stream).ConfigureAwait(false);
            }

            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
