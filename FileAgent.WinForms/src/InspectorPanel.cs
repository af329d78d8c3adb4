/*
 * Shows details for one selected folder or file in a scrollable card and passes its button clicks
 * to callbacks that the host assigns. The constructor builds every child control once, then starts
 * in the empty state through Clear. ShowDirectory or ShowFile fills the labels and stat cells,
 * routes a FolderInsight through ApplyInsight, swaps the content controls for the placeholder
 * label and forces a layout. OnLayout places every control by hand from top to bottom, but only
 * while _hasContent is set. It also sets AutoScrollMinSize so the card can scroll as a whole.
 */
using FileAgent.Core;

namespace FileAgent.WinForms;

/// <summary>
/// Right-hand overview card for the selected folder or file: icon, title, full path,
/// copy-to-clipboard, four compact statistics, a dominant file-type breakdown with its largest
/// file, and the folder's primary actions. The card scrolls as a whole when the window is small.
/// </summary>
internal sealed class InspectorPanel : CardPanel
{
    private readonly IconTile _icon;
    private readonly Label _name;
    private readonly Label _path;
    private readonly ModernButton _copyButton;
    private readonly StatBlock _sizeStat;
    private readonly StatBlock _modifiedStat;
    private readonly StatBlock _filesStat;
    private readonly StatBlock _foldersStat;
    private readonly Label _typeCaption;
    private readonly Label _typeValue;
    private readonly StorageUsageBar _typeBar;
    private readonly Label _largestFile;
    private readonly Panel _actionSeparator;
    private readonly ToolTip _toolTip = new();
    private readonly Label _emptyState;
    /// <summary>
    /// Set by ShowDirectory and ShowFile and cleared by Clear; while false, OnLayout returns early
    /// and the docked placeholder label fills the card on its own.
    /// </summary>
    private bool _hasContent;

    /// <summary>Opens the selected node in the shell. Wired by the form.</summary>
    public ModernButton OpenButton { get; }

    /// <summary>Re-reads the selected folder. Wired by the form.</summary>
    public ModernButton RefreshButton { get; }

    /// <summary>Recycles the selected node. Wired by the form.</summary>
    public ModernButton RecycleButton { get; }

    /// <summary>
    /// Browsable(false) and Hidden keep these callbacks out of the property grid and out of
    /// designer-generated code; a null callback makes the click do nothing, because every handler
    /// uses ?.Invoke.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Action? OpenRequested { get; set; }

    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Action? CopyRequested { get; set; }

    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Action? RefreshRequested { get; set; }

    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Action? RecycleRequested { get; set; }

