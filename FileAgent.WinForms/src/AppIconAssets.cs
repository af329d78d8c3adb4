using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace FileAgent.WinForms;

/// <summary>
/// Loads the brand icon embedded in this assembly under a fixed manifest resource name.
/// </summary>
internal static class AppIconAssets
{
    private const string BrandIconResourceName = "FileAgent.BrandIcon.png";

    /// <summary>Loads the embedded icon as a bitmap that no longer depends on the resource stream.</summary>
    public static Image LoadBrandIcon()
    {
        using Stream stream = typeof(AppIconAssets).Assembly.GetManifestResourceStream(BrandIconResourceName)
            ?? throw new InvalidOperationException("Das eingebettete FileAgent-Symbol wurde nicht gefunden.");
        using Image image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
        // GDI+ needs the source stream to stay open for as long as an image made from it is used.
        // Copying into a new Bitmap lets both the stream and the temporary image be disposed. The
        // caller owns the returned bitmap.
        return new Bitmap(image);
    }
}
