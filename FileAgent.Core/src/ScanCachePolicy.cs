/*
 * Decides whether a cached scan result may be reused for a requested root. The cached scan must
 * not be cancelled, its root must equal the requested path after normalization, and it must have
 * completed no more than MaximumAge before now.
 */
namespace FileAgent.Core;

public static class ScanCachePolicy
{
    public static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(10);

    public static bool CanUse(
        ScanCacheEntry? entry,
        string expectedRootPath,
        DateTimeOffset now)
    {
        if (
            entry is null
            || entry.Result.IsCancelled
            || string.IsNullOrWhiteSpace(expectedRootPath)
        )
        {
            return false;
        }

        string expectedPath;
        string cachedPath;
        // Malformed paths make Path.GetFullPath throw; those exceptions count as a cache miss
        // instead of escaping.
        try
        {
            expectedPath = NormalizePath(expectedRootPath);
            cachedPath = NormalizePath(entry.Result.RootPath);
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or NotSupportedException
                or PathTooLongException)
        {
            return false;
        }

        if (!string.Equals(
                expectedPath,
                cachedPath,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return false;
        }

        // A negative age, meaning completion after now, is rejected; exactly ten minutes still
        // passes.
        var age = now - entry.Result.CompletedAt;
        return age >= TimeSpan.Zero && age <= MaximumAge;
    }

    /// <summary>
    /// Trims whitespace, resolves relative paths against the current directory and drops one
    /// trailing separator beyond the root, so C:\Data\ and C:\Data compare equal.
    /// </summary>
    private static string NormalizePath(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
}
