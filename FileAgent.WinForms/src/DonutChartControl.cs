/*
 * Draws a donut chart of per-category allocated sizes with a legend row per category below it, and
 * maps mouse positions back to a category. SetData either takes ready slices or groups file-type
 * summaries into slices, stores the totals, rebuilds the accessible description and repaints.
 * OnPaint computes the ring geometry and legend rows and stores them in _chartBounds, _ringWidth
 * and _legendHits. CategoryAt reads these fields for hover and click hit testing, so hit testing
 * follows the most recent paint. A left click on a slice or legend row raises CategoryClicked, and
 * SelectedCategory dims every other slice and row.
 */
namespace FileAgent.WinForms;

using System.ComponentModel;
using System.Drawing;
using FileAgent.Core;

/// <summary>Zeichnet Kategorien als Donut mit zugänglicher Legende.</summary>
internal sealed class DonutChartControl : Control
{
    private long _totalSize, _totalFiles;
    private string? _selectedCategory, _hoveredCategory;
    /// <summary>
    /// Legend row rectangles from the last paint, cleared and refilled on each non-empty paint;
    /// CategoryAt checks them before testing the ring.
    /// </summary>
    private readonly List<(string Category, Rectangle Bounds)> _legendHits = [];
    private IReadOnlyList<CategorySlice> _slices = Array.Empty<CategorySlice>();
    /// <summary>
    /// _chartBounds and _ringWidth stay zero until the first non-empty paint, so CategoryAt cannot
    /// hit the ring before then.
    /// </summary>
    private Rectangle _chartBounds;
    private int _ringWidth;
    public event Action<string>? CategoryClicked;

