/*
 * Draws a clickable path of named segments in one row, with the last segment shown in bold as the
 * current location and not clickable. SetSegments stores the names and resets hover and keyboard
 * focus. Each paint runs BuildLayout, which folds middle segments into an ellipsis when the row is
 * too narrow, and records the bounds of the clickable segments in _hitAreas. The mouse and
 * keyboard handlers read those bounds or the focused index and report the chosen segment's
 * position in the name list through SegmentClicked, so hit testing always reflects the most recent
 * paint.
 */
namespace FileAgent.WinForms;

using System.ComponentModel;

internal sealed class BreadcrumbBar : Control
{
    /// <summary>
    /// Measuring flags for segment widths; NoPrefix keeps an ampersand in a folder name from being
    /// treated as a mnemonic.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine
        | TextFormatFlags.NoPadding
        | TextFormatFlags.NoPrefix
        | TextFormatFlags.VerticalCenter;

    private readonly List<string> _names = [];
    /// <summary>
    /// Rebuilt on every paint, and only for segments that are clickable, so the ellipsis and the
    /// current segment never appear here.
    /// </summary>
    private readonly List<(int Index, Rectangle Bounds)> _hitAreas = [];
    private readonly Font _currentFont = Theme.Font(9.75F, FontStyle.Bold);
    /// <summary>
    /// -1 means no segment; otherwise these hold positions in _names.
    /// </summary>
    private int _hoveredIndex = -1;
    private int _focusedIndex = -1;

