/*
 * Declares the service contracts the core works through, with no implementation here. They cover
 * per-file size lookup, scanning with progress and cancellation, caching of scan results, CSV
 * export, moving items to the recycle bin and restoring them, settings persistence, administrator
 * restart and logging. Two enums choose the export layout and classify scan problems.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FileAgent.Core;

public interface IAllocatedSizeProvider
{
    AllocatedFileInfo GetFileInfo(string path);
}

public interface IScanService
{
    Task<ScanResult> ScanAsync(ScanRequest request, IProgress<ScanProgress> progress, CancellationToken cancellationToken);
}

public interface IScanCacheStore
{
    Task<ScanCacheEntry?> LoadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Save takes a whole ScanResult, but Load returns a ScanCacheEntry that may be null.
    /// </summary>
    Task SaveAsync(ScanResult result, CancellationToken cancellationToken = default);
}

public interface ICsvExportService
{
    Task ExportAsync(ScanResult result, CsvExportKind kind, string destinationPath, CancellationToken cancellationToken = default);
}

public interface IRecycleBinService
{
    /// <summary>
    /// The scan root is passed alongside the paths, so an implementation can check each path
    /// against the scan target.
    /// </summary>
    Task<RecycleResult> MoveToRecycleBinAsync(IReadOnlyList<string> paths, string scanRoot, CancellationToken cancellationToken = default);
    /// <summary>
    /// Restoring needs the RecycleUndoToken rather than the original paths.
    /// </summary>
    Task<RestoreResult> RestoreFromRecycleBinAsync(RecycleUndoToken undoToken, CancellationToken cancellationToken = default);
}

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}

public interface IPrivilegeService
{
    bool IsAdministrator { get; }
    /// <summary>
    /// Returns a bool rather than throwing, so callers branch on the result.
    /// </summary>
    bool RestartAsAdministrator(string scanPath);
}

public interface IAppLogger
{
    void Info(string eventName, string message);
    void Error(string eventName, Exception exception);
}

/// <summary>
/// Each value selects which part of a ScanResult ExportAsync writes.
/// </summary>
public enum CsvExportKind
{
    Hierarchy,
    FileTypes,
    LargestFiles
}

public enum ScanIssueKind
{
    AccessDenied,
    NotFound,
    IoError,
    ReparsePointSkipped,
    SizeEstimated,
    Unknown
}
