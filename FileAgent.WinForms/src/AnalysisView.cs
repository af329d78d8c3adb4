/*
 * Shows one folder scan as three linked views: a virtual-mode grid that lists the folder tree as
 * flat rows, a treemap of the selected folder with breadcrumbs, and an inspector panel. Data comes
 * either as a live scan (BeginLiveScan, then repeated UpdateLiveScan calls, then EndLiveScan) or
 * as a finished result through SetResult. Each path sets _root, and RebuildRows then turns the
 * tree into _rows. It applies the expanded folders, the search text, the minimum-size filter, the
 * sort column and the hidden entries. The grid pulls its cell values and painting from _rows by
 * row index. A change of selection goes through ApplySelection, which updates the treemap root,
 * the breadcrumbs, the inspector and the refresh button. Open, copy, recycle and rescan are only
 * forwarded to delegates that the host sets, and HideEntries takes recycled items out of the views
 * without changing the scanned tree.
 */
namespace FileAgent.WinForms;

using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using FileAgent.Core;

/// <summary>
/// All mutable state lives in this control and is touched only from UI event handlers. _rows must
/// be rebuilt through RebuildRows whenever _root, the filters, the sort or the hidden set change,
/// because grid row indexes are indexes into _rows.
/// </summary>
internal sealed class AnalysisView : UserControl
{
    /// <summary>
    /// Passed to FolderInsightCalculator.Compute for a finished scan. LiveInsightBudget is the
    /// smaller value used while a live scan is still running.
    /// </summary>
    private const int InsightBudget = 250_000;
    private const int LiveInsightBudget = 20_000;
    private readonly DataGridView _grid;
    private readonly TreemapControl _treemap;
    private readonly TextBox _searchBox;
    private readonly SegmentedControl _minimumSize;
    private readonly InspectorPanel _inspector;
    private readonly Button _refreshFolderButton;
    private readonly Label _summary;
    private readonly Label _treemapSummary;
    private readonly Label _instruction;
    private readonly ChipLabel _stateChip;
    private readonly ModernButton _issuesButton;
    private readonly Panel _issuesHost;
    private readonly IssuesPanel _issuesPanel;
    private readonly BreadcrumbBar _breadcrumbs;
    private readonly ModernButton _upButton;
    private readonly ModernButton _collapseDetailsButton;
    private readonly ModernButton _expandDetailsButton;
    private readonly SplitContainer _split;
    private readonly Action _layoutToolbar;
    private readonly Panel _cardHeader;
    private readonly System.Windows.Forms.Timer _searchDebounceTimer;
    /// <summary>
    /// Flattened rows currently shown. Grid row N is always _rows[N], so every handler checks its
    /// index against _rows.Count before using it.
    /// </summary>
    private readonly List<HierarchyRow> _rows = [];
    /// <summary>
    /// Folder paths the user has opened, compared case-insensitively. The set survives rebuilds, so
    /// folders stay open across sort and filter changes. It is cleared only when a new scan starts
    /// or a result for a different root arrives.
    /// </summary>
    private readonly HashSet<string> _expandedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries handed to HideEntries, keyed by normalized path so a repeated path replaces the
    /// earlier entry. A directory entry also hides everything beneath it (see IsHidden).
    /// </summary>
    private readonly Dictionary<string, RecycleSelection> _hiddenEntries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Font _rootRowFont;
    private readonly ShellIconProvider _iconProvider;
    private readonly Image _folderIcon;
    /// <summary>
    /// Null means no scan data. Most methods return early or show placeholder text in that case.
    /// </summary>
    private DirectoryNode _root;
    private bool _isLiveScanning;
    private bool _isFolderRefreshing;
    /// <summary>
    /// Only changes the refresh button text to "vorgemerkt". It is not read anywhere else here.
    /// </summary>
    private string _queuedRefreshPath;
    /// <summary>
    /// True while RebuildRows resets the grid. GridOnSelectionChanged ignores those intermediate
    /// selection changes, and RebuildRows calls ApplySelection itself once the final row is chosen.
    /// </summary>
    private bool _isRebuildingRows;
    private bool _stateChipShown;
    private bool _issuesButtonShown;
    private bool _issuesOpen;
    private long _totalIssues;
    /// <summary>
    /// Index of the grid column the rows are sorted by (0 Name, 1 Belegt, 2 Anteil, 3 Dateien, 4
    /// Ordner, 5 Geändert). The starting value 1 with descending order lists the largest entries
    /// first.
    /// </summary>
    private int _sortColumn = 1;
    private bool _sortDescending = true;
    /// <summary>
    /// Folders from _root down to the current treemap root. Breadcrumb segment i maps to element i,
    /// and its length decides whether the up button shows.
    /// </summary>
    private IReadOnlyList<DirectoryNode> _treemapChain = [];
    private const double DefaultDetailsFraction = 0.25;
    private bool _detailsCollapsed;
    /// <summary>
    /// Set by SplitterMoving so that SplitterMoved only stores a new ratio after a drag by the
    /// user.
    /// </summary>
    private bool _userMovingSplitter;
    /// <summary>
    /// Set while PositionSplitter writes SplitterDistance, so the resulting SplitterMoved event is
    /// not taken as a user drag.
    /// </summary>
    private bool _positioningSplitter;
    /// <summary>
    /// Share of the splitter's free width given to the right-hand details panel. User drags can
    /// only store values between 0.15 and 0.6.
    /// </summary>
    private double _detailsFraction = DefaultDetailsFraction;
    /// <summary>
    /// Path that RebuildRows tries to reselect. It is set by ApplySelection, RevealPath and
    /// KeepLocationAfterContentChange, and cleared when no row can be selected.
    /// </summary>
    private string _selectedPath;
    /// <summary>
    /// Scan-elapsed time of the last live rebuild, used by UpdateLiveScan to limit rebuilds to one
    /// per 180 ms of scan time.
    /// </summary>
    private TimeSpan _lastLiveRefreshElapsed = TimeSpan.Zero;

    /// <summary>
    /// Raised with the new state after SetDetailsPanelCollapsed has changed the layout.
    /// </summary>
    public event Action<bool> DetailsPanelCollapsedChanged;
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<string> OpenRequested { get; set; }
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<string> CopyRequested { get; set; }
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<IReadOnlyList<RecycleSelection>> RecycleRequested { get; set; }
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<string> RescanRequested { get; set; }
    /// <summary>
    /// Based on the grid's current cell, not its multi-row selection. It yields null when there is
    /// no current cell or when the cell's index no longer exists in _rows.
    /// </summary>
    private HierarchyRow SelectedRow => _grid.CurrentCell?.RowIndex is >= 0 and var index && index < _rows.Count ? _rows[index] : null;
    /// <summary>
    /// A file row has no Directory, so this returns the folder that contains the file.
    /// </summary>
    public DirectoryNode SelectedNode => SelectedRow?.Directory ?? SelectedRow?.Container;

    public AnalysisView()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(24, 16, 24, 24);
        _rootRowFont = Theme.Font(10.5f, FontStyle.Bold);
        _iconProvider = new ShellIconProvider();
        _folderIcon = _iconProvider.GetFolderIcon();

        // The toolbar holds the search field, the size filter, the instruction text and the issues
        // button. layoutToolbar recomputes their positions on every resize.
        Panel toolbar = new() { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Background };
        FieldPanel searchHost = new() { Size = new Size(300, 40), Location = new Point(0, 0), AccessibleName = "Suche" };
        IconTile searchIcon = new() { Icon = UiIcon.Search, FillColor = Color.Transparent, ForeColor = Theme.MutedText, Size = new Size(24, 24), Location = new Point(10, 8) };
        TextBox searchBox = new() { AccessibleDescription = "Ordner oder Datei suchen …" };
        searchBox.BorderStyle = BorderStyle.None;
        searchBox.Font = Theme.Font(10.5f, FontStyle.Regular);
        searchBox.ForeColor = Theme.Text;
        searchBox.BackColor = Theme.Surface;
        searchBox.AccessibleName = "Ordner und Dateien suchen";
        _searchBox = searchBox;
        KeyHintLabel searchHint = new() { Text = "Strg+F" };
        searchHost.Controls.Add(searchIcon);
        searchHost.Controls.Add(_searchBox);
        searchHost.Controls.Add(searchHint);
        // Places the key hint 10 px from the right edge, centred vertically. The text box starts
        // at 40 px (after the icon) and ends 8 px before the hint, but is never narrower than 60
        // px.
        void layoutSearchField()
        {
            Size hintSize = searchHint.GetPreferredSize(Size.Empty);
            searchHint.SetBounds(searchHost.Width - 10 - hintSize.Width, (searchHost.Height - hintSize.Height) / 2, hintSize.Width, hintSize.Height);
            int fieldHeight = _searchBox.PreferredHeight;
            _searchBox.SetBounds(40, (searchHost.Height - fieldHeight) / 2, Math.Max(60, searchHint.Left - 48), fieldHeight);
        }
        searchHost.Resize += (_, _) => layoutSearchField();
        layoutSearchField();
        // Starts right of the 300 px search field plus a 12 px gap. layoutToolbar moves it once
        // the toolbar has a real width.
        _minimumSize = new SegmentedControl { Location = new Point(312, 0), AccessibleName = "Mindestgröße" };
        // The item order matches the cases in MinimumBytes: index 0 has no limit, and 1 to 3 are 1
        // MiB, 100 MiB and 1 GiB.
        _minimumSize.SetItems(["Alle Größen", "≥ 1 MB", "≥ 100 MB", "≥ 1 GB"]);
        _instruction = new Label
        {
            Text = "Klick klappt Ordner auf · Strg/Umschalt wählt mehrere Einträge · Entf verschiebt sie in den Papierkorb",
            AutoSize = false, AutoEllipsis = true, Font = Theme.Font(9f, FontStyle.Regular), ForeColor = Theme.MutedText,
            TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Top | AnchorStyles.Left, Size = new Size(420, 20), Location = new Point(0, 10)
        };
        // Debounce for the search box. Each keystroke restarts the 260 ms interval, and the Tick
        // handler stops the timer before rebuilding, so a pause in typing causes exactly one
        // RebuildRows.
        _searchDebounceTimer = new System.Windows.Forms.Timer { Interval = 260 };
        _searchDebounceTimer.Tick += (_, _) =>
        {
            _searchDebounceTimer.Stop();
            RebuildRows();
        };
        _searchBox.TextChanged += (_, _) =>
        {
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        };
        // A change of the size filter rebuilds at once, without the debounce.
        _minimumSize.SelectedIndexChanged += (_, _) => RebuildRows();

