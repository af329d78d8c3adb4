using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace FileAgent.WinForms;

/// <summary>
/// Small rounded status label, optionally led by a coloured dot. SetNeutral, SetLive and
/// SetWarning choose its colours; the dot colour is set separately.
/// </summary>
internal sealed class ChipLabel : Control
{
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    private static readonly Color LiveFill = Color.FromArgb(236, 253, 243);
    private static readonly Color LiveBorder = Color.FromArgb(171, 231, 193);
    private static readonly Color LiveText = Color.FromArgb(21, 112, 58);

    private Color _fill = Theme.SurfaceMuted;
    private Color _border = Theme.Border;
    private Color _text = Theme.SubtleText;
    private Color? _dotColor;

    public ChipLabel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Theme.Font(8.5f, FontStyle.Bold);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        Size = GetPreferredSize(Size.Empty);
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color? DotColor
    {
        get => _dotColor;
        set { _dotColor = value; Invalidate(); }
    }

    public void SetNeutral() => SetColors(Theme.SurfaceMuted, Theme.Border, Theme.SubtleText);

    public void SetLive() => SetColors(LiveFill, LiveBorder, LiveText);

    public void SetWarning() => SetColors(Theme.WarningSoft, Theme.WarningBorder, Theme.Warning);

    public override Size GetPreferredSize(Size proposedSize)
    {
        var dot = _dotColor is null ? 0 : Theme.Scale(14);
        var text = TextRenderer.MeasureText(Text, Font, Size.Empty, Flags).Width;
        return new Size(Theme.Scale(20) + dot + text, Theme.Scale(24));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var highContrast = SystemInformation.HighContrast;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f))
        using (var fill = new SolidBrush(highContrast ? SystemColors.Window : _fill))
        using (var pen = new Pen(highContrast ? SystemColors.WindowText : _border))
        {
            graphics.FillPath(fill, path);
            graphics.DrawPath(pen, path);
        }

        var x = Theme.Scale(10);
        if (_dotColor is { } dot)
        {
            var size = Theme.Scale(8);
            using var brush = new SolidBrush(highContrast ? SystemColors.WindowText : dot);
            graphics.FillEllipse(brush, x, (Height - size) / 2f, size, size);
            x += Theme.Scale(14);
        }

        TextRenderer.DrawText(graphics, Text, Font, new Rectangle(x, 0, Math.Max(1, Width - x - Theme.Scale(8)), Height),
            highContrast ? SystemColors.WindowText : _text, Flags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private void SetColors(Color fill, Color border, Color text)
    {
        _fill = fill;
        _border = border;
        _text = text;
        Invalidate();
    }
}

/// <summary>
/// Keyboard shortcut badge such as "Strg+F", shown at the right end of a field.
/// </summary>
internal sealed class KeyHintLabel : Control
{
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    public KeyHintLabel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Theme.Font(8.25f, FontStyle.Bold);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
    }

    public override Size GetPreferredSize(Size proposedSize) =>
        new(TextRenderer.MeasureText(Text, Font, Size.Empty, Flags).Width + Theme.Scale(12), Theme.Scale(22));

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var highContrast = SystemInformation.HighContrast;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Scale(5)))
        using (var fill = new SolidBrush(highContrast ? SystemColors.Window : Theme.SurfaceMuted))
        using (var pen = new Pen(highContrast ? SystemColors.WindowText : Theme.BorderStrong))
        {
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(pen, path);
        }

        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, highContrast ? SystemColors.WindowText : Theme.MutedText,
            Flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// Toggle chip of a filter bar: optional category dot, bold text and a muted detail such as a
/// share. Checked chips are tinted; Enter and Space click like the mouse.
/// </summary>
internal sealed class FilterChip : Control
{
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    private readonly Font _detailFont = Theme.Font(9f);
    private bool _checked;
    private string _detail = string.Empty;
    private Color? _dotColor;
    private bool _hovered;

    public FilterChip()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
        Font = Theme.Font(9f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked
    {
        get => _checked;
        set
        {
            _checked = value;
            AccessibleDescription = (value ? "ausgewählt" : "nicht ausgewählt") + (_detail.Length > 0 ? ", " + _detail : string.Empty);
            Invalidate();
        }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Detail
    {
        get => _detail;
        set { _detail = value ?? string.Empty; Checked = _checked; }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color? DotColor
    {
        get => _dotColor;
        set { _dotColor = value; Invalidate(); }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        var width = Theme.Scale(24) + TextRenderer.MeasureText(Text, Font, Size.Empty, Flags).Width;
        if (_dotColor is not null)
        {
            width += Theme.Scale(14);
        }

        if (_detail.Length > 0)
        {
            width += Theme.Scale(6) + TextRenderer.MeasureText(_detail, _detailFont, Size.Empty, Flags).Width;
        }

        return new Size(width, Theme.Scale(34));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hovered = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovered = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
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
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var fill = highContrast ? (_checked ? SystemColors.Highlight : SystemColors.Window)
            : _checked ? Theme.SoftBlue : _hovered ? Theme.MenuHover : Theme.Surface;
        var border = highContrast ? SystemColors.WindowText : _checked ? Theme.Primary : _hovered ? Theme.BorderHover : Theme.Border;
        var text = highContrast ? (_checked ? SystemColors.HighlightText : SystemColors.WindowText) : _checked ? Theme.Primary : Theme.Text;
        using (var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(border, Focused && ShowFocusCues ? 2 : 1))
        {
            graphics.FillPath(brush, path);
            graphics.DrawPath(pen, path);
        }

        var x = Theme.Scale(12);
        if (_dotColor is { } dot)
        {
            var size = Theme.Scale(8);
            using var brush = new SolidBrush(highContrast ? text : dot);
            graphics.FillEllipse(brush, x, (Height - size) / 2f, size, size);
            x += Theme.Scale(14);
        }

        var textWidth = TextRenderer.MeasureText(graphics, Text, Font, Size.Empty, Flags).Width;
        TextRenderer.DrawText(graphics, Text, Font, new Rectangle(x, 0, textWidth, Height), text, Flags | TextFormatFlags.VerticalCenter);
        if (_detail.Length > 0)
        {
            x += textWidth + Theme.Scale(6);
            TextRenderer.DrawText(graphics, _detail, _detailFont, new Rectangle(x, 0, Math.Max(1, Width - x - Theme.Scale(10)), Height),
                highContrast ? text : Theme.MutedText, Flags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _detailFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
