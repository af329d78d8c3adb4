/*
 * Draws a ring chart of up to eight file-type summaries. Each slice is sized by its share of their
 * combined AllocatedSize. The total appears in the white centre, and a colour-keyed legend of
 * extensions and percentages sits underneath. SetData stores the list and requests a repaint; all
 * measuring happens in OnPaint from the current size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using FileAgent.Core;

namespace FileAgent.WinForms;

internal sealed class DonutChartControl : Control
{
    /// <summary>
    /// Eight colours, matching the cap in SetData, so each slice and its legend entry share a
    /// distinct colour. The modulo in OnPaint wraps round if there are ever more items than
    /// colours.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Theme.Primary,
        Theme.Teal,
        Color.FromArgb(55, 125, 230),
        Color.FromArgb(111, 88, 203),
        Color.FromArgb(38, 161, 165),
        Color.FromArgb(244, 169, 59),
        Color.FromArgb(228, 104, 122),
        Color.FromArgb(121, 140, 168)
    };

    private IReadOnlyList<FileTypeSummary> _items = Array.Empty<FileTypeSummary>();

    public DonutChartControl()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        // Needed because every size and position in OnPaint is derived from Width and Height.
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    public void SetData(IReadOnlyList<FileTypeSummary> items)
    {
        // Only the first eight items, in the given order, are kept. The total and the percentages
        // are computed over these alone.
        _items = items.Take(8).ToArray();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        long total = _items.Sum(item => item.AllocatedSize);
        // This also covers an empty list, whose sum is 0.
        if (total <= 0)
        {
            using var brush = new SolidBrush(Theme.MutedText);
            using var font = Theme.Font(10f);
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            e.Graphics.DrawString("Keine Dateitypen vorhanden", font, brush, ClientRectangle, format);
            return;
        }

        // Leaves 40 pixels across and 170 below for the legend, clamped to 100–260. A 400×500
        // control gives min(360, 330) = 330, which is clamped to 260.
        int diameter = Math.Min(Width - 40, Height - 170);
        diameter = Math.Clamp(diameter, 100, 260);
        var rect = new Rectangle((Width - diameter) / 2, 20, diameter, diameter);
        // GDI+ measures angles clockwise from three o'clock, so −90 starts the first slice at the
        // top. Sizes 300 and 100 give sweeps of 270 and 90 degrees.
        float start = -90;
        for (int i = 0; i < _items.Count; i++)
        {
            float sweep = (float)((double)_items[i].AllocatedSize / total * 360d);
            using var brush = new SolidBrush(Palette[i % Palette.Length]);
            e.Graphics.FillPie(brush, rect, start, sweep);
            start += sweep;
        }

        // Shrinking by a quarter of the diameter on each side leaves a hole half as wide as the
        // ring: 130 for 260.
        var hole = Rectangle.Inflate(rect, -diameter / 4, -diameter / 4);
        using (var background = new SolidBrush(Color.White)) e.Graphics.FillEllipse(background, hole);
        using var primaryFont = Theme.Font(13, FontStyle.Bold);
        using var primaryBrush = new SolidBrush(Theme.PrimaryDark);
        using var secondaryFont = Theme.Font(8.5f);
        using var secondaryBrush = new SolidBrush(Theme.MutedText);
        using var centered = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        e.Graphics.DrawString(SizeFormatter.Format(total), primaryFont, primaryBrush, hole, centered);
        var secondary = new Rectangle(hole.X, hole.Y + hole.Height / 2 + 15, hole.Width, 22);
        using var horizontallyCentered = new StringFormat { Alignment = StringAlignment.Center };
        e.Graphics.DrawString("zugeordnet", secondaryFont, secondaryBrush, secondary, horizontallyCentered);

        int y = rect.Bottom + 24;
        // Rows are 23 pixels apart, starting 24 below the ring, and stop before the bottom 20
        // pixels. On short controls, some items get no legend entry.
        for (int i = 0; i < _items.Count && y < Height - 20; i++)
        {
            using var brush = new SolidBrush(Palette[i % Palette.Length]);
            using var text = new SolidBrush(Theme.Text);
            using var font = Theme.Font(8.75f);
            e.Graphics.FillRectangle(brush, 18, y + 3, 10, 10);
            double share = (double)_items[i].AllocatedSize / total * 100;
            string label = $"{_items[i].Extension}  {share:0.0} %";
            e.Graphics.DrawString(label, font, text, 36, y);
            y += 23;
        }
    }
}
