/*
 * Holds the dark theme as shared, read-only colours that controls read directly. Every value is
 * fixed when the class is first used, and none can be reassigned.
 */
using System.Drawing;

namespace FileAgent.WinForms.Theme;

internal static class DarkPalette
{
    /// <summary>
    /// The three-argument FromArgb values are fully opaque, with red, green and blue each in the
    /// range 0 to 255.
    /// </summary>
    public static readonly Color WindowBackground = Color.FromArgb(18, 21, 26);
    public static readonly Color RibbonBackground = Color.FromArgb(24, 28, 34);
    public static readonly Color RibbonActiveBackground = Color.FromArgb(40, 47, 56);
    /// <summary>
    /// Has the same components as RibbonBackground but is a separate field, so changing one leaves
    /// the other as it is.
    /// </summary>
    public static readonly Color PanelBackground = Color.FromArgb(24, 28, 34);
    public static readonly Color Surface = Color.FromArgb(29, 34, 41);
    public static readonly Color SurfaceRaised = Color.FromArgb(36, 42, 50);
    public static readonly Color Border = Color.FromArgb(42, 48, 56);
    public static readonly Color Divider = Color.FromArgb(34, 40, 48);
    public static readonly Color TextPrimary = Color.FromArgb(232, 238, 243);
    public static readonly Color TextSecondary = Color.FromArgb(158, 166, 176);
    public static readonly Color TextMuted = Color.FromArgb(107, 114, 124);
    public static readonly Color Accent = Color.FromArgb(0, 200, 232);
    /// <summary>
    /// A slightly darker shade of Accent, lower in green and blue by 18 each.
    /// </summary>
    public static readonly Color AccentDim = Color.FromArgb(0, 182, 214);
    public static readonly Color Violet = Color.FromArgb(167, 139, 250);
    public static readonly Color Success = Color.FromArgb(52, 211, 153);
    public static readonly Color Warning = Color.FromArgb(251, 191, 36);
    public static readonly Color Danger = Color.FromArgb(244, 63, 94);
    public static readonly Color ProgressTop = Color.FromArgb(48, 56, 66);
    /// <summary>
    /// Has the same components as WindowBackground but is kept as its own field.
    /// </summary>
    public static readonly Color ProgressBottom = Color.FromArgb(18, 21, 26);
    public static readonly Color TreemapOutline = Color.FromArgb(12, 15, 19, 110);
    public static readonly Color Unmeasured = Color.FromArgb(30, 35, 43);
    public static readonly Color UnmeasuredBorder = Color.FromArgb(45, 52, 62);
}
