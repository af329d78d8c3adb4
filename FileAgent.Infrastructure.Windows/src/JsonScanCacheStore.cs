using System.IO.Compression;
using System.Text.Json;
using FileAgent.Core;

namespace FileAgent.Infrastructure.Windows;

/// <summary>
/// Keeps the last completed scan as gzip-compressed JSON in last-scan.json.gz under
/// %LocalAppData%\FileAgent (UsageTerms section 6). The tree is stored as a flat list of folders
/// in pre-order, each naming its parent's index, so deep trees need no nesting. A missing or
/// damaged cache loads as null.
/// </summary>
public sealed class JsonScanCacheStore : IScanCacheStore
{
    private readonly string _path;

    public JsonScanCacheStore(string? directory = null)
    {
        _path = Path.Combine(directory ?? AppDataFiles.DefaultDirectory, "last-scan.json.gz");
    }

    public async Task<ScanCacheEntry?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            using var gzip = new GZipStream(file, CompressionMode.Decompress);
            var document = await JsonSerializer.DeserializeAsync<CacheDocument>(gzip, cancellationToken: cancellationToken).ConfigureAwait(false);
            return document is null ? null : new ScanCacheEntry(document.ToResult(), document.SavedAt);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    public Task SaveAsync(ScanResult result, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        var document = CacheDocument.From(result, DateTimeOffset.Now);
        return AppDataFiles.WriteAtomicallyAsync(_path, async stream =>
        {
            using var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true);
            await JsonSerializer.SerializeAsync(gzip, document, cancellationToken: cancellationToken).ConfigureAwait(false);
        });
    }

    private sealed class CacheDocument
    {
        public DateTimeOffset SavedAt { get; set; }
        public string RootPath { get; set; } = string.Empty;
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset CompletedAt { get; set; }
        public bool IsCancelled { get; set; }
        public long TotalIssueCount { get; set; }
        public List<CacheNode> Nodes { get; set; } = [];
        public List<FileTypeSummary> FileTypes { get; set; } = [];
        public List<LargestFileEntry> LargestFiles { get; set; } = [];
        public List<ScanIssue> Issues { get; set; } = [];

        public static CacheDocument From(ScanResult result, DateTimeOffset savedAt)
        {
            var document = new CacheDocument
            {
                SavedAt = savedAt,
                RootPath = result.RootPath,
                StartedAt = result.StartedAt,
                CompletedAt = result.CompletedAt,
                IsCancelled = result.IsCancelled,
                TotalIssueCount = result.TotalIssueCount,
                FileTypes = [.. result.FileTypes],
                LargestFiles = [.. result.LargestFiles],
                Issues = [.. result.Issues]
            };
            var pending = new Stack<(DirectoryNode Node, int Parent)>();
            pending.Push((result.Root, -1));
            while (pending.Count > 0)
            {
                var (node, parent) = pending.Pop();
                var index = document.Nodes.Count;
                document.Nodes.Add(new CacheNode
                {
                    Parent = parent,
                    Path = node.Path,
                    Name = node.Name,
                    LastWriteTime = node.LastWriteTime,
                    AllocatedSize = node.AllocatedSize,
                    FileCount = node.FileCount,
                    DirectoryCount = node.DirectoryCount,
                    IsApproximate = node.IsApproximate,
                    Files = node.Files.Select(file => new CacheFile(file.Name, file.AllocatedSize, file.LastWriteTime, file.IsApproximate)).ToList()
                });
                // Pushed in reverse so the children come back in their original order.
                foreach (var child in node.Children.Reverse())
                {
                    pending.Push((child, index));
                }
            }

            return document;
        }

        public ScanResult ToResult()
        {
            var nodes = new List<DirectoryNode>(Nodes.Count);
            foreach (var entry in Nodes)
            {
                var node = new DirectoryNode(entry.Path, entry.Name, entry.LastWriteTime)
                {
                    AllocatedSize = entry.AllocatedSize,
                    FileCount = entry.FileCount,
                    DirectoryCount = entry.DirectoryCount,
                    IsApproximate = entry.IsApproximate
                };
                foreach (var file in entry.Files)
                {
                    node.AddCachedFile(new ScannedFileEntry(file.Name, file.AllocatedSize, file.LastWriteTime, file.IsApproximate));
                }

                // Only the first entry may be the root; every other one names an earlier parent.
                if (nodes.Count == 0 ? entry.Parent != -1 : entry.Parent < 0 || entry.Parent >= nodes.Count)
                {
                    throw new InvalidDataException("Der Scan-Cache ist beschädigt.");
                }

                if (entry.Parent >= 0)
                {
                    nodes[entry.Parent].AddCachedChild(node);
                }

                nodes.Add(node);
            }

            var root = nodes.Count > 0 ? nodes[0] : throw new InvalidDataException("Der Scan-Cache enthält keinen Ordner.");
            root.FreezeFilesRecursively();
            return new ScanResult(RootPath, root, FileTypes, LargestFiles, Issues, TotalIssueCount, IsCancelled, StartedAt, CompletedAt);
        }
    }

    private sealed class CacheNode
    {
        public int Parent { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTime LastWriteTime { get; set; }
        public long AllocatedSize { get; set; }
        public long FileCount { get; set; }
        public long DirectoryCount { get; set; }
        public bool IsApproximate { get; set; }
        public List<CacheFile> Files { get; set; } = [];
    }

    private sealed record CacheFile(string Name, long AllocatedSize, DateTime LastWriteTime, bool IsApproximate);
}