        _issuesButton = new ModernButton
        {
            Text = "Hinweise",
            Icon = UiIcon.Warning,
            Visible = false,
            AccessibleName = "Hinweise der Analyse anzeigen",
            AccessibleDescription = "Nicht lesbare Ordner oder geschätzte Größen"
        };
        Theme.StyleToolbarButton(_issuesButton);
        _issuesButton.SetPalette(Theme.WarningSoft, Theme.Warning,
            Color.FromArgb(255, 243, 214), Color.FromArgb(252, 236, 196),
            Theme.WarningBorder, Theme.Warning,
            Theme.SurfaceMuted, Theme.DisabledText, Theme.Border);
        _issuesButton.Click += (_, _) => SetIssuesOpen(!_issuesOpen);
        // Below 760 px the search field shrinks to the space left of the size filter and the
        // issues button, but stays at least 180 px wide. Wider toolbars keep it at 300 px. The
        // instruction label fills the gap up to the issues button, or up to the right edge when
        // that button is hidden, and hides itself when narrower than 260 px.
        void layoutToolbar()
        {
            bool compactToolbar = toolbar.Width < 760;
            int issueButtonWidth = _issuesButtonShown ? _issuesButton.GetPreferredSize(Size.Empty).Width : 0;
            int rightInset = issueButtonWidth > 0 ? issueButtonWidth + 12 : 0;
            // Worked example with no issues button and a 200 px wide size filter: a 700 px toolbar
            // gives max(180, 700 - 200 - 12) = 488 px.
            searchHost.Width = compactToolbar ? Math.Max(180, toolbar.Width - _minimumSize.Width - 12 - rightInset) : 300;
            _minimumSize.Left = searchHost.Right + 12;
            int instructionRight = toolbar.Width;
            if (_issuesButtonShown)
            {
                _issuesButton.SetBounds(toolbar.Width - issueButtonWidth, (40 - _issuesButton.Height) / 2,
                    issueButtonWidth, _issuesButton.Height);
                instructionRight = _issuesButton.Left - 16;
            }
            int instructionLeft = _minimumSize.Right + 16;
            _instruction.Width = Math.Max(0, instructionRight - instructionLeft);
            _instruction.Left = instructionLeft;
            _instruction.Visible = _instruction.Width >= 260;
        }
        // Kept so that SetIssues can rerun the toolbar layout when the issues button appears,
        // disappears or changes its text width.
        _layoutToolbar = layoutToolbar;
        toolbar.Controls.Add(searchHost);
        toolbar.Controls.Add(_minimumSize);
        toolbar.Controls.Add(_instruction);
        toolbar.Controls.Add(_issuesButton);
        toolbar.Resize += (_, _) => layoutToolbar();

        _issuesPanel = new IssuesPanel { Dock = DockStyle.Fill };
        _issuesPanel.CloseRequested += () => SetIssuesOpen(false);
        // Clicking a path in the issues list opens the grid hierarchy down to that path, if it
        // exists in the current result.
        _issuesPanel.PathRequested += path => RevealPath(path);
        _issuesHost = new Panel
        {
            Dock = DockStyle.Top, Height = 120, Visible = false,
            BackColor = Theme.Background, Padding = new Padding(0, 0, 0, 16)
        };
        _issuesHost.Controls.Add(_issuesPanel);
        // The issues panel's height depends on its width, so the height is measured again whenever
        // the host's width changes.
        _issuesHost.Resize += (_, _) => UpdateIssuesHostHeight();

