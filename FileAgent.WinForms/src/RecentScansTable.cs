/*
 * A focusable, owner-drawn list of recent scans that turns a click, Enter or Space into an
 * ActionRequested event for one entry. SetEntries stores the list and the currently loaded path
 * and then invalidates the control, so OnPaint redraws from those fields. OnPaint gets its column
 * layout from Columns, and the mouse handlers map a pointer's Y position to a row through RowAt.
 * Hover and keyboard focus are two separate indices into the entries list. MeasureHeight reads the
 * stored list, so call it after SetEntries.
 */
using System.Drawing.Drawing2D;
using FileAgent.Core;

namespace FileAgent.WinForms;

/// <summary>
/// The recent scans as a small table: target, time, size, files and an action. A click on a row,
/// or Enter on the focused row, raises ActionRequested; the row of the result that is loaded now
/// reads "Öffnen" instead of "Analysieren". Narrow tables drop the file count first.
/// </summary>
internal sealed class RecentScansTable : Control
{
    private const int HeaderHeight = 32;
    private const int RowHeight = 44;
    private const int EmptyHeight = 56;
    /// <summary>
    /// These flags are shared by every cell, and the path cell swaps EndEllipsis for PathEllipsis.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
        | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;

    private readonly Font _headerFont = Theme.Font(8.5f, FontStyle.Bold);
    private readonly Font _pathFont = Theme.Font(9.75f, FontStyle.Bold);
    private readonly Font _actionFont = Theme.Font(9.25f, FontStyle.Bold);
    private IReadOnlyList<RecentScanEntry> _entries = [];
    private string? _currentPath;
    /// <summary>
    /// -1 means no row is under the pointer.
    /// </summary>
    private int _hoveredIndex = -1;
    /// <summary>
    /// This is an index into _entries. It starts at 0 even while the list is empty, so the keyboard
    /// handler checks for an empty list before using it.
    /// </summary>
    private int _focusedIndex;

    public RecentScansTable()
    {
        // The whole control is painted in OnPaint with double buffering. ResizeRedraw is needed
        // because the columns depend on Width, and Selectable lets the control take keyboard
        // focus.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Theme.Surface;
        Font = Theme.Font(9.25f);
        TabStop = true;
        AccessibleRole = AccessibleRole.Table;
        AccessibleName = "Zuletzt analysierte Ziele";
    }

    public event Action<RecentScanEntry>? ActionRequested;

    public void SetEntries(IReadOnlyList<RecentScanEntry> entries, string? currentPath)
    {
        _entries = entries;
        _currentPath = currentPath;
        _hoveredIndex = -1;
        // This keeps focus inside the new list. A focus of 5 with 3 new entries becomes min(5, 2)
        // = 2, and an empty list gives 0.
        _focusedIndex = Math.Min(_focusedIndex, Math.Max(0, entries.Count - 1));
        // Screen readers get every path, joined with commas.
        AccessibleDescription = entries.Count == 0 ? "Noch keine Analysen" : string.Join(", ", entries.Select(entry => entry.Path));
        Invalidate();
    }

    /// <summary>Header plus one row per entry, or the empty message.</summary>
    public int MeasureHeight() =>
        _entries.Count == 0 ? Theme.Scale(EmptyHeight) : Theme.Scale(HeaderHeight) + _entries.Count * Theme.Scale(RowHeight);

    /// <summary>
    /// Up and Down are normally used by the form for navigation, so returning true here sends them
    /// to OnKeyDown instead.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_entries.Count == 0)
        {
            return;
        }

