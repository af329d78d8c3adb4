/*
 * Reports how many items a restore put back, their paths, and any error.
 */
namespace FileAgent.Core;

using System.Collections.Generic;

public sealed record RestoreResult(
    bool Succeeded,
    int RestoredCount,
    IReadOnlyList<string> RestoredPaths,
    string? ErrorMessage = null);
