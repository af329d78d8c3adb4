/*
 * Checks a path in a fixed order and returns at the first rule it breaks: empty input, a path
 * Path.GetFullPath cannot resolve, a network location, a drive root, then the scan target itself.
 * The later checks compare the resolved path with trailing separators trimmed, so relative input
 * and a form such as 'D:\data\' meet the same tests as 'D:\data'.
 */
namespace FileAgent.Core;

using System;
using System.IO;

/// <summary>
/// The rule of UsageTerms section 8: network paths, drive roots and the current scan target are
/// never moved to the recycle bin. Validate returns the German reason, or null when the path may go.
/// </summary>
public static class DeletionPolicy
{
    public static string? Validate(string path, string scanRoot)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Es wurde kein Pfad angegeben.";
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "Der Pfad ist ungültig.";
        }

        if (IsNetworkPath(path) || IsNetworkPath(fullPath))
        {
            return "Netzwerkpfade können nicht in den Papierkorb verschoben werden.";
        }

        var root = Path.GetPathRoot(fullPath);
        // Both sides are trimmed, so 'D:\' and its root 'D:\' both compare as 'D:' and match; a
        // path with no root at all is refused the same way.
        if (string.IsNullOrEmpty(root) || Trim(fullPath).Equals(Trim(root), StringComparison.OrdinalIgnoreCase))
        {
            return "Laufwerkswurzeln können nicht in den Papierkorb verschoben werden.";
        }

        if (!string.IsNullOrWhiteSpace(scanRoot))
        {
            try
            {
                // Only the target itself is refused; folders and files inside it pass this check.
                if (Trim(fullPath).Equals(Trim(Path.GetFullPath(scanRoot)), StringComparison.OrdinalIgnoreCase))
                {
                    return "Das aktuelle Scan-Ziel kann nicht in den Papierkorb verschoben werden.";
                }
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return "Das Scan-Ziel ist ungültig.";
            }
        }

        return null;
    }

    private static bool IsNetworkPath(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        // A mapped network drive looks local by its letter.
        try
        {
            var root = Path.GetPathRoot(path);
            // A DriveInfo query that throws counts as not a network path, so the root and scan
            // target checks still run.
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// A one-character path such as '/' is kept whole so it never trims to an empty string; longer
    /// paths lose every trailing separator of either kind.
    /// </summary>
    private static string Trim(string path) =>
        path.Length > 1 ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : path;
}