    public InspectorPanel()
    {
        AccessibleName = "Details zum ausgewählten Eintrag";
        Padding = new Padding(16);
        // Scrolling works because OnLayout sets AutoScrollMinSize to the full height of the
        // stacked content.
        AutoScroll = true;

        _icon = new IconTile { Size = new Size(36, 36), Icon = UiIcon.Folder };
        _name = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(12f, FontStyle.Bold),
            ForeColor = Theme.Text,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _path = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(9f, FontStyle.Regular),
            ForeColor = Theme.MutedText,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _copyButton = new ModernButton { Icon = UiIcon.Copy, Size = new Size(34, 34), AccessibleName = "Pfad kopieren" };
        Theme.StyleToolbarButton(_copyButton);
        _copyButton.Padding = new Padding(0);
        // The panel does not touch the clipboard itself; it only raises CopyRequested for the
        // owner to handle.
        _copyButton.Click += (_, _) => CopyRequested?.Invoke();
        _toolTip.SetToolTip(_copyButton, "Pfad kopieren");

        _sizeStat = new StatBlock("Belegt");
        _modifiedStat = new StatBlock("Geändert");
        _filesStat = new StatBlock("Dateien");
        _foldersStat = new StatBlock("Unterordner");

        _typeCaption = new Label
        {
            AutoSize = false,
            Text = "VORHERRSCHENDER TYP",
            Font = Theme.Font(8.5f, FontStyle.Bold),
            ForeColor = Theme.MutedText,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _typeValue = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(9f, FontStyle.Bold),
            ForeColor = Theme.Text,
            TextAlign = ContentAlignment.MiddleRight,
        };
        _typeBar = new StorageUsageBar { Height = 6 };
        _largestFile = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(9f, FontStyle.Regular),
            ForeColor = Theme.MutedText,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        _actionSeparator = new Panel { Height = 1, BackColor = Theme.Border };
        OpenButton = new ModernButton { Text = "Öffnen", Icon = UiIcon.OpenExternal, AccessibleName = "Im Explorer öffnen" };
        Theme.StyleToolbarButton(OpenButton);
        OpenButton.Click += (_, _) => OpenRequested?.Invoke();
        // Nothing in this class enables the refresh button; Clear keeps it disabled, and enabling
        // it is left to whoever holds the public property.
        RefreshButton = new ModernButton { Text = "Aktualisieren", Icon = UiIcon.Refresh, AccessibleName = "Ausgewählten Ordner aktualisieren", Enabled = false };
        Theme.StyleToolbarButton(RefreshButton);
        RefreshButton.Click += (_, _) => RefreshRequested?.Invoke();
        RecycleButton = new ModernButton { Text = "Papierkorb", Icon = UiIcon.Trash, AccessibleName = "In den Papierkorb verschieben" };
        Theme.StyleDangerButton(RecycleButton, false, true);
        RecycleButton.Click += (_, _) => RecycleRequested?.Invoke();
        _toolTip.SetToolTip(RecycleButton, "Entf verschiebt die Auswahl in den Windows-Papierkorb");

        _emptyState = new Label
        {
            AutoSize = false,
            Text = "Markieren Sie einen Ordner oder eine Datei, um Details und Aktionen zu sehen.",
            Font = Theme.Font(9f, FontStyle.Regular),
            ForeColor = Theme.MutedText,
            TextAlign = ContentAlignment.TopCenter,
            Dock = DockStyle.Fill,
        };

        // SetContentVisible toggles every child here except _emptyState, so a new control must be
        // added here and positioned in OnLayout to appear with content and hide in the empty
        // state.
        Controls.Add(_icon);
        Controls.Add(_name);
        Controls.Add(_path);
        Controls.Add(_copyButton);
        Controls.Add(_sizeStat);
        Controls.Add(_modifiedStat);
        Controls.Add(_filesStat);
        Controls.Add(_foldersStat);
        Controls.Add(_typeCaption);
        Controls.Add(_typeValue);
        Controls.Add(_typeBar);
        Controls.Add(_largestFile);
        Controls.Add(_actionSeparator);
        Controls.Add(OpenButton);
        Controls.Add(RefreshButton);
        Controls.Add(RecycleButton);
        Controls.Add(_emptyState);

        // Calling Clear last means the card starts with its content hidden and every action
        // disabled.
        Clear();
    }

    /// <summary>
    /// Only flags and visibility are reset; the old texts stay in the hidden labels until the next
    /// Show call overwrites them.
    /// </summary>
    public void Clear()
    {
        _hasContent = false;
        SetContentVisible(false);
        _emptyState.Visible = true;
        RefreshButton.Enabled = false;
        RecycleButton.Enabled = false;
        OpenButton.Enabled = false;
        _copyButton.Enabled = false;
    }

