using System.Runtime.InteropServices;
using FileAgent.Core;

namespace FileAgent.WinForms;

/// <summary>
/// The Windows shell's icons for folders, file types and drives, as images the callers draw
/// directly. Where the shell gives none, a drawn UiIcon stands in (a file in its category colour),
/// so every call returns an image. Images are cached per key and belong to the provider; Dispose
/// releases them.
/// </summary>
internal sealed class ShellIconProvider : IDisposable
{
    private const uint FileAttributeDirectory = 0x10;
    private const uint FileAttributeNormal = 0x80;
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiLargeIcon = 0x0;
    private const uint ShgfiUseFileAttributes = 0x10;
    private const int ImageSize = 32;

    private readonly Dictionary<string, Image> _cache = new(StringComparer.OrdinalIgnoreCase);

    public Image GetFolderIcon() =>
        Get("folder", () => LoadShellIcon("folder", FileAttributeDirectory, ShgfiUseFileAttributes), UiIcon.Folder, Theme.Primary);

    /// <summary>Icon of the file type: only the extension counts, the file need not exist.</summary>
    public Image GetFileIcon(string extension) =>
        Get("file:" + extension, () => LoadShellIcon("file" + extension, FileAttributeNormal, ShgfiUseFileAttributes), UiIcon.File,
            Theme.CategoryColor(FileTypeClassifier.GetCategory(extension)));

    /// <summary>Icon of the drive itself, read from its root such as "C:\".</summary>
    public Image GetDriveIcon(string root) =>
        Get("drive:" + root, () => LoadShellIcon(root, 0, 0), UiIcon.Drive, Theme.Primary);

    public void Dispose()
    {
        foreach (var image in _cache.Values)
        {
            image.Dispose();
        }

        _cache.Clear();
    }

    private Image Get(string key, Func<Image?> load, UiIcon fallback, Color fallbackColor)
    {
        if (!_cache.TryGetValue(key, out var image))
        {
            image = load() ?? DrawFallback(fallback, fallbackColor);
            _cache[key] = image;
        }

        return image;
    }

    /// <summary>Returns null when the shell has no icon for the path.</summary>
    private static Image? LoadShellIcon(string path, uint attributes, uint flags)
    {
        var info = new ShFileInfo();
        var result = SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), ShgfiIcon | ShgfiLargeIcon | flags);
        if (result == IntPtr.Zero || info.IconHandle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // The bitmap copy no longer needs the handle, which the shell hands over to the caller.
            using var icon = Icon.FromHandle(info.IconHandle);
            return icon.ToBitmap();
        }
        finally
        {
            DestroyIcon(info.IconHandle);
        }
    }

    private static Image DrawFallback(UiIcon icon, Color color)
    {
        var bitmap = new Bitmap(ImageSize, ImageSize);
        using var graphics = Graphics.FromImage(bitmap);
        Theme.DrawIcon(graphics, icon, new RectangleF(2, 2, ImageSize - 4, ImageSize - 4), color, 1.2f);
        return bitmap;
    }

    [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr SHGetFileInfo(string path, uint fileAttributes, ref ShFileInfo info, uint infoSize, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr icon);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr IconHandle;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string TypeName;
    }
}
