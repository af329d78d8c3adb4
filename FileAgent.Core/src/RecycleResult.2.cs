namespace FileAgent.Core;

/// <summary>
/// Stores the outcome of a destructive filesystem operation that should be visible to the UI.
/// </summary>
public sealed record RecycleResult(bool Succeeded, int DeletedCount, string? ErrorMessage = null);