        if (e.KeyCode is Keys.Up or Keys.Down)
        {
            // Movement is clamped and does not wrap, so pressing Up on row 0 stays on row 0.
            _focusedIndex = Math.Clamp(_focusedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, _entries.Count - 1);
            Invalidate();
            e.Handled = true;
        }
        else if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            // The empty-list return above, together with the clamping, keeps _focusedIndex a valid
            // index at this point.
            ActionRequested?.Invoke(_entries[_focusedIndex]);
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = RowAt(e.Y);
        Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
        // The control only repaints when the hovered row actually changes, not on every mouse
        // move.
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

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var index = RowAt(e.Y);
        if (e.Button == MouseButtons.Left && index >= 0)
        {
            // A click moves the keyboard focus index to the clicked row, so a later Enter acts on
            // the same row.
            _focusedIndex = index;
            ActionRequested?.Invoke(_entries[index]);
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Painting checks Focused to draw the focus frame, so a repaint is needed when focus
        // arrives or leaves.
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
        // In high-contrast mode, system colours replace every theme colour.
        var highContrast = SystemInformation.HighContrast;
        var text = highContrast ? SystemColors.WindowText : Theme.Text;
        var muted = highContrast ? SystemColors.WindowText : Theme.MutedText;
        var pad = Theme.Scale(20);
        if (_entries.Count == 0)
        {
            // Math.Max(1, ...) keeps the text rectangle's width positive on a control narrower
            // than twice the padding.
            TextRenderer.DrawText(graphics, "Noch keine Analysen. Analysierte Ziele erscheinen hier.", Font,
                new Rectangle(pad, 0, Math.Max(1, Width - pad * 2), Height), muted, Flags);
            return;
        }

        var columns = Columns(pad);
        using var linePen = new Pen(highContrast ? SystemColors.WindowText : Theme.Border);
        var headerHeight = Theme.Scale(HeaderHeight);
        using (var headerBrush = new SolidBrush(highContrast ? SystemColors.Window : Theme.SurfaceMuted))
        {
            graphics.FillRectangle(headerBrush, 0, 0, Width, headerHeight);
        }

        // This draws the top border and the line under the header.
        graphics.DrawLine(linePen, 0, 0, Width, 0);
        graphics.DrawLine(linePen, 0, headerHeight - 1, Width, headerHeight - 1);
        foreach (var (caption, bounds, right) in new[]
        {
            ("ZIEL", columns.Path, false), ("STAND", columns.When, false), ("BELEGT", columns.Size, true),
            ("DATEIEN", columns.Files, true),
        })
        {
            // The Files column has zero width on narrow tables, so its caption is skipped.
            if (bounds.Width > 0)
            {
                TextRenderer.DrawText(graphics, caption, _headerFont, new Rectangle(bounds.X, 0, bounds.Width, headerHeight), muted,
                    Flags | (right ? TextFormatFlags.Right : TextFormatFlags.Left));
            }
        }

        var rowHeight = Theme.Scale(RowHeight);
        for (var index = 0; index < _entries.Count; index++)
        {
            var entry = _entries[index];
            // At 100% scale, row 2 starts at 32 + 2 × 44 = 120.
            var top = headerHeight + index * rowHeight;
            var row = new Rectangle(0, top, Width, rowHeight);
            // The focus highlight appears only when the control has focus and Windows is showing
            // keyboard focus cues.
            var focused = Focused && ShowFocusCues && index == _focusedIndex;
            if (index == _hoveredIndex || focused)
            {
                using var hover = new SolidBrush(highContrast ? SystemColors.Highlight : Theme.MenuHover);
                graphics.FillRectangle(hover, row);
            }

            if (focused)
            {
                using var focusPen = new Pen(highContrast ? SystemColors.WindowText : Theme.Accent);
                graphics.DrawRectangle(focusPen, row.X + 1, row.Y + 1, row.Width - 3, row.Height - 3);
            }

            // Paths are compared case-insensitively after trimming trailing separators, so
            // "C:\Data\" matches "c:\data".
            var current = _currentPath is not null &&
                string.Equals(entry.Path.TrimEnd('\\', '/'), _currentPath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            // PathEllipsis shortens the middle of a long path so that both the drive and the last
            // folder stay visible.
            TextRenderer.DrawText(graphics, entry.Path, _pathFont, Cell(columns.Path, row), text, (Flags & ~TextFormatFlags.EndEllipsis) | TextFormatFlags.PathEllipsis);
            TextRenderer.DrawText(graphics, OverviewView.FormatWhen(entry.CompletedAt) + (entry.IsCancelled ? " · Teilergebnis" : string.Empty),
                Font, Cell(columns.When, row), muted, Flags);
            TextRenderer.DrawText(graphics, SizeFormatter.Format(entry.AllocatedSize), Font, Cell(columns.Size, row), text, Flags | TextFormatFlags.Right);
            if (columns.Files.Width > 0)
            {
                TextRenderer.DrawText(graphics, entry.FileCount.ToString("N0"), Font, Cell(columns.Files, row), muted, Flags | TextFormatFlags.Right);
            }

            TextRenderer.DrawText(graphics, current ? "Öffnen ›" : "Analysieren ›", _actionFont, Cell(columns.Action, row),
                highContrast ? SystemColors.WindowText : Theme.Primary, Flags | TextFormatFlags.Right);
            // Separators go only between rows and are inset by the padding.
            if (index < _entries.Count - 1)
            {
                graphics.DrawLine(linePen, pad, row.Bottom - 1, Width - pad, row.Bottom - 1);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _headerFont.Dispose();
            _pathFont.Dispose();
            _actionFont.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Fixed columns from the right (action, files, size, time); the path takes the rest. Below
    /// 560 px the file count is left out.
    /// </summary>
    private (Rectangle Path, Rectangle When, Rectangle Size, Rectangle Files, Rectangle Action) Columns(int pad)
    {
        // Worked example with Width 800 at 100% and pad 20: Action spans 680–780, Files 596–668,
        // Size 508–584, When 366–496, and Path starts at 20 with a width of 334.
        var gap = Theme.Scale(12);
        var right = Width - pad;
        var action = new Rectangle(right - Theme.Scale(100), 0, Theme.Scale(100), 0);
        right = action.Left - gap;
        // With Width 500 this gives Rectangle.Empty, and Size then starts right after the action
        // gap, at 292–368.
        var files = Width >= Theme.Scale(560) ? new Rectangle(right - Theme.Scale(72), 0, Theme.Scale(72), 0) : Rectangle.Empty;
        right = files.Width > 0 ? files.Left - gap : right;
        var size = new Rectangle(right - Theme.Scale(76), 0, Theme.Scale(76), 0);
        right = size.Left - gap;
        var when = new Rectangle(right - Theme.Scale(130), 0, Theme.Scale(130), 0);
        // Path keeps a minimum width of 40, so on very narrow tables it can overlap the When
        // column.
        var path = new Rectangle(pad, 0, Math.Max(Theme.Scale(40), when.Left - gap - pad), 0);
        return (path, when, size, files, action);
    }

    /// <summary>
    /// Columns carry only X and width, with height 0, so each cell takes its Y and height from the
    /// row.
    /// </summary>
    private static Rectangle Cell(Rectangle column, Rectangle row) => new(column.X, row.Y, column.Width, row.Height);

    private int RowAt(int y)
    {
        // For example, y = 120 gives (120 − 32) / 44 = 2.
        var index = (y - Theme.Scale(HeaderHeight)) / Theme.Scale(RowHeight);
        // Integer division truncates toward zero, so a header Y such as 10 would give index 0. The
        // y >= header check is what rejects those header hits.
        return y >= Theme.Scale(HeaderHeight) && index < _entries.Count ? index : -1;
    }
}
