/*
 * Describes a recycle operation's outcome: success, count removed, optional error, and an undo
 * token pairing each original path with its recycle location.
 */
namespace FileAgent.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record RecycleUndoItem(
    string OriginalPath,
    string RecyclePath);

public sealed record RecycleUndoToken(
    IReadOnlyList<RecycleUndoItem> Items,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Builds a new array on every read.
    /// </summary>
    public IReadOnlyList<string> OriginalPaths => Items.Select(item => item.OriginalPath).ToArray();
}

public sealed record RecycleResult(
    bool Succeeded,
    int DeletedCount,
    string? ErrorMessage = null,
    RecycleUndoToken? UndoToken = null);
