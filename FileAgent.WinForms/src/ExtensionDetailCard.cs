/*
 * Shows the details of one selected file extension. The card holds an icon, a title, and a
 * subtitle giving the extension's share of the analysed total. Below that are three stat blocks
 * for allocated size, file count and average size, up to three of the largest files of that type,
 * and a button that raises OpenLargestRequested with the extension. ShowExtension fills every
 * control and sets visibility, and passing null shows only the placeholder label. OnLayout places
 * controls from a running y offset that depends on how many file rows are filled, OnPaint draws a
 * separator above the caption, and all pixel values go through Scale so the card follows
 * Theme.DeviceDpi.
 */
using System.Linq;
using FileAgent.Core;

namespace FileAgent.WinForms;

internal sealed class ExtensionDetailCard : CardPanel
{
    /// <summary>
    /// Sets how many row label pairs the constructor builds and how many matching files
    /// ShowExtension keeps. MeasureHeight also reserves room for this many rows.
    /// </summary>
    private const int MaximumTopFiles = 3;

    private readonly IconTile _icon;
    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly StatBlock _sizeStat;
    private readonly StatBlock _filesStat;
    private readonly StatBlock _averageStat;
    /// <summary>
    /// The row label pairs are created once in the constructor and then reused; ShowExtension only
    /// changes their text, tooltip and visibility.
    /// </summary>
    private readonly List<(Label Name, Label Size)> _topRows = [];
    private readonly Label _topCaption;
    private readonly Label _noTop;
    private readonly ModernButton _openButton;
    private readonly ToolTip _toolTip = new();
    private readonly Label _empty;
    /// <summary>
    /// Extension of the item currently shown, or null while the placeholder is visible. The button
    /// handler and OnPaint both check it before acting.
    /// </summary>
    private string? _extension;
    /// <summary>
    /// Number of rows filled by the last ShowExtension call; OnLayout uses it to decide how far y
    /// advances.
    /// </summary>
    private int _topCount;
    /// <summary>
    /// Set only at the end of the constructor, so any OnLayout call that arrives earlier returns
    /// before touching fields that may not be assigned yet.
    /// </summary>
    private readonly bool _ready;

    public event Action<string>? OpenLargestRequested;

