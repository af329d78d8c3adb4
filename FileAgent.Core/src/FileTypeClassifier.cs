/*
 * Turns a file name into a lower-case extension key, then that key into a category through one
 * table built once from space-separated lists. ScannedFileEntry calls NormalizeExtension for each
 * file, and its result is what GetCategory later looks up; any key missing from the table,
 * NoExtension included, falls to Other.
 */
namespace FileAgent.Core;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Groups file extensions into the German categories the UI colours (Theme.CategoryColor).
/// Extensions are kept lower-case with their dot; a file without one gets NoExtension.
/// </summary>
public static class FileTypeClassifier
{
    public const string NoExtension = "(ohne Erweiterung)";

    public const string Images = "Bilder";
    public const string Videos = "Videos";
    public const string Audio = "Audio";
    public const string Documents = "Dokumente";
    public const string Archives = "Archive";
    public const string Programs = "Programme";
    public const string Code = "Code";
    public const string System = "System";
    public const string Other = "Sonstige";

    /// <summary>
    /// Build writes by key, so an extension listed in two groups would take the later group's
    /// category.
    /// </summary>
    private static readonly Dictionary<string, string> Categories = Build(
        (Images, ".jpg .jpeg .png .gif .bmp .tif .tiff .webp .heic .heif .raw .cr2 .nef .arw .dng .psd .svg .ico .avif"),
        (Videos, ".mp4 .mkv .avi .mov .wmv .flv .webm .m4v .mpg .mpeg .m2ts .mts .3gp .vob"),
        (Audio, ".mp3 .wav .flac .aac .ogg .wma .m4a .opus .aiff .mid .midi"),
        (Documents, ".pdf .doc .docx .xls .xlsx .ppt .pptx .odt .ods .odp .rtf .txt .md .csv .epub .one .msg .eml"),
        (Archives, ".zip .rar .7z .tar .gz .tgz .bz2 .xz .zst .cab .iso .img .vhd .vhdx .wim"),
        (Programs, ".exe .msi .msix .appx .dll .com .bat .cmd .ps1 .jar .apk"),
        (Code, ".cs .c .cpp .h .hpp .java .js .ts .py .go .rs .rb .php .html .htm .css .json .xml .yml .yaml .sql .sh .csproj .sln"),
        (System, ".sys .ini .cfg .log .tmp .bak .dat .db .pdb .lnk .cat .mui .etl .evtx .pf .drv"));

    public static string NormalizeExtension(string fileName)
    {
        // A null name is treated as empty and yields NoExtension; only the last dot counts, so
        // 'Photo.JPG' gives '.jpg' and 'backup.tar.gz' gives '.gz'.
        var extension = Path.GetExtension(fileName ?? string.Empty);
        // "name." and "name" both have no extension worth grouping.
        return extension.Length <= 1 ? NoExtension : extension.ToLowerInvariant();
    }

    public static string GetCategory(string extension)
    {
        // The table ignores case, so '.JPG' passed without normalizing still finds Images.
        return extension is not null && Categories.TryGetValue(extension, out var category) ? category : Other;
    }

    private static Dictionary<string, string> Build(params (string Category, string Extensions)[] groups)
    {
        var categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, extensions) in groups)
        {
            // Entries must be separated by exactly one space; two spaces in a row would add an
            // empty key.
            foreach (var extension in extensions.Split(' '))
            {
                categories[extension] = category;
            }
        }

        return categories;
    }
}