    /// <summary>
    /// Fills the panel from a directory entry. <paramref name="isLive"/> marks the values as
    /// still being collected.
    /// </summary>
    public void ShowDirectory(DirectoryNode node, DirectoryNode root, FolderInsight insight, bool isLive)
    {
        _hasContent = true;
        _icon.Icon = UiIcon.Folder;
        // The image is cleared so that a file icon left by an earlier ShowFile does not remain
        // over the folder glyph.
        _icon.Image = null;
        _name.Text = node.Name;
        _path.Text = node.Path;
        // The tooltip holds the full path, because the label may be cut off with an ellipsis.
        _toolTip.SetToolTip(_path, node.Path);

        // A root size of zero gives a share of 0 instead of a division by zero; for example, node
        // 250 and root 1000 give 0.25, which is shown as "25.0 %".
        var share = root.AllocatedSize > 0 ? (double)node.AllocatedSize / root.AllocatedSize : 0;
        // When the node is the root object itself, the detail names the whole analysis target
        // instead of showing a 100.0 % share.
        _sizeStat.SetValue(SizeFormatter.Format(node.AllocatedSize, node.IsApproximate),
            ReferenceEquals(node, root) ? "gesamtes Analyseziel" : $"{share * 100:0.0} % von {root.Name}");
        // DateTime.MinValue counts as an unknown time and shows a dash; while the scan is live,
        // the relative detail is replaced by a pending note.
        _modifiedStat.SetValue(node.LastWriteTime == DateTime.MinValue ? "–" : node.LastWriteTime.ToString("dd.MM.yyyy, HH:mm"),
            isLive ? "wird ermittelt …" : RelativeTimeFormatter.Format(node.LastWriteTime));
        // "N0" adds group separators of the current culture, e.g. 12345 becomes "12.345" under
        // de-DE. An empty detail when not live makes HasDetail false, which shrinks the second
        // stat row in OnLayout.
        _filesStat.SetValue(node.FileCount.ToString("N0"), isLive ? "bisher erfasst" : string.Empty);
        _foldersStat.SetValue(node.DirectoryCount.ToString("N0"), isLive ? "bisher erfasst" : string.Empty);

        ApplyInsight(insight);

        OpenButton.Enabled = true;
        _copyButton.Enabled = true;
        // The analysis root itself can never be recycled, only its descendants. The button text
        // changes while values are still being collected.
        RecycleButton.Enabled = !ReferenceEquals(node, root);
        RecycleButton.Text = isLive ? "Papierkorb vormerken" : "Papierkorb";

        SetContentVisible(true);
        _emptyState.Visible = false;
        // PerformLayout runs OnLayout right away, since _hasContent may have just turned true and
        // the row heights may have changed.
        PerformLayout();
    }

    /// <summary>
    /// For a single file, the files and folders stat cells are reused for the extension and the
    /// category, and the share compares the file with the whole root.
    /// </summary>
    public void ShowFile(ScannedFileEntry file, string path, DirectoryNode root, System.Drawing.Image? icon)
    {
        _hasContent = true;
        _icon.Icon = UiIcon.Document;
        _icon.Image = icon;
        _name.Text = file.Name;
        _path.Text = path;
        _toolTip.SetToolTip(_path, path);

        // There is no root-identity check here, since a file entry is never the DirectoryNode
        // root.
        var share = root.AllocatedSize > 0 ? (double)file.AllocatedSize / root.AllocatedSize : 0;
        _sizeStat.SetValue(SizeFormatter.Format(file.AllocatedSize, file.IsApproximate),
            $"{share * 100:0.0} % von {root.Name}");
        _modifiedStat.SetValue(file.LastWriteTime == DateTime.MinValue ? "–" : file.LastWriteTime.ToString("dd.MM.yyyy, HH:mm"),
            RelativeTimeFormatter.Format(file.LastWriteTime));
        _filesStat.SetValue(file.Extension, "Erweiterung");
        _foldersStat.SetValue(FileTypeClassifier.GetCategory(file.Extension), "Kategorie");

        var category = FileTypeClassifier.GetCategory(file.Extension);
        // Routing the file's category through ApplyInsight reuses the type caption and bar
        // styling; the largest-file text that it writes is overwritten on the next line with a
        // hint about opening the file.
        ApplyInsight(new FolderInsight(category, 1, null, null, 0, false));
        _largestFile.Text = "Doppelklick oder Enter öffnet die Datei.";

        OpenButton.Enabled = true;
        _copyButton.Enabled = true;
        RecycleButton.Enabled = true;
        // The text is reset because an earlier live directory view may have left the pending
        // wording on the button.
        RecycleButton.Text = "Papierkorb";
        SetContentVisible(true);
        _emptyState.Visible = false;
        PerformLayout();
    }

