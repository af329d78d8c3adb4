/*
 * Pairs a scan result with the time it was saved.
 */
namespace FileAgent.Core;

using System;

public sealed record ScanCacheEntry(ScanResult Result, DateTimeOffset SavedAt);
