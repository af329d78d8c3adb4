using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace FileAgent.WinForms;

/// <summary>
/// Rounded bar split into coloured segments, left to right. Fractions are of the whole bar; what
/// they leave stays in the track colour.
/// </summary>
internal sealed class SegmentBar : Control
{
    private IReadOnlyList<(double Fraction, Color Color)> _segments = [];

    public SegmentBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        AccessibleRole = AccessibleRole.Graphic;
        Height = Theme.Scale(14);
    }

    public void SetSegments(IReadOnlyList<(double Fraction, Color Color)> segments)
    {
        _segments = segments.ToArray();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var highContrast = SystemInformation.HighContrast;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var track = Theme.RoundedRectangle(new RectangleF(0, 0, Width, Height), Height / 2f);
        using (var trackBrush = new SolidBrush(highContrast ? SystemColors.Window : Theme.Border))
        {
            graphics.FillPath(trackBrush, track);
        }

        // Segments are clipped to the track, so only the outer ends are rounded. A 2 px gap in the
        // card colour separates neighbours; a segment above zero keeps at least 2 px.
        var state = graphics.Save();
        graphics.SetClip(track);
        var gap = Theme.Scale(2);
        float x = 0;
        foreach (var (fraction, color) in _segments)
        {
            if (fraction <= 0 || x >= Width)
            {
                continue;
            }

            var width = Math.Max(gap, (float)(Math.Min(1, fraction) * Width));
            using var brush = new SolidBrush(highContrast ? SystemColors.WindowText : color);
            graphics.FillRectangle(brush, x, 0, Math.Min(width, Width - x), Height);
            x += width;
            using var separator = new SolidBrush(highContrast ? SystemColors.Window : Theme.BackColorBehind(this));
            graphics.FillRectangle(separator, x - gap / 2f, 0, gap, Height);
        }

        graphics.Restore(state);
        if (highContrast)
        {
            using var pen = new Pen(SystemColors.WindowText);
            graphics.DrawPath(pen, track);
        }
    }
}

/// <summary>
/// Thin rounded usage bar: FillColor covers Fraction (0 to 1) of the track.
/// </summary>
internal sealed class StorageUsageBar : Control
{
    private double _fraction;
    private Color _fillColor = Theme.Primary;

    public StorageUsageBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        AccessibleRole = AccessibleRole.ProgressBar;
        Height = Theme.Scale(8);
    }

    /// <summary>Values outside 0 to 1 are drawn as the nearest bound.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double Fraction
    {
        get => _fraction;
        set
        {
            _fraction = Math.Clamp(value, 0, 1);
            AccessibleDescription = $"{_fraction * 100:0} Prozent";
            Invalidate();
        }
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
        var highContrast = SystemInformation.HighContrast;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var radius = Height / 2f;
        using (var track = Theme.RoundedRectangle(new RectangleF(0, 0, Width, Height), radius))
        using (var trackBrush = new SolidBrush(highContrast ? SystemColors.Window : Theme.Border))
        {
            graphics.FillPath(trackBrush, track);
            if (highContrast)
            {
                using var pen = new Pen(SystemColors.WindowText);
                graphics.DrawPath(pen, track);
            }
        }

        if (_fraction <= 0)
        {
            return;
        }

        // A used share above zero is at least as wide as the bar is high, so it stays visible.
        var width = Math.Max(Height, (float)(_fraction * Width));
        using var fill = Theme.RoundedRectangle(new RectangleF(0, 0, Math.Min(Width, width), Height), radius);
        using var brush = new SolidBrush(highContrast ? SystemColors.Highlight : _fillColor);
        graphics.FillPath(brush, fill);
    }
}
