/*
 * Holds the app's user settings: window position and size, panel collapse flags, terms acceptance,
 * and a most-recent-first list of scanned roots that RememberScan maintains.
 */
namespace FileAgent.Core;

using System;
using System.Collections.Generic;

public sealed class AppSettings
{
    public const int MaximumRecentScans = 5;

    public string? LastScanPath { get; set; }

    public int WindowX { get; set; } = -1;

    public int WindowY { get; set; } = -1;

    public int WindowWidth { get; set; } = 1440;

    public int WindowHeight { get; set; } = 900;

    public List<RecentScanEntry> RecentScans { get; set; } = [];

    public string? AcceptedTermsVersion { get; set; }

    public DateTimeOffset? AcceptedTermsAt { get; set; }

    public bool IsMaximized { get; set; }

    public bool SidebarCollapsed { get; set; }

    public bool AnalysisDetailsCollapsed { get; set; }

    public void RememberScan(ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The setter accepts null, so the list is recreated before it is edited.
        RecentScans ??= [];
        // Paths are compared ignoring case, so rescanning a root moves its entry to the front
        // instead of adding a duplicate.
        RecentScans.RemoveAll(entry => string.Equals(entry.Path, result.RootPath, StringComparison.OrdinalIgnoreCase));
        RecentScans.Insert(0, new RecentScanEntry(
            result.RootPath,
            result.CompletedAt,
            result.Root.AllocatedSize,
            result.Root.FileCount,
            result.Root.DirectoryCount,
            result.TotalIssueCount,
            result.IsCancelled));

        if (RecentScans.Count > MaximumRecentScans)
        {
            // With six entries after the insert, this removes one item at index 5, the oldest.
            RecentScans.RemoveRange(MaximumRecentScans, RecentScans.Count - MaximumRecentScans);
        }
    }
}
