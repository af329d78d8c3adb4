/*
 * Checks the core rules that need no scan: when a cached scan may be reused, how the list of
 * recent scans is kept, how sizes are formatted, how file extensions map to categories and which
 * paths may be deleted. Results are built by hand with the Result helper around the fixed instant
 * Now, so every time comparison is exact.
 */
using System.IO;
using FileAgent.Core;
using Xunit;

namespace FileAgent.Tests;

public sealed class CoreRuleTests
{
    /// <summary>
    /// A fixed instant, so the cache window is tested to the second rather than against the clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a minimal result: a root node that carries only the given allocated size, three empty
    /// lists, an issue count of zero and completedAt for both time arguments.
    /// </summary>
    private static ScanResult Result(string rootPath, DateTimeOffset completedAt, bool cancelled = false, long size = 0) =>
        new(rootPath, new DirectoryNode(rootPath, "x", DateTime.MinValue) { AllocatedSize = size }, [], [], [], 0, cancelled, completedAt, completedAt);

    [Fact]
    public void CacheIsUsedOnlyForTheSameCompleteTargetWithinTenMinutes()
    {
        var root = Path.Combine(Path.GetTempPath(), "Daten");
        // The result completed ten minutes before Now and was saved at Now, so at Now its age is
        // exactly ten minutes.
        var fresh = new ScanCacheEntry(Result(root, Now.AddMinutes(-10)), Now);

        // Accepted at exactly ten minutes, with the target in upper case and with a trailing
        // separator.
        Assert.True(ScanCachePolicy.CanUse(fresh, root.ToUpperInvariant() + Path.DirectorySeparatorChar, Now));
        // One second later it is refused although SavedAt is only one second old, so the age
        // counts from the result's completion, not from the save.
        Assert.False(ScanCachePolicy.CanUse(fresh, root, Now.AddSeconds(1)));
        // A current time before the completion, a negative age, is refused as well.
        Assert.False(ScanCachePolicy.CanUse(fresh, root, Now.AddMinutes(-11)));
        // A cancelled scan is refused even at age zero.
        Assert.False(ScanCachePolicy.CanUse(new ScanCacheEntry(Result(root, Now, cancelled: true), Now), root, Now));
        // A different folder whose path merely starts with the cached path does not match.
        Assert.False(ScanCachePolicy.CanUse(fresh, root + "2", Now));
        // A blank target and a missing entry are both refused rather than throwing.
        Assert.False(ScanCachePolicy.CanUse(fresh, " ", Now));
        Assert.False(ScanCachePolicy.CanUse(null, root, Now));
    }

    [Fact]
    public void RememberScanKeepsFiveNewestAndReplacesARescanOfTheSamePath()
    {
        // RecentScans starts as null, so RememberScan must create the list itself.
        var settings = new AppSettings { RecentScans = null! };
        // Six scans one minute apart: the first drops out when the sixth arrives, leaving 6, 5, 4,
        // 3, 2, newest first.
        for (var index = 1; index <= 6; index++)
        {
            settings.RememberScan(Result("/daten/" + index, Now.AddMinutes(index)));
        }

        // A rescan of /daten/4 in other letter case replaces that entry instead of adding one,
        // moves it to the front and keeps the new spelling and size.
        settings.RememberScan(Result("/DATEN/4", Now.AddHours(1), size: 42));

        Assert.Equal(["/DATEN/4", "/daten/6", "/daten/5", "/daten/3", "/daten/2"], settings.RecentScans.Select(entry => entry.Path));
        Assert.Equal(42, settings.RecentScans[0].AllocatedSize);
    }

    /// <summary>
    /// A negative count shows as 0 B; 1023 stays in bytes; 1536 is 1.5 × 1024, so 1,50 KB with a
    /// comma; 15360 is 15 × 1024, with one decimal and a tilde when approximate; 157286400 is 150 ×
    /// 1024², shown without decimals.
    /// </summary>
    [Theory]
    [InlineData(-5, false, "0 B")]
    [InlineData(1023, false, "1023 B")]
    [InlineData(1536, false, "1,50 KB")]
    [InlineData(15360, true, "~15,0 KB")]
    [InlineData(157286400, false, "150 MB")]
    public void SizeFormatterUsesBinaryUnitsAndGermanDecimals(long bytes, bool approximate, string expected)
    {
        Assert.Equal(expected, SizeFormatter.Format(bytes, approximate));
    }

    [Fact]
    public void ClassifierNormalizesExtensionsAndGivesEveryFileOneCategory()
    {
        // The extension is taken from a file name and lowercased; a name without a dot, or ending
        // in one, has none, while .gitignore keeps the whole name as its extension.
        Assert.Equal(".jpg", FileTypeClassifier.NormalizeExtension("Foto.JPG"));
        Assert.Equal(FileTypeClassifier.NoExtension, FileTypeClassifier.NormalizeExtension("README"));
        Assert.Equal(FileTypeClassifier.NoExtension, FileTypeClassifier.NormalizeExtension("name."));
        Assert.Equal(".gitignore", FileTypeClassifier.NormalizeExtension(".gitignore"));
        // Categories are looked up regardless of letter case, and files with no or an unknown
        // extension fall to Other.
        Assert.Equal(FileTypeClassifier.Images, FileTypeClassifier.GetCategory(".JPG"));
        Assert.Equal(FileTypeClassifier.Videos, FileTypeClassifier.GetCategory(".mkv"));
        Assert.Equal(FileTypeClassifier.Other, FileTypeClassifier.GetCategory(FileTypeClassifier.NoExtension));
        Assert.Equal(FileTypeClassifier.Other, FileTypeClassifier.GetCategory(".unbekannt"));
    }

    [Fact]
    public void DeletionPolicyRefusesNetworkPathsDriveRootsAndTheScanTarget()
    {
        using var folder = TestFolder.CreateSampleTree();

        // Validate returns null for an allowed path and otherwise a German message; a file and a
        // folder inside the scan target pass.
        Assert.Null(DeletionPolicy.Validate(folder.Path("sub", "b.jpg"), folder.Root));
        Assert.Null(DeletionPolicy.Validate(folder.Path("sub"), folder.Root));
        // Network paths are refused whether written with backslashes or with forward slashes.
        Assert.Contains("Netzwerkpfade", DeletionPolicy.Validate(@"\\server\freigabe\datei.txt", folder.Root));
        Assert.Contains("Netzwerkpfade", DeletionPolicy.Validate("//server/freigabe/datei.txt", folder.Root));
        // The root of the drive that holds the test folder is refused.
        Assert.Contains("Laufwerkswurzeln", DeletionPolicy.Validate(Path.GetPathRoot(folder.Root)!, folder.Root));
        // The scan target itself is refused, also when written with a trailing separator.
        Assert.Contains("Scan-Ziel", DeletionPolicy.Validate(folder.Root + Path.DirectorySeparatorChar, folder.Root));
        // A blank path gets a message, whatever its wording.
        Assert.NotNull(DeletionPolicy.Validate(" ", folder.Root));
    }
}