    private void ApplyInsight(FolderInsight insight)
    {
        // With no dominant category, the value is a dash and the bar is empty in the border color.
        if (insight.DominantCategory is null)
        {
            _typeValue.Text = "–";
            _typeBar.Fraction = 0;
            _typeBar.FillColor = Theme.Border;
        }
        else
        {
            // The share is rounded to whole percent. For example, 0.634 shows as "63 %", or as "≈
            // 63 %" when the insight is approximate.
            var prefix = insight.IsApproximate ? "≈ " : string.Empty;
            _typeValue.Text = $"{insight.DominantCategory} · {prefix}{insight.DominantShare * 100:0} %";
            _typeBar.Fraction = insight.DominantShare;
            _typeBar.FillColor = Theme.CategoryColor(insight.DominantCategory);
        }

        _largestFile.Text = insight.LargestFileName is null
            ? "Keine Dateien direkt oder in Unterordnern erfasst."
            : "Größte Datei: " + insight.LargestFileName + " · " + SizeFormatter.Format(insight.LargestFileSize);
        // A null path falls back to an empty tooltip string, so no stale path from an earlier
        // selection stays attached.
        _toolTip.SetToolTip(_largestFile, insight.LargestFilePath ?? string.Empty);
    }

    /// <summary>
    /// The placeholder is skipped here, and its visibility is set separately by each caller, always
    /// as the opposite of the content.
    /// </summary>
    private void SetContentVisible(bool visible)
    {
        foreach (Control control in Controls)
        {
            if (!ReferenceEquals(control, _emptyState))
            {
                control.Visible = visible;
            }
        }
    }

