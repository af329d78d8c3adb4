using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace FileAgent.WinForms;

/// <summary>
/// Rounded square with an image (a shell icon) or, when no image is set, a drawn UiIcon in
/// ForeColor. A transparent FillColor leaves just the icon, as in the search fields.
/// </summary>
internal sealed class IconTile : Control
{
    private UiIcon _icon;
    private Image? _image;
    private Color _fillColor = Theme.SoftBlue;

    public IconTile()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Theme.Primary;
        TabStop = false;
        AccessibleRole = AccessibleRole.Graphic;
        Size = new Size(Theme.Scale(40), Theme.Scale(40));
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public UiIcon Icon
    {
        get => _icon;
        set { _icon = value; Invalidate(); }
    }

    /// <summary>Shown instead of Icon when set. The tile does not own or dispose it.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Image
    {
        get => _image;
        set { _image = value; Invalidate(); }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color FillColor
    {
        get => _fillColor;
        set { _fillColor = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var size = Math.Min(Width, Height);
        var tile = new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size);
        var filled = _fillColor.A > 0 && !SystemInformation.HighContrast;
        if (filled)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Theme.RoundedRectangle(tile, size / 4f);
            using var brush = new SolidBrush(_fillColor);
            graphics.FillPath(brush, path);
        }

        // Inside a filled tile the icon takes 60 % of the side, on its own 80 %.
        var inner = size * (filled ? 0.6f : 0.8f);
        var iconBounds = new RectangleF(tile.X + (size - inner) / 2, tile.Y + (size - inner) / 2, inner, inner);
        if (_image is not null)
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(_image, iconBounds);
        }
        else
        {
            Theme.DrawIcon(graphics, _icon, iconBounds, SystemInformation.HighContrast ? SystemColors.WindowText : ForeColor);
        }
    }
}
