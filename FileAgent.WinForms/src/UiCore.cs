/*
 * Provides two self-painting WinForms controls that scale with DPI and switch to system colours in
 * high-contrast mode. ToastPanel shows a one- or two-line message near the bottom centre of its
 * parent. It sizes itself to the measured text and buttons, hides after eight seconds unless
 * hovered, and can hand an optional callback to an undo button. TreemapControl takes a
 * DirectoryNode root and a table of hidden entries, rebuilds its tiles through TreemapLayoutEngine
 * whenever the root, the filter or the size changes, and colours each tile by its directory's
 * dominant category. Those category lookups are cached per node, and mouse and Enter-key input
 * raise NodeSelected and NavigateRequested for the host.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using FileAgent.Core;

namespace FileAgent.WinForms;

// ═══════════════════════════════════════════════════════════════════════════
// ToastPanel — inline confirmation with optional Undo
// ═══════════════════════════════════════════════════════════════════════════
internal sealed class ToastPanel : Control
{
    /// <summary>
    /// Fill is both the panel body and the label background, so the labels blend into the rounded
    /// shape painted in OnPaint.
    /// </summary>
    private static readonly Color Fill = Color.FromArgb(30, 41, 59);
    private static readonly Color Detail = Color.FromArgb(203, 213, 225);
    private static readonly Color Link = Color.FromArgb(142, 204, 255);

    private readonly Label _title;
    private readonly Label _detail;
    private readonly ModernButton _undoButton;
    private readonly ModernButton _closeButton;
    /// <summary>
    /// Drives auto-close. It is stopped by Hide and while the pointer is over the toast, and
    /// restarted by ShowMessage.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Held only while the toast is visible: Hide sets it to null, so closing the toast drops the
    /// callback.
    /// </summary>
    private Action? _undo;
    /// <summary>
    /// This flag and _hasDetail are set by ShowMessage before LayoutToast runs, and LayoutToast
    /// reads them to decide whether to reserve room for the undo button and the second text row.
    /// </summary>
    private bool _hasUndo;
    private bool _hasDetail;
    private UiIcon _icon = UiIcon.Check;

    public ToastPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        BackColor = Fill;
        Visible = false;
        Height = 56;
        AccessibleRole = AccessibleRole.Alert;
        _title = new Label { AutoSize = true, Font = Theme.Font(9f, FontStyle.Bold), ForeColor = Color.White, BackColor = Fill };
        _detail = new Label { AutoSize = true, Font = Theme.Font(9f), ForeColor = Detail, BackColor = Fill };
        _undoButton = new ModernButton { Text = "Rückgängig", AccessibleName = "Löschvorgang rückgängig machen" };
        Theme.StyleGhostButton(_undoButton, borderColor: Fill, highContrast: true);
        _undoButton.SetPalette(Fill, Link, Color.FromArgb(51, 65, 85), Color.FromArgb(71, 85, 105),
            Color.Transparent, Color.Transparent, Fill, Detail, Color.Transparent);
        // The callback is copied before Hide clears _undo. It runs only after hiding, so a new
        // toast shown by the callback is not hidden again right away.
        _undoButton.Click += (_, _) => { var undo = _undo; Hide(); undo?.Invoke(); };
        _closeButton = new ModernButton { Icon = UiIcon.Close, Size = new Size(32, 32), AccessibleName = "Meldung schließen" };
        Theme.StyleGhostButton(_closeButton, borderColor: Fill, highContrast: true);
        _closeButton.SetPalette(Fill, Detail, Color.FromArgb(51, 65, 85), Color.FromArgb(71, 85, 105),
            Color.Transparent, Color.Transparent, Fill, Detail, Color.Transparent);
        _closeButton.Padding = new Padding(0);
        _closeButton.Click += (_, _) => Hide();
        Controls.Add(_title); Controls.Add(_detail); Controls.Add(_undoButton); Controls.Add(_closeButton);
        // The interval is 8000 ms, so an untouched toast closes eight seconds after the latest
        // ShowMessage.
        _timer = new System.Windows.Forms.Timer { Interval = 8000 };
        _timer.Tick += (_, _) => Hide();
        // Hovering the toast or its labels and buttons pauses auto-close, and leaving the toast
        // restarts the full interval. A toast that is already hidden is not re-armed.
        foreach (var control in new Control[] { this, _title, _detail, _undoButton, _closeButton })
        {
            control.MouseEnter += (_, _) => _timer.Stop();
            // Moving from the panel onto one of its children also raises MouseLeave. The cursor
            // check keeps the timer stopped until the pointer is really outside the toast's client
            // area.
            control.MouseLeave += (_, _) => { if (Visible && !ClientRectangle.Contains(PointToClient(Cursor.Position))) _timer.Start(); };
        }
    }

    /// <summary>
    /// Kept out of the designer's property grid and out of serialization. Setting it only stores
    /// the glyph and repaints.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public UiIcon Icon
    {
        get => _icon;
        set { _icon = value; Invalidate(); }
    }

    /// <summary>
    /// Replaces whatever message is showing. An empty detail hides the second row and shrinks the
    /// toast to the one-line height. Because detail.Length is read, detail must not be null.
    /// </summary>
    public void ShowMessage(string title, string detail, Action? undo = null, UiIcon icon = UiIcon.Check)
    {
        _undo = undo;
        _icon = icon;
        _title.Text = title;
        _detail.Text = detail;
        _hasDetail = detail.Length > 0;
        _hasUndo = undo is not null;
        _detail.Visible = _hasDetail;
        _undoButton.Visible = _hasUndo;
        AccessibleName = detail.Length > 0 ? $"{title}. {detail}" : title;
        LayoutToast();
        // Stopping before starting restarts the full eight seconds even when a toast is already on
        // screen.
        Visible = true; BringToFront(); _timer.Stop(); _timer.Start(); Invalidate();
    }

    /// <summary>
    /// Declared with new rather than as an override, so only calls through a ToastPanel-typed
    /// reference stop the timer and clear the callback.
    /// </summary>
    public new void Hide()
    {
        _timer.Stop(); _undo = null; Visible = false;
    }

    /// <summary>
    /// Only ever shrinks the toast. Its width is capped at the parent width minus 48 scaled pixels,
    /// but never below 240. Example at 96 DPI: in a 600 px wide parent the cap is 552, so a 700 px
    /// toast becomes 552 and is laid out again at that width.
    /// </summary>
    public void Reposition()
    {
        if (Parent is null) return;
        var parentWidth = Math.Max(Scale(240), Parent.ClientSize.Width - Scale(48));
        if (Width > parentWidth)
        {
            Width = parentWidth;
            LayoutToast(keepWidth: true);
        }
        // Centred horizontally but at least 24 px from the left edge. It sits 24 px above the
        // bottom edge and never goes above the parent's top.
        Location = new Point(Math.Max(Scale(24), (Parent.ClientSize.Width - Width) / 2), Math.Max(0, Parent.ClientSize.Height - Height - Scale(24)));
    }

    /// <summary>
    /// Computes the natural width from the measured text unless keepWidth is set, then places the
    /// buttons right to left. Example at 96 DPI with a 150 px title and no undo: textLeft is
    /// 14+18+12=44, so Width is 44+150+16+32+10=252. The close button then sits at x=210, y=8, and
    /// the title gets 210-8-44=158 px.
    /// </summary>
    private void LayoutToast(bool keepWidth = false)
    {
        var horizontalPadding = Scale(14);
        var gap = Scale(8);
        var iconLeft = horizontalPadding;
        var iconSize = Scale(18);
        var textLeft = iconLeft + iconSize + Scale(12);
        var titleMeasurement = TextRenderer.MeasureText(_title.Text, _title.Font, Size.Empty,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        var detailMeasurement = _hasDetail
            ? TextRenderer.MeasureText(_detail.Text, _detail.Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis)
            : Size.Empty;
        var undoWidth = _hasUndo
            ? Math.Max(Scale(96), _undoButton.GetPreferredSize(Size.Empty).Width)
            : 0;
        var closeSize = Scale(32);
        // The toast is 58 scaled px tall with a detail row and 48 without, and the buttons are
        // centred vertically within it.
        var contentHeight = _hasDetail ? Scale(58) : Scale(48);
        if (!keepWidth)
        {
            var textWidth = Math.Max(titleMeasurement.Width, detailMeasurement.Width);
            Width = textLeft + textWidth + Scale(16) + undoWidth +
                (undoWidth > 0 ? gap : 0) + closeSize + Scale(10);
        }
        Height = contentHeight;
        _closeButton.SetBounds(Width - Scale(10) - closeSize, (contentHeight - closeSize) / 2, closeSize, closeSize);
        var right = _closeButton.Left - gap;
        if (_hasUndo)
        {
            _undoButton.SetBounds(right - undoWidth, (contentHeight - Scale(34)) / 2, undoWidth, Scale(34));
            right = _undoButton.Left - gap;
        }
        // The text keeps at least 60 scaled px even when the buttons leave less room.
        var width = Math.Max(Scale(60), right - textLeft);
        // AutoSize is switched off only after measuring, so the labels take the computed bounds
        // and end in an ellipsis when the text is longer.
        _title.AutoSize = false; _title.AutoEllipsis = true;
        _detail.AutoSize = false; _detail.AutoEllipsis = true;
        if (_hasDetail)
        {
            _title.SetBounds(textLeft, Scale(10), width, Scale(18));
            _detail.SetBounds(textLeft, Scale(29), width, Scale(18));
        }
        else
        {
            _title.SetBounds(textLeft, (contentHeight - Scale(18)) / 2, width, Scale(18));
        }
        // This may shrink the width and call LayoutToast again with keepWidth. That second pass
        // stops because the width then equals the cap.
        Reposition();
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        // Keeps the toast anchored to the bottom centre whenever the new parent is resized.
        if (Parent is not null) Parent.Resize += (_, _) => Reposition();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // High contrast and tiny sizes use the plain rectangular region, so nothing is clipped.
        if (SystemInformation.HighContrast || Width < 8 || Height < 8) { Region = null; return; }
        using var path = Theme.RoundedRectangle(new RectangleF(0, 0, Width, Height), Scale(8));
        // The new region is assigned before the old one is disposed, so the control never holds a
        // disposed region.
        var old = Region; Region = new Region(path); old?.Dispose();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Info : Fill);
        using var path = Theme.RoundedRectangle(new RectangleF(0, 0, Width, Height), Scale(8));
        e.Graphics.FillPath(fill, path);
        var iconSize = Scale(18);
        // The check glyph is drawn in teal and every other icon in the link blue. High contrast
        // uses InfoText for all of them.
        var iconColor = SystemInformation.HighContrast ? SystemColors.InfoText : _icon == UiIcon.Check ? Theme.Teal : Link;
        Theme.DrawIcon(e.Graphics, _icon, new RectangleF(Scale(14), (Height - iconSize) / 2f, iconSize, iconSize), iconColor, 1.2f);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Converts 96-DPI design pixels to device pixels. At 144 DPI, Scale(14) = round(14 * 1.5) =
    /// 21.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96d);
}

// ═══════════════════════════════════════════════════════════════════════════
// TreemapControl — direct, interactive visualization of the whole scan tree
// ═══════════════════════════════════════════════════════════════════════════
internal sealed class TreemapControl : Control
{
    /// <summary>
    /// Pixels reserved below the tiles for the legend row, which only exists when the control is at
    /// least 140 px tall.
    /// </summary>
    private const int LegendHeight = 26;
    /// <summary>
    /// Passed to FolderInsightCalculator.Compute on every category lookup that misses the cache.
    /// </summary>
    private const int InsightBudgetPerTile = 20_000;
    private static readonly Color FilesTileColor = Color.FromArgb(100, 116, 139);
    private readonly List<TreemapLayoutItem> _items = [];
    /// <summary>
    /// Keyed by reference identity, so each node object gets its own entry. SetRoot empties the
    /// cache when a different root object arrives.
    /// </summary>
    private readonly Dictionary<DirectoryNode, CachedInsight> _insights = new(ReferenceEqualityComparer.Instance);
    private readonly List<(string Label, Color Color)> _legend = [];
    private readonly ToolTip _toolTip = new();
    private DirectoryNode? _root;
    /// <summary>
    /// Case-insensitive keys. SetHiddenEntries replaces this with its own copy.
    /// </summary>
    private IReadOnlyDictionary<string, long> _hiddenEntries = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reset on every rebuild, because the old layout items it pointed at are discarded.
    /// </summary>
    private TreemapLayoutItem? _hovered;

    public event Action<DirectoryNode>? NodeSelected;
    public event Action<DirectoryNode>? NavigateRequested;
    public DirectoryNode? SelectedNode { get; private set; }

    public TreemapControl()
    {
        DoubleBuffered = true;
        BackColor = Theme.Surface;
        TabStop = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _toolTip.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Passing the same root object again keeps the cache, whose entries are rechecked against size
    /// and file count. The selection is cleared either way.
    /// </summary>
    public void SetRoot(DirectoryNode? root)
    {
        if (!ReferenceEquals(_root, root)) _insights.Clear();
        _root = root;
        SelectedNode = null;
        RebuildLayout();
        Invalidate();
    }

    public void SetHiddenEntries(IReadOnlyDictionary<string, long> hiddenEntries)
    {
        // Copied so that later changes to the caller's dictionary do not reach the layout. Source
        // keys that differ only by case collide here and make ToDictionary throw.
        _hiddenEntries = hiddenEntries.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        RebuildLayout();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Only rebuilds the tiles. The ResizeRedraw style set in the constructor triggers the
        // repaint.
        RebuildLayout();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        if (_root is null)
        {
            DrawEmptyMessage(e.Graphics, "Noch keine Analyse vorhanden");
            return;
        }

        // There are no items when the control is below 20 px or nothing is allocated. A root whose
        // AllocatedSize is still zero gets the "still being determined" message instead of the
        // empty one.
        if (_items.Count == 0)
        {
            var message = _root.AllocatedSize == 0
                ? "Größenwerte werden noch ermittelt …"
                : "Keine belegten Inhalte vorhanden";
            DrawEmptyMessage(e.Graphics, message);
            return;
        }

        foreach (var item in _items)
        {
            var selected = item.Node is not null && ReferenceEquals(item.Node, SelectedNode);
            var hovered = ReferenceEquals(item, _hovered);
            var color = ColorFor(item, hovered);
            // Each tile is shrunk 2 px on every side, which leaves a 4 px gutter between
            // neighbours. Slivers under 2 px are skipped.
            var tile = Rectangle.Round(RectangleF.Inflate(item.Bounds, -2, -2));
            if (tile.Width < 2 || tile.Height < 2) continue;
            // The corner radius is 8% of the shorter side, clamped to 3 to 6. A 50x100 tile gets
            // 4, and a 20x20 tile gets 3.
            var radius = Math.Clamp(Math.Min(tile.Width, tile.Height) * 0.08f, 3f, 6f);
            using var path = Theme.RoundedRectangle(tile, radius);
            using var brush = new SolidBrush(color);
            e.Graphics.FillPath(brush, path);
            // The selected tile gets a double ring, an accent outline with a white ring 2 px
            // inside, so it stands out on any category colour.
            if (selected)
            {
                using var outer = new Pen(SystemInformation.HighContrast ? SystemColors.WindowText : Theme.Accent, 2f);
                using var inner = new Pen(SystemInformation.HighContrast ? SystemColors.Window : Color.White, 2f);
                using var innerPath = Theme.RoundedRectangle(RectangleF.Inflate(tile, -2, -2), Math.Max(2, radius - 2));
                e.Graphics.DrawPath(outer, path); e.Graphics.DrawPath(inner, innerPath);
            }
            else if (SystemInformation.HighContrast)
            {
                using var border = new Pen(SystemColors.WindowText, 1f);
                e.Graphics.DrawPath(border, path);
            }
            DrawTileLabel(e.Graphics, item, tile);
        }

        DrawLegend(e.Graphics);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hovered = _items.FirstOrDefault(item => item.Bounds.Contains(e.Location));
        // Moving within the same tile returns early, so the tooltip is not reset and nothing
        // repaints on every pixel of movement.
        if (ReferenceEquals(hovered, _hovered)) return;
        _hovered = hovered;
        Cursor = hovered?.Node is null ? Cursors.Default : Cursors.Hand;
        if (hovered is not null)
        {
            // A tile without a Node is the files-in-this-folder tile. It cannot be opened, so it
            // gets no double-click hint and keeps the default cursor.
            var action = hovered.Node is null ? string.Empty : "\nDoppelklick: Ordner öffnen";
            var category = hovered.Node is null ? "Dateien direkt im Ordner" : "Vorwiegend " + (CategoryFor(hovered.Node) ?? "unbekannt");
            _toolTip.SetToolTip(this, $"{hovered.Label}\n{hovered.Path}\n{SizeFormatter.Format(hovered.AllocatedSize, hovered.IsApproximate)} · {hovered.Share * 100:0.0} % · {category}{action}");
        }
        else _toolTip.SetToolTip(this, null);
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovered = null;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only directory tiles can be selected. A click on the files tile or on the gutter changes
        // nothing.
        if (e.Button != MouseButtons.Left || _hovered?.Node is not { } node) return;
        SelectedNode = node;
        NodeSelected?.Invoke(node);
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left || _hovered?.Node is not { } node) return;
        NavigateRequested?.Invoke(node);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter opens the selected tile. TabStop lets the control take focus so it can receive the
        // key.
        if (e.KeyCode != Keys.Enter || SelectedNode is null) return;
        NavigateRequested?.Invoke(SelectedNode);
        e.Handled = true;
    }

    private void RebuildLayout()
    {
        _items.Clear();
        _legend.Clear();
        _hovered = null;
        // Below 20 px in either direction no layout is made, and OnPaint shows the empty message.
        if (_root is null || Width < 20 || Height < 20) return;
        var showLegend = Height >= 140;
        // When the legend is shown its strip is removed from the bottom, then the tile area is
        // inset 4 px on all sides.
        var layoutBounds = new RectangleF(0, 0, Width, showLegend ? Height - LegendHeight : Height);
        _items.AddRange(TreemapLayoutEngine.Create(
            _root,
            RectangleF.Inflate(layoutBounds, -4, -4),
            _hiddenEntries));
        if (!showLegend) return;
        // One legend entry for each distinct category among the visible directory tiles, ordered
        // by Theme.CategoryOrder. A category missing from that array gets index -1 and sorts
        // first.
        foreach (var category in _items.Where(item => item.Node is not null)
            .Select(item => CategoryFor(item.Node!)).Where(category => category is not null)
            .Distinct()
            .OrderBy(category => Array.IndexOf(Theme.CategoryOrder, category)).ToArray())
            _legend.Add((category!, Theme.CategoryColor(category)));
        // The files tile shares one legend entry, which always comes last.
        if (_items.Any(item => item.Node is null))
            _legend.Add(("Dateien direkt im Ordner", FilesTileColor));
    }

    private string? CategoryFor(DirectoryNode node)
    {
        // Caching the dominant category prevents layout and repaint from repeating
        // the subtree traversal for the same unchanged directory node.
        if (_insights.TryGetValue(node, out var cached) &&
            cached.AllocatedSize == node.AllocatedSize && cached.FileCount == node.FileCount)
            return cached.Category;
        // A cache miss, or a node whose size or file count changed since it was cached, recomputes
        // and overwrites the entry. A null category is cached the same way.
        var insight = FolderInsightCalculator.Compute(node, InsightBudgetPerTile);
        _insights[node] = new CachedInsight(node.AllocatedSize, node.FileCount, insight.DominantCategory);
        return insight.DominantCategory;
    }

    private Color ColorFor(TreemapLayoutItem item, bool hovered)
    {
        // In high contrast every tile fills with Window. Tiles are then told apart by the
        // WindowText borders drawn in OnPaint.
        if (SystemInformation.HighContrast) return SystemColors.Window;
        var baseColor = item.Node is not null
            ? CategoryFor(item.Node) is { } category ? Theme.CategoryColor(category) : Theme.CategoryColor(null)
            : FilesTileColor;
        // The hovered tile is lightened by 18%. This is the only visual hover cue besides the
        // cursor and tooltip.
        return hovered ? ControlPaint.Light(baseColor, 0.18f) : baseColor;
    }

    private static void DrawTileLabel(Graphics graphics, TreemapLayoutItem item, Rectangle rectangle)
    {
        // Tiles under 44x24 get no text. Padding and font step down with width: an 80 px wide tile
        // gets 6 px padding and an 8.5 pt title.
        if (rectangle.Width < 44 || rectangle.Height < 24) return;
        var padding = rectangle.Width >= 105 ? 8 : rectangle.Width >= 70 ? 6 : 4;
        var textRectangle = Rectangle.Inflate(rectangle, -padding, -Math.Min(6, padding));
        var foreground = SystemInformation.HighContrast ? SystemColors.WindowText : Color.White;
        using var titleFont = Theme.Font(rectangle.Width >= 120 ? 9.25f : rectangle.Width >= 78 ? 8.5f : 7.8f, FontStyle.Bold);
        TextRenderer.DrawText(
            graphics,
            item.Label,
            titleFont,
            new Rectangle(textRectangle.X, textRectangle.Y, textRectangle.Width, Math.Min(22, textRectangle.Height)),
            foreground,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

        // The second line needs the tile to be at least 44 px tall and the padded area at least
        // 32. The percentage is added only from 96 px of width.
        if (rectangle.Height < 44 || textRectangle.Height < 32) return;
        var sizeText = rectangle.Width >= 96
            ? $"{SizeFormatter.Format(item.AllocatedSize, item.IsApproximate)}  ·  {item.Share * 100:0.0} %"
            : SizeFormatter.Format(item.AllocatedSize, item.IsApproximate);
        using var bodyFont = Theme.Font(rectangle.Width >= 78 ? 8.1f : 7.7f);
        TextRenderer.DrawText(
            graphics,
            sizeText,
            bodyFont,
            new Rectangle(textRectangle.X, textRectangle.Y + 20, textRectangle.Width, Math.Min(20, textRectangle.Height - 20)),
            foreground,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// Draws a single left-to-right row of 10 px swatch, 6 px gap, label and 14 px spacing. Drawing
    /// stops at the first entry that would cross the right margin, so every later entry is dropped.
    /// </summary>
    private void DrawLegend(Graphics graphics)
    {
        if (_legend.Count == 0) return;
        using var font = Theme.Font(9f);
        var textColor = SystemInformation.HighContrast ? SystemColors.WindowText : Theme.SubtleText;
        var top = Height - LegendHeight + 6;
        var left = 4;
        const int swatch = 10;
        foreach (var entry in _legend)
        {
            var textWidth = TextRenderer.MeasureText(graphics, entry.Label, font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            if (left + swatch + 6 + textWidth > Width - 4) break;
            using var brush = new SolidBrush(SystemInformation.HighContrast ? SystemColors.WindowText : entry.Color);
            using var swatchPath = Theme.RoundedRectangle(
                new RectangleF(left, top + 3, swatch, swatch), radius: 3f);
            graphics.FillPath(brush, swatchPath);
            TextRenderer.DrawText(graphics, entry.Label, font,
                new Rectangle(left + swatch + 6, top, textWidth + 2, 16), textColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            left += swatch + 6 + textWidth + 14;
        }
    }

    private void DrawEmptyMessage(Graphics graphics, string message)
    {
        using var brush = new SolidBrush(Theme.MutedText);
        using var font = Theme.Font(9f);
        // The message is centred both ways in the whole client area and ends in an ellipsis when
        // it does not fit.
        graphics.DrawString(message, font, brush, ClientRectangle, new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter
        });
    }

    /// <summary>
    /// Stores the size and file count seen when the category was computed. CategoryFor compares
    /// these with the node to detect a stale entry.
    /// </summary>
    private sealed record CachedInsight(long AllocatedSize, long FileCount, string? Category);
}
