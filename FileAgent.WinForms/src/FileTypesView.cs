/*
 * Shows the file types of one scan result as a sortable, searchable grid next to a category donut
 * chart, a row of category filter chips and a detail card for the selected extension. SetResult
 * stores the summaries, derives the total and largest allocated size used as share and bar
 * denominators, resets the category filter, feeds the chart, rebuilds the chips and then calls
 * ReloadRows. ReloadRows is the common refresh path: it filters by category and search text,
 * sorts, refills the grid, restores the selected extension, and updates the detail card and header
 * text. Chip clicks, chart clicks and SetCategoryFilter each sync chip checks and chart selection
 * before reloading, while cell painting draws the category dot and the size bar.
 */
using System.Drawing.Drawing2D;
using FileAgent.Core;

namespace FileAgent.WinForms;

/// <summary>A type-distribution report readable without colour: label, bar, amount and a real percentage.</summary>
internal sealed class FileTypesView : UserControl
{
    /// <summary>
    /// Holds every chip currently shown in _chipBar, with the "Alle" chip first; BuildChips
    /// disposes and replaces the whole set.
    /// </summary>
    private readonly List<FilterChip> _chips = [];
    private readonly FlowLayoutPanel _chipBar;
    private readonly TextBox _searchBox;
    private readonly DataGridView _grid;
    /// <summary>
    /// Supplies the icons for grid rows and the detail card; it is disposed together with this
    /// view.
    /// </summary>
    private readonly ShellIconProvider _iconProvider = new();
    private readonly DonutChartControl _chart;
    private readonly Label _emptyState;
    private readonly Label _summary;
    private readonly ChipLabel _visibleChip;
    private readonly Panel _cardHeader;
    private readonly System.Windows.Forms.Timer _searchDebounceTimer;
    private readonly ExtensionDetailCard _detailCard;

    /// <summary>
    /// Full list from the last SetResult; _visibleItems below is the filtered and sorted subset, in
    /// the same order as the grid rows.
    /// </summary>
    private IReadOnlyList<FileTypeSummary> _items = [];
    private IReadOnlyList<FileTypeSummary> _visibleItems = [];
    private IReadOnlyList<LargestFileEntry> _largestFiles = [];
    /// <summary>
    /// Null means no category filter; every comparison against it is ordinal, so case must match
    /// exactly.
    /// </summary>
    private string? _activeCategory;
    /// <summary>
    /// Sum of all allocated sizes, clamped to at least 1 so share divisions never divide by zero;
    /// an empty result gives 1.
    /// </summary>
    private long _totalSize;
    /// <summary>
    /// Allocated size of the biggest extension, also at least 1; bar lengths in the Belegt column
    /// are measured against it.
    /// </summary>
    private long _largestSize;
    /// <summary>
    /// Grid column index: 0 icon, 1 extension, 2 category, 3 files, 4 allocated size, 5 share, 6
    /// average size.
    /// </summary>
    private int _sortColumn = 4; // Belegt, initially descending
    private bool _sortDescending = true;

    /// <summary>
    /// Raised with an extension when the detail card asks to open that extension's largest files.
    /// </summary>
    public event Action<string>? LargestFilesRequested;