    public BreadcrumbBar()
    {
        DoubleBuffered = true;
        // Selectable together with TabStop lets the bar take keyboard focus, and ResizeRedraw
        // repaints on resize because the layout depends on Width.
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        Font = Theme.Font(9.75F);
        BackColor = Theme.Surface;
        TabStop = true;
        AccessibleRole = AccessibleRole.ToolBar;
        AccessibleName = "Ebene der Treemap";
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<string> Segments => _names;

    public event Action<int>? SegmentClicked;

    public void SetSegments(IEnumerable<string> names)
    {
        _names.Clear();
        _names.AddRange(names);
        // Focus starts on the parent of the current segment, since the last one cannot be clicked;
        // with zero or one name this gives -1.
        _focusedIndex = Math.Max(-1, _names.Count - 2);
        _hoveredIndex = -1;
        AccessibleDescription = string.Join(" › ", _names);
        Invalidate();
    }

    // Keeps the current location short when the control becomes narrower while preserving
    // the first and the current segment.
    private List<(int Index, string Label, Rectangle Bounds)> BuildLayout()
    {
        int pad = Scale(6);
        int separatorWidth = TextRenderer.MeasureText("›", Font, Size.Empty, Flags).Width + Scale(4);
        List<int> widths = _names.Select((name, index) =>
            TextRenderer.MeasureText(name, index == _names.Count - 1 ? _currentFont : Font, Size.Empty, Flags).Width + pad * 2).ToList();
        List<int> visible = [.. Enumerable.Range(0, _names.Count)];

        int Required() => visible.Sum(index => index < 0
            ? TextRenderer.MeasureText("…", Font).Width + pad * 2
            : widths[index])
            + Math.Max(0, visible.Count - 1) * separatorWidth;

        // Trace for five names that do not fit: [0,1,2,3,4] becomes [0,-1,2,3,4], then [0,-1,3,4],
        // then [0,-1,4], and stops at three entries. The first pass swaps a segment for the
        // ellipsis, so the count only falls from the second pass on.
        while (visible.Count > 3 && Required() > Width)
        {
            // The segment right after the ellipsis is always the one removed, so the first and
            // last entries stay.
            int remove = visible.Contains(-1) ? visible.IndexOf(-1) + 1 : 1;
            if (remove >= visible.Count - 1)
            {
                break;
            }

            visible.RemoveAt(remove);
            if (!visible.Contains(-1))
            {
                visible.Insert(1, -1);
            }
        }

        var result = new List<(int, string, Rectangle)>();
        int x = 0;
        foreach (int index in visible)
        {
            string label = index < 0 ? "…" : _names[index];
            int width = index < 0 ? TextRenderer.MeasureText("…", Font).Width + pad * 2 : widths[index];
            // A segment that still does not fit is cut to the space left, but to no less than 24
            // scaled pixels, so the last one can reach past the right edge.
            width = Math.Min(width, Math.Max(Scale(24), Width - x));
            result.Add((index, label, new Rectangle(x, Scale(1), width, Height - Scale(2))));
            x += width + separatorWidth;
        }

        return result;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Cleared before the layout is rebuilt so that stale bounds from a wider or older layout
        // cannot be hit.
        _hitAreas.Clear();

        var layout = BuildLayout();
        for (int visiblePosition = 0; visiblePosition < layout.Count; visiblePosition++)
        {
            (int index, string label, Rectangle bounds) = layout[visiblePosition];
            bool current = index == _names.Count - 1;

            if (index >= 0 && !current)
            {
                _hitAreas.Add((index, bounds));
                // A focused segment is highlighted only while the control has focus, and the
                // border only when Windows shows focus cues.
                if (index == _hoveredIndex || (Focused && index == _focusedIndex))
                {
                    using System.Drawing.Drawing2D.GraphicsPath background = Theme.RoundedRectangle(bounds, 6F * Theme.DeviceDpi / 96F);
                    using var fill = new SolidBrush(Theme.SoftBlue);
                    graphics.FillPath(fill, background);
                    if (Focused && index == _focusedIndex && ShowFocusCues)
                    {
                        using var border = new Pen(Theme.Accent, Math.Max(1.5F, 2F * Theme.DeviceDpi / 96F));
                        graphics.DrawPath(border, background);
                    }
                }
            }

            // Text is inset 6 scaled pixels inside the highlight, and EndEllipsis marks labels
            // that BuildLayout had to cut short.
            Rectangle textBounds = Rectangle.Inflate(bounds, -Scale(6), 0);
            Color foreground = index < 0 ? Theme.MutedText : current ? Theme.Text : Theme.Primary;
            TextRenderer.DrawText(graphics, label, current ? _currentFont : Font, textBounds, foreground,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            if (visiblePosition < layout.Count - 1)
            {
                var separatorBounds = new Rectangle(bounds.Right + Scale(1), 0, Scale(10), Height);
                TextRenderer.DrawText(graphics, "›", Font, separatorBounds, Theme.MutedText,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        (int Index, Rectangle Bounds) area = _hitAreas.FirstOrDefault(area => area.Bounds.Contains(e.Location));
        // FirstOrDefault yields a tuple with an empty rectangle when nothing is hit, which maps to
        // -1.
        int nextHover = area.Bounds.IsEmpty ? -1 : area.Index;
        Cursor = nextHover >= 0 ? Cursors.Hand : Cursors.Default;
        // Invalidating only on a change avoids a repaint on every mouse move within the same
        // segment.
        if (nextHover != _hoveredIndex)
        {
            _hoveredIndex = nextHover;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoveredIndex = -1;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        (int Index, Rectangle Bounds) area = _hitAreas.FirstOrDefault(area => area.Bounds.Contains(e.Location));
        if (!area.Bounds.IsEmpty)
        {
            SegmentClicked?.Invoke(area.Index);
        }
    }

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // With fewer than two names no segment is clickable, so there is nothing to navigate.
        if (_names.Count < 2)
        {
            return;
        }

        switch (e.KeyCode)
        {
            case Keys.Left:
                _focusedIndex = Math.Max(0, _focusedIndex - 1);
                Invalidate();
                e.Handled = true;
                break;
            case Keys.Right:
                // Capped at Count - 2 so the current segment never receives focus. A segment
                // folded into the ellipsis can still be focused; it is then drawn without a
                // highlight, but Enter still reports it.
                _focusedIndex = Math.Min(_names.Count - 2, _focusedIndex + 1);
                Invalidate();
                e.Handled = true;
                break;
            case Keys.Enter:
            case Keys.Space:
                if (_focusedIndex >= 0)
                {
                    SegmentClicked?.Invoke(_focusedIndex);
                }
                e.Handled = true;
                break;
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

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the bold font created here is owned by the control; the Font property is left
            // to the base class.
            _currentFont.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Converts 96-DPI design pixels to device pixels; at 144 DPI, for example, Scale(6) gives 9.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96.0);
}