    public ExtensionDetailCard()
    {
        AccessibleName = "Details zur ausgewählten Erweiterung";

        _icon = new IconTile { BackColor = Theme.Surface, Icon = UiIcon.File };
        _title = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(12F, FontStyle.Bold),
            ForeColor = Theme.Text,
            BackColor = Theme.Surface
        };
        _subtitle = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(9F),
            ForeColor = Theme.MutedText,
            BackColor = Theme.Surface
        };
        _sizeStat = new StatBlock("BELEGT", 11F);
        _filesStat = new StatBlock("DATEIEN", 11F);
        _averageStat = new StatBlock("Ø DATEI", 11F);
        _topCaption = new Label
        {
            AutoSize = false,
            Text = "GRÖSSTE DATEIEN DIESES TYPS",
            Font = Theme.Font(8.5F, FontStyle.Bold),
            ForeColor = Theme.MutedText,
            BackColor = Theme.Surface
        };
        for (var index = 0; index < MaximumTopFiles; index++)
        {
            var name = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Font = Theme.Font(9.75F),
                ForeColor = Theme.Text,
                BackColor = Theme.Surface
            };
            var size = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Font = Theme.Font(9.75F),
                ForeColor = Theme.MutedText,
                BackColor = Theme.Surface
            };
            _topRows.Add((name, size));
            Controls.Add(name);
            Controls.Add(size);
        }
        _noTop = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(9.75F),
            ForeColor = Theme.MutedText,
            BackColor = Theme.Surface
        };
        _openButton = new ModernButton { Text = "In „Größte Dateien“ öffnen", Icon = UiIcon.ChevronRight };
        Theme.StyleGhostButton(_openButton, Theme.Surface, true);
        // The handler reads _extension when the click happens, so it reports whatever extension is
        // shown at that moment and raises nothing while the card is empty.
        _openButton.Click += (_, _) =>
        {
            if (_extension is not null)
            {
                OpenLargestRequested?.Invoke(_extension);
            }
        };
        _empty = new Label
        {
            AutoSize = false,
            Text = "Wählen Sie links eine Erweiterung, um ihre größten Dateien zu sehen.",
            Font = Theme.Font(9.75F),
            ForeColor = Theme.MutedText,
            BackColor = Theme.Surface
        };

        Controls.AddRange([_icon, _title, _subtitle, _sizeStat, _filesStat, _averageStat, _topCaption, _noTop, _openButton, _empty]);
        _ready = true;
        // Puts the card into its empty state, in which only the placeholder label is visible.
        ShowExtension(null, [], 0, null);
    }

    public void ShowExtension(
        FileTypeSummary? item,
        IReadOnlyList<LargestFileEntry> largestFiles,
        long totalSize,
        Image? icon)
    {
        var hasItem = item is not null;
        _extension = item?.Extension;
        // Sets every child, including row labels and the placeholder, to the same visibility; the
        // lines below then correct the placeholder and each row individually.
        foreach (Control control in Controls)
        {
            control.Visible = hasItem;
        }

        _empty.Visible = !hasItem;
        if (item is null)
        {
            return;
        }

        _icon.Image = icon;
        _icon.FillColor = Color.FromArgb(28, Theme.CategoryColor(item.Category));
        _title.Text = item.Extension;
        // Percentage of the analysis total taken by this extension, for example 250 of 1000 bytes
        // gives 25.0. A total of zero gives 0.0 instead of dividing by zero.
        var share = totalSize > 0
            ? (double)item.AllocatedSize / totalSize * 100.0
            : 0.0;
        _subtitle.Text = $"{item.Category} · {share:0.0} % des Analyseziels";
        _sizeStat.Value = SizeFormatter.Format(item.AllocatedSize, item.IsApproximate);
        _filesStat.Value = item.FileCount.ToString("N0");
        // Integer average, so 1000 bytes over 3 files gives 333. Zero files yields 0, and the
        // average is always formatted as exact.
        _averageStat.Value = SizeFormatter.Format(item.FileCount > 0 ? item.AllocatedSize / item.FileCount : 0, false);

        // The incoming list can contain files of any extension, so it is filtered
        // case-insensitively to this one, sorted largest first and cut to MaximumTopFiles entries.
        // If nothing matches, the rows stay hidden and _noTop is shown instead.
        var files = largestFiles
            .Where(file => string.Equals(file.Extension, item.Extension, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(file => file.AllocatedSize)
            .Take(MaximumTopFiles)
            .ToArray();
        for (var index = 0; index < _topRows.Count; index++)
        {
            var (name, size) = _topRows[index];
            var visible = index < files.Length;
            name.Visible = visible;
            size.Visible = visible;
            if (visible)
            {
                name.Text = files[index].Name;
                size.Text = SizeFormatter.Format(files[index].AllocatedSize, files[index].IsApproximate);
                _toolTip.SetToolTip(name, files[index].Path);
            }
        }
        _topCount = files.Length;
        _noTop.Visible = files.Length == 0;
        // The count in this message is the length of the whole list passed in, not the number of
        // matching files.
        _noTop.Text = $"Keine {item.Extension}-Datei gehört zu den {largestFiles.Count:N0} größten Dateien.";
        _openButton.Visible = files.Length > 0;
        _openButton.AccessibleName = $"{item.Extension}-Dateien in Größte Dateien öffnen";
        AccessibleDescription = $"{item.Extension}, {_subtitle.Text}, {_sizeStat.Value}, {_filesStat.Value} Dateien";
        // Makes OnLayout run again so the row positions and the button follow the new _topCount.
        PerformLayout();
    }

    /// <summary>
    /// Adds up fixed scaled heights for the header, stats, separator gap, caption, a full set of
    /// 24-pixel rows and the button area. The result does not depend on how many rows are currently
    /// filled.
    /// </summary>
    public int MeasureHeight()
        => Scale(16) + Scale(40) + Scale(14) + Scale(40) + Scale(12) + Scale(1) + Scale(10)
            + Scale(18) + (MaximumTopFiles * Scale(24)) + Scale(4) + Scale(34) + Scale(12);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_extension is null)
        {
            return;
        }

        using var pen = new Pen(Theme.Border);
        var y = _topCaption.Top - Scale(10);
        e.Graphics.DrawLine(pen, Scale(16), y, ClientSize.Width - Scale(16), y);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (!_ready)
        {
            return;
        }

        var inset = Scale(16);
        // Keeps the content width at no less than 120 scaled pixels, even when the card is very
        // narrow.
        var width = Math.Max(Scale(120), ClientSize.Width - (inset * 2));
        var y = Scale(16);
        _empty.SetBounds(inset, y, width, Scale(40));
        // The placeholder and the header share the same top band, and only one of them is ever
        // visible.
        _icon.SetBounds(inset, y, Scale(40), Scale(40));
        _title.SetBounds(_icon.Right + Scale(12), y, width - Scale(52), Scale(22));
        _subtitle.SetBounds(_title.Left, y + Scale(22), _title.Width, Scale(18));

        y += Scale(40) + Scale(14);
        // Three equal columns with two 8-pixel gutters, and the 16 subtracted first pays for both
        // gutters. For example, a width of 316 at 96 DPI gives 100 per column.
        var statWidth = (width - Scale(16)) / 3;
        _sizeStat.SetBounds(inset, y, statWidth, Scale(40));
        _filesStat.SetBounds(inset + statWidth + Scale(8), y, statWidth, Scale(40));
        _averageStat.SetBounds(inset + ((statWidth + Scale(8)) * 2), y, statWidth, Scale(40));

        y += Scale(40) + Scale(12) + Scale(1) + Scale(10);
        _topCaption.SetBounds(inset, y, width, Scale(16));
        y += Scale(20);
        // _noTop occupies the same slot as the first row, and the two are never visible together.
        _noTop.SetBounds(inset, y, width, Scale(22));
        // Every row gets bounds, but y advances only for filled rows, so hidden rows sit under the
        // last visible one. With two files, y advances by 48 before the button.
        for (var index = 0; index < _topRows.Count; index++)
        {
            var (name, size) = _topRows[index];
            var sizeWidth = Scale(80);
            size.SetBounds(inset + width - sizeWidth, y, sizeWidth, Scale(22));
            name.SetBounds(inset, y, width - sizeWidth - Scale(8), Scale(22));
            if (index < _topCount)
            {
                y += Scale(24);
            }
        }
        // With no filled rows, one row step is still added so the button clears the _noTop line.
        if (_topCount == 0)
        {
            y += Scale(24);
        }
        y += Scale(4);
        // Uses the button's preferred width, capped at the content width plus 12, because the
        // button starts 10 pixels left of the inset.
        var buttonWidth = Math.Min(width + Scale(12), _openButton.GetPreferredSize(Size.Empty).Width);
        _openButton.SetBounds(inset - Scale(10), y, buttonWidth, _openButton.Height);
        // Repaints so the separator line follows the caption's new position.
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Converts a 96-DPI logical size to device pixels with rounding; for example, 16 at 144 DPI
    /// becomes 24.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96.0);
}
