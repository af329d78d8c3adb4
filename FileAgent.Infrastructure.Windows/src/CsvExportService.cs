/*
 * Turns a ScanResult into one of three CSV tables on a thread-pool task, picking the table by kind
 * and writing straight to the destination file. Each row passes through WriteRow, which joins the
 * fields after Escape quotes those that need it; Number keeps byte counts free of group
 * separators, while Share and Date format with the de-AT culture.
 */
using System.Globalization;
using System.Text;
using FileAgent.Core;

namespace FileAgent.Infrastructure.Windows;

/// <summary>
/// Writes one table per CsvExportKind in the German conventions the program shows: semicolons
/// between fields, decimal commas, dates as day.month.year, UTF-8 with a byte order mark so that
/// spreadsheet programs read the umlauts. Each table holds the columns of its page, with the size
/// once in bytes and once as shown.
/// </summary>
public sealed class CsvExportService : ICsvExportService
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-AT");

    public Task ExportAsync(ScanResult result, CsvExportKind kind, string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // The token cancels the task before it starts; once running, only the hierarchy table
        // checks it, so the file-type and largest-file tables are written to the end.
        return Task.Run(() =>
        {
            // An existing file is truncated before any row; disposing the writer flushes what was
            // written, also when an exception leaves the task.
            using var writer = new StreamWriter(destinationPath, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            switch (kind)
            {
                case CsvExportKind.Hierarchy:
                    WriteHierarchy(writer, result, cancellationToken);
                    break;
                case CsvExportKind.FileTypes:
                    WriteFileTypes(writer, result);
                    break;
                case CsvExportKind.LargestFiles:
                    WriteLargestFiles(writer, result);
                    break;
                default:
                    // An unknown kind throws after the destination file has already been created
                    // or emptied.
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unbekannte Exportart.");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Every folder in tree order, larger subfolders first, with its depth below the scan target.
    /// </summary>
    private static void WriteHierarchy(TextWriter writer, ScanResult result, CancellationToken cancellationToken)
    {
        WriteRow(writer, "Pfad", "Name", "Ebene", "Belegt (Bytes)", "Belegt", "Anteil", "Dateien", "Ordner", "Geändert", "Geschätzt");
        // Shares are measured against the root's size, so the root row reads '100,0 %' unless the
        // root is empty.
        var total = result.Root.AllocatedSize;
        // The stack writes each folder before its subtree, and each subtree whole before its next
        // sibling.
        var pending = new Stack<(DirectoryNode Node, int Depth)>();
        pending.Push((result.Root, 0));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (node, depth) = pending.Pop();
            WriteRow(
                writer,
                node.Path,
                node.Name,
                Number(depth),
                Number(node.AllocatedSize),
                SizeFormatter.Format(node.AllocatedSize, node.IsApproximate),
                Share(node.AllocatedSize, total),
                Number(node.FileCount),
                Number(node.DirectoryCount),
                Date(node.LastWriteTime),
                YesNo(node.IsApproximate));
            // Children are pushed smallest first so the largest pops first; equal sizes are pushed
            // by name descending and so come out A to Z. Example: sizes 5, 9 and 2 are pushed as
            // 2, 5, 9 and written as 9, 5, 2.
            foreach (var child in node.Children.OrderBy(child => child.AllocatedSize).ThenByDescending(child => child.Name, StringComparer.OrdinalIgnoreCase))
            {
                pending.Push((child, depth + 1));
            }
        }
    }

    private static void WriteFileTypes(TextWriter writer, ScanResult result)
    {
        WriteRow(writer, "Erweiterung", "Kategorie", "Dateien", "Belegt (Bytes)", "Belegt", "Anteil", "Ø Dateigröße (Bytes)", "Geschätzt");
        // The base is the sum of the listed types, not the root size, so the shares together come
        // to about 100 %.
        var total = result.FileTypes.Sum(type => type.AllocatedSize);
        foreach (var type in result.FileTypes)
        {
            // The average uses integer division and rounds down, so 10 bytes over 3 files gives 3;
            // a type with no files shows 0.
            WriteRow(
                writer,
                type.Extension,
                type.Category,
                Number(type.FileCount),
                Number(type.AllocatedSize),
                SizeFormatter.Format(type.AllocatedSize, type.IsApproximate),
                Share(type.AllocatedSize, total),
                Number(type.FileCount == 0 ? 0 : type.AllocatedSize / type.FileCount),
                YesNo(type.IsApproximate));
        }
    }

    private static void WriteLargestFiles(TextWriter writer, ScanResult result)
    {
        WriteRow(writer, "Datei", "Pfad", "Typ", "Belegt (Bytes)", "Belegt", "Letzte Änderung", "Geschätzt");
        // Rows keep the order of result.LargestFiles; nothing is sorted or cut here.
        foreach (var file in result.LargestFiles)
        {
            WriteRow(
                writer,
                file.Name,
                file.Path,
                file.Extension,
                Number(file.AllocatedSize),
                SizeFormatter.Format(file.AllocatedSize, file.IsApproximate),
                Date(file.LastWriteTime),
                YesNo(file.IsApproximate));
        }
    }

    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: part 1 of total 3 gives 33.33…, written '33,3 %'; a zero total gives '0,0 %'.
    /// </summary>
    private static string Share(long part, long total) =>
        (total > 0 ? part / (double)total * 100 : 0).ToString("0.0", German) + " %";

    /// <summary>
    /// DateTime.MinValue becomes an empty cell instead of '01.01.0001 00:00'; other values are
    /// written as stored.
    /// </summary>
    private static string Date(DateTime value) =>
        value == DateTime.MinValue ? string.Empty : value.ToString("dd.MM.yyyy HH:mm", German);

    private static string YesNo(bool value) => value ? "ja" : "nein";

    private static void WriteRow(TextWriter writer, params string[] fields)
    {
        writer.WriteLine(string.Join(";", fields.Select(Escape)));
    }

    /// <summary>
    /// Quotes a field that holds a separator, a quote or a line break, doubling inner quotes.
    /// </summary>
    private static string Escape(string value) =>
        value.IndexOfAny([';', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
