/*
 * Builds a throw-away folder under the temp directory for one test, fills it with zero-filled
 * files of chosen lengths, and scans it with the Windows allocated-size provider. The random GUID
 * segment keeps tests apart, and Dispose deletes the whole tree.
 */
using System.IO;
using FileAgent.Core;
using FileAgent.Infrastructure.Windows;

namespace FileAgent.Tests;

/// <summary>
/// A throw-away folder tree for one test, removed again on Dispose.
/// </summary>
internal sealed class TestFolder : IDisposable
{
    public TestFolder()
    {
        Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FileAgentTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    /// <summary>
    /// Path hides System.IO.Path inside this class, so the framework type is written out in full.
    /// </summary>
    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string File(string relativePath, int length)
    {
        // Relative paths are written with '/' and split into segments, so Combine inserts the
        // platform separator.
        var path = Path(relativePath.Split('/'));
        // Creates missing parents first, so "sub/deep/c.jpg" also makes sub and sub\deep.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[length]);
        return path;
    }

    public string Folder(string relativePath) => Directory.CreateDirectory(Path(relativePath.Split('/'))).FullName;

    /// <summary>
    /// root: a.txt (10), empty.bin (0), sub/b.jpg (20,000), sub/deep/c.jpg (5,000),
    /// sub/deep/noext (9,000), emptyfolder/. On 4 KiB clusters they take 4,096, 0, 20,480, 8,192
    /// and 12,288 bytes.
    /// </summary>
    public static TestFolder CreateSampleTree()
    {
        var folder = new TestFolder();
        folder.File("a.txt", 10);
        folder.File("empty.bin", 0);
        folder.File("sub/b.jpg", 20_000);
        folder.File("sub/deep/c.jpg", 5_000);
        folder.File("sub/deep/noext", 9_000);
        folder.Folder("emptyfolder");
        return folder;
    }

    public static Task<ScanResult> ScanAsync(string path, ScanPauseController? pauseController = null, CancellationToken cancellationToken = default) =>
        new ScanService(new WindowsAllocatedSizeProvider()).ScanAsync(new ScanRequest(path, pauseController: pauseController), null, cancellationToken);

    public void Dispose()
    {
        try
        {
            // Only IOException is swallowed, so a file still in use leaves the folder behind
            // without failing the test.
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
