/*
 * Draws one legend entry as a small rounded colour swatch followed by the label text, a muted
 * detail and, in row mode, a bold percent. Every property setter calls Invalidate, so a change
 * shows on the next paint. GetPreferredSize and OnPaint measure text with the same flags, so the
 * measured widths match what is drawn. The Interactive property switches focus, tab stop, cursor
 * and accessible role together. Hover, focus and the Enter and Space keys then drive the highlight
 * and raise Click.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace FileAgent.WinForms;

/// <summary>
/// One legend entry: a colour swatch, the label and a muted detail. Compact entries sit in a
/// flowing line; with RowLayout the entry fills its width, detail and percent right-aligned.
/// Interactive entries highlight on hover, take focus and click on Enter or Space.
/// </summary>
internal sealed class LegendItem : Control
{
    /// <summary>
    /// Shared by measuring and drawing. NoPadding and SingleLine keep a measured width equal to the
    /// drawn width.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter;
    /// <summary>
    /// Used only for the percent, in both GetPreferredSize and OnPaint. This control creates it and
    /// disposes it in Dispose.
    /// </summary>
    private readonly Font _boldFont = Theme.Font(9f, FontStyle.Bold);
    private string _detail = string.Empty;
    private string _percent = string.Empty;
    private Color _swatchColor = Theme.Primary;
    private bool _swatchOutline;
    private bool _interactive;
    private bool _rowLayout;
    private bool _hovered;

    public LegendItem()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Font = Theme.Font(9f);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Detail
    {
        get => _detail;
        // Null is stored as empty, so the Length checks in GetPreferredSize and OnPaint never see
        // null.
        set { _detail = value ?? string.Empty; Invalidate(); }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Percent
    {
        get => _percent;
        set { _percent = value ?? string.Empty; Invalidate(); }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color SwatchColor
    {
        get => _swatchColor;
        set { _swatchColor = value; Invalidate(); }
    }

    /// <summary>Draws a border around the swatch, for a light swatch such as free space.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SwatchOutline
    {
        get => _swatchOutline;
        set { _swatchOutline = value; Invalidate(); }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Interactive
    {
        get => _interactive;
        set
        {
            // Does not invalidate. A hover flag left over from before is harmless, because OnPaint
            // also requires _interactive.
            _interactive = value;
            SetStyle(ControlStyles.Selectable, value);
            TabStop = value;
            Cursor = value ? Cursors.Hand : Cursors.Default;
            AccessibleRole = value ? AccessibleRole.PushButton : AccessibleRole.StaticText;
        }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool RowLayout
    {
        get => _rowLayout;
        set { _rowLayout = value; Invalidate(); }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // The 16 is the 10 pixel swatch plus the 6 pixel gap before the label. The proposed size
        // is ignored and the height is fixed at 22. For example, a label 40 wide and a detail 30
        // wide give 16 + 40 + 6 + 30 = 92 at a scale of 1.
        var width = Theme.Scale(16) + TextRenderer.MeasureText(Text, Font, Size.Empty, Flags).Width;
        if (_detail.Length > 0)
        {
            width += Theme.Scale(6) + TextRenderer.MeasureText(_detail, Font, Size.Empty, Flags).Width;
        }

        if (_percent.Length > 0)
        {
            // The percent is measured at its real width with the bold font, although row layout
            // draws it in a fixed 52 pixel column.
            width += Theme.Scale(12) + TextRenderer.MeasureText(_percent, _boldFont, Size.Empty, Flags).Width;
        }

        return new Size(width, Theme.Scale(22));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // Static entries never become hovered, so they never get the highlight fill.
        _hovered = _interactive;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovered = false;
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter and Space act like a button press by raising Click. Handled stops the key from
        // being processed further.
        if (_interactive && e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Repaints so the focus fill and border appear or disappear.
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var highContrast = SystemInformation.HighContrast;
        var textColor = highContrast ? SystemColors.WindowText : Theme.Text;
        var mutedColor = highContrast ? SystemColors.WindowText : Theme.MutedText;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Row entries reach 8 px past their column on both sides (OverviewView), which is the
        // inset of their content here.
        var inset = _rowLayout ? Theme.Scale(8) : 0;
        if (_interactive && (_hovered || Focused))
        {
            // The half-pixel inset keeps the anti-aliased edge of the highlight inside the
            // control.
            using var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Scale(6));
            using var brush = new SolidBrush(highContrast ? SystemColors.Highlight : Theme.MenuHover);
            graphics.FillPath(brush, path);
            // The accent border is drawn only when focus cues are shown, so a mouse click gets the
            // fill but no border.
            if (Focused && ShowFocusCues)
            {
                using var pen = new Pen(highContrast ? SystemColors.WindowText : Theme.Accent);
                graphics.DrawPath(pen, path);
            }
        }

        var swatch = Theme.Scale(10);
        var swatchBounds = new RectangleF(inset, (Height - swatch) / 2f, swatch, swatch);
        using (var swatchPath = Theme.RoundedRectangle(swatchBounds, Theme.Scale(3)))
        using (var swatchBrush = new SolidBrush(highContrast ? SystemColors.WindowText : _swatchColor))
        {
            graphics.FillPath(swatchBrush, swatchPath);
            if (_swatchOutline)
            {
                using var outline = new Pen(highContrast ? SystemColors.WindowText : Theme.BorderHover);
                graphics.DrawPath(outline, swatchPath);
            }
        }

        var x = inset + swatch + Theme.Scale(6);
        var textWidth = TextRenderer.MeasureText(graphics, Text, Font, Size.Empty, Flags).Width;
        // In compact mode the label takes its measured width and the detail follows with an end
        // ellipsis. The percent is not drawn in this mode.
        if (!_rowLayout)
        {
            TextRenderer.DrawText(graphics, Text, Font, new Rectangle(x, 0, textWidth, Height), textColor, Flags);
            x += textWidth + Theme.Scale(6);
            TextRenderer.DrawText(graphics, _detail, Font, new Rectangle(x, 0, Math.Max(1, Width - x), Height), mutedColor,
                Flags | TextFormatFlags.EndEllipsis);
            return;
        }

        // In row mode the layout fills from the right. For example, a width of 300 with an inset
        // of 8 puts the percent at 240–292. A detail 50 wide then sits at 182–232, and the label
        // gets 24–174, all at a scale of 1.
        var right = Width - inset;
        if (_percent.Length > 0)
        {
            var percentWidth = Theme.Scale(52);
            TextRenderer.DrawText(graphics, _percent, _boldFont, new Rectangle(right - percentWidth, 0, percentWidth, Height), textColor,
                Flags | TextFormatFlags.Right);
            right -= percentWidth + Theme.Scale(8);
        }

        if (_detail.Length > 0)
        {
            var detailWidth = TextRenderer.MeasureText(graphics, _detail, Font, Size.Empty, Flags).Width;
            TextRenderer.DrawText(graphics, _detail, Font, new Rectangle(right - detailWidth, 0, detailWidth, Height), mutedColor,
                Flags | TextFormatFlags.Right);
            right -= detailWidth + Theme.Scale(8);
        }

        // Math.Max keeps the width positive when the percent and detail already use the whole row.
        TextRenderer.DrawText(graphics, Text, Font, new Rectangle(x, 0, Math.Max(1, right - x), Height), textColor,
            Flags | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the bold font created by this control is disposed here.
            _boldFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
