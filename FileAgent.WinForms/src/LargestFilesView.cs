/*
 * A WinForms page that lists the largest files of a scan result in a grid, filtered by extension
 * and capped at a chosen row count. SetResult stores the entries, and ReloadRows rebuilds every
 * row from that stored list. The limit box and SetExtensionFilter also call ReloadRows, so the
 * grid always matches the list plus the current filter and limit. Each row keeps its entry in Tag,
 * which the double-click and context-menu handlers read back to pass the file path to the host's
 * callbacks. The icon provider is owned by this control and disposed with it.
 */
using System.ComponentModel;

namespace FileAgent.WinForms;

internal sealed class LargestFilesView : UserControl
{
    private readonly DataGridView _grid;
    private readonly ComboBox _limitBox;
    private readonly Label _emptyState;
    private readonly Label _subtitle;
    private string? _extensionFilter;
    private readonly ShellIconProvider _iconProvider = new();
    /// <summary>
    /// The full list from the last SetResult call; rows are rebuilt from it on every reload and
    /// never edited in place.
    /// </summary>
    private IReadOnlyList<FileAgent.Core.LargestFileEntry> _items = Array.Empty<FileAgent.Core.LargestFileEntry>();
    private int _limit = 100;

    public LargestFilesView()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(20);

        var header = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.Background };
        header.Controls.Add(new Label { AutoSize = true, Text = "Größte Dateien", Font = Theme.Font(18, FontStyle.Bold), ForeColor = Theme.PrimaryDark, Location = new Point(2, 0) });
        header.Controls.Add(_subtitle = new Label { AutoSize = true, Text = "Die größten Einzeldateien des aktuellen Scan-Ziels.", Font = Theme.Font(9.5f), ForeColor = Theme.MutedText, Location = new Point(4, 38) });
        // The first Location is computed from Width before layout has run; the header's Resize
        // handler moves the box afterwards.
        _limitBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Font(9.25f), Size = new Size(160, 34), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(Width - 170, 10) };
        _limitBox.Items.AddRange(new object[] { "Top 100", "Top 500", "Top 1.000" });
        _limitBox.SelectedIndex = 0;
        _limitBox.SelectedIndexChanged += (_, _) =>
        {
            // The selected index maps to a row cap: 1 gives 500, 2 gives 1000, and any other index
            // gives 100. The rows are rebuilt at once with the new cap.
            _limit = _limitBox.SelectedIndex switch { 1 => 500, 2 => 1000, _ => 100 };
            ReloadRows();
        };
        header.Controls.Add(_limitBox);
        // Keeps the box 170 pixels from the right edge but never left of x = 400, so a 500-pixel
        // header places it at 400 rather than 330.
        header.Resize += (_, _) => _limitBox.Left = Math.Max(400, header.Width - 170);

        var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1) };
        _grid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false };
        Theme.ConfigureGrid(_grid);
        _grid.Columns.Add(new DataGridViewImageColumn { Name = "Symbol", HeaderText = string.Empty, ToolTipText = "Dateitypsymbol", Width = 46, MinimumWidth = 40, ImageLayout = DataGridViewImageCellLayout.Zoom, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Datei", HeaderText = "Datei", Width = 260 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Pfad", HeaderText = "Pfad", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 300 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Typ", HeaderText = "Typ", Width = 100 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Belegt", HeaderText = "Belegt", Width = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Geändert", HeaderText = "Letzte Änderung", Width = 145 });
        // A RowIndex of -1 means the header was double-clicked, which is ignored; the action then
        // reads the current row.
        _grid.CellDoubleClick += (_, eventArgs) => { if (eventArgs.RowIndex >= 0) InvokeForSelected(OpenRequested); };
        // Right-clicking a row that is not selected makes it the current and only selected row, so
        // the context menu acts on the clicked file.
        _grid.CellMouseDown += (_, eventArgs) =>
        {
            if (eventArgs.Button == MouseButtons.Right && eventArgs.RowIndex >= 0 && !_grid.Rows[eventArgs.RowIndex].Selected)
            {
                _grid.ClearSelection();
                // When the row header is clicked, ColumnIndex is -1, so Math.Max picks the first
                // column. Moving CurrentCell also moves CurrentRow, which InvokeForSelected reads.
                _grid.CurrentCell = _grid[Math.Max(0, eventArgs.ColumnIndex), eventArgs.RowIndex];
            }
        };
        ConfigureContextMenu();
        card.Controls.Add(_grid);

        _emptyState = new Label { Dock = DockStyle.Fill, Text = "Noch keine großen Dateien erfasst\n\nNach einer Analyse erscheinen hier die größten Speicherverbraucher.", TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Font(10), ForeColor = Theme.MutedText, BackColor = Color.White };
        // Shares the card with the grid; SetResult shows it only when the scan result has no
        // entries.
        card.Controls.Add(_emptyState);

        // The card is added before the header because docking lays out the last-added control
        // first, so the header takes the top and the card fills the rest.
        Controls.Add(card);
        Controls.Add(header);
        // The filter set from the file types page holds while the page is shown.
        VisibleChanged += (_, _) => { if (!Visible && _extensionFilter is not null) SetExtensionFilter(null); };
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<string>? OpenRequested { get; set; }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<string>? CopyRequested { get; set; }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<IReadOnlyList<RecycleSelection>>? RecycleRequested { get; set; }

    public event Action<string>? FolderRequested;

    /// <summary>
    /// Shows only the largest files with this extension; null shows all.
    /// </summary>
    public void SetExtensionFilter(string? extension)
    {
        _extensionFilter = extension;
        _subtitle.Text = extension is null
            ? "Die größten Einzeldateien des aktuellen Scan-Ziels."
            : $"Die größten {extension}-Dateien des aktuellen Scan-Ziels.";
        ReloadRows();
    }

    public void SetResult(FileAgent.Core.ScanResult? result)
    {
        _items = result?.LargestFiles ?? Array.Empty<FileAgent.Core.LargestFileEntry>();
        // The empty state depends only on the unfiltered list, so a filter that matches nothing
        // shows an empty grid without this label.
        _emptyState.Visible = _items.Count == 0;
        ReloadRows();
    }

    private void ReloadRows()
    {
        _grid.Rows.Clear();
        // The filter runs before Take, so with a limit of 100 and ".zip" the grid shows the first
        // 100 .zip entries in list order. The comparison ignores case, so ".ZIP" also matches.
        foreach (var item in _items.Where(item => _extensionFilter is null || string.Equals(item.Extension, _extensionFilter, StringComparison.OrdinalIgnoreCase)).Take(_limit))
        {
            // Values follow the column order. DateTime.MinValue is shown as a dash; other times
            // use the culture's general short pattern.
            var rowIndex = _grid.Rows.Add(_iconProvider.GetFileIcon(item.Extension), item.Name, item.Path, item.Extension, FileAgent.Core.SizeFormatter.Format(item.AllocatedSize, item.IsApproximate), item.LastWriteTime == DateTime.MinValue ? "–" : item.LastWriteTime.ToString("g"));
            // Tag links the row back to its entry for the menu and double-click handlers.
            _grid.Rows[rowIndex].Tag = item;
            _grid.Rows[rowIndex].Cells[0].ToolTipText = "Windows-Symbol für " + item.Extension;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only a disposing call releases the icon provider; finalizer calls leave it alone.
            _iconProvider.Dispose();
        }

        base.Dispose(disposing);
    }

    private void ConfigureContextMenu()
    {
        var menu = new ContextMenuStrip { Font = Theme.Font(9.25f) };
        menu.Items.Add("Im Explorer öffnen", null, (_, _) => InvokeForSelected(OpenRequested));
        menu.Items.Add("Pfad kopieren", null, (_, _) => InvokeForSelected(CopyRequested));
        menu.Items.Add(new ToolStripSeparator());
        // Passes the parent directory of the current row's path to FolderRequested.
        menu.Items.Add("Ordner in der Analyse zeigen", null, (_, _) => InvokeForSelected(path => FolderRequested?.Invoke(Path.GetDirectoryName(path)!)));
        menu.Items.Add(new ToolStripSeparator());
        // The current row only gates the call; the payload comes from SelectedEntries, so a
        // multi-row selection sends all of its files at once.
        menu.Items.Add("In den Papierkorb verschieben", null, (_, _) => InvokeForSelected(path => RecycleRequested?.Invoke(SelectedEntries()))).ForeColor = Color.FromArgb(178, 61, 61);
        _grid.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Rows whose Tag is not an entry are skipped; each remaining entry becomes a RecycleSelection
    /// of its path, false, its allocated size and 1.
    /// </summary>
    private IReadOnlyList<RecycleSelection> SelectedEntries() => _grid.SelectedRows.Cast<DataGridViewRow>()
        .Select(row => row.Tag).OfType<FileAgent.Core.LargestFileEntry>()
        .Select(item => new RecycleSelection(item.Path, false, item.AllocatedSize, 1)).ToArray();

    private void InvokeForSelected(Action<string>? action)
    {
        // Reads CurrentRow, not SelectedRows, so single-path actions follow the focused row.
        // Nothing happens when no row is current or no handler is set.
        if (_grid.CurrentRow?.Tag is FileAgent.Core.LargestFileEntry item && action is not null)
        {
            action(item.Path);
        }
    }
}
