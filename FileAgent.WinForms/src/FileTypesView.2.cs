/*
 * Shows a scan result's file-type summaries as a table beside a ring chart. SetResult is the only
 * way data comes in: it replaces the grid rows, recomputes the total used for shares, and hands
 * the same list to the chart. The "Belegt" column is custom-painted with a bar proportional to
 * each row's share. An overlay label covers the grid while there are no items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using FileAgent.Core;

namespace FileAgent.WinForms;

internal sealed class FileTypesView : UserControl
{
    private readonly DataGridView _grid;
    private readonly DonutChartControl _chart;
    private readonly ShellIconProvider _iconProvider = new();
    private readonly Label _emptyState;
    private IReadOnlyList<FileTypeSummary> _items = Array.Empty<FileTypeSummary>();
    /// <summary>
    /// Sum of all items' AllocatedSize, kept at least 1 so shares and bar widths never divide by
    /// zero. The chart totals at most eight items, so its percentages can differ from the grid's
    /// when there are more.
    /// </summary>
    private long _totalSize;

    public FileTypesView()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(20);
        var header = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.Background };
        header.Controls.Add(new Label { AutoSize = true, Text = "Dateitypen", Font = Theme.Font(18, FontStyle.Bold), ForeColor = Theme.PrimaryDark, Location = new Point(2, 0) });
        header.Controls.Add(new Label { AutoSize = true, Text = "Welche Dateiformate belegen den meisten Speicher?", Font = Theme.Font(9.5f), ForeColor = Theme.MutedText, Location = new Point(4, 38) });

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 8, BackColor = Theme.Background };
        // Re-applied on every resize of the split container.
        split.Resize += (_, _) => SplitContainerLayout.Position(split, 780, 0.7);
        var gridCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1) };
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false
        };
        Theme.ConfigureGrid(_grid);
        _grid.Columns.Add(new DataGridViewImageColumn
        {
            Name = "Symbol",
            HeaderText = string.Empty,
            ToolTipText = "Dateitypsymbol",
            Width = 46,
            MinimumWidth = 40,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Erweiterung", HeaderText = "Erweiterung", Width = 150 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kategorie", HeaderText = "Kategorie", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Dateien", HeaderText = "Dateien", Width = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Belegt", HeaderText = "Belegt", Width = 140 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Anteil", HeaderText = "Anteil", Width = 100 });
        _grid.CellPainting += GridOnCellPainting;
        gridCard.Controls.Add(_grid);
        _emptyState = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Noch keine Dateitypen vorhanden\n\nStarten Sie eine Analyse, um die Speicherverteilung nach Dateiformaten zu sehen.",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = Theme.Font(10f),
            ForeColor = Theme.MutedText,
            BackColor = Color.White
        };
        gridCard.Controls.Add(_emptyState);
        // Added after the fill-docked grid, so it is brought to the front to be seen over it.
        _emptyState.BringToFront();

        var chartCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        _chart = new DonutChartControl { Dock = DockStyle.Fill };
        chartCard.Controls.Add(_chart);
        split.Panel1.Padding = new Padding(0, 0, 4, 0);
        split.Panel2.Padding = new Padding(4, 0, 0, 0);
        split.Panel1.Controls.Add(gridCard);
        split.Panel2.Controls.Add(chartCard);

        // Docking starts from the back of the z-order. Adding the top-docked header last lets it
        // claim its 70 pixels before the fill-docked split takes the rest.
        Controls.Add(split);
        Controls.Add(header);
    }

    public void SetResult(ScanResult? result)
    {
        // A null result clears the view the same way as a result with no file types.
        _items = result?.FileTypes ?? Array.Empty<FileTypeSummary>();
        _emptyState.Visible = _items.Count == 0;
        _totalSize = Math.Max(1, _items.Sum(item => item.AllocatedSize));
        // Old rows are removed so repeated calls do not accumulate.
        _grid.Rows.Clear();
        foreach (var item in _items)
        {
            // Sizes 600, 300 and 100 give a total of 1000 and shares of 60.0 %, 30.0 % and 10.0 %.
            double share = (double)item.AllocatedSize / _totalSize * 100;
            // Values follow the column order: icon, extension, category, count with the current
            // culture's group separators, formatted size, share.
            int rowIndex = _grid.Rows.Add(
                _iconProvider.GetFileIcon(item.Extension),
                item.Extension,
                item.Category,
                item.FileCount.ToString("N0"),
                SizeFormatter.Format(item.AllocatedSize, item.IsApproximate),
                $"{share:0.0} %");
            _grid.Rows[rowIndex].Cells[0].ToolTipText = $"Windows-Symbol für {item.Extension}";
            // Painting reads the item from Tag, so the bar follows its row when a column is sorted.
            _grid.Rows[rowIndex].Tag = item;
        }

        _chart.SetData(_items);
    }

    private void GridOnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Column 4 is "Belegt". Adding or reordering columns shifts this index. Header rows and
        // rows without an item are painted normally.
        if (e.RowIndex < 0 || e.ColumnIndex != 4 || _grid.Rows[e.RowIndex].Tag is not FileTypeSummary summary)
        {
            return;
        }

        // The background, including any selection colour, is painted first, then the bar, then the
        // content, so the size text lies over the bar. Handled stops the grid from painting the
        // cell again.
        e.PaintBackground(e.ClipBounds, true);
        // Clamped so the bar stays inside the cell. For 300 of 1000 in a 146-pixel cell, the bar
        // is (146 − 6) × 0.3 = 42 pixels wide, inset 3 at the sides and 6 at top and bottom.
        double fraction = Math.Clamp((double)summary.AllocatedSize / _totalSize, 0, 1);
        var rect = new Rectangle(e.CellBounds.X + 3, e.CellBounds.Y + 6, (int)((e.CellBounds.Width - 6) * fraction), e.CellBounds.Height - 12);
        using var brush = new SolidBrush(Color.FromArgb(72, Theme.Teal));
        e.Graphics?.FillRectangle(brush, rect);
        e.PaintContent(e.ClipBounds);
        e.Handled = true;
    }

    /// <summary>
    /// The icon provider created by this view is released with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _iconProvider.Dispose();
        }

        base.Dispose(disposing);
    }
}