    public DonutChartControl()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        SetStyle(ControlStyles.Selectable, true);
        AccessibleRole = AccessibleRole.Graphic;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? SelectedCategory { get => _selectedCategory; set { _selectedCategory = value; Invalidate(); } }
    public void SetData(IReadOnlyList<CategorySlice> slices, long totalSize, long totalFiles)
    {
        _slices = slices;
        _totalSize = totalSize;
        _totalFiles = totalFiles;
        // Percentages are rounded to whole numbers, and a non-positive total yields 0 instead of
        // dividing by zero; a slice of 250 in a total of 1000 reads "Category 25 Prozent".
        AccessibleDescription = string.Join(", ", slices.Select(slice => $"{slice.Category} {(totalSize > 0 ? slice.AllocatedSize * 100.0 / totalSize : 0):0} Prozent"));
        Invalidate();
    }
    public void SetData(IReadOnlyList<FileTypeSummary> items)
    {
        // Groups summaries by exact, case-sensitive category name, then sums sizes and file
        // counts. The slices are sorted largest first, so the biggest one starts at the top of the
        // ring. Totals are recomputed from the slices.
        var slices = items.GroupBy(item => item.Category, StringComparer.Ordinal)
            .Select(group => new CategorySlice(group.Key, group.Sum(item => item.AllocatedSize), group.Sum(item => item.FileCount)))
            .OrderByDescending(slice => slice.AllocatedSize).ToArray();
        SetData(slices, slices.Sum(slice => slice.AllocatedSize), slices.Sum(slice => slice.FileCount));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // A non-positive total is treated as empty, which also keeps the divisions by _totalSize
        // below from running.
        bool empty = _slices.Count == 0 || _totalSize <= 0;
        if (empty)
        {
            using var brush = new SolidBrush(Theme.MutedText);
            using var emptyFont = Theme.Font(9.0f);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("Keine Dateitypen vorhanden", emptyFont, brush, ClientRectangle, format);
            return;
        }
        int legendRowHeight = Scale(24);
        // The legend needs one row per slice plus a margin, and the diameter gets whatever is
        // left, clamped to 120–220 scaled pixels. At 96 DPI, a 300×400 control with 5 slices gives
        // legendTop 136 and limit min(268, 240) = 240, so the diameter is 220 and the ring is
        // max(18, 31) = 31.
        int legendTop = _slices.Count * legendRowHeight + Scale(16);
        int limit = Math.Min(Width - Scale(32), Height - legendTop - Scale(24));
        int diameter = Math.Clamp(limit, Scale(120), Scale(220));
        var chart = new Rectangle((Width - diameter) / 2, Scale(8), diameter, diameter);
        int ring = Math.Max(Scale(18), diameter / 7);
        _chartBounds = chart;
        _ringWidth = ring;
        _legendHits.Clear();
        // GDI+ measures angles clockwise from 3 o'clock, so -90 starts the first slice at 12
        // o'clock.
        float start = -90;
        bool hc = SystemInformation.HighContrast;
        foreach (var slice in _slices)
        {
            // The sweep is proportional to size: 250 of 1000 gives 90 degrees.
            float sweep = (float)(slice.AllocatedSize * 360.0 / _totalSize);
            Color color = hc ? SystemColors.WindowText : Theme.CategoryColor(slice.Category);
            // With no selection every slice is drawn fully opaque; otherwise non-selected slices
            // use alpha 70.
            bool active = _selectedCategory is null || string.Equals(_selectedCategory, slice.Category, StringComparison.Ordinal);
            using var brush = new SolidBrush(active ? color : Color.FromArgb(70, color));
            g.FillPie(brush, chart, start, sweep);
            if (hc)
            {
                using var separator = new Pen(SystemColors.Window, 2);
                g.DrawPie(separator, chart, start, sweep);
            }
            start += sweep;
        }
        // The ring comes from full pies overpainted by a white ellipse inset by the ring width on
        // every side.
        var inner = Rectangle.Inflate(chart, -ring, -ring);
        using (var hole = new SolidBrush(Color.White)) g.FillEllipse(hole, inner);
        // White separator lines run from the inner to the outer radius at each slice's start
        // angle. They accumulate angles the same way as the pie loop, so they line up with the
        // slice edges.
        using (var separator = new Pen(Color.White, 2))
        {
            float angle = -90;
            foreach (var slice in _slices)
            {
                double radians = angle * Math.PI / 180;
                float cx = chart.X + chart.Width / 2f, cy = chart.Y + chart.Height / 2f;
                float outerRadius = chart.Width / 2f, innerRadius = inner.Width / 2f;
                g.DrawLine(separator, cx + (float)(Math.Cos(radians) * innerRadius),
                    cy + (float)(Math.Sin(radians) * innerRadius),
                    cx + (float)(Math.Cos(radians) * outerRadius),
                    cy + (float)(Math.Sin(radians) * outerRadius));
                angle += (float)(slice.AllocatedSize * 360.0 / _totalSize);
            }
        }
        using (var titleFont = Theme.Font(18, FontStyle.Bold))
        using (var subFont = Theme.Font(9.0f))
        {
            // The total size sits just above the vertical centre of the hole, with the file count
            // directly beneath it.
            var textArea = new Rectangle(inner.X, inner.Y + inner.Height / 2 - Scale(22), inner.Width, Scale(28));
            TextRenderer.DrawText(g, SizeFormatter.Format(_totalSize), titleFont, textArea, Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            var sub = new Rectangle(inner.X, textArea.Bottom, inner.Width, Scale(18));
            TextRenderer.DrawText(g, $"in {_totalFiles:N0} Dateien", subFont, sub, Theme.MutedText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
        int y = chart.Bottom + Scale(16);
        using var font = Theme.Font(9.0f);
        using var bold = Theme.Font(9.0f, FontStyle.Bold);
        int left = Scale(4), right = Width - Scale(4), percentWidth = Scale(56), sizeWidth = Scale(72);
        foreach (var slice in _slices)
        {
            // Rows that would extend past the bottom edge are neither drawn nor registered as hit
            // targets.
            if (y + legendRowHeight > Height) break;
            Color color = hc ? SystemColors.WindowText : Theme.CategoryColor(slice.Category);
            bool selected = string.Equals(_selectedCategory, slice.Category, StringComparison.Ordinal);
            bool muted = _selectedCategory is not null && !selected;
            Color textColor = muted ? Theme.MutedText : Theme.Text;
            int swatch = Scale(10);
            // The hit rectangle spans the full control width, not just the text.
            var rowBounds = new Rectangle(0, y, Width, legendRowHeight);
            _legendHits.Add((slice.Category, rowBounds));
            // The row background is skipped in high contrast mode; otherwise a selected row uses
            // SoftBlue and a hovered one uses MenuHover.
            if (!hc && (selected || string.Equals(_hoveredCategory, slice.Category, StringComparison.Ordinal)))
            {
                using var rowPath = Theme.RoundedRectangle(new RectangleF(.5f, y + .5f, Width - 1.5f, legendRowHeight - 1), Scale(6));
                using var rowBrush = new SolidBrush(selected ? Theme.SoftBlue : Theme.MenuHover);
                g.FillPath(rowBrush, rowPath);
            }
            using (var brush = new SolidBrush(muted ? Color.FromArgb(90, color) : color))
            using (var path = Theme.RoundedRectangle(new RectangleF(left, y + (legendRowHeight - swatch) / 2f, swatch, swatch), Scale(3)))
                g.FillPath(brush, path);
            double percent = _totalSize > 0 ? slice.AllocatedSize * 100.0 / _totalSize : 0;
            TextRenderer.DrawText(g, $"{percent:0.0} %", bold, new Rectangle(right - percentWidth, y, percentWidth, legendRowHeight),
                textColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, SizeFormatter.Format(slice.AllocatedSize), font,
                new Rectangle(right - percentWidth - sizeWidth, y, sizeWidth, legendRowHeight), Theme.MutedText,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // The label gets the width left after the swatch and the size and percent columns,
            // with a minimum of 10 pixels, and is truncated with an ellipsis.
            int labelLeft = left + swatch + Scale(8);
            TextRenderer.DrawText(g, slice.Category, font,
                new Rectangle(labelLeft, y, Math.Max(10, right - percentWidth - sizeWidth - labelLeft - Scale(8)), legendRowHeight),
                textColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            y += legendRowHeight;
        }
    }

    /// <summary>
    /// Legend rows take precedence over the ring. For the ring, the distance from the centre must
    /// lie between the inner and outer radius. Atan2 gives 0 at 3 o'clock and runs clockwise
    /// because screen y grows downward. Adding 90 moves zero to 12 o'clock, and the modulo keeps
    /// the angle in [0, 360). A point directly right of the centre gives 90, so a first slice of
    /// 25% (ending at 90) is returned.
    /// </summary>
    internal string? CategoryAt(Point location)
    {
        foreach (var hit in _legendHits)
            if (hit.Bounds.Contains(location)) return hit.Category;
        if (_chartBounds.Width <= 0 || _totalSize <= 0) return null;
        double centerX = _chartBounds.X + _chartBounds.Width / 2.0, centerY = _chartBounds.Y + _chartBounds.Height / 2.0;
        double dx = location.X - centerX, dy = location.Y - centerY, distance = Math.Sqrt(dx * dx + dy * dy);
        double outer = _chartBounds.Width / 2.0, inner = outer - _ringWidth;
        if (distance > outer || distance < inner) return null;
        double angle = (Math.Atan2(dy, dx) * 180 / Math.PI + 90 + 360) % 360, start = 0;
        foreach (var slice in _slices)
        {
            start += slice.AllocatedSize * 360.0 / _totalSize;
            if (angle <= start) return slice.Category;
        }
        // Catches angles just beyond the last cumulative sum caused by floating-point rounding.
        return _slices.Count > 0 ? _slices[^1].Category : null;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        string? category = CategoryAt(e.Location);
        // Shows a hand cursor over any hit, and repaints only when the hovered category actually
        // changes.
        Cursor = category is null ? Cursors.Default : Cursors.Hand;
        if (!string.Equals(category, _hoveredCategory, StringComparison.Ordinal))
        {
            _hoveredCategory = category;
            Invalidate();
        }
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Removes the hover highlight when the pointer leaves the control.
        if (_hoveredCategory is not null) { _hoveredCategory = null; Invalidate(); }
    }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only left clicks select a category.
        if (e.Button != MouseButtons.Left) return;
        string? category = CategoryAt(e.Location);
        if (category is not null) CategoryClicked?.Invoke(category);
    }
    /// <summary>
    /// Converts 96-DPI logical pixels to device pixels: at 144 DPI, 24 becomes 36.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96.0);
}