    /// <summary>
    /// Builds the toolbar (search box and chip bar) above a split with the table card on the left
    /// and the chart plus detail card on the right; the closing BuildChips call already shows an
    /// "Alle" chip before any result arrives.
    /// </summary>
    public FileTypesView()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(24, 16, 24, 24);

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Background };
        var searchHost = new FieldPanel
        {
            Dock = DockStyle.Left,
            Width = 240,
            Margin = Padding.Empty,
            AccessibleName = "Erweiterung suchen"
        };
        var icon = new IconTile
        {
            Icon = UiIcon.Search,
            FillColor = Color.Transparent,
            ForeColor = Theme.MutedText,
            Size = new Size(24, 24),
            Location = new Point(8, 5)
        };
        _searchBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = Theme.Font(10.5f),
            ForeColor = Theme.Text,
            BackColor = Theme.Surface,
            AccessibleDescription = "Erweiterung suchen …",
            AccessibleName = "Erweiterung suchen"
        };
        searchHost.Controls.Add(icon);
        searchHost.Controls.Add(_searchBox);
        // Centres the borderless text box vertically and leaves 38 px on the left for the 24 px
        // icon at x = 8; with the host 240 px wide the box gets 190 px, never less than 40.
        searchHost.Resize += (_, _) =>
        {
            var height = _searchBox.PreferredHeight;
            _searchBox.SetBounds(38,
                (searchHost.Height - height) / 2,
                Math.Max(40, searchHost.Width - 50),
                height);
        };
        // The 22 px bottom padding inside the 56 px toolbar leaves the search field 34 px high,
        // with a 12 px gap on its left.
        var wrapper = new Panel { Dock = DockStyle.Left, Width = 252, BackColor = Theme.Background, Padding = new Padding(12, 0, 0, 22) };
        searchHost.Dock = DockStyle.Fill;
        wrapper.Controls.Add(searchHost);
        _chipBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = false,
            BackColor = Theme.Background,
            Padding = Padding.Empty,
            AccessibleName = "Nach Kategorie filtern"
        };
        // The wrapper is added after the chip bar, so it claims its left strip first and the
        // Fill-docked chip bar takes the remaining width.
        toolbar.Controls.Add(_chipBar);
        toolbar.Controls.Add(wrapper);

        // Debounce: every keystroke restarts the 220 ms timer, so the grid is rebuilt once typing
        // pauses rather than on each character.
        _searchDebounceTimer = new System.Windows.Forms.Timer { Interval = 220 };
        _searchDebounceTimer.Tick += (_, _) =>
        {
            // Stopping first makes each pause trigger exactly one reload.
            _searchDebounceTimer.Stop();
            ReloadRows();
        };
        _searchBox.TextChanged += (_, _) =>
        {
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        };

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterWidth = 16,
            BackColor = Theme.Background
        };
        split.Resize += (_, _) => SplitContainerLayout.Position(split, 820, 0.66);

        var tableCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1) };
        _cardHeader = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Surface };
        var heading = new Label
        {
            AutoSize = true,
            Text = "Erweiterungen nach belegtem Speicher",
            Font = Theme.Font(12, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(16, 12)
        };
        _summary = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Text = "Kategorie nach Erweiterung · Balken relativ zur größten Erweiterung",
            Font = Theme.Font(9),
            ForeColor = Theme.MutedText,
            Location = new Point(16, 36),
            Size = new Size(400, 18)
        };
        // Hidden while there is no data; ReloadRows shows it once items exist.
        _visibleChip = new ChipLabel { Visible = false, AccessibleName = "Sichtbare Erweiterungen" };
        _cardHeader.Controls.Add(heading);
        _cardHeader.Controls.Add(_summary);
        _cardHeader.Controls.Add(_visibleChip);
        _cardHeader.Resize += (_, _) => LayoutCardHeader();
        var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AccessibleName = "Dateitypen"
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
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Erweiterung",
            HeaderText = "Erweiterung",
            Width = 120,
            MinimumWidth = 90,
            DefaultCellStyle = { Font = Theme.Font(10.5f, FontStyle.Bold) }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Kategorie",
            HeaderText = "Kategorie",
            Width = 124,
            MinimumWidth = 100
        });
        _grid.Columns.Add(CreateNumericColumn("Dateien", "Dateien", 88));
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Belegt",
            HeaderText = "Belegt",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 140
        });
        _grid.Columns.Add(CreateNumericColumn("Anteil", "Anteil", 72));
        _grid.Columns.Add(CreateNumericColumn("Durchschnitt", "Ø Dateigröße", 100));
        // Column 0 (icon) cannot be sorted; the others use programmatic mode so a header click
        // only shows a glyph and the sorting happens in Sort before the rows are rebuilt.
        for (var index = 1; index < _grid.Columns.Count; index++)
        {
            _grid.Columns[index].SortMode = DataGridViewColumnSortMode.Programmatic;
        }

        _grid.CellPainting += GridOnCellPainting;
        _grid.ColumnHeaderMouseClick += GridOnColumnHeaderMouseClick;
        // Both events refresh the detail card because it reads either the current row or the first
        // selected row, and either may change alone.
        _grid.SelectionChanged += (_, _) => UpdateDetail();
        _grid.CurrentCellChanged += (_, _) => UpdateDetail();
        UpdateSortGlyph();
        // Docking follows reverse add order: the header is docked to the top first, the divider
        // below it, and the grid fills the rest.
        tableCard.Controls.Add(_grid);
        tableCard.Controls.Add(divider);
        tableCard.Controls.Add(_cardHeader);

        _emptyState = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Noch keine Dateitypen vorhanden\n\nStarten Sie eine Analyse, um die Speicherverteilung nach Dateiformaten zu sehen.",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = Theme.Font(10.5f),
            ForeColor = Theme.MutedText,
            BackColor = Color.White
        };
        // The empty-state label fills the same area as the grid and is brought to the front,
        // covering it until SetResult hides it.
        tableCard.Controls.Add(_emptyState);
        _emptyState.BringToFront();

        var chartCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        var chartHeader = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.Transparent };
        chartHeader.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Nach Kategorie",
            Font = Theme.Font(12, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(0, 0)
        });
        chartHeader.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Anteil am belegten Speicher · Kategorie anklicken filtert",
            Font = Theme.Font(9),
            ForeColor = Theme.MutedText,
            Location = new Point(0, 24)
        });
        _chart = new DonutChartControl
        {
            Dock = DockStyle.Fill,
            AccessibleName = "Speicher nach Kategorie",
            AccessibleDescription = "Ringsegment oder Legendenzeile anklicken filtert die Tabelle nach dieser Kategorie."
        };
        // Clicking the already active category clears the filter, so a segment or legend row
        // toggles.
        _chart.CategoryClicked += category =>
            SetCategoryFilter(string.Equals(_activeCategory, category, StringComparison.Ordinal) ? null : category);
        chartCard.Controls.Add(_chart);
        chartCard.Controls.Add(chartHeader);

        _detailCard = new ExtensionDetailCard
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 0)
        };
        // Forwards the detail card's request unchanged to subscribers of this view.
        _detailCard.OpenLargestRequested += extension => LargestFilesRequested?.Invoke(extension);

        // Card 1 takes all spare height; card 2 keeps its content height.
        var detailHost = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Theme.Background,
            Margin = Padding.Empty
        };
        detailHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        detailHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The lower row is fixed to the detail card's measured height plus 8 px for its top
        // margin, so the chart card above absorbs every resize.
        detailHost.RowStyles.Add(new RowStyle(SizeType.Absolute,
            _detailCard.MeasureHeight() + 8));
        chartCard.Margin = new Padding(0, 0, 0, 8);
        detailHost.Controls.Add(chartCard, 0, 0);
        detailHost.Controls.Add(_detailCard, 0, 1);

        split.Panel1.Controls.Add(tableCard);
        split.Panel2.Controls.Add(detailHost);
        // The toolbar is added after the split, so it takes the top band and the split fills what
        // remains.
        Controls.Add(split);
        Controls.Add(toolbar);
        BuildChips();
    }

    /// <summary>
    /// Right-aligns cells and header for numbers; the minimum width is the width minus 24 but never
    /// below 56, so 88 gives 64, 100 gives 76 and 72 gives 56.
    /// </summary>
    private static DataGridViewTextBoxColumn CreateNumericColumn(string name, string headerText, int width) => new()
    {
        Name = name,
        HeaderText = headerText,
        Width = width,
        MinimumWidth = Math.Max(56, width - 24),
        DefaultCellStyle =
        {
            Alignment = DataGridViewContentAlignment.MiddleRight
        },
        HeaderCell =
        {
            Style =
            {
                Alignment = DataGridViewContentAlignment.MiddleRight
            }
        }
    };

    /// <summary>
    /// A null result counts as empty. The category filter is reset, while search text and sort
    /// column stay as they were.
    /// </summary>
    public void SetResult(ScanResult result)
    {
        _items = result?.FileTypes ?? Array.Empty<FileTypeSummary>();
        _largestFiles = result?.LargestFiles ?? Array.Empty<LargestFileEntry>();
        _emptyState.Visible = _items.Count == 0;
        // The clamp to 1 keeps divisions in ReloadRows, BuildChips and painting valid when no
        // items or only zero sizes exist.
        _totalSize = Math.Max(1, _items.Sum(item => item.AllocatedSize));
        _largestSize = Math.Max(1, _items.Count == 0 ? 1 : _items.Max(item => item.AllocatedSize));
        _activeCategory = null;
        _chart.SelectedCategory = null;
        // The chart gets the full unfiltered list; only its highlighted category follows the
        // filter.
        _chart.SetData(_items);
        BuildChips();
        ReloadRows();
    }

    /// <summary>
    /// Accepts only a category present in the current items; an unknown name or null falls back to
    /// showing all categories.
    /// </summary>
    public void SetCategoryFilter(string? category)
    {
        _activeCategory = category is not null && _items.Any(item => string.Equals(item.Category, category, StringComparison.Ordinal))
            ? category
            : null;
        foreach (var chip in _chips)
        {
            // The "Alle" chip has a null Tag, so it is the one checked when the filter resolves to
            // null.
            chip.Checked = string.Equals(chip.Tag as string, _activeCategory, StringComparison.Ordinal);
        }
        _chart.SelectedCategory = _activeCategory;
        ReloadRows();
    }

    internal string? ActiveCategory => _activeCategory;

    /// <summary>
    /// Header clicks on the icon column (index 0) and on the header row corner (-1) are ignored.
    /// </summary>
    private void GridOnColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex <= 0)
        {
            return;
        }
        // Clicking the active column flips the direction; a new column starts ascending for the
        // text columns 1 and 2 and descending for the numeric ones, so the biggest values come
        // first.
        _sortDescending = _sortColumn == e.ColumnIndex ? !_sortDescending : e.ColumnIndex is not (1 or 2);
        _sortColumn = e.ColumnIndex;
        UpdateSortGlyph();
        ReloadRows();
    }

    /// <summary>
    /// Clears every glyph first so only the active sort column shows one.
    /// </summary>
    private void UpdateSortGlyph()
    {
        foreach (DataGridViewColumn column in _grid.Columns)
        {
            column.HeaderCell.SortGlyphDirection = SortOrder.None;
        }

        if (_sortColumn > 0 && _sortColumn < _grid.Columns.Count)
        {
            _grid.Columns[_sortColumn].HeaderCell.SortGlyphDirection = _sortDescending ? SortOrder.Descending : SortOrder.Ascending;
        }
    }

    /// <summary>
    /// Builds the ordering for the active column; columns 4 and 5 both fall to the default size
    /// sort since a share is proportional to size.
    /// </summary>
    private IEnumerable<FileTypeSummary> Sort(IEnumerable<FileTypeSummary> items)
    {
        IOrderedEnumerable<FileTypeSummary> primary = _sortColumn switch
        {
            1 => _sortDescending
                ? items.OrderByDescending(item => item.Extension, StringComparer.CurrentCultureIgnoreCase)
                : items.OrderBy(item => item.Extension, StringComparer.CurrentCultureIgnoreCase),
            2 => _sortDescending
                ? items.OrderByDescending(item => item.Category, StringComparer.CurrentCultureIgnoreCase)
                : items.OrderBy(item => item.Category, StringComparer.CurrentCultureIgnoreCase),
            3 => _sortDescending
                ? items.OrderByDescending(item => item.FileCount)
                : items.OrderBy(item => item.FileCount),
            6 => _sortDescending
                ? items.OrderByDescending(item => item.FileCount > 0 ? item.AllocatedSize / item.FileCount : 0)
                : items.OrderBy(item => item.FileCount > 0 ? item.AllocatedSize / item.FileCount : 0),
            _ => _sortDescending
                ? items.OrderByDescending(item => item.AllocatedSize)
                : items.OrderBy(item => item.AllocatedSize)
        };
        // Ties on the primary key are broken by allocated size, largest first, so equal extensions
        // or categories still list big entries on top.
        return primary.ThenByDescending(item => item.AllocatedSize);
    }

    /// <summary>
    /// Prefers the current row and falls back to the first selected row; with no row the card
    /// receives a null summary and null icon.
    /// </summary>
    private void UpdateDetail()
    {
        var selected = _grid.CurrentRow?.Tag as FileTypeSummary
                       ?? (_grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as FileTypeSummary : null);
        _detailCard.ShowExtension(
            selected,
            _largestFiles,
            _items.Count == 0 ? 0 : _totalSize,
            selected is null ? null : _iconProvider.GetFileIcon(selected.Extension));
    }

    /// <summary>
    /// Called from the constructor and SetResult; chips follow category totals in descending order,
    /// after the "Alle" chip.
    /// </summary>
    private void BuildChips()
    {
        _chipBar.SuspendLayout();
        _chipBar.Controls.Clear();
        // The old chips are disposed, so their handles do not pile up with every result.
        foreach (var chip in _chips)
        {
            chip.Dispose();
        }
        _chips.Clear();

        // The "Alle" detail shows how many extensions the result holds.
        var all = CreateChip("Alle", null, $"{_items.Count:N0} Erweiterungen");
        all.Checked = _activeCategory is null;
        _chipBar.Controls.Add(all);
        _chips.Add(all);

        var categories = _items
            .GroupBy(item => item.Category, StringComparer.Ordinal)
            .Select(group => (Category: group.Key, Bytes: group.Sum(item => item.AllocatedSize)))
            .OrderByDescending(entry => entry.Bytes)
            .ToArray();
        foreach (var (category, bytes) in categories)
        {
            // Category share of all bytes with one decimal; 300 of 1,200 bytes shows 25.0 %.
            var chip = CreateChip(category, Theme.CategoryColor(category), $"{(double)bytes / _totalSize * 100:0.0} %");
            chip.Checked = string.Equals(_activeCategory, category, StringComparison.Ordinal);
            _chipBar.Controls.Add(chip);
            _chips.Add(chip);
        }

        _chipBar.ResumeLayout();
    }

    /// <summary>
    /// A null dot marks the "Alle" chip: its Tag stays null, while category chips carry their name
    /// as Tag, which the click handler turns into the filter.
    /// </summary>
    private FilterChip CreateChip(string text, Color? dot, string detail)
    {
        var chip = new FilterChip
        {
            Text = text,
            DotColor = dot,
            Detail = detail,
            Margin = new Padding(0, 0, 8, 0),
            Tag = dot is null ? null : text,
            AccessibleName = dot is null ? "Alle Kategorien" : "Kategorie " + text
        };
        // Sized once from its preferred size since the chip bar does not wrap or scroll.
        chip.Size = chip.GetPreferredSize(Size.Empty);
        chip.Click += (_, _) =>
        {
            // Unlike SetCategoryFilter, the category is taken straight from the Tag without
            // checking it against the items.
            _activeCategory = chip.Tag as string;
            foreach (var item in _chips)
            {
                item.Checked = ReferenceEquals(item, chip);
            }
            _chart.SelectedCategory = _activeCategory;
            ReloadRows();
        };
        return chip;
    }

    /// <summary>
    /// The single rebuild path for the grid, used by search, sorting, chips, the chart and
    /// SetResult.
    /// </summary>
    private void ReloadRows()
    {
        var query = _searchBox.Text.Trim();
        // Sorting and filtering rebuild the rows; remember the selection so it survives a re-filter
        // instead of evaporating.
        var selectedExtension = (_grid.CurrentRow?.Tag as FileTypeSummary)?.Extension;
        // A row passes when it matches the active category and, if the trimmed query is not empty,
        // the query occurs in its extension or its category, ignoring case.
        _visibleItems = Sort(_items.Where(item =>
            (_activeCategory is null || string.Equals(item.Category, _activeCategory, StringComparison.Ordinal)) &&
            (query.Length == 0 || item.Extension.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                               || item.Category.Contains(query, StringComparison.CurrentCultureIgnoreCase))))
            .ToArray();

        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var item in _visibleItems)
        {
            // Share is measured against all bytes, not only the visible ones, so a filtered view's
            // shares do not add up to 100; 50 of 200 bytes shows 25.0 %.
            var share = (double)item.AllocatedSize / _totalSize * 100;
            var average = item.FileCount > 0 ? item.AllocatedSize / item.FileCount : 0;
            var rowIndex = _grid.Rows.Add(
                _iconProvider.GetFileIcon(item.Extension),
                item.Extension,
                item.Category,
                item.FileCount.ToString("N0"),
                SizeFormatter.Format(item.AllocatedSize, item.IsApproximate),
                $"{share:0.0} %",
                SizeFormatter.Format(average, false));
            // The row Tag holds the summary that painting, the detail card and selection restore
            // read back.
            _grid.Rows[rowIndex].Tag = item;
            _grid.Rows[rowIndex].Cells[0].ToolTipText = "Windows-Symbol für " + item.Extension;
        }

        _grid.ResumeLayout();
        // Restores the previous row by extension, ignoring case; if the filter removed it, no row
        // is chosen here.
        if (selectedExtension is not null)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Tag is FileTypeSummary candidate &&
                    string.Equals(candidate.Extension, selectedExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // Cell 1 is used because the icon cell is not a useful text focus target.
                    _grid.CurrentCell = row.Cells[1];
                    break;
                }
            }
        }
        // Runs after selection restore so the card matches the row now current.
        UpdateDetail();
        var filteredBytes = _visibleItems.Sum(item => item.AllocatedSize);
        var filteredFiles = _visibleItems.Sum(item => item.FileCount);
        // Byte and file totals cover only the visible rows; the label names the active category or
        // "alle Kategorien".
        _summary.Text = _items.Count == 0
            ? "Kategorie nach Erweiterung · Balken relativ zur größten Erweiterung"
            : $"{SizeFormatter.Format(filteredBytes, false)} in {filteredFiles:N0} Dateien · {_activeCategory ?? "alle Kategorien"} · Balken relativ zur größten Erweiterung";
        _visibleChip.Text = $"{_visibleItems.Count:N0} von {_items.Count:N0} Erweiterungen";
        _visibleChip.SetNeutral();
        _visibleChip.Visible = _items.Count > 0;
        // Relayout is needed because the chip text and visibility just changed its width.
        LayoutCardHeader();
    }

    /// <summary>
    /// Right-aligns the count chip 16 px from the edge, centres it vertically, and stretches the
    /// summary up to 8 px before it, never narrower than 120 px.
    /// </summary>
    private void LayoutCardHeader()
    {
        var right = _cardHeader.ClientSize.Width - 16;
        if (_items.Count > 0)
        {
            var size = _visibleChip.GetPreferredSize(Size.Empty);
            _visibleChip.SetBounds(
                right - size.Width,
                (_cardHeader.Height - size.Height) / 2,
                size.Width,
                size.Height);
            right = _visibleChip.Left - 8;
        }
        _summary.Width = Math.Max(120, right - _summary.Left - 8);
    }

    /// <summary>
    /// Custom-paints two columns: category (2) gets a colour square before its text, allocated size
    /// (4) gets a bar plus the size text; other cells and header cells keep default painting.
    /// </summary>
    private void GridOnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0 || e.Graphics is null || _grid.Rows[e.RowIndex].Tag is not FileTypeSummary summary)
        {
            return;
        }
        if (e.ColumnIndex == 2)
        {
            e.PaintBackground(e.CellBounds, true);
            var graphics = e.Graphics;
            var dot = Scale(10);
            var rect = new RectangleF(e.CellBounds.X + Scale(8), e.CellBounds.Y + (e.CellBounds.Height - dot) / 2f, dot, dot);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // In high contrast the square uses the system text colour instead of the category
            // colour.
            using var brush = new SolidBrush(SystemInformation.HighContrast ? SystemColors.WindowText : Theme.CategoryColor(summary.Category));
            using var path = Theme.RoundedRectangle(rect, Scale(3));
            graphics.FillPath(brush, path);
            // Text starts 8 px after the square and ends 8 px before the cell edge, at least 4 px
            // wide, with an ellipsis when cut.
            var textRect = new Rectangle((int)rect.Right + Scale(8), e.CellBounds.Y, Math.Max(4, e.CellBounds.Right - (int)rect.Right - Scale(16)), e.CellBounds.Height);
            TextRenderer.DrawText(graphics, summary.Category, e.CellStyle?.Font ?? _grid.Font, textRect,
                SystemInformation.HighContrast ? SystemColors.WindowText : Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            e.Handled = true;
            return;
        }
        if (e.ColumnIndex != 4)
        {
            return;
        }
        e.PaintBackground(e.CellBounds, true);
        var graphicsShare = e.Graphics;
        // Bar length is relative to the largest extension; 250 MB against a 1 GB maximum fills a
        // quarter of the track.
        var share = Math.Clamp((double)summary.AllocatedSize / _largestSize, 0, 1);
        var textWidth = Scale(72);
        // The size text keeps a 72 px slot at the right; the bar fills the space left of it minus
        // gaps, at least 1 px wide.
        var textBounds = new Rectangle(e.CellBounds.Right - Scale(8) - textWidth, e.CellBounds.Y, textWidth, e.CellBounds.Height);
        var barBounds = new Rectangle(e.CellBounds.X + Scale(8), e.CellBounds.Y + (e.CellBounds.Height - Scale(6)) / 2,
            Math.Max(1, textBounds.Left - Scale(10) - e.CellBounds.X - Scale(8)), Scale(6));
        // In high contrast no bar is drawn, so only the text carries the value.
        if (!SystemInformation.HighContrast)
        {
            graphicsShare.SmoothingMode = SmoothingMode.AntiAlias;
            using (var backgroundPath = Theme.RoundedRectangle(barBounds, Scale(3)))
            using (var backgroundBrush = new SolidBrush(Theme.Border))
            {
                graphicsShare.FillPath(backgroundBrush, backgroundPath);
            }
            // Even a tiny share shows at least a 3 px stub so it stays visible on the track.
            var shareBounds = new Rectangle(barBounds.X, barBounds.Y, Math.Max(Scale(3), (int)Math.Round(barBounds.Width * share)), barBounds.Height);
            using var sharePath = Theme.RoundedRectangle(shareBounds, Scale(3));
            using var shareBrush = new SolidBrush(Theme.CategoryColor(summary.Category));
            graphicsShare.FillPath(shareBrush, sharePath);
        }
        using var bold = Theme.Font(10.5f, FontStyle.Bold);
        TextRenderer.DrawText(graphicsShare, SizeFormatter.Format(summary.AllocatedSize, summary.IsApproximate), bold, textBounds,
            SystemInformation.HighContrast ? SystemColors.WindowText : Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        e.Handled = true;
    }

    /// <summary>
    /// Scales a 96 DPI pixel value to the theme DPI; at 144 DPI, Scale(10) is 15.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96d);

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        // Ctrl+F focuses the search box and selects its text.
        if (keyData == (Keys.Control | Keys.F))
        {
            _searchBox.Focus();
            _searchBox.SelectAll();
            return true;
        }
        // Escape is consumed only while there is text; clearing fires TextChanged, so the debounce
        // reloads the rows. With an empty box Escape passes on to the base handler.
        if (keyData == Keys.Escape && _searchBox.TextLength > 0)
        {
            _searchBox.Clear();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// Disposes the timer and icon provider, which are not children of this control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _searchDebounceTimer.Dispose();
            _iconProvider.Dispose();
        }
        base.Dispose(disposing);
    }
}