    protected override void OnLayout(LayoutEventArgs eventArgs)
    {
        base.OnLayout(eventArgs);
        // In the empty state, the content is hidden and the docked placeholder needs no manual
        // placement.
        if (!_hasContent)
        {
            return;
        }

        var padding = Scale(16);
        // The minimum width keeps the sizes positive on very narrow panels; the content then
        // overflows instead of collapsing.
        var width = Math.Max(Scale(120), ClientSize.Width - padding * 2);
        // Positions are set anew on every layout, so the scroll offset is subtracted to keep
        // controls where scrolling put them; at 96 DPI with a scroll of 40, y starts at -24.
        var y = padding - VerticalScroll.Value;

        // Header: icon, title/path, copy button.
        var iconSize = Scale(32);
        _icon.SetBounds(padding, y, iconSize, iconSize);
        // The copy button is right-aligned and centered on the icon height; at 96 DPI, (32 - 34) /
        // 2 = -1 puts it one pixel above the icon top.
        _copyButton.SetBounds(padding + width - Scale(34), y + (iconSize - Scale(34)) / 2, Scale(34), Scale(34));
        var textLeft = _icon.Right + Scale(10);
        // The title and path fill the gap between the icon and the copy button, but never get
        // narrower than 60 scaled pixels.
        var textWidth = Math.Max(Scale(60), _copyButton.Left - Scale(8) - textLeft);
        // The title starts 4 pixels above the icon and the path starts 17 below it, so the two
        // lines sit stacked beside the 32-pixel icon.
        _name.SetBounds(textLeft, y - Scale(4), textWidth, Scale(22));
        _path.SetBounds(textLeft, y + Scale(17), textWidth, Scale(18));
        y += iconSize + Scale(12);

        // The stat grid has two columns with a 16-pixel gutter; a width of 300 at 96 DPI gives
        // (300 - 16) / 2 = 142 per cell.
        var statWidth = (width - Scale(16)) / 2;
        var statHeight = Scale(50);
        // The second row shrinks to 36 only when both cells have an empty detail, as in a finished
        // directory scan.
        var detailHeight = Scale(_filesStat.HasDetail || _foldersStat.HasDetail ? 50 : 36);
        _sizeStat.SetBounds(padding, y, statWidth, statHeight);
        _modifiedStat.SetBounds(padding + statWidth + Scale(16), y, statWidth, statHeight);
        y += statHeight + Scale(6);
        _filesStat.SetBounds(padding, y, statWidth, detailHeight);
        _foldersStat.SetBounds(padding + statWidth + Scale(16), y, statWidth, detailHeight);
        y += detailHeight + Scale(8);

        _typeCaption.SetBounds(padding, y, width / 2, Scale(18));
        // Using width - width / 2 gives the odd pixel of an odd width to the value label, so the
        // two halves fill the row exactly.
        _typeValue.SetBounds(padding + width / 2, y, width - width / 2, Scale(18));
        y += Scale(20);
        _typeBar.SetBounds(padding, y, width, Scale(6));
        y += Scale(9);
        _largestFile.SetBounds(padding, y, width, Scale(18));
        y += Scale(22);

        // Action buttons share one separated row; they wrap when the panel is too narrow.
        _actionSeparator.SetBounds(padding, y, width, 1);
        y += Scale(10);
        var buttons = new[] { OpenButton, RefreshButton, RecycleButton };
        var buttonHeight = Scale(34);
        var gap = Scale(8);
        var x = padding;
        foreach (var button in buttons)
        {
            // Each button is at least 96 scaled pixels wide, even when its preferred size is
            // smaller.
            var preferred = Math.Max(Scale(96), button.GetPreferredSize(Size.Empty).Width);
            // A button wraps only when it is not first in its row, so a button wider than the
            // panel gets its own row and is clipped to the width by Math.Min.
            if (x > padding && x + preferred > padding + width)
            {
                x = padding;
                y += buttonHeight + gap;
            }

            button.SetBounds(x, y, Math.Min(preferred, width), buttonHeight);
            x += preferred + gap;
        }

        // Adding the scroll value turns y back into content coordinates. The last button row and
        // the bottom padding give the full scroll height, and the zero width leaves horizontal
        // scrolling alone.
        AutoScrollMinSize = new Size(0, y + VerticalScroll.Value + buttonHeight + padding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The ToolTip is a component and not a child control, so it has to be disposed here
            // explicitly.
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Scale converts 96-DPI design pixels to the current DPI; at 144 DPI, 16 becomes 24.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96d);

    /// <summary>One label/value cell of the statistic grid.</summary>
    private sealed class StatBlock : Panel
    {
        private readonly Label _caption;
        private readonly Label _value;
        private readonly Label _detail;

        /// <summary>
        /// Docking is processed from the last-added control to the first, so the caption (Top) and
        /// detail (Bottom) claim their edges before the Fill value label, which was added first,
        /// takes the remaining height.
        /// </summary>
        public StatBlock(string caption)
        {
            BackColor = Color.Transparent;
            _caption = new Label
            {
                AutoSize = false,
                Text = caption.ToUpperInvariant(),
                Font = Theme.Font(8.5f, FontStyle.Bold),
                ForeColor = Theme.MutedText,
                Dock = DockStyle.Top,
                Height = 15,
            };
            _detail = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Font = Theme.Font(9f, FontStyle.Regular),
                ForeColor = Theme.MutedText,
                Dock = DockStyle.Bottom,
                Height = 14,
            };
            _value = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Font = Theme.Font(10.5f, FontStyle.Bold),
                ForeColor = Theme.Text,
                Dock = DockStyle.Fill,
            };
            Controls.Add(_value);
            Controls.Add(_detail);
            Controls.Add(_caption);
            // The accessible name keeps the original casing, while the visible caption is
            // upper-cased.
            AccessibleName = caption;
        }

        /// <summary>
        /// OnLayout reads this to choose the height of the second stat row.
        /// </summary>
        public bool HasDetail => _detail.Text.Length > 0;

        public void SetValue(string value, string detail)
        {
            _value.Text = value;
            _detail.Text = detail;
            // Hiding an empty detail lets the Fill value label use its space.
            _detail.Visible = detail.Length > 0;
            // Screen readers get the value and the detail joined with a middle dot, or just the
            // value when there is no detail.
            AccessibleDescription = detail.Length > 0 ? $"{value} · {detail}" : value;
        }
    }
}
