namespace FileAgent.Core;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// One folder of a scan tree. Many scan workers add children and files at once while the UI reads
/// the tree, so the lists are guarded by a lock and read as snapshots. AddChild and AddFile also
/// raise the totals of every ancestor, so a live tree shows what has been counted so far;
/// ScanService.FinalizeDirectory and the updaters set the exact totals afterwards. The Add...Cached
/// methods add an entry as it stands and leave the totals to the caller.
/// </summary>
public sealed class DirectoryNode
{
    public long OwnAllocatedSize;
    public long OwnFileCount;
    public int OwnIsApproximate;

    private readonly object _sync = new();
    private readonly List<DirectoryNode> _children = [];
    private readonly List<ScannedFileEntry> _files = [];
    private IReadOnlyList<DirectoryNode>? _childrenView;
    private IReadOnlyList<ScannedFileEntry>? _filesView;
    private bool _filesFrozen;
    private DirectoryNode? _parent;
    private long _allocatedSize;
    private long _fileCount;
    private long _directoryCount;
    private int _isApproximate;
    private long _lastWriteTimeTicks;

    public DirectoryNode(string path, string name, DateTime lastWriteTime)
    {
        Path = path;
        Name = name;
        LastWriteTime = lastWriteTime;
    }

    public string Path { get; }

    public string Name { get; }

    public DateTime LastWriteTime
    {
        get => new(Interlocked.Read(ref _lastWriteTimeTicks));
        set => Interlocked.Exchange(ref _lastWriteTimeTicks, value.Ticks);
    }

    public long AllocatedSize
    {
        get => Interlocked.Read(ref _allocatedSize);
        set => Interlocked.Exchange(ref _allocatedSize, value);
    }

    public long FileCount
    {
        get => Interlocked.Read(ref _fileCount);
        set => Interlocked.Exchange(ref _fileCount, value);
    }

    public long DirectoryCount
    {
        get => Interlocked.Read(ref _directoryCount);
        set => Interlocked.Exchange(ref _directoryCount, value);
    }

    public bool IsApproximate
    {
        get => Volatile.Read(ref _isApproximate) != 0;
        set => Volatile.Write(ref _isApproximate, value ? 1 : 0);
    }

    public IReadOnlyList<DirectoryNode> Children
    {
        get
        {
            lock (_sync)
            {
                return _childrenView ??= _children.ToArray();
            }
        }
    }

    /// <summary>
    /// A snapshot while the scan still adds files; after FreezeFilesRecursively the list itself,
    /// read-only, without a copy.
    /// </summary>
    public IReadOnlyList<ScannedFileEntry> Files
    {
        get
        {
            lock (_sync)
            {
                return _filesView ??= _filesFrozen ? _files.AsReadOnly() : _files.ToArray();
            }
        }
    }

    public void AddChild(DirectoryNode child)
    {
        AddCachedChild(child);
        for (var node = this; node is not null; node = node._parent)
        {
            Interlocked.Increment(ref node._directoryCount);
        }
    }

    public void AddFile(ScannedFileEntry file)
    {
        AddCachedFile(file);
        Interlocked.Add(ref OwnAllocatedSize, file.AllocatedSize);
        Interlocked.Increment(ref OwnFileCount);
        if (file.IsApproximate)
        {
            Volatile.Write(ref OwnIsApproximate, 1);
        }

        for (var node = this; node is not null; node = node._parent)
        {
            Interlocked.Add(ref node._allocatedSize, file.AllocatedSize);
            Interlocked.Increment(ref node._fileCount);
            if (file.IsApproximate)
            {
                Volatile.Write(ref node._isApproximate, 1);
            }
        }
    }

    public void AddCachedChild(DirectoryNode child)
    {
        ArgumentNullException.ThrowIfNull(child);
        lock (_sync)
        {
            child._parent = this;
            _children.Add(child);
            _childrenView = null;
        }
    }

    public void AddCachedFile(ScannedFileEntry file)
    {
        ArgumentNullException.ThrowIfNull(file);
        lock (_sync)
        {
            _files.Add(file);
            _filesView = null;
            _filesFrozen = false;
        }
    }

    /// <summary>
    /// Called once the tree is complete: the file lists drop their spare capacity and are handed
    /// out without copying from then on.
    /// </summary>
    public void FreezeFilesRecursively()
    {
        lock (_sync)
        {
            _files.TrimExcess();
            _filesFrozen = true;
            _filesView = null;
        }

        foreach (var child in Children)
        {
            child.FreezeFilesRecursively();
        }
    }
}
