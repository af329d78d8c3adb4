/*
 * Draws a Button entirely by hand. OnPaint clears to the colour behind the control, then fills and
 * outlines a rounded shape in colours picked from the enabled, pressed and hovered state, and
 * draws a focus ring. It then lays out an optional key hint badge at the right, an icon and the
 * text. The mouse overrides keep the _hovered and _pressed flags that OnPaint reads, and each
 * setter invalidates so the next paint shows the change. GetPreferredSize adds up, through
 * ContentWidth, the same widths OnPaint uses. NavigationButton switches palette and font with its
 * Active flag and paints a dot over the base drawing.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace FileAgent.WinForms;

/// <summary>
/// Flat rounded button with an optional icon before the text and an optional key hint badge at
/// its right end. The Theme.Style... methods set its colours through SetPalette.
/// </summary>
internal class ModernButton : Button
{
    /// <summary>
    /// Measuring and drawing share these flags so measured widths match drawn ones; NoPrefix shows
    /// '&amp;' literally instead of as a mnemonic, and NoPadding drops TextRenderer's side padding.
    /// </summary>
    private const TextFormatFlags TextFlags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    private Color _back = Theme.Surface;
    private Color _fore = Theme.Text;
    private Color _hoverBack = Theme.MenuHover;
    private Color _pressedBack = Theme.SoftBlue;
    private Color _border = Theme.BorderStrong;
    private Color _hoverBorder = Theme.BorderHover;
    private Color _disabledBack = Theme.SurfaceMuted;
    private Color _disabledFore = Theme.DisabledText;
    private Color _disabledBorder = Theme.Border;
    private UiIcon _icon;
    private string? _keyHint;
    private int _cornerRadius = Theme.Scale(8);
    /// <summary>
    /// Set by the mouse overrides below and read only by OnPaint to pick the state colours.
    /// </summary>
    private bool _hovered;
    private bool _pressed;

    public ModernButton()
    {
        // With UserPaint and AllPaintingInWmPaint there is no separate background erase, so
        // OnPaint must cover every pixel; ResizeRedraw repaints the rounded shape after each size
        // change.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = Theme.Font(9.25f);
        Height = Theme.Scale(34);
        Padding = new Padding(Theme.Scale(12), 0, Theme.Scale(12), 0);
    }

    /// <summary>
    /// Hidden from the designer's property grid and never written into designer code, like the
    /// other custom properties here.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public UiIcon Icon
    {
        get => _icon;
        set { _icon = value; Invalidate(); }
    }

    /// <summary>Corner radius in device pixels.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int CornerRadius
    {
        get => _cornerRadius;
        set { _cornerRadius = value; Invalidate(); }
    }

    /// <summary>Shortcut shown as a small badge at the right end, for example "Strg+K".</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? KeyHint
    {
        get => _keyHint;
        set { _keyHint = value; Invalidate(); }
    }

    /// <summary>
    /// Background, text and border colours for the normal, hovered, pressed and disabled states.
    /// Hover and pressed keep the normal text colour.
    /// </summary>
    public void SetPalette(Color back, Color fore, Color hoverBack, Color pressedBack, Color border, Color hoverBorder,
        Color disabledBack, Color disabledFore, Color disabledBorder)
    {
        _back = back;
        _fore = fore;
        _hoverBack = hoverBack;
        _pressedBack = pressedBack;
        _border = border;
        _hoverBorder = hoverBorder;
        _disabledBack = disabledBack;
        _disabledFore = disabledFore;
        _disabledBorder = disabledBorder;
        // ForeColor is kept in step for code that reads the standard property; OnPaint itself uses
        // _fore.
        ForeColor = fore;
        Invalidate();
    }

    /// <summary>
    /// The width the content needs; the height stays the current one. A button without text is
    /// square.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        // Example where Theme.Scale returns its argument: padding 12 + 12, an icon with text 16 +
        // 8 and text 60 wide give 108.
        var width = Padding.Horizontal + ContentWidth();
        if (Text.Length == 0)
        {
            // Only a height floor: a lone icon gives 24 + 18 = 42 against a height of 34, so the
            // width stays 42.
            width = Math.Max(width, Height);
        }

        return new Size(Math.Max(width, MinimumSize.Width), Height);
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
        // Clearing _pressed as well means the pressed colour does not remain once the pointer has
        // left.
        _pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button shows the pressed colour; a right or middle press clears it.
        _pressed = e.Button == MouseButtons.Left;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var highContrast = SystemInformation.HighContrast;
        // Clearing first is needed because nothing else erases the background; the corners outside
        // the rounded path keep this colour.
        graphics.Clear(Theme.BackColorBehind(this));
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // Precedence is disabled, then pressed, then hovered, then normal; the border below
        // ignores the pressed state.
        var back = !Enabled ? _disabledBack : _pressed ? _pressedBack : _hovered ? _hoverBack : _back;
        var border = !Enabled ? _disabledBorder : _hovered ? _hoverBorder : _border;
        var fore = !Enabled ? _disabledFore : _fore;
        // High contrast replaces the palette with system colours: pressed is not distinguished and
        // the background ignores Enabled.
        if (highContrast)
        {
            back = _hovered ? SystemColors.Highlight : SystemColors.ButtonFace;
            border = SystemColors.WindowText;
            fore = !Enabled ? SystemColors.GrayText : _hovered ? SystemColors.HighlightText : SystemColors.ControlText;
        }

        // The half-pixel inset puts a 1 px antialiased pen on whole pixels; for a width of 100 the
        // outline runs from x 0.5 to 99.0.
        using (var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), _cornerRadius))
        using (var fill = new SolidBrush(back))
        using (var pen = new Pen(border))
        {
            graphics.FillPath(fill, path);
            // A fully transparent border is skipped; NavigationButton passes transparent borders,
            // so it draws no outline outside high contrast.
            if (border.A > 0)
            {
                graphics.DrawPath(pen, path);
            }
        }

        // ShowFocusCues hides the ring until keyboard focus is in use; the ring sits 2 px inside
        // with a radius 2 smaller, but never below 2.
        if (Focused && ShowFocusCues)
        {
            using var focusPath = Theme.RoundedRectangle(new RectangleF(2, 2, Width - 5, Height - 5), Math.Max(2, _cornerRadius - 2));
            using var focusPen = new Pen(highContrast ? SystemColors.Highlight : Theme.Accent, 2);
            graphics.DrawPath(focusPen, focusPath);
        }

        // right is the end of the space for icon and text; a key hint moves it to the badge's left
        // edge minus 8.
        var right = Width - Padding.Right;
        if (!string.IsNullOrEmpty(_keyHint))
        {
            right = DrawKeyHint(graphics, right, highContrast) - Theme.Scale(8);
        }

        // These sizes must stay equal to those in ContentWidth, or GetPreferredSize and the
        // drawing disagree.
        var iconSize = Text.Length == 0 ? Theme.Scale(18) : Theme.Scale(16);
        var gap = _icon != UiIcon.None && Text.Length > 0 ? Theme.Scale(8) : 0;
        var textWidth = Text.Length == 0 ? 0 : TextRenderer.MeasureText(graphics, Text, Font, Size.Empty, TextFlags).Width;
        var contentWidth = (_icon != UiIcon.None ? iconSize : 0) + gap + textWidth;
        // Example for centred content: Padding.Left 12, right 188 and content 100 give x = max(12,
        // 12 + (176 - 100) / 2) = 50. A lone icon is centred on the full width, ignoring padding
        // and badge.
        var leftAligned = TextAlign is ContentAlignment.TopLeft or ContentAlignment.MiddleLeft or ContentAlignment.BottomLeft;
        // A lone icon is centred; centred content never starts left of the padding.
        var x = Text.Length == 0 ? (Width - iconSize) / 2
            : leftAligned ? Padding.Left
            : Math.Max(Padding.Left, Padding.Left + (right - Padding.Left - contentWidth) / 2);

        if (_icon != UiIcon.None)
        {
            Theme.DrawIcon(graphics, _icon, new RectangleF(x, (Height - iconSize) / 2f, iconSize, iconSize), fore);
            // Moves the text start past the icon and its gap.
            x += iconSize + gap;
        }

        if (Text.Length > 0)
        {
            // The text box runs from x to right and is at least 1 px wide; EndEllipsis cuts text
            // that does not fit.
            TextRenderer.DrawText(graphics, Text, Font, new Rectangle(x, 0, Math.Max(1, right - x), Height), fore,
                TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>Draws the key hint badge ending at right and returns its left edge.</summary>
    private int DrawKeyHint(Graphics graphics, int right, bool highContrast)
    {
        // The badge font is created for each paint and disposed at the end of the method.
        using var font = Theme.Font(8.25f, FontStyle.Bold);
        var size = TextRenderer.MeasureText(graphics, _keyHint, font, Size.Empty, TextFlags);
        // Example: hint text 40 wide and right 188 give a badge from 136 to 188, 22 high and
        // centred vertically; the caller then uses 128 as its right limit.
        var badge = new Rectangle(right - size.Width - Theme.Scale(12), (Height - Theme.Scale(22)) / 2, size.Width + Theme.Scale(12), Theme.Scale(22));
        using (var path = Theme.RoundedRectangle(badge, Theme.Scale(5)))
        using (var fill = new SolidBrush(highContrast ? SystemColors.Window : Theme.Surface))
        using (var pen = new Pen(highContrast ? SystemColors.WindowText : Theme.Border))
        {
            graphics.FillPath(fill, path);
            graphics.DrawPath(pen, path);
        }

        TextRenderer.DrawText(graphics, _keyHint, font, badge, highContrast ? SystemColors.WindowText : Theme.MutedText,
            TextFlags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        return badge.Left;
    }

    private int ContentWidth()
    {
        var width = 0;
        if (Text.Length > 0)
        {
            // Measured without a Graphics, unlike OnPaint, but with the same flags.
            width += TextRenderer.MeasureText(Text, Font, Size.Empty, TextFlags).Width;
        }

        if (_icon != UiIcon.None)
        {
            // The conditional covers the whole sum: 18 for a lone icon, else 16 plus the 8 px gap,
            // as in OnPaint.
            width += Text.Length == 0 ? Theme.Scale(18) : Theme.Scale(16) + Theme.Scale(8);
        }

        if (!string.IsNullOrEmpty(_keyHint))
        {
            using var font = Theme.Font(8.25f, FontStyle.Bold);
            // 8 px gap plus text plus 12 px badge padding, the same amounts DrawKeyHint and
            // OnPaint use.
            width += Theme.Scale(8) + TextRenderer.MeasureText(_keyHint, font, Size.Empty, TextFlags).Width + Theme.Scale(12);
        }

        return width;
    }
}

/// <summary>
/// Entry of the sidebar navigation: left-aligned icon and text, highlighted while its view is
/// shown, with a green dot while that view shows something live.
/// </summary>
internal sealed class NavigationButton : ModernButton
{
    private bool _active;
    private bool _showLiveDot;

    public NavigationButton()
    {
        // Left alignment makes OnPaint start the content at Padding.Left instead of centring it.
        TextAlign = ContentAlignment.MiddleLeft;
        Height = Theme.Scale(40);
        // Sets the inactive font and palette before Active is first assigned.
        ApplyState();
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Active
    {
        get => _active;
        set { _active = value; ApplyState(); }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowLiveDot
    {
        get => _showLiveDot;
        set { _showLiveDot = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The dot is painted after the base drawing, on top of it, with its right edge 14 scaled
        // pixels inside the button.
        base.OnPaint(e);
        if (!_showLiveDot)
        {
            return;
        }

        var size = Theme.Scale(8);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Highlight : Theme.Success);
        e.Graphics.FillEllipse(brush, Width - Theme.Scale(14) - size, (Height - size) / 2f, size, size);
    }

    private void ApplyState()
    {
        // Active entries are bold; the font is rebuilt on every state change.
        Font = Theme.Font(9.75f, _active ? FontStyle.Bold : FontStyle.Regular);
        // Screen readers get a description only for the active entry.
        AccessibleDescription = _active ? "Aktuelle Ansicht" : null;
        if (_active)
        {
            // Normal, hover and pressed share SoftBlue, so hovering the active entry changes
            // nothing; transparent borders suppress the outline.
            SetPalette(Theme.SoftBlue, Theme.Primary, Theme.SoftBlue, Theme.SoftBlue, Color.Transparent, Color.Transparent,
                Theme.SoftBlue, Theme.DisabledText, Color.Transparent);
        }
        else
        {
            // The inactive background is transparent, so only the colour behind shows until hover
            // or press.
            SetPalette(Color.Transparent, Theme.SubtleText, Theme.MenuHover, Theme.SoftBlue, Color.Transparent, Color.Transparent,
                Color.Transparent, Theme.DisabledText, Color.Transparent);
        }
    }
}
