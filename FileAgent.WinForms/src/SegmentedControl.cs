/*
 * Draws a one-line tab strip whose options all come from one list. SetItems measures each text,
 * stores its left edge and width, and sizes the control to fit. Painting, mouse hit testing and
 * arrow keys all read that same list. Every change of selection goes through SelectedIndex, which
 * ignores unchanged or out-of-range values and raises SelectedIndexChanged only on a real change.
 * Hover and focus changes only trigger repaints.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace FileAgent.WinForms;

/// <summary>
/// A row of mutually exclusive options in one rounded track; the selected one is raised in white.
/// SetItems sizes the control to its options. Left and Right move the selection.
/// </summary>
internal sealed class SegmentedControl : Control
{
    /// <summary>
    /// Measuring and drawing share these flags, so measured widths match the drawn text.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    /// <summary>
    /// Widths are measured with this bold font, so an option still fits when it is selected and
    /// drawn bold. The control owns the font and disposes it.
    /// </summary>
    private readonly Font _selectedFont = Theme.Font(9.25f, FontStyle.Bold);
    /// <summary>
    /// Left values are x positions in control coordinates, laid end to end from the 4 px inset.
    /// </summary>
    private readonly List<(string Text, int Left, int Width)> _items = [];
    private int _selectedIndex;
    /// <summary>
    /// -1 means no option is hovered, which matches what IndexAt returns for a miss.
    /// </summary>
    private int _hoveredIndex = -1;

    public SegmentedControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
        Font = Theme.Font(9.25f);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PageTabList;
        Height = Theme.Scale(40);
    }

    public event EventHandler? SelectedIndexChanged;

    /// <summary>Setting a different index repaints and raises SelectedIndexChanged.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // An index outside the list is dropped silently, and with no items every value is
            // dropped.
            if (value == _selectedIndex || value < 0 || value >= _items.Count)
            {
                return;
            }

            _selectedIndex = value;
            AccessibleDescription = _items[value].Text;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Replaces the options, selects the first and sets the width they need.</summary>
    public void SetItems(IReadOnlyList<string> items)
    {
        _items.Clear();
        var inset = Theme.Scale(4);
        var x = inset;
        foreach (var text in items)
        {
            // Each option is its bold text width plus 28 px. A 60 px text gives an 88 px option,
            // so the next one starts at 4 + 88 = 92.
            var width = TextRenderer.MeasureText(text, _selectedFont, Size.Empty, Flags).Width + Theme.Scale(28);
            _items.Add((text, x, width));
            x += width;
        }

        // The field is set directly rather than through SelectedIndex, so replacing the items
        // never raises SelectedIndexChanged. With an empty list, index 0 names no item, but
        // painting and the key checks only walk the existing items.
        _selectedIndex = 0;
        _hoveredIndex = -1;
        AccessibleDescription = _items.Count > 0 ? _items[0].Text : null;
        // The width is the inset on both sides plus the sum of the option widths.
        Width = x + inset;
        Invalidate();
    }

    /// <summary>
    /// Claiming Left and Right as input keys delivers them to OnKeyDown instead of letting the form
    /// use them for focus movement.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The selection stops at either end and does not wrap.
        if (e.KeyCode == Keys.Left && _selectedIndex > 0)
        {
            SelectedIndex = _selectedIndex - 1;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Right && _selectedIndex < _items.Count - 1)
        {
            SelectedIndex = _selectedIndex + 1;
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = IndexAt(e.X);
        if (index != _hoveredIndex)
        {
            _hoveredIndex = index;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoveredIndex = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken before the hit test, so clicks on the inset or the border still focus the
        // control even though IndexAt gives -1 there and the selection stays.
        Focus();
        var index = IndexAt(e.X);
        if (e.Button == MouseButtons.Left && index >= 0)
        {
            SelectedIndex = index;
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
        using (var track = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Scale(8)))
        using (var trackBrush = new SolidBrush(highContrast ? SystemColors.Window : Theme.SurfaceMuted))
        using (var trackPen = new Pen(highContrast ? SystemColors.WindowText : Theme.Border))
        {
            graphics.FillPath(trackBrush, track);
            graphics.DrawPath(trackPen, track);
        }

        var inset = Theme.Scale(4);
        for (var index = 0; index < _items.Count; index++)
        {
            var (text, left, width) = _items[index];
            var item = new Rectangle(left, inset, width, Height - inset * 2);
            var selected = index == _selectedIndex;
            if (selected)
            {
                using var path = Theme.RoundedRectangle(new RectangleF(item.X + 0.5f, item.Y + 0.5f, item.Width - 1, item.Height - 1), Theme.Scale(6));
                using var brush = new SolidBrush(highContrast ? SystemColors.Highlight : Theme.Surface);
                // The accent border marks keyboard focus, and it shows only when the control is
                // focused and focus cues are on.
                using var pen = new Pen(highContrast ? SystemColors.WindowText : Focused && ShowFocusCues ? Theme.Accent : Theme.BorderStrong);
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }

            // In high contrast, system colours replace the theme colours. Otherwise the selected
            // and hovered options get the darker text colour.
            var color = highContrast ? (selected ? SystemColors.HighlightText : SystemColors.WindowText)
                : selected || index == _hoveredIndex ? Theme.Text : Theme.MutedText;
            TextRenderer.DrawText(graphics, text, selected ? _selectedFont : Font, item, color,
                Flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _selectedFont.Dispose();
        }

        base.Dispose(disposing);
    }

    private int IndexAt(int x) => _items.FindIndex(item => x >= item.Left && x < item.Left + item.Width);
}
