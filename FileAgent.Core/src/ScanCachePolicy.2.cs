/*
 * Decides whether a cached scan result may be reused for a requested root path at a given moment.
 */
namespace FileAgent.Core;

public static class ScanCachePolicy
{
    public static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(10);

    public static bool CanUse(ScanCacheEntry entry, string expectedRootPath, DateTimeOffset now)
    {
        if (entry is null || entry.Result.IsCancelled || string.IsNullOrWhiteSpace(expectedRootPath))
        {
            return false;
        }

        string expected;
        string actual;
        try
        {
            expected = NormalizePath(expectedRootPath);
            actual = NormalizePath(entry.Result.RootPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // Both paths are trimmed, made absolute and stripped of a trailing separator, so C:\Data
        // and c:\data\ match here.
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A negative age, meaning completion after now, is rejected. A scan finished exactly 10
        // minutes ago still passes, and one tick later it does not.
        var age = now - entry.Result.CompletedAt;
        return age >= TimeSpan.Zero && age <= MaximumAge;
    }

    private static string NormalizePath(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
    }
}
