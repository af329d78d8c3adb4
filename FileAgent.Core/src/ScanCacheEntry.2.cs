namespace FileAgent.Core;

/// <summary>
/// Stores one scan result on disk so the UI can quickly show the last completed scan.
/// </summary>
public sealed record ScanCacheEntry(ScanResult Result, DateTimeOffset SavedAt);
