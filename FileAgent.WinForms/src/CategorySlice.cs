/*
 * Holds one category's allocated size and file count as an immutable record.
 */
namespace FileAgent.WinForms;

internal sealed record CategorySlice(string Category, long AllocatedSize, long FileCount);
