using System.IO;
using FileAgent.Core;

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

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string File(string relativePath, int length)
    {
        var path = Path(relativePath.Split('/'));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[length]);
        return path;
    }

    public string Folder(string relativePath) => Directory.CreateDirectory(Path(relativePath.Split('/'))).FullName;

    /// <summary>
    /// root: a.txt (10), empty.bin (0), sub/b.jpg (300), sub/deep/c.jpg (50), sub/deep/noext (7),
    /// emptyfolder/.
    /// </summary>
    public static TestFolder CreateSampleTree()
    {
        var folder = new TestFolder();
        folder.File("a.txt", 10);
        folder.File("empty.bin", 0);
        folder.File("sub/b.jpg", 300);
        folder.File("sub/deep/c.jpg", 50);
        folder.File("sub/deep/noext", 7);
        folder.Folder("emptyfolder");
        return folder;
    }

    public static Task<ScanResult> ScanAsync(string path, ScanPauseController? pauseController = null, CancellationToken cancellationToken = default) =>
        new ScanService(new FileLengthProvider()).ScanAsync(new ScanRequest(path, pauseController: pauseController), null, cancellationToken);

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Counts a file's length as its allocated size.
    /// </summary>
    private sealed class FileLengthProvider : IAllocatedSizeProvider
    {
        public AllocatedFileInfo GetFileInfo(string path) => new(new FileInfo(path).Length);
    }
}