        SplitContainer split = new()
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 16, BackColor = Theme.Background
        };
        _split = split;
        // SplitContainer clamps non-collapsed panels by SystemMinimumSize when the
        // control is resized. Apply the desired ratio after every actual layout
        // change instead of relying on DPI scaling of the minimum size.
        split.Resize += (_, _) => PositionSplitter();
        // Marks that the user has started dragging the splitter.
        split.SplitterMoving += (_, _) => _userMovingSplitter = true;
        // Stores the details panel's share of the free width after a user drag. It ignores
        // programmatic moves and moves while the panel is collapsed. Example: 1000 px free width
        // and a splitter distance of 700 give (1000 - 700) / 1000 = 0.3, which PositionSplitter
        // then reapplies on every resize.
        split.SplitterMoved += (_, e) =>
        {
            if (!_userMovingSplitter || _positioningSplitter || _detailsCollapsed)
                return;
            _userMovingSplitter = false;
            int availableWidth = split.ClientSize.Width - split.SplitterWidth;
            if (availableWidth > 0)
                _detailsFraction = Math.Clamp((availableWidth - split.SplitterDistance) / (double)availableWidth, 0.15, 0.6);
        };

        // Left card: header with title, summary and state chip, a 1 px divider, and the grid
        // filling the rest.
        CardPanel treeCard = new() { Dock = DockStyle.Fill, Padding = new Padding(1) };
        _cardHeader = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Surface };
        Label treeTitle = new() { AutoSize = true, Text = "Ordner und Dateien", Font = Theme.Font(12f, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(16, 12) };
        _summary = new() { AutoSize = false, AutoEllipsis = true, Font = Theme.Font(9f, FontStyle.Regular), ForeColor = Theme.MutedText, Location = new Point(16, 36), Size = new Size(400, 18) };
        _stateChip = new ChipLabel { Visible = false, AccessibleName = "Stand der Analyse" };
        _expandDetailsButton = new ModernButton
        {
            Text = "Speicherverteilung",
            Icon = UiIcon.Pie,
            Visible = false,
            AccessibleName = "Speicherverteilung einblenden"
        };
        Theme.StyleToolbarButton(_expandDetailsButton);
        _expandDetailsButton.Click += (_, _) => SetDetailsPanelCollapsed(false);
        _cardHeader.Controls.Add(treeTitle);
        _cardHeader.Controls.Add(_summary);
        _cardHeader.Controls.Add(_stateChip);
        _cardHeader.Controls.Add(_expandDetailsButton);
        _cardHeader.Resize += (_, _) => LayoutCardHeader();
        Panel headerDivider = new() { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };

        // VirtualMode keeps no values in the grid. Cell text comes from GridOnCellValueNeeded, and
        // RebuildRows sets RowCount to _rows.Count.
        _grid = new() { Dock = DockStyle.Fill, VirtualMode = true, AutoGenerateColumns = false, AccessibleName = "Ordner- und Dateihierarchie", AccessibleDescription = "Ein Klick auf einen Ordner klappt seinen Inhalt auf oder zu. Mit Strg oder Umschalt können mehrere Einträge ausgewählt werden.", ShowCellToolTips = true };
        Theme.ConfigureGrid(_grid);
        _grid.MultiSelect = true;
        _grid.RowTemplate.Height = 38;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Name", Width = 320, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 180 });
        // The column order is fixed by the index switches in GridOnCellValueNeeded,
        // GridOnCellPainting, SortNodes and SortFiles. Inserting or reordering a column requires
        // changing all of them.
        _grid.Columns.Add(CreateNumericColumn("Belegt", "Belegt", 90));
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Anteil", HeaderText = "Anteil", Width = 116, MinimumWidth = 96 });
        _grid.Columns.Add(CreateNumericColumn("Dateien", "Dateien", 84));
        _grid.Columns.Add(CreateNumericColumn("Unterordner", "Ordner", 64));
        _grid.Columns.Add(CreateNumericColumn("Geändert", "Geändert", 100));
        _grid.CellValueNeeded += GridOnCellValueNeeded;
        _grid.CellPainting += GridOnCellPainting;
        _grid.CellMouseDown += GridOnCellMouseDown;
        _grid.CellDoubleClick += GridOnCellDoubleClick;
        _grid.CellMouseMove += GridOnCellMouseMove;
        _grid.CellMouseLeave += (_, _) => _grid.Cursor = Cursors.Default;
        _grid.CellToolTipTextNeeded += GridOnCellToolTipTextNeeded;
        _grid.KeyDown += GridOnKeyDown;
        _grid.SelectionChanged += GridOnSelectionChanged;
        _grid.ColumnHeaderMouseClick += GridOnColumnHeaderMouseClick;
        ConfigureContextMenu();
        // Called after the columns exist so the glyph for the starting sort column is visible at
        // once.
        UpdateSortGlyph();
        treeCard.Controls.Add(_grid);
        treeCard.Controls.Add(headerDivider);
        // The fill control is added before the top-docked ones because WinForms docks from the end
        // of the collection backwards. The header therefore takes the top edge, the divider sits
        // below it, and the grid fills what is left.
        treeCard.Controls.Add(_cardHeader);

        TableLayoutPanel details = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Theme.Background, Margin = Padding.Empty
        };
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The treemap card gets 42 % of the height and the inspector below it gets 58 %.
        details.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        details.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        CardPanel treemapCard = new() { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 12), Margin = new Padding(0, 0, 0, 8) };
        Panel treemapHeader = new() { Dock = DockStyle.Top, Height = 74, BackColor = Color.Transparent };
        Label treemapTitle = new() { AutoSize = true, Text = "Speicherverteilung", Font = Theme.Font(12f, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(0, 0) };
        _treemapSummary = new() { AutoEllipsis = true, Text = "Direkte Inhalte nach belegtem Speicher", Font = Theme.Font(9f, FontStyle.Regular), ForeColor = Theme.MutedText, Location = new Point(0, 50), Size = new Size(260, 18) };
        _breadcrumbs = new BreadcrumbBar
        {
            Location = new Point(-6, 24),
            Size = new Size(260, 24)
        };
        // A segment index is an index into _treemapChain. Out-of-range indexes are ignored.
        _breadcrumbs.SegmentClicked += index =>
        {
            if (index >= 0 && index < _treemapChain.Count)
                RevealPath(_treemapChain[index].Path);
        };
        _upButton = new ModernButton
        {
            Text = "Eine Ebene höher",
            Icon = UiIcon.ArrowUp,
            Visible = false,
            AccessibleName = "Treemap eine Ebene höher anzeigen"
        };
        Theme.StyleGhostButton(_upButton, Theme.Surface, true);
        _upButton.Click += (_, _) => GoUpOneLevel();
        _collapseDetailsButton = new ModernButton
        {
            Icon = UiIcon.ChevronRight,
            AccessibleName = "Speicherverteilung einklappen"
        };
        Theme.StyleGhostButton(_collapseDetailsButton, Theme.Surface, true);
        _collapseDetailsButton.Padding = Padding.Empty;
        _collapseDetailsButton.SetPalette(Theme.Surface, Theme.SubtleText,
            Theme.MenuHover, Theme.SoftBlue, Color.Transparent, Color.Transparent,
            Theme.Surface, Theme.DisabledText, Color.Transparent);
        _collapseDetailsButton.Click += (_, _) => SetDetailsPanelCollapsed(true);
        // The collapse button is pinned to the header's top-right corner, shifted 6 px out to line
        // up with the card padding. The up button sits 4 px to its left, and the breadcrumbs and
        // summary span the full width (at least 80 px).
        void layoutTreemapHeader()
        {
            int buttonSize = 34;
            _collapseDetailsButton.SetBounds(
                treemapHeader.Width - buttonSize + 6, -6, buttonSize, buttonSize);
            int upWidth = _upButton.GetPreferredSize(Size.Empty).Width;
            _upButton.SetBounds(
                _collapseDetailsButton.Left - 4 - upWidth, -6,
                upWidth, _upButton.Height);
            _breadcrumbs.Width = Math.Max(80, treemapHeader.Width + 6);
            _treemapSummary.Width = Math.Max(80, treemapHeader.Width);
        }
        treemapHeader.Controls.Add(treemapTitle);
        treemapHeader.Controls.Add(_breadcrumbs);
        treemapHeader.Controls.Add(_treemapSummary);
        treemapHeader.Controls.Add(_upButton);
        treemapHeader.Controls.Add(_collapseDetailsButton);
        treemapHeader.Resize += (_, _) => layoutTreemapHeader();
        _treemap = new TreemapControl { Dock = DockStyle.Fill, AccessibleName = "Speicherverteilung", AccessibleDescription = "Die Fläche eines Rechtecks entspricht dem belegten Speicher eines direkten Unterordners oder direkt enthaltener Dateien; die Farbe zeigt den vorherrschenden Dateityp." };
        _treemap.NodeSelected += SelectNode;
        // Double navigation from the treemap opens the node in the grid and selects it. The extra
        // SetTreemapRoot and UpdateSelectionDetails make the treemap and inspector show the node
        // even when it has no visible row (for example below the size filter) and RebuildRows
        // therefore fell back to the first row.
        _treemap.NavigateRequested += node =>
        {
            _expandedPaths.Add(node.Path);
            RebuildRows(node);
            SetTreemapRoot(node);
            UpdateSelectionDetails(node);
        };
        treemapCard.Controls.Add(_treemap);
        treemapCard.Controls.Add(treemapHeader);
        _inspector = new InspectorPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
        // Rescan for a selected file targets its containing folder, because InvokeForSelected is
        // called with parentForFile set.
        _inspector.OpenRequested = () => InvokeForSelected(OpenRequested);
        _inspector.CopyRequested = CopySelectedPaths;
        _inspector.RefreshRequested = () => InvokeForSelected(RescanRequested, true);
        _inspector.RecycleRequested = RequestRecycleForSelection;
        // The refresh button belongs to the inspector. This control only sets its enabled state,
        // text and description in UpdateRefreshButton.
        _refreshFolderButton = _inspector.RefreshButton;
        details.Controls.Add(treemapCard, 0, 0);
        details.Controls.Add(_inspector, 0, 1);
        split.Panel1.Controls.Add(treeCard);
        split.Panel2.Controls.Add(details);
        // Same docking rule as the tree card: the toolbar docks at the top first, the issues host
        // below it, and the split fills the rest.
        Controls.Add(split);
        Controls.Add(_issuesHost);
        Controls.Add(toolbar);
        // With no rows yet, this disables the refresh button and gives it the "Kein Ordner
        // ausgewählt" description.
        UpdateRefreshButton();
    }

    /// <summary>
    /// Builds a right-aligned column whose minimum width is 24 px less than its width, but never
    /// below 48. Example: width 90 gives 66, width 64 gives 48.
    /// </summary>
    private static DataGridViewTextBoxColumn CreateNumericColumn(string name, string headerText, int width)
    {
        DataGridViewTextBoxColumn column = new()
        {
            Name = name, HeaderText = headerText, Width = width, MinimumWidth = Math.Max(48, width - 24)
        };
        column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        return column;
    }

    /// <summary>
    /// Places header items from right to left: first the expand button (only while the details
    /// panel is collapsed), then the state chip if shown. The summary label gets the rest of the
    /// width, at least 120 px.
    /// </summary>
    private void LayoutCardHeader()
    {
        int rightEdge = _cardHeader.ClientSize.Width - 16;
        if (_detailsCollapsed)
        {
            int buttonWidth = _expandDetailsButton.GetPreferredSize(Size.Empty).Width;
            _expandDetailsButton.SetBounds(
                rightEdge - buttonWidth, (_cardHeader.Height - _expandDetailsButton.Height) / 2,
                buttonWidth, _expandDetailsButton.Height);
            rightEdge = _expandDetailsButton.Left - 12;
        }
        if (_stateChipShown)
        {
            Size chip = _stateChip.GetPreferredSize(Size.Empty);
            _stateChip.SetBounds(rightEdge - chip.Width, (_cardHeader.Height - chip.Height) / 2, chip.Width, chip.Height);
            rightEdge = _stateChip.Left - 8;
        }
        _summary.Width = Math.Max(120, rightEdge - _summary.Left - 8);
    }

    internal bool DetailsPanelCollapsed => _detailsCollapsed;

    /// <summary>
    /// The early return requires both the flag and the SplitContainer to already match, so the call
    /// also repairs a state where the two differ. The splitter is repositioned only when expanding,
    /// because a collapsed panel has no width to keep.
    /// </summary>
    public void SetDetailsPanelCollapsed(bool collapsed)
    {
        if (_detailsCollapsed == collapsed && _split.Panel2Collapsed == collapsed)
            return;
        _detailsCollapsed = collapsed;
        _split.Panel2Collapsed = collapsed;
        _expandDetailsButton.Visible = collapsed;
        LayoutCardHeader();
        if (!collapsed)
            PositionSplitter();
        DetailsPanelCollapsedChanged?.Invoke(collapsed);
    }

    /// <summary>
    /// Turns _detailsFraction into a SplitterDistance while respecting minimum widths. Example at
    /// 96 dpi with 1600 px free width and fraction 0.25: detail width max(320, 400) = 400, capped
    /// at max(320, 1600 - 360) = 1240, so the distance is 1200. With 600 px free width the details
    /// keep 320 px and the distance becomes 280, clamped to the panel minimum sizes.
    /// </summary>
    private void PositionSplitter()
    {
        if (_detailsCollapsed)
            return;
        int available = _split.ClientSize.Width - _split.SplitterWidth;
        if (available <= 0)
            return;
        int minimumDetails = Scale(320);
        int minimumTreemap = Scale(360);
        int detailWidth = Math.Max(minimumDetails, (int)Math.Round(available * _detailsFraction));
        detailWidth = Math.Min(detailWidth, Math.Max(minimumDetails, available - minimumTreemap));
        // Highest allowed splitter distance. When it falls below Panel1MinSize the bounds are
        // inverted, and Math.Clamp would throw, so positioning is skipped.
        int maximumDetails = available - _split.Panel2MinSize;
        if (maximumDetails < _split.Panel1MinSize)
            return;
        int distance = Math.Clamp(available - detailWidth, _split.Panel1MinSize, maximumDetails);
        if (_split.SplitterDistance == distance)
            return;
        // The SplitterMoved handler checks this flag, so setting the distance here does not
        // overwrite the stored user ratio. The finally block resets it even if the setter throws.
        _positioningSplitter = true;
        try
        {
            _split.SplitterDistance = distance;
        }
        finally
        {
            _positioningSplitter = false;
        }
    }

    /// <summary>
    /// The issue count can be larger than the list passed in and is shown on the button with
    /// thousands separators. A count of zero hides the button and closes the panel. The toolbar is
    /// laid out again because the button's width changes the space for the search field.
    /// </summary>
    private void SetIssues(IReadOnlyList<ScanIssue> issues, long issueCount)
    {
        _totalIssues = issueCount;
        _issuesButtonShown = issueCount > 0;
        _issuesButton.Text = issueCount == 1 ? "1 Hinweis" : $"{issueCount:N0} Hinweise";
        _issuesButton.Visible = _issuesButtonShown;
        _issuesPanel.SetIssues(issues, issueCount);
        if (!_issuesButtonShown)
            SetIssuesOpen(false);
        else
            UpdateIssuesHostHeight();
        _layoutToolbar();
    }

    internal long IssueCount => _totalIssues;
    internal bool IssuesOpen => _issuesOpen;

    /// <summary>
    /// The panel can open only while the issues button is shown, so a request to open with no
    /// issues leaves it closed.
    /// </summary>
    internal void SetIssuesOpen(bool open)
    {
        _issuesOpen = open && _issuesButtonShown;
        _issuesHost.Visible = _issuesOpen;
        _issuesButton.AccessibleName = _issuesOpen ? "Hinweise der Analyse ausblenden" : "Hinweise der Analyse anzeigen";
        UpdateIssuesHostHeight();
    }

    /// <summary>
    /// Measures for the host's current width (at least 200 px) and adds the host's vertical
    /// padding. Height is assigned only when it differs, to avoid extra Resize events.
    /// </summary>
    private void UpdateIssuesHostHeight()
    {
        if (!_issuesOpen)
            return;
        int desiredHeight = _issuesPanel.MeasureHeight(Math.Max(200, _issuesHost.ClientSize.Width)) + _issuesHost.Padding.Vertical;
        if (_issuesHost.Height != desiredHeight)
            _issuesHost.Height = desiredHeight;
    }

    /// <summary>
    /// Builds the breadcrumb chain from _root down to the node. If the node is not found under
    /// _root, the chain is just the node itself. A null node clears the chain, hides the
    /// breadcrumbs and hides the up button. Segments use the path when a folder's name is blank.
    /// </summary>
    private void SetTreemapRoot(DirectoryNode node)
    {
        _treemap.SetRoot(node);
        _treemapChain = node is null ? [] : FindChain(node.Path) ?? [node];
        _breadcrumbs.SetSegments(_treemapChain.Select(item => string.IsNullOrWhiteSpace(item.Name) ? item.Path : item.Name));
        _breadcrumbs.Visible = _treemapChain.Count > 0;
        _upButton.Visible = _treemapChain.Count > 1;
    }

    /// <summary>
    /// The second-to-last chain element is the current treemap root's parent. It is revealed
    /// through RevealPath so that the grid selection follows.
    /// </summary>
    private void GoUpOneLevel()
    {
        if (_treemapChain.Count <= 1)
            return;
        RevealPath(_treemapChain[^2].Path);
    }

    /// <summary>
    /// Walks down from _root, each time taking the first child whose path contains the target. It
    /// stops at the deepest folder on that path. For a file path, or a path that is not in the
    /// tree, the last element is the deepest folder found. Example: root C:\Data and path
    /// C:\Data\A\b.txt give [Data, A]. A path outside the root returns null.
    /// </summary>
    private List<DirectoryNode> FindChain(string path)
    {
        if (_root is null || !IsSameOrInside(path, _root.Path))
            return null;
        List<DirectoryNode> chain = [_root];
        DirectoryNode current = _root;
        while (!PathEquals(current.Path, path))
        {
            DirectoryNode next = null;
            foreach (DirectoryNode child in current.Children)
                if (IsSameOrInside(path, child.Path))
                {
                    next = child;
                    break;
                }
            if (next is null)
                break;
            chain.Add(next);
            current = next;
        }
        return chain;
    }

    /// <summary>
    /// Ignores trailing slashes or backslashes and letter case.
    /// </summary>
    private static bool PathEquals(string left, string right) =>
        string.Equals(left.TrimEnd('\\', '/'), right.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A separator is appended before the prefix test, so C:\Data2 does not count as inside
    /// C:\Data. Both separator kinds are accepted.
    /// </summary>
    private static bool IsSameOrInside(string path, string folder)
    {
        string normalizedFolder = folder.TrimEnd('\\', '/');
        string normalizedPath = path.TrimEnd('\\', '/');
        return string.Equals(normalizedPath, normalizedFolder, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.StartsWith(normalizedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.StartsWith(normalizedFolder + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds a file or folder in the current scan result and opens the analysis
    /// hierarchy down to it.
    /// </summary>
    public bool RevealPath(string path)
    {
        [SuppressMessage("Design", "CA1031:Do not catch general exception types",
            Justification = "Invalid and extremely long paths are user input. They should leave the current treemap unchanged instead of stopping the application.")]
        static string TryNormalizePath(string value)
        {
            try
            {
                return NormalizePath(value);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return null;
            }
        }

        if (_root is null || string.IsNullOrWhiteSpace(path))
            return false;

        string normalized = TryNormalizePath(path);
        if (normalized is null)
            return false;
        List<DirectoryNode> chain = FindChain(normalized);
        if (chain is null)
            return false;

        // The last chain element is either the folder itself or the folder that should contain the
        // file. If no file in it matches, the folder is revealed and selected instead.
        DirectoryNode target = chain[^1];
        bool isDirectory = PathEquals(target.Path, normalized);
        ScannedFileEntry matchingFile = isDirectory
            ? null
            : target.Files.FirstOrDefault(entry => PathEquals(Path.Combine(target.Path, entry.Name), normalized));
        string revealedPath = isDirectory || matchingFile is null ? target.Path : Path.Combine(target.Path, matchingFile.Name);
        // The revealed entry's size decides below whether the size filter has to be reset so its
        // row can appear.
        long revealedSize = matchingFile?.AllocatedSize ?? target.AllocatedSize;

        // Search mode ignores expanded folders, so the search is cleared to show the tree. The
        // timer that the TextChanged handler has just started is stopped, so the RebuildRows below
        // is the only one.
        if (_searchBox.TextLength > 0)
        {
            _searchBox.Text = string.Empty;
            _searchDebounceTimer.Stop();
        }
        // File entries below the selected size threshold are deliberately not
        // added to the tree. Expand selected locations with every entry.
        if (revealedSize < MinimumBytes())
            _minimumSize.SelectedIndex = 0;
        // For a folder target, only its ancestors are expanded and the folder itself stays as it
        // was. For a file, its containing folder is expanded too so the file row exists.
        int expandedFolders = matchingFile is null ? chain.Count - 1 : chain.Count;
        for (int index = 0; index < expandedFolders; index++)
            _expandedPaths.Add(chain[index].Path);

        _selectedPath = revealedPath;
        RebuildRows();
        return true;
    }

    /// <summary>
    /// Hides the state chip and also clears the issues, which hides the issues button and panel.
    /// </summary>
    private void HideStateChips()
    {
        _stateChipShown = false;
        _stateChip.Visible = false;
        SetIssues([], 0);
    }

    /// <summary>
    /// Ctrl+F focuses and selects the search text from anywhere in the control. Escape is taken
    /// only when there is search text to clear. Delete is taken only while the grid has focus, so
    /// Delete in the search box still edits text. Returning true stops further key processing.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.F))
        {
            _searchBox.Focus();
            _searchBox.SelectAll();
            return true;
        }
        if (keyData == Keys.Escape && _searchBox.TextLength > 0)
        {
            _searchBox.Clear();
            return true;
        }
        if (keyData == Keys.Delete && _grid.ContainsFocus)
        {
            RequestRecycleForSelection();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// Releases the debounce timer, the bold row font and the icon provider created in the
    /// constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _searchDebounceTimer.Dispose();
            _rootRowFont.Dispose();
            _iconProvider.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Clears everything from an earlier scan, including hidden entries, expansion and selection.
    /// Sorting switches to name ascending. _root stays null and the grid empty until the first
    /// UpdateLiveScan that carries a root.
    /// </summary>
    public void BeginLiveScan(string rootPath)
    {
        _isLiveScanning = true;
        _hiddenEntries.Clear();
        _treemap.SetHiddenEntries(new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase));
        _root = null;
        _rows.Clear();
        _expandedPaths.Clear();
        _selectedPath = null;
        _sortColumn = 0;
        _sortDescending = false;
        _lastLiveRefreshElapsed = TimeSpan.Zero;
        UpdateSortGlyph();
        _instruction.Text = "Neue Ordner erscheinen automatisch und sind sofort navigierbar.";
        _summary.Text = rootPath;
        ShowStateChip("Live · Struktur wird aufgebaut", true);
        SetIssues([], 0);
        _treemapSummary.Text = "Speicherverteilung wird laufend aktualisiert";
        SetTreemapRoot(null);
        _inspector.Clear();
        _grid.RowCount = 0;
        _grid.Invalidate();
        LayoutCardHeader();
        UpdateRefreshButton();
    }

    /// <summary>
    /// Returns false only when no live scan is active or the progress has no root, and true when
    /// the update was accepted, even if it was throttled. A new root object resets expansion to
    /// just the root. Otherwise rows are rebuilt at most every 180 ms of scan time. Example: last
    /// rebuild at 1.00 s, so progress at 1.10 s is skipped and progress at 1.20 s rebuilds.
    /// </summary>
    public bool UpdateLiveScan(ScanProgress progress)
    {
        if (!_isLiveScanning || progress.Root is null)
            return false;
        bool rootChanged = !ReferenceEquals(_root, progress.Root);
        if (rootChanged)
        {
            _root = progress.Root;
            _expandedPaths.Clear();
            _expandedPaths.Add(_root.Path);
            SetTreemapRoot(_root);
        }
        if (!rootChanged && progress.Elapsed - _lastLiveRefreshElapsed < TimeSpan.FromMilliseconds(180))
            return true;
        _lastLiveRefreshElapsed = progress.Elapsed;
        RebuildRows();
        return true;
    }

    /// <summary>
    /// Marks any existing data as a partial result. Re-applying the current selection recomputes
    /// the inspector with the larger InsightBudget, because _isLiveScanning is now false. Returns
    /// whether any data is shown.
    /// </summary>
    public bool EndLiveScan()
    {
        _isLiveScanning = false;
        _instruction.Text = "Klick klappt Ordner auf · Strg/Umschalt wählt mehrere Einträge · Entf verschiebt sie in den Papierkorb";
        if (_root is not null)
            ShowStateChip("Teilergebnis", live: false);
        else
            HideStateChips();
        LayoutCardHeader();
        UpdateRefreshButton();
        UpdateSummary();
        if (SelectedRow is { } selected)
            ApplySelection(selected);
        return _root is not null;
    }

    public void SetResult(ScanResult result)
    {
        // A result for the same root path as the current one keeps the user's expanded folders and
        // selection, for example after a rescan. Any other result, or null, starts fresh.
        bool preserveLocation = result is not null &&
            _root is not null &&
            string.Equals(_root.Path, result.Root.Path, StringComparison.OrdinalIgnoreCase);
        _isLiveScanning = false;
        _instruction.Text = "Klick klappt Ordner auf · Strg/Umschalt wählt mehrere Einträge · Entf verschiebt sie in den Papierkorb";
        _hiddenEntries.Clear();
        _treemap.SetHiddenEntries(new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase));
        _root = result?.Root;
        if (!preserveLocation)
        {
            _expandedPaths.Clear();
            _selectedPath = null;
        }
        // When the location is preserved, the details are not recomputed here. RebuildRows
        // reselects _selectedPath and ApplySelection refreshes the inspector for it.
        if (_root is not null)
        {
            _expandedPaths.Add(_root.Path);
            if (!preserveLocation)
                UpdateSelectionDetails(_root);
            // The completion time is shown in local time with the pattern dd.MM.yyyy, HH:mm. A
            // cancelled scan is labelled as a partial result without a duration.
            string summaryLabel = result.IsCancelled
                ? $"Teilergebnis · Stand {result.CompletedAt.LocalDateTime:dd.MM.yyyy, HH:mm}"
                : $"Stand {result.CompletedAt.LocalDateTime:dd.MM.yyyy, HH:mm} · Dauer {result.Duration:mm\\:ss}";
            ShowStateChip(summaryLabel, live: false);
            SetIssues(result.Issues, result.TotalIssueCount);
        }
        else
        {
            _summary.Text = "Noch kein Scan-Ziel ausgewählt";
            _treemapSummary.Text = "Direkte Inhalte nach belegtem Speicher";
            HideStateChips();
            _inspector.Clear();
        }
        LayoutCardHeader();
        SetTreemapRoot(_root);
        RebuildRows();
        UpdateRefreshButton();
    }

    /// <summary>
    /// A live chip gets the live style and a success-coloured dot. The neutral style removes the
    /// dot.
    /// </summary>
    private void ShowStateChip(string text, bool live)
    {
        _stateChipShown = true;
        _stateChip.Text = text;
        if (live)
        {
            _stateChip.SetLive();
            _stateChip.DotColor = Theme.Success;
        }
        else
        {
            _stateChip.SetNeutral();
            _stateChip.DotColor = null;
        }
        _stateChip.Visible = true;
    }

    /// <summary>
    /// A non-null queued path only changes the refresh button text. Refreshing disables the button.
    /// </summary>
    public void SetFolderRefreshState(bool refreshing, string queuedPath = null)
    {
        _isFolderRefreshing = refreshing;
        _queuedRefreshPath = queuedPath;
        UpdateRefreshButton();
    }


    /// <summary>
    /// Preserves the user's place when a destructive or locally verified change
    /// replaces the in-memory analysis root. If the selected row has been merged
    /// away, RebuildRows falls back to the first visible row.
    /// </summary>
    public void KeepLocationAfterContentChange(string path)
    {
        // Only stores the path. The next RebuildRows uses it to pick the row to select.
        if (!string.IsNullOrWhiteSpace(path))
            _selectedPath = NormalizePath(path);
    }

    /// <summary>
    /// Each entry is stored by normalized path, so hiding the same path twice keeps the later
    /// entry. The treemap receives a new dictionary of path to allocated size, not the internal
    /// one.
    /// </summary>
    public void HideEntries(IReadOnlyList<RecycleSelection> entries)
    {
        foreach (RecycleSelection entry in entries)
            _hiddenEntries[NormalizePath(entry.Path)] = entry;
        _treemap.SetHiddenEntries(_hiddenEntries.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.AllocatedSize,
            StringComparer.OrdinalIgnoreCase));
        RebuildRows();
    }

    /// <summary>
    /// Picks the row to select in this order: the explicit node, then _selectedPath, then the
    /// current folder. With search text it lists every match in the tree, otherwise only the
    /// expanded part. If the wanted path has no row, the first row is selected. With no rows the
    /// selection and inspector are cleared.
    /// </summary>
    private void RebuildRows(DirectoryNode selectNode = null)
    {
        string selectedPath = selectNode?.Path ?? _selectedPath ?? SelectedNode?.Path;
        _rows.Clear();
        if (_root is not null)
        {
            string query = _searchBox.Text.Trim();
            long minimum = MinimumBytes();
            if (query.Length > 0)
                AddSearchRows(_root, 0, query, minimum);
            else
                AddVisibleRows(_root, 0, minimum);
        }

        // SelectionChanged events raised by setting RowCount or CurrentCell are ignored during
        // this block. ApplySelection is then called once for the final row, and the finally block
        // resets the flag even on an exception.
        _isRebuildingRows = true;
        try
        {
            _grid.RowCount = _rows.Count;
            _grid.Invalidate();
            UpdateSummary();
            int index = selectedPath is null ? -1 : _rows.FindIndex(row => string.Equals(row.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && _rows.Count > 0)
                index = 0;
            if (index >= 0 && _grid.ColumnCount > 0)
            {
                _grid.CurrentCell = _grid[0, index];
                ApplySelection(_rows[index]);
            }
            else
            {
                _selectedPath = null;
                _inspector.Clear();
                UpdateRefreshButton();
            }
        }
        finally
        {
            _isRebuildingRows = false;
        }
    }

    /// <summary>
    /// Adds rows depth-first, each folder before its contents, subfolders before files. The root
    /// row is always added, even below the minimum. A subfolder under the minimum is skipped with
    /// everything inside it. Contents are added only for expanded folders. Example: with the 1 MB
    /// filter, a 500 KB subfolder and all its files disappear.
    /// </summary>
    private void AddVisibleRows(DirectoryNode node, int depth, long minimum)
    {
        if (IsHidden(node.Path))
            return;
        if (node.AllocatedSize < minimum && depth > 0)
            return;

        _rows.Add(HierarchyRow.ForDirectory(node, depth));
        if (!_expandedPaths.Contains(node.Path))
            return;

        foreach (DirectoryNode child in SortNodes(node.Children))
            AddVisibleRows(child, depth + 1, minimum);

        foreach (ScannedFileEntry file in SortFiles(node.Files).Where(file => file.AllocatedSize >= minimum))
        {
            HierarchyRow row = HierarchyRow.ForFile(node, file, depth + 1);
            if (!IsHidden(row.Path))
                _rows.Add(row);
        }
    }

    /// <summary>
    /// Searches the whole tree regardless of expansion. A folder that does not match, or is below
    /// the minimum, is still searched inside. Only a hidden folder cuts off its subtree. Name and
    /// full path are both tested with culture-aware, case-insensitive comparison. Each folder's
    /// files are listed before its subfolders, and depth is kept for indentation.
    /// </summary>
    private void AddSearchRows(DirectoryNode node, int depth, string query, long minimum)
    {
        if (IsHidden(node.Path))
            return;
        if (node.AllocatedSize >= minimum && (node.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            node.Path.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            _rows.Add(HierarchyRow.ForDirectory(node, depth));
        }

        foreach (ScannedFileEntry file in SortFiles(node.Files))
        {
            if (IsHidden(Path.Combine(node.Path, file.Name)))
                continue;
            if (file.AllocatedSize >= minimum &&
            (file.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
             Path.Combine(node.Path, file.Name).Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            {
                _rows.Add(HierarchyRow.ForFile(node, file, depth + 1));
            }
        }

        foreach (DirectoryNode child in SortNodes(node.Children))
            AddSearchRows(child, depth + 1, query, minimum);
    }

    /// <summary>
    /// The key depends on the sort column. The share column divides by a constant root size, so it
    /// orders like size. The keys are boxed and compared with the default comparer, and each case
    /// returns one type. Equal keys are ordered by name, case-insensitively.
    /// </summary>
    private IEnumerable<DirectoryNode> SortNodes(IEnumerable<DirectoryNode> nodes)
    {
        Func<DirectoryNode, object> key = _sortColumn switch
        {
            0 => node => node.Name,
            2 => node => _root?.AllocatedSize > 0 ? (double)node.AllocatedSize / _root.AllocatedSize : 0,
            3 => node => node.FileCount,
            4 => node => node.DirectoryCount,
            5 => node => node.LastWriteTime,
            _ => node => node.AllocatedSize
        };
        return _sortDescending
            ? nodes.OrderByDescending(key).ThenBy(node => node.Name, StringComparer.OrdinalIgnoreCase)
            : nodes.OrderBy(key).ThenBy(node => node.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// File rows have constant keys for the files and folders columns, so under those sorts files
    /// stay in name order from the tie-breaker.
    /// </summary>
    private IEnumerable<ScannedFileEntry> SortFiles(IEnumerable<ScannedFileEntry> files)
    {
        Func<ScannedFileEntry, object> key = _sortColumn switch
        {
            0 => file => file.Name,
            2 => file => _root?.AllocatedSize > 0 ? (double)file.AllocatedSize / _root.AllocatedSize : 0,
            3 => _ => 1L,
            4 => _ => 0L,
            5 => file => file.LastWriteTime,
            _ => file => file.AllocatedSize
        };
        return _sortDescending
            ? files.OrderByDescending(key).ThenBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
            : files.OrderBy(key).ThenBy(file => file.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Formats only in-range rows. The share uses the current culture's decimal separator, but
    /// shows the fixed text "0,0 %" when the root size is zero. Files show a dash for the folder
    /// count, and DateTime.MinValue is shown as a dash because it means no date.
    /// </summary>
    private void GridOnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count)
            return;
        HierarchyRow row = _rows[e.RowIndex];
        e.Value = e.ColumnIndex switch
        {
            0 => row.Name,
            1 => SizeFormatter.Format(row.AllocatedSize, row.IsApproximate),
            2 => _root?.AllocatedSize > 0 ? $"{row.AllocatedSize / (double)_root.AllocatedSize * 100:0.0} %" : "0,0 %",
            3 => row.FileCount.ToString("N0"),
            4 => row.IsDirectory ? row.DirectoryCount.ToString("N0") : "–",
            5 => row.LastWriteTime == DateTime.MinValue ? "–" : row.LastWriteTime.ToString("dd.MM.yyyy"),
            _ => null
        };
    }

    /// <summary>
    /// The name and share columns are fully custom-painted. Of the other columns, only the size
    /// cell of a depth-0 row changes: its font is swapped for the bold root font before default
    /// painting.
    /// </summary>
    private void GridOnCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count)
            return;
        if (e.ColumnIndex == 0)
        {
            PaintHierarchyCell(e, _rows[e.RowIndex]);
            return;
        }
        if (e.ColumnIndex == 2)
        {
            PaintShareCell(e, _rows[e.RowIndex]);
            return;
        }
        if (e.RowIndex < _rows.Count && _rows[e.RowIndex].Depth == 0 && e.ColumnIndex == 1)
            e.CellStyle.Font = _rootRowFont;
    }

    /// <summary>
    /// Draws the selection background, an accent bar on selected rows (skipped in high contrast), a
    /// chevron, the icon and the name. Example at 96 dpi for depth 2: chevron at +54 px, icon at
    /// +76 px, text at +102 px. The chevron appears only for expandable folders and only without
    /// search text, matching when clicks can toggle. Folders at depth 0 or 1 use the bold font.
    /// </summary>
    private void PaintHierarchyCell(DataGridViewCellPaintingEventArgs e, HierarchyRow row)
    {
        if (e.Graphics is not { } graphics)
            return;
        e.PaintBackground(e.CellBounds, cellsPaintSelectionBackground: true);
        bool selected = e.State.HasFlag(DataGridViewElementStates.Selected);
        if (selected && !SystemInformation.HighContrast)
            using (SolidBrush indicator = new(Theme.Accent))
                graphics.FillRectangle(indicator, e.CellBounds.X, e.CellBounds.Y, Scale(3), e.CellBounds.Height - 1);

        int toggleSize = Scale(16);
        int textX = e.CellBounds.X + Scale(10 + row.Depth * 22);
        RectangleF toggleRect = new(textX, e.CellBounds.Y + (e.CellBounds.Height - toggleSize) / 2f, toggleSize, toggleSize);
        if (row.CanExpand && _searchBox.TextLength == 0)
        {
            Color toggleColor = SystemInformation.HighContrast ? SystemColors.WindowText : Theme.MutedText;
            Theme.DrawIcon(graphics, _expandedPaths.Contains(row.Path) ? UiIcon.ChevronDown : UiIcon.ChevronRight, toggleRect, toggleColor, 1.15f);
        }

        int iconSize = Scale(18);
        Rectangle iconRect = new((int)toggleRect.Right + Scale(6), e.CellBounds.Y + (e.CellBounds.Height - iconSize) / 2, iconSize, iconSize);
        // The interpolation mode is restored so later drawing on the shared Graphics is not
        // affected.
        InterpolationMode oldInterpolation = graphics.InterpolationMode;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(row.IsDirectory ? _folderIcon : _iconProvider.GetFileIcon(row.File.Extension), iconRect);
        graphics.InterpolationMode = oldInterpolation;

        int textLeft = iconRect.Right + Scale(8);
        Rectangle textRect = new(textLeft, e.CellBounds.Y, Math.Max(4,
            e.CellBounds.Right - textLeft - Scale(8)), e.CellBounds.Height);
        Color foreColor = SystemInformation.HighContrast
            ? (selected ? SystemColors.HighlightText : SystemColors.WindowText)
            : Theme.Text;
        TextRenderer.DrawText(graphics, row.Name,
            row.IsDirectory && row.Depth is 0 or 1 ? _rootRowFont : e.CellStyle?.Font ?? _grid.DefaultCellStyle.Font ?? _rootRowFont, textRect, foreColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        // Handled suppresses the grid's own text painting for this cell.
        e.Handled = true;
    }

    /// <summary>
    /// Draws a bar for the row's share of the root size, clamped to 0–1, next to a 48 px percentage
    /// label. Example: a 2.5 GB row under a 10 GB root gives 0.25, so a 200 px track is filled 50
    /// px. Any non-zero share gets at least 3 px so tiny entries stay visible, and approximate
    /// sizes use a paler fill. High contrast drops the bar and keeps only the label.
    /// </summary>
    private void PaintShareCell(DataGridViewCellPaintingEventArgs e, HierarchyRow row)
    {
        if (e.Graphics is not { } graphics)
            return;
        e.PaintBackground(e.CellBounds, cellsPaintSelectionBackground: true);
        bool selected = e.State.HasFlag(DataGridViewElementStates.Selected);
        double share = Math.Clamp(row.AllocatedSize / (double)Math.Max(1, _root?.AllocatedSize ?? 1), 0, 1);
        int labelWidth = Scale(48);
        Rectangle labelRect = new(e.CellBounds.Right - Scale(8) - labelWidth, e.CellBounds.Y, labelWidth, e.CellBounds.Height);
        Rectangle barRect = new(e.CellBounds.X + Scale(8), e.CellBounds.Y + (e.CellBounds.Height - Scale(6)) / 2, Math.Max(1, labelRect.Left - Scale(8) - e.CellBounds.X - Scale(8)), Scale(6));
        if (!SystemInformation.HighContrast)
        {
            using (GraphicsPath bar = Theme.RoundedRectangle(barRect, Scale(3)))
            using (SolidBrush barBack = new(Theme.Border))
                graphics.FillPath(barBack, bar);
            if (share > 0)
            {
                int width = Math.Max(Scale(3), (int)Math.Round(barRect.Width * share));
                using GraphicsPath fillPath = Theme.RoundedRectangle(new Rectangle(barRect.X, barRect.Y, Math.Min(barRect.Width, width), barRect.Height), Scale(3));
                using SolidBrush fill = new(row.IsApproximate ? Theme.BorderHover : Theme.Primary);
                graphics.FillPath(fill, fillPath);
            }
        }
        Color textColor = SystemInformation.HighContrast
            ? (selected ? SystemColors.HighlightText : SystemColors.WindowText)
            : Theme.Text;
        using Font labelFont = Theme.Font(9f, FontStyle.Regular);
        TextRenderer.DrawText(graphics, $"{share * 100:0.0} %", labelFont, labelRect, textColor,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        e.Handled = true;
    }

    /// <summary>
    /// A right-click on an unselected row selects only that row, but keeps an existing
    /// multi-selection that includes it, so the context menu acts on what the user sees. A plain
    /// single left click on the name column toggles an expandable folder. Ctrl/Shift clicks are
    /// left to the grid's multi-select.
    /// </summary>
    private void GridOnCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count)
            return;
        if (e.Button == MouseButtons.Right)
        {
            if (!_grid.Rows[e.RowIndex].Selected)
            {
                _grid.ClearSelection();
                _grid.Rows[e.RowIndex].Selected = true;
            }
            _grid.CurrentCell = _grid[Math.Max(0, e.ColumnIndex), e.RowIndex];
            return;
        }
        if (e.Button != MouseButtons.Left || e.Clicks != 1 || e.ColumnIndex != 0 ||
            (Control.ModifierKeys & (Keys.Control | Keys.Shift)) != Keys.None || !CanToggleRow(e.RowIndex))
        {
            return;
        }
        _grid.CurrentCell = _grid[0, e.RowIndex];
        // CanToggleRow has already ensured the row is an expandable folder, so Directory is not
        // null here.
        ToggleNode(_rows[e.RowIndex].Directory);
    }

    /// <summary>
    /// Only file rows react to a double-click. Folders are toggled by a single click instead.
    /// </summary>
    private void GridOnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count)
            return;
        HierarchyRow row = _rows[e.RowIndex];
        if (!row.IsDirectory)
            OpenRequested?.Invoke(row.Path);
    }

    /// <summary>
    /// Shows the hand cursor exactly over the name cells that a click would toggle.
    /// </summary>
    private void GridOnCellMouseMove(object sender, DataGridViewCellMouseEventArgs e)
    {
        _grid.Cursor = e.ColumnIndex == 0 && CanToggleRow(e.RowIndex) ? Cursors.Hand : Cursors.Default;
    }

    /// <summary>
    /// Files always show the open hint plus their path. Expandable folders in the name column
    /// explain what a click does, and other cells show the path.
    /// </summary>
    private void GridOnCellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count)
            return;
        HierarchyRow row = _rows[e.RowIndex];
        if (!row.IsDirectory)
            e.ToolTipText = $"Doppelklick öffnet die Datei.{Environment.NewLine}{row.Path}";
        else if (e.ColumnIndex == 0 && row.CanExpand && _searchBox.TextLength == 0)
            e.ToolTipText = _expandedPaths.Contains(row.Path) ? "Ein Klick klappt diesen Ordner zu." : "Ein Klick zeigt die Inhalte.";
        else
            e.ToolTipText = row.Path;
    }

    /// <summary>
    /// Keys map to actions as follows: Delete recycles the selection, Enter opens a file, Enter or
    /// Space toggles a folder (only without search text), Right expands a collapsed folder, and
    /// Left collapses an expanded folder or else moves to the parent row. Space on a file is left
    /// to the grid.
    /// </summary>
    private void GridOnKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.KeyCode == Keys.Delete)
        {
            RequestRecycleForSelection();
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            return;
        }
        int rowIndex = _grid.CurrentCell?.RowIndex ?? -1;
        if (rowIndex < 0 || rowIndex >= _rows.Count)
            return;
        HierarchyRow row = _rows[rowIndex];
        if (eventArgs.KeyCode is Keys.Enter or Keys.Space)
        {
            if (!row.IsDirectory)
            {
                if (eventArgs.KeyCode == Keys.Enter)
                {
                    OpenRequested?.Invoke(row.Path);
                    eventArgs.Handled = true;
                    eventArgs.SuppressKeyPress = true;
                }
            }
            else if (_searchBox.TextLength == 0 && row.CanExpand)
            {
                ToggleNode(row.Directory);
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
            }
        }
        else if (eventArgs.KeyCode == Keys.Right && row.IsDirectory && row.CanExpand &&
            _searchBox.TextLength == 0 && !_expandedPaths.Contains(row.Path))
        {
            _expandedPaths.Add(row.Path);
            RebuildRows(row.Directory);
            eventArgs.Handled = true;
        }
        else if (eventArgs.KeyCode == Keys.Left)
        {
            // Remove returns true only if the folder was expanded, so one call both checks and
            // collapses it.
            if (row.IsDirectory && _searchBox.TextLength == 0 && _expandedPaths.Remove(row.Path))
                RebuildRows(row.Directory);
            else
                SelectParentRow(rowIndex);
            eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// Applies every user-driven selection change. Changes made while RebuildRows runs are skipped.
    /// </summary>
    private void GridOnSelectionChanged(object sender, EventArgs e)
    {
        if (_isRebuildingRows || SelectedRow is not { } row)
            return;
        ApplySelection(row);
    }

    /// <summary>
    /// Clicking the active column flips the direction. A new column starts ascending for Name and
    /// descending for all others.
    /// </summary>
    private void GridOnColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
    {
        if (_sortColumn == e.ColumnIndex)
            _sortDescending = !_sortDescending;
        else
        {
            _sortColumn = e.ColumnIndex;
            _sortDescending = e.ColumnIndex != 0;
        }
        UpdateSortGlyph();
        RebuildRows();
    }

    /// <summary>
    /// Moves the grid to the folder chosen in the treemap. Nothing happens when that folder has no
    /// row, for example under a collapsed ancestor or when it is filtered out.
    /// </summary>
    private void SelectNode(DirectoryNode node)
    {
        int index = _rows.FindIndex(row => row.IsDirectory && string.Equals(row.Path, node.Path, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            _grid.CurrentCell = _grid[0, index];
    }

    /// <summary>
    /// Remove returns false when the folder was collapsed, and the folder is then added instead.
    /// Rebuilding with the node keeps it selected.
    /// </summary>
    private void ToggleNode(DirectoryNode node)
    {
        if (!_expandedPaths.Remove(node.Path))
            _expandedPaths.Add(node.Path);
        RebuildRows(node);
    }

    private bool CanToggleRow(int rowIndex) =>
        _searchBox.TextLength == 0 && rowIndex >= 0 && rowIndex < _rows.Count && _rows[rowIndex].CanExpand;

    /// <summary>
    /// Rows are listed depth-first, so the nearest earlier row with a smaller depth is the parent
    /// in tree mode. Depth-0 rows have no parent and are left alone.
    /// </summary>
    private void SelectParentRow(int rowIndex)
    {
        int depth = _rows[rowIndex].Depth;
        if (depth == 0)
            return;
        for (int index = rowIndex - 1; index >= 0; index--)
            if (_rows[index].Depth < depth)
            {
                _grid.CurrentCell = _grid[0, index];
                return;
            }
    }

    /// <summary>
    /// The treemap summary counts only direct subfolders and files. Insight is computed with the
    /// smaller budget while a live scan runs.
    /// </summary>
    private void UpdateSelectionDetails(DirectoryNode node)
    {
        _treemapSummary.Text = $"{node.Name} · {SizeFormatter.Format(node.AllocatedSize, node.IsApproximate)} · {node.Children.Count:N0} direkte Unterordner · {node.Files.Count:N0} direkte Dateien";
        if (_root is not null)
        {
            FolderInsight insight = FolderInsightCalculator.Compute(node,
                !_isLiveScanning ? InsightBudget : LiveInsightBudget);
            _inspector.ShowDirectory(node, _root, insight, _isLiveScanning);
        }
    }

    /// <summary>
    /// A folder row makes that folder the treemap root. A file row shows its containing folder in
    /// the treemap and the file in the inspector.
    /// </summary>
    private void ApplySelection(HierarchyRow row)
    {
        _selectedPath = row.Path;
        UpdateRefreshButton();
        if (row.Directory is { } directory)
        {
            UpdateSelectionDetails(directory);
            SetTreemapRoot(directory);
            return;
        }

        _treemapSummary.Text = $"{row.Container.Name} · {SizeFormatter.Format(row.Container.AllocatedSize, row.Container.IsApproximate)} · Datei {row.File.Name} markiert";
        if (_root is not null)
            _inspector.ShowFile(row.File, row.Path, _root, _iconProvider.GetFileIcon(row.File.Extension));
        SetTreemapRoot(row.Container);
    }

    /// <summary>
    /// Subtracts the hidden entries' stored totals from the root totals. The size sum stops at
    /// long.MaxValue instead of overflowing, and every result is floored at zero. A hidden folder
    /// counts as its own files plus its subfolders plus itself. Example: a folder with 3 files and
    /// 2 subfolders removes 3 files and 3 folders.
    /// </summary>
    private void UpdateSummary()
    {
        if (_root is null)
        {
            _summary.Text = "Noch kein Scan-Ziel ausgewählt";
            return;
        }
        // Negative stored sizes count as zero.
        long hiddenSize = _hiddenEntries.Values.Aggregate(0L, (sum, entry) =>
            sum > long.MaxValue - Math.Max(0L, entry.AllocatedSize) ? long.MaxValue : sum + Math.Max(0L, entry.AllocatedSize));
        long hiddenFiles = _hiddenEntries.Values.Sum(entry => entry.IsDirectory ? entry.FileCount : 1);
        long hiddenDirectories = _hiddenEntries.Values.Sum(entry => entry.IsDirectory ? entry.DirectoryCount + 1 : 0);
        string prefix = _isLiveScanning ? "bisher " : string.Empty;
        _summary.Text = $"{prefix}{SizeFormatter.Format(Math.Max(0, _root.AllocatedSize - hiddenSize), _root.IsApproximate)} · {Math.Max(0, _root.FileCount - hiddenFiles):N0} Dateien · {Math.Max(0, _root.DirectoryCount - hiddenDirectories):N0} Ordner · {_rows.Count:N0} Einträge sichtbar";
    }

    /// <summary>
    /// A path is hidden if it equals a hidden entry or lies under a hidden directory. Every hidden
    /// entry is normalized again on each call.
    /// </summary>
    private bool IsHidden(string path)
    {
        string normalizedPath = NormalizePath(path);
        return _hiddenEntries.Values.Any(entry =>
        {
            string hidden = NormalizePath(entry.Path);
            return string.Equals(normalizedPath, hidden, StringComparison.OrdinalIgnoreCase) ||
                (entry.IsDirectory && normalizedPath.StartsWith(hidden + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ||
                (entry.IsDirectory && normalizedPath.StartsWith(hidden + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        });
    }

    /// <summary>
    /// Makes the path absolute and removes trailing separators, except at a volume root, which
    /// keeps the form GetPathRoot returns. Example on Windows: "C:\Data\" becomes "C:\Data", while
    /// "C:\" stays "C:\". GetFullPath can throw on invalid input, which RevealPath catches.
    /// </summary>
    private static string NormalizePath(string path)
    {
        string normalized = Path.GetFullPath(path);
        string root = Path.GetPathRoot(normalized);
        return root is not null && !string.Equals(normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            ? normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : root;
    }

    private void UpdateSortGlyph()
    {
        foreach (DataGridViewColumn column in _grid.Columns)
            column.HeaderCell.SortGlyphDirection = SortOrder.None;
        // The range check keeps a stale sort index from throwing.
        if (_sortColumn >= 0 && _sortColumn < _grid.Columns.Count)
            _grid.Columns[_sortColumn].HeaderCell.SortGlyphDirection = _sortDescending ? SortOrder.Descending : SortOrder.Ascending;
    }

    /// <summary>
    /// Converts 96-dpi pixel values to the theme's DPI. Example: at 144 dpi, 16 becomes 24.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96.0);

    /// <summary>
    /// A folder row sets Directory and sets Container to the same folder. A file row has a null
    /// Directory, its folder as Container, and File set. The computed members pick from Directory
    /// or File on that basis.
    /// </summary>
    private sealed record HierarchyRow(DirectoryNode Directory, DirectoryNode Container, ScannedFileEntry File, int Depth)
    {
        public bool IsDirectory => Directory is not null;
        public string Name => Directory?.Name ?? File.Name;
        public string Path => Directory?.Path ?? System.IO.Path.Combine(Container.Path, File.Name);
        public long AllocatedSize => Directory?.AllocatedSize ?? File.AllocatedSize;
        public DateTime LastWriteTime => Directory?.LastWriteTime ?? File.LastWriteTime;
        public bool IsApproximate => Directory?.IsApproximate ?? File.IsApproximate;
        /// <summary>
        /// A file counts as one file and no folders, which the recycle snapshot and the summary
        /// subtraction rely on.
        /// </summary>
        public long FileCount => Directory?.FileCount ?? 1;
        public long DirectoryCount => Directory?.DirectoryCount ?? 0;
        /// <summary>
        /// Only folders with at least one subfolder or file can be expanded.
        /// </summary>
        public bool CanExpand => Directory is not null && (Directory.Children.Count > 0 || Directory.Files.Count > 0);
        public static HierarchyRow ForDirectory(DirectoryNode node, int depth) => new(node, node, null, depth);
        public static HierarchyRow ForFile(DirectoryNode parent, ScannedFileEntry file, int depth) => new(null, parent, file, depth);
    }

    /// <summary>
    /// The menu is built once. Item texts and enabled states are recomputed each time it opens,
    /// from the current selection count, the live-scan state and the refresh state.
    /// </summary>
    private void ConfigureContextMenu()
    {
        ContextMenuStrip menu = new() { Font = Theme.Font(9f, FontStyle.Regular) };
        ToolStripItem openItem = menu.Items.Add("Im Explorer öffnen", null, (_, _) => InvokeForSelected(OpenRequested));
        ToolStripItem copyItem = menu.Items.Add("Pfad kopieren", null, (_, _) => CopySelectedPaths());
        ToolStripItem rescanItem = menu.Items.Add("Erneut analysieren", null, (_, _) => InvokeForSelected(RescanRequested, true));
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem recycleItem = menu.Items.Add("In den Papierkorb verschieben", null, (_, _) => RequestRecycleForSelection());
        recycleItem.ForeColor = Theme.DangerText;
        menu.Opening += (_, _) =>
        {
            int selectedCount = SelectedRows().Count;
            openItem.Enabled = selectedCount == 1;
            copyItem.Enabled = selectedCount > 0;
            rescanItem.Text = _isLiveScanning ? "Nach dem Scan aktualisieren" : "Diesen Ordner aktualisieren";
            rescanItem.Enabled = selectedCount == 1 && !_isFolderRefreshing;
            recycleItem.Text = selectedCount > 1 ? $"{selectedCount:N0} Einträge in den Papierkorb verschieben" : "In den Papierkorb verschieben";
            recycleItem.Enabled = selectedCount > 0 && !_isFolderRefreshing;
        };
        _grid.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Returns the selected grid rows in row order, without duplicates or stale indexes. When no
    /// full row is selected, it falls back to the current cell's row, so the menu and Delete still
    /// act on the focused entry.
    /// </summary>
    private IReadOnlyList<HierarchyRow> SelectedRows()
    {
        int[] indices = _grid.SelectedRows.Cast<DataGridViewRow>()
            .Select(row => row.Index)
            .Where(index => index >= 0 && index < _rows.Count)
            .Distinct()
            .OrderBy(index => index)
            .ToArray();
        if (indices.Length == 0 && _grid.CurrentCell?.RowIndex is >= 0 and var current && current < _rows.Count)
            return [_rows[current]];
        return indices.Select(index => _rows[index]).ToArray();
    }

    private void CopySelectedPaths()
    {
        // Several paths are joined with the platform newline into one string for the host.
        string[] paths = SelectedRows().Select(row => row.Path).ToArray();
        if (paths.Length > 0)
            CopyRequested?.Invoke(string.Join(Environment.NewLine, paths));
    }

    private void RequestRecycleForSelection()
    {
        // Sizes and counts are copied into each RecycleSelection at request time. HideEntries and
        // UpdateSummary later use these values without looking at the tree again.
        RecycleSelection[] entries = SelectedRows().Select(row =>
            new RecycleSelection(row.Path, row.IsDirectory, row.AllocatedSize, row.FileCount, row.DirectoryCount)).ToArray();
        if (entries.Length > 0)
            RecycleRequested?.Invoke(entries);
    }

    /// <summary>
    /// Acts only on the current row, not the whole multi-selection. With parentForFile set, a file
    /// resolves to its containing folder.
    /// </summary>
    private void InvokeForSelected(Action<string> action, bool parentForFile = false)
    {
        if (SelectedRow is { } row && action is not null)
            action(parentForFile && !row.IsDirectory ? row.Container.Path : row.Path);
    }

    /// <summary>
    /// Button text precedence: refreshing, then a queued refresh, then the live-scan text, then the
    /// default. The description names the folder a refresh would target: the selected folder, or a
    /// selected file's containing folder.
    /// </summary>
    private void UpdateRefreshButton()
    {
        string parentForFilePath(HierarchyRow selectedRow) =>
            selectedRow.IsDirectory ? selectedRow.Path : selectedRow.Container.Path;
        HierarchyRow selected = SelectedRow;
        _refreshFolderButton.Enabled = selected is not null && !_isFolderRefreshing;
        _refreshFolderButton.Text = _isFolderRefreshing ? "Wird aktualisiert …" : _queuedRefreshPath is not null ? "Aktualisierung vorgemerkt" : (_isLiveScanning ? "Nach Scan aktualisieren" : "Aktualisieren");
        _refreshFolderButton.AccessibleDescription = selected is null ? "Kein Ordner ausgewählt" : (parentForFilePath(selected));
        // Text changes can alter the button's size, so the inspector lays out again.
        _inspector.PerformLayout();
    }

    /// <summary>
    /// Binary units are used, so index 1 is 1,048,576 bytes, index 2 is 100 × 1,048,576 bytes, and
    /// index 3 is 1,073,741,824 bytes. Any other index applies no limit.
    /// </summary>
    private long MinimumBytes() => _minimumSize.SelectedIndex switch
    {
        1 => 1L << 20,
        2 => 100L << 20,
        3 => 1L << 30,
        _ => 0
    };
}
