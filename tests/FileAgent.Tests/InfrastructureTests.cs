/*
 * Runs the real infrastructure classes against temporary folders: the allocated-size provider and
 * scan on real files, the JSON settings store, the gzip scan cache, CSV export, the daily log
 * files and the refusals of the recycle bin. Each test builds its own TestFolder, writes through
 * the class under test and then reads the files back directly, so formats, file names and cleanup
 * are checked as they land on disk. Damaged files are written by hand to check that the loaders
 * fall back to defaults or null instead of throwing.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using FileAgent.Core;
using FileAgent.Infrastructure.Windows;
using Xunit;

namespace FileAgent.Tests;

public sealed class InfrastructureTests
{
    [Fact]
    public async Task RealProviderCountsAHardLinkedFileOnceAndReadsAllocatedSizesFromDisk()
    {
        using var folder = new TestFolder();
        // A 10,000-byte file under a, then a second name for it made as a hard link; link returns
        // 0 on success.
        var original = folder.File("a/original.dat", 10_000);
        Assert.Equal(0, link(original, folder.Path("b.dat")));
        var small = folder.File("small.txt", 10);
        // Only the length is set and nothing is written, so the file is expected to hold no
        // allocated blocks.
        using (var sparse = File.Create(folder.Path("sparse.img")))
        {
            sparse.SetLength(10 * 1024 * 1024);
        }

        var provider = new WindowsAllocatedSizeProvider();
        var smallInfo = provider.GetFileInfo(small);
        var sparseInfo = provider.GetFileInfo(folder.Path("sparse.img"));
        var result = await new ScanService(provider).ScanAsync(new ScanRequest(folder.Root), null, default);

        Assert.False(smallInfo.IsApproximate);
        // Ten bytes still take a whole allocation unit of 4096 bytes.
        Assert.Equal(4096, smallInfo.AllocatedSize);
        Assert.Equal(0, sparseInfo.AllocatedSize);
        // Both names report two links and the same file identity.
        Assert.Equal(2, provider.GetFileInfo(original).LinkCount);
        Assert.Equal(provider.GetFileInfo(original).FileIdentity, provider.GetFileInfo(folder.Path("b.dat")).FileIdentity);
        // 10,000 bytes round up to three 4096-byte units, 12,288, counted once for both names,
        // plus 4096 for small.txt and 0 for the sparse file.
        Assert.Equal(12_288 + 4096, result.Root.AllocatedSize);
        // The file count still has four names: both links, small.txt and sparse.img.
        Assert.Equal(4, result.Root.FileCount);
        // Only one of the two linked names appears among the largest files.
        Assert.Single(result.LargestFiles, file => file.Name is "original.dat" or "b.dat");
        // A missing file throws rather than giving an empty info.
        Assert.Throws<FileNotFoundException>(() => provider.GetFileInfo(folder.Path("missing.txt")));
    }

    [Fact]
    public async Task SettingsRoundTripAndDamagedOrMissingFileGivesDefaults()
    {
        using var folder = new TestFolder();
        var store = new JsonSettingsStore(folder.Root);
        // With no settings file yet, loading gives defaults instead of failing.
        Assert.Null((await store.LoadAsync()).AcceptedTermsAt);

        var settings = new AppSettings { LastScanPath = "/daten", AcceptedTermsVersion = UsageTerms.Version, AcceptedTermsAt = DateTimeOffset.Now, SidebarCollapsed = true, WindowX = 12 };
        // A real scan of the test folder fills the recent-scans list for the round trip.
        settings.RememberScan(await TestFolder.ScanAsync(folder.Root));
        await store.SaveAsync(settings);
        var loaded = await store.LoadAsync();

        Assert.Equal(settings.AcceptedTermsAt, loaded.AcceptedTermsAt);
        Assert.Equal((UsageTerms.Version, "/daten", true, 12), (loaded.AcceptedTermsVersion, loaded.LastScanPath, loaded.SidebarCollapsed, loaded.WindowX));
        Assert.Equal(settings.RecentScans, loaded.RecentScans);
        // Saving leaves exactly one file behind, so no temporary or backup copy stays next to it.
        Assert.Equal(["settings.json"], Directory.GetFiles(folder.Root).Select(Path.GetFileName));

        // Truncated JSON loads as defaults rather than throwing.
        File.WriteAllText(folder.Path("settings.json"), "{ \"LastScanPath\": ");
        Assert.Null((await store.LoadAsync()).LastScanPath);
    }

    [Fact]
    public async Task CacheRoundTripsTheWholeResultAndDamagedCacheLoadsAsNull()
    {
        using var folder = TestFolder.CreateSampleTree();
        var scanned = await TestFolder.ScanAsync(folder.Root);
        // The issue list has one entry while the total says three, so the cache must keep the
        // total as its own number.
        scanned = scanned with { Issues = [new ScanIssue(folder.Path("sub"), "gesperrt", ScanIssueKind.AccessDenied)], TotalIssueCount = 3 };
        // An unreadable time is DateTime.MinValue, which the views show as "–".
        scanned.Root.Children[0].LastWriteTime = DateTime.MinValue;
        // The cache gets its own folder, apart from the scanned tree.
        using var cacheFolder = new TestFolder();
        var store = new JsonScanCacheStore(cacheFolder.Root);
        // Without a cache file, loading gives null.
        Assert.Null(await store.LoadAsync());

        await store.SaveAsync(scanned);
        var entry = await store.LoadAsync();

        Assert.NotNull(entry);
        // SavedAt is set at the time of saving, not taken from the scan times.
        Assert.True(DateTimeOffset.Now - entry.SavedAt < TimeSpan.FromMinutes(1));
        var loaded = entry.Result;
        // Describe flattens the whole tree into one string, so any field lost in the round trip
        // shows as a string difference.
        Assert.Equal(Describe(scanned.Root), Describe(loaded.Root));
        Assert.Equal(scanned.FileTypes, loaded.FileTypes);
        Assert.Equal(scanned.LargestFiles, loaded.LargestFiles);
        Assert.Equal(scanned.Issues, loaded.Issues);
        Assert.Equal((scanned.RootPath, scanned.TotalIssueCount, scanned.StartedAt, scanned.CompletedAt), (loaded.RootPath, loaded.TotalIssueCount, loaded.StartedAt, loaded.CompletedAt));

        // Bytes that are not gzip data load as null.
        File.WriteAllBytes(cacheFolder.Path("last-scan.json.gz"), [1, 2, 3]);
        Assert.Null(await store.LoadAsync());
        // Valid gzip holding valid JSON, but with a single node that names parent 5 while no other
        // node exists; 24 is the full byte length of that text. This also loads as null.
        using (var gzip = new GZipStream(File.Create(cacheFolder.Path("last-scan.json.gz")), CompressionMode.Compress))
        {
            gzip.Write([.. "{\"Nodes\":[{\"Parent\":5}]}"u8], 0, 24);
        }

        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task CsvExportWritesOneGermanTablePerKind()
    {
        using var folder = TestFolder.CreateSampleTree();
        var result = await TestFolder.ScanAsync(folder.Root);
        var export = new CsvExportService();
        var target = folder.Path("export.csv");

        // The three exports overwrite the same target in turn, so each table is read back before
        // the next export; the raw bytes are taken from the hierarchy file.
        await export.ExportAsync(result, CsvExportKind.Hierarchy, target);
        var hierarchy = File.ReadAllLines(target);
        var bytes = File.ReadAllBytes(target);
        await export.ExportAsync(result, CsvExportKind.FileTypes, target);
        var fileTypes = File.ReadAllLines(target);
        await export.ExportAsync(result, CsvExportKind.LargestFiles, target);
        var largestFiles = File.ReadAllLines(target);

        // The file starts with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes.Take(3));
        Assert.Equal("Pfad;Name;Ebene;Belegt (Bytes);Belegt;Anteil;Dateien;Ordner;Geändert;Geschätzt", hierarchy[0]);
        // Rows are depth-first: each folder is followed by its subfolders before its next sibling.
        Assert.Equal([folder.Root, folder.Path("sub"), folder.Path("sub", "deep"), folder.Path("emptyfolder")], hierarchy.Skip(1).Select(line => line.Split(';')[0]));
        // sub is on level 1 and holds 40,960 of the tree's 45,056 bytes, 90.9 %, with three files
        // and one subfolder.
        Assert.StartsWith(folder.Path("sub") + ";sub;1;40960;40,0 KB;90,9 %;3;1;", hierarchy[2]);
        // The two .jpg files take 28,672 bytes, 63.6 % of 45,056; 14,336 is their mean, and nein
        // marks the row as not estimated.
        Assert.Equal(".jpg;Bilder;2;28672;28,0 KB;63,6 %;14336;nein", fileTypes[1]);
        // A header plus four extension rows; the largest-files table below has a header plus five
        // rows.
        Assert.Equal(5, fileTypes.Length);
        Assert.StartsWith("b.jpg;" + folder.Path("sub", "b.jpg") + ";.jpg;20480;20,0 KB;", largestFiles[1]);
        Assert.Equal(6, largestFiles.Length);
    }

    [Fact]
    public void LoggerWritesDatedLinesAndRemovesLogsOlderThanFourteenDays()
    {
        // One log aged fifteen days and one aged thirteen, either side of the fourteen-day limit.
        using var folder = new TestFolder();
        var expired = folder.File("FileAgent-alt.log", 1);
        File.SetLastWriteTime(expired, DateTime.Now.AddDays(-15));
        var recent = folder.File("FileAgent-neu.log", 1);
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-13));

        var logger = new FileAppLogger(folder.Root);
        logger.Info("ScanStarted", "Lokales Ziel");
        logger.Error("ScanFailed", new IOException("Zeile 1\nZeile 2"));

        // Once the logger has written, the older file is gone and the newer one kept.
        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(recent));
        // Each day writes to one file named after the local date.
        var lines = File.ReadAllLines(folder.Path($"FileAgent-{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.Equal(2, lines.Length);
        // A line holds a millisecond timestamp, the level, the event name and the text.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO ScanStarted: Lokales Ziel$", lines[0]);
        // Errors show as FEHLER with the exception type and message, and line breaks become " | ",
        // so every entry stays on one line.
        Assert.Contains("FEHLER ScanFailed: System.IO.IOException: Zeile 1 | Zeile 2", lines[1]);
    }

    [Fact]
    public async Task RecycleBinRefusesTheScanTargetAndADriveRootBeforeMovingAnything()
    {
        using var folder = TestFolder.CreateSampleTree();
        IRecycleBinService recycleBin = new WindowsRecycleBinService();

        // The first batch holds a file and the scan target; refusing the target must stop the
        // whole batch.
        var scanTarget = await recycleBin.MoveToRecycleBinAsync([folder.Path("a.txt"), folder.Root], folder.Root);
        var driveRoot = await recycleBin.MoveToRecycleBinAsync([Path.GetPathRoot(folder.Root)!], folder.Root);

        Assert.Equal((false, 0), (scanTarget.Succeeded, scanTarget.DeletedCount));
        Assert.Contains("Scan-Ziel", scanTarget.ErrorMessage);
        Assert.Contains("Laufwerkswurzeln", driveRoot.ErrorMessage);
        // a.txt is still there, so nothing was moved before the check failed.
        Assert.True(File.Exists(folder.Path("a.txt")));
    }

    /// <summary>
    /// Writes a node's fields, its files and, recursively, its children into one string; the
    /// round-trip format O keeps DateTime.MinValue and every tick exact.
    /// </summary>
    private static string Describe(DirectoryNode node) =>
        $"{node.Path}|{node.Name}|{node.LastWriteTime:O}|{node.AllocatedSize}|{node.FileCount}|{node.DirectoryCount}|{node.IsApproximate}|"
        + string.Join(",", node.Files) + "[" + string.Join(";", node.Children.Select(Describe)) + "]";

    /// <summary>
    /// Calls the C library's link to make a hard link; it returns 0 on success and -1 on failure,
    /// with SetLastError keeping the error code.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existingPath, string newPath);
}
