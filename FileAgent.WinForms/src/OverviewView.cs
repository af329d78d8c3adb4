/*
 * Builds a scrolling overview page that totals storage over the local drives, shows the last
 * analysed target, lists one card per drive that starts a scan, and breaks the last result down by
 * file category beside a table of recent scans. Callers feed it state through SetRecentPath,
 * SetLastResult, SetRecentScans and ReloadDrivesAsync. Each setter stores its value, refreshes the
 * cards that depend on it and then calls LayoutCanvas. User actions leave the view only through
 * the ScanRequested, OpenResultRequested and CategoryRequested events. Positioning is fully
 * manual: LayoutContent places every card on one canvas and returns the height the canvas needs.
 * Drive enumeration and probing run on pool threads under two-second timeouts, and
 * ReloadDrivesAsync applies the results after resuming on the captured context.
 */
using System.ComponentModel;
using System.IO;
using FileAgent.Core;

namespace FileAgent.WinForms;

internal sealed partial class OverviewView : UserControl
{
    /// <summary>
    /// Palette for the per-drive bar segments and legend swatches in the storage summary.
    /// UpdateHero picks the colour at the drive index modulo the six entries, so a seventh drive
    /// reuses the first colour.
    /// </summary>
    private static readonly Color[] DriveColors =
    [
        Color.FromArgb(0x03, 0x56, 0xAB),
        Color.FromArgb(0x0E, 0x80, 0x74),
        Color.FromArgb(0xB2, 0x7B, 0x16),
        Color.FromArgb(0x5B, 0x21, 0xB6),
        Color.FromArgb(0x03, 0x69, 0xA1),
        Color.FromArgb(0x9F, 0x12, 0x39),
    ];

    /// <summary>
    /// Owned by this view and released in Dispose. It supplies the shell icon placed on each drive
    /// card.
    /// </summary>
    private readonly ShellIconProvider _iconProvider;
    /// <summary>
    /// The one panel that holds every card and label. LayoutCanvas sets its height to the measured
    /// content height, and the view's AutoScroll then scrolls it when that height exceeds the
    /// visible area.
    /// </summary>
    private readonly Panel _canvas;
    private readonly CardPanel _heroCard;
    private readonly Label _heroCaption;
    private readonly Label _heroValue;
    private readonly Label _heroOf;
    private readonly StatBlock _freeStat;
    private readonly StatBlock _drivesStat;
    private readonly StatBlock _issuesStat;
    private readonly SegmentBar _heroBar;
    /// <summary>
    /// Rebuilt by UpdateHero on every call. The previous items are removed from the hero card and
    /// disposed before new ones are added, so they never accumulate.
    /// </summary>
    private readonly List<LegendItem> _heroLegend = [];

    private readonly CardPanel _lastCard;
    private readonly IconTile _lastIcon;
    private readonly Label _lastCaption;
    private readonly Label _lastPath;
    private readonly ChipLabel _lastChip;
    private readonly Label _lastMeta;
    private readonly ModernButton _openResultButton;
    private readonly ModernButton _rescanButton;

    private readonly Label _drivesTitle;
    private readonly Label _drivesHint;
    private readonly SegmentedControl _driveFilter;
    private readonly Label _drivesMessage;
    /// <summary>
    /// Keeps each drive snapshot together with its card and that card's status chip. The filter in
    /// LayoutContent reads the snapshot, and UpdateDriveChips rewrites the chip without rebuilding
    /// the card.
    /// </summary>
    private readonly List<(DriveSnapshot Drive, DriveCardPanel Card, ChipLabel Status)> _driveCards = [];

    private readonly CardPanel _categoryCard;
    private readonly Label _categoryTitle;
    private readonly Label _categorySubtitle;
    private readonly SegmentBar _categoryBar;
    private readonly List<LegendItem> _categoryItems = [];
    private readonly Label _categoryEmpty;

    private readonly CardPanel _recentCard;
    private readonly Label _recentTitle;
    private readonly Label _recentSubtitle;
    private readonly RecentScansTable _recentTable;

    /// <summary>
    /// The loaded scan result, or null. While it is set, the category card, the issue count and the
    /// open button describe it.
    /// </summary>
    private ScanResult? _lastResult;
    private bool _lastFromCache;
    /// <summary>
    /// Last chosen target path, kept even when no result is loaded. The last-analysis card and the
    /// rescan button fall back to it.
    /// </summary>
    private string? _recentPath;
    private IReadOnlyList<DriveSnapshot> _drives = [];
    private IReadOnlyList<RecentScanEntry> _recentScans = [];
    /// <summary>
    /// False from the start of ReloadDrivesAsync until new cards are in place. LayoutContent then
    /// keeps the loading or error message visible, and UpdateHero shows the "being determined" text
    /// instead of "no drives".
    /// </summary>
    private bool _drivesLoaded;
    /// <summary>
    /// Re-entrancy guard. Setting the canvas height inside LayoutCanvas can raise the canvas Resize
    /// event, which calls LayoutCanvas again.
    /// </summary>
    private bool _layingOut;
    /// <summary>
    /// Set only at the end of the constructor. Events raised while the controls are still being
    /// created find it false, so LayoutCanvas returns early.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// Record the intended visibility set through SetShown. In WinForms, Control.Visible reads
    /// false while a parent is hidden, so these flags are what MeasureLastCard, ArrangeLastCard and
    /// LayoutCategoryCard rely on.
    /// </summary>
    private bool _openShown;
    private bool _rescanShown;
    private bool _chipShown;
    private bool _categoryShown;

    public event Action<string>? ScanRequested;
    public event Action? OpenResultRequested;
    public event Action<string>? CategoryRequested;

    public OverviewView()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        DoubleBuffered = true;
        _iconProvider = new ShellIconProvider();

        // The 900-pixel height only holds until the first LayoutCanvas pass replaces it with the
        // measured content height.
        _canvas = new Panel
        {
            Dock = DockStyle.Top,
            Height = 900,
            BackColor = Theme.Background,
            Margin = Padding.Empty,
        };
        // Re-runs the layout whenever the canvas width changes, for example when the window is
        // resized. The _ready and _layingOut guards stop early or nested calls.
        _canvas.Resize += (_, _) => LayoutCanvas();
        Controls.Add(_canvas);

        _heroCard = new CardPanel { AccessibleName = "Speicher auf diesem PC" };
        _heroCaption = CreateOverline("SPEICHER AUF DIESEM PC");
        _heroValue = new Label
        {
            AutoSize = true,
            Text = "–",
            Font = Theme.Font(24, FontStyle.Bold),
            ForeColor = Theme.Text,
            BackColor = Theme.Surface,
        };
        _heroOf = new Label
        {
            AutoSize = true,
            Text = "Laufwerke werden ermittelt …",
            Font = Theme.Font(11),
            ForeColor = Theme.MutedText,
            BackColor = Theme.Surface,
        };
        _freeStat = new StatBlock("FREI", 15);
        _drivesStat = new StatBlock("LAUFWERKE", 15);
        _issuesStat = new StatBlock("HINWEISE", 15);
        _heroBar = new SegmentBar { AccessibleName = "Belegung je Laufwerk" };
        _heroCard.Controls.AddRange([_heroCaption, _heroValue, _heroOf, _freeStat, _drivesStat, _issuesStat, _heroBar]);

        _lastCard = new CardPanel { AccessibleName = "Letzte Analyse" };
        _lastIcon = new IconTile { Icon = UiIcon.Folder, BackColor = Theme.Surface };
        _lastCaption = CreateOverline("LETZTE ANALYSE");
        _lastPath = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Text = "Noch keine Analyse",
            Font = Theme.Font(12, FontStyle.Bold),
            ForeColor = Theme.Text,
            BackColor = Theme.Surface,
        };
        _lastChip = new ChipLabel { Visible = false, BackColor = Theme.Surface };
        _lastMeta = CreateMuted("Wählen Sie ein Laufwerk, einen Ordner oder einen UNC-Pfad.");
        _lastMeta.AutoEllipsis = false;
        _openResultButton = new ModernButton { Text = "Ergebnis öffnen", AccessibleName = "Letztes Ergebnis öffnen", Visible = false };
        Theme.StylePrimaryButton(_openResultButton);
        MakeSmall(_openResultButton);
        // Raises the event only. The owner is expected to show the loaded result, since this view
        // keeps no navigation of its own.
        _openResultButton.Click += (_, _) => OpenResultRequested?.Invoke();
        _rescanButton = new ModernButton { Text = "Erneut analysieren", Icon = UiIcon.Refresh, AccessibleName = "Letztes Ziel erneut analysieren", Visible = false };
        Theme.StyleSecondaryButton(_rescanButton);
        MakeSmall(_rescanButton);
        _rescanButton.Click += (_, _) =>
        {
            // With no loaded result, the remembered path is rescanned instead. A null or blank
            // path raises nothing.
            var path = _lastResult?.RootPath ?? _recentPath;
            if (!string.IsNullOrWhiteSpace(path))
            {
                ScanRequested?.Invoke(path);
            }
        };
        _lastCard.Controls.AddRange([_lastIcon, _lastCaption, _lastPath, _lastChip, _lastMeta, _openResultButton, _rescanButton]);

        _drivesTitle = CreateSectionTitle("Laufwerke", Theme.Background);
        _drivesHint = CreateMuted("Karte anklicken oder mit Enter bestätigen, um das Laufwerk zu analysieren.", Theme.Background);
        _driveFilter = new SegmentedControl
        {
            AccessibleName = "Laufwerke filtern",
            Height = 36,
        };
        // The order of these items fixes the indices that LayoutContent switches on: 0 shows all
        // drives, 1 only non-removable drives, 2 only removable ones.
        _driveFilter.SetItems(["Alle", "Lokal", "Wechseldatenträger"]);
        _driveFilter.SelectedIndexChanged += (_, _) => LayoutCanvas();
        _drivesMessage = CreateMuted("Laufwerke werden geladen …", Theme.Background);

        _categoryCard = new CardPanel { AccessibleName = "Speicher nach Kategorie" };
        _categoryTitle = CreateSectionTitle("Speicher nach Kategorie", Theme.Surface);
        _categorySubtitle = CreateMuted("Kategorie anklicken öffnet die Dateitypen.");
        _categoryBar = new SegmentBar { AccessibleName = "Anteile der Dateikategorien", Visible = false };
        _categoryEmpty = CreateMuted("Nach der ersten Analyse sehen Sie hier, welche Dateiarten den Speicher belegen.");
        _categoryEmpty.AutoEllipsis = false;
        _categoryCard.Controls.AddRange([_categoryTitle, _categorySubtitle, _categoryBar, _categoryEmpty]);

        _recentCard = new CardPanel { AccessibleName = "Zuletzt analysiert" };
        _recentTitle = CreateSectionTitle("Zuletzt analysiert", Theme.Surface);
        _recentSubtitle = CreateMuted("Ergebnisse bis zu zehn Minuten kommen aus dem lokalen Cache.");
        _recentTable = new RecentScansTable();
        // A row whose path matches the loaded result opens that result. Matching ignores case and
        // trailing slashes. Any other row requests a new scan of that path.
        _recentTable.ActionRequested += entry =>
        {
            if (_lastResult is not null && PathsEqual(_lastResult.RootPath, entry.Path))
            {
                OpenResultRequested?.Invoke();
            }
            else
            {
                ScanRequested?.Invoke(entry.Path);
            }
        };
        _recentCard.Controls.AddRange([_recentTitle, _recentSubtitle, _recentTable]);

        _canvas.Controls.AddRange([_heroCard, _lastCard, _drivesTitle, _drivesHint, _driveFilter, _drivesMessage, _categoryCard, _recentCard]);

        // Only from here on do layout calls do any work. The initial update calls that follow fill
        // the cards with their empty state before the first layout.
        _ready = true;
        UpdateLastCard();
        UpdateCategories();
        UpdateRecentTable();
        LayoutCanvas();
    }

    /// <summary>
    /// Hidden from the designer's property grid and from serialisation, because it is computed.
    /// Each read builds a new array of display name and root path from the currently loaded drives,
    /// in the order they were loaded.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<DriveTarget> DriveTargets =>
        _drives.Select(drive => new DriveTarget(DisplayName(drive), drive.RootPath)).ToArray();

    /// <summary>
    /// The icon provider is not a control, so it is released here explicitly. The child controls
    /// are disposed by the base class through the Controls collection.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _iconProvider.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Blank or whitespace input is stored as null. The last-analysis card, the recent table and
    /// the layout are refreshed on every call, whether or not a result was dropped.
    /// </summary>
    public void SetRecentPath(string? path)
    {
        _recentPath = string.IsNullOrWhiteSpace(path) ? null : path;
        // A loaded result for a different target would be stale, so it is dropped and the category
        // card and the issue count fall back to their empty state. Clearing the path also drops
        // the result.
        if (_lastResult is not null && (_recentPath is null || !PathsEqual(_lastResult.RootPath, _recentPath)))
        {
            _lastResult = null;
            UpdateCategories();
            UpdateHeroStats();
        }

        UpdateLastCard();
        UpdateRecentTable();
        LayoutCanvas();
    }

    /// <summary>
    /// Passing null clears the result but keeps the previously remembered path. The last-analysis
    /// card then shows that path with only the rescan action. A non-null result also becomes the
    /// remembered path.
    /// </summary>
    public void SetLastResult(ScanResult? result, bool fromCache = false)
    {
        _lastResult = result;
        _lastFromCache = fromCache;
        if (result is not null)
        {
            _recentPath = result.RootPath;
        }

        UpdateLastCard();
        UpdateCategories();
        UpdateHeroStats();
        UpdateRecentTable();
        LayoutCanvas();
    }

    /// <summary>
    /// The entries are copied into a new array, so later changes to the caller's list do not reach
    /// the view, and null becomes empty. The drive chips are refreshed because they show when each
    /// drive was last analysed.
    /// </summary>
    public void SetRecentScans(IReadOnlyList<RecentScanEntry>? entries)
    {
        _recentScans = entries?.ToArray() ?? [];
        UpdateRecentTable();
        UpdateDriveChips();
        if (_lastResult is null)
        {
            // With a result loaded, the last-analysis card shows the result and ignores the recent
            // entries, so it is only refreshed when no result is present.
            UpdateLastCard();
        }

        LayoutCanvas();
    }

    /// <summary>
    /// Replaces all drive cards with freshly probed ones. The loading message is shown first, and
    /// the old cards stay visible until the new snapshots arrive.
    /// </summary>
    public async Task ReloadDrivesAsync(CancellationToken cancellationToken = default)
    {
        _drivesLoaded = false;
        _drivesMessage.Text = "Laufwerke werden geladen …";
        LayoutCanvas();

        IReadOnlyList<DriveSnapshot> snapshots;
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, which the following control
            // updates need when this is called from the UI thread.
            snapshots = await LoadDriveSnapshotsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the view keeps its current drives and cards and returns without
            // touching any control.
            return;
        }
        catch (Exception)
        {
            // The view may have been closed during the wait of up to two seconds. A disposed
            // control must not be updated.
            if (IsDisposed)
            {
                return;
            }

            _drivesMessage.Text = "Die lokalen Laufwerke konnten nicht geladen werden.";
            LayoutCanvas();
            return;
        }

        // A cancellation requested after loading finished also discards the snapshots.
        if (IsDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        _drives = snapshots;
        _drivesLoaded = true;
        // Suspending layout batches the removal and re-adding of cards. ResumeLayout(false) skips
        // the automatic layout because LayoutCanvas positions everything afterwards.
        _canvas.SuspendLayout();
        foreach (var entry in _driveCards)
        {
            _canvas.Controls.Remove(entry.Card);
            entry.Card.Dispose();
        }
        _driveCards.Clear();

        // Cards are added in the sorted order of the snapshots, and LayoutContent fills the grid
        // in that same order.
        for (var index = 0; index < snapshots.Count; index++)
        {
            var (card, status) = CreateDriveCard(snapshots[index]);
            _driveCards.Add((snapshots[index], card, status));
            _canvas.Controls.Add(card);
        }

        // New status chips start empty and are filled here. UpdateHero then rebuilds the totals
        // and the legend for the new drive list.
        UpdateDriveChips();
        UpdateHero();
        _canvas.ResumeLayout(false);
        LayoutCanvas();
    }

    /// <summary>
    /// Recomputes the storage summary from _drives. It sets the used total, the capacity text, the
    /// free and drive-count stats and one bar segment plus legend item per drive, and finishes with
    /// a "Frei" legend entry.
    /// </summary>
    private void UpdateHero()
    {
        foreach (var item in _heroLegend)
        {
            _heroCard.Controls.Remove(item);
            item.Dispose();
        }
        _heroLegend.Clear();

        // With no drives, the text depends on whether a load has finished: "no ready drives" after
        // loading, "being determined" while pending.
        if (_drives.Count == 0)
        {
            _heroValue.Text = "–";
            _heroOf.Text = _drivesLoaded ? "Keine bereiten lokalen Laufwerke" : "Laufwerke werden ermittelt …";
            _freeStat.Value = "–";
            _drivesStat.Value = "0";
            _heroBar.SetSegments([]);
            UpdateHeroStats();
            return;
        }

        // Example: C: with 500 GB total and 200 GB free, plus D: with 500 GB total and 400 GB
        // free, gives total 1000, free 600 and used 400.
        var total = _drives.Sum(drive => drive.TotalSize);
        var free = _drives.Sum(drive => drive.AvailableFreeSpace);
        // Clamped so a free value above the total never yields a negative used size.
        var used = Math.Max(0, total - free);
        _heroValue.Text = SizeFormatter.Format(used);
        _heroOf.Text = $"von {SizeFormatter.Format(total)} belegt";
        _freeStat.Value = SizeFormatter.Format(free);
        _drivesStat.Value = _drives.Count.ToString("N0");

        var segments = new List<(double Fraction, Color Color)>();
        var descriptions = new List<string>();
        for (var index = 0; index < _drives.Count; index++)
        {
            var drive = _drives[index];
            var driveUsed = Math.Max(0, drive.TotalSize - drive.AvailableFreeSpace);
            // Each segment is that drive's used share of the combined capacity, not of its own
            // size. In the example, C: gets 300/1000 = 0.3 and D: gets 0.1. The remaining 0.6
            // corresponds to the "Frei" legend entry. A zero total gives 0 for every segment.
            var fraction = total == 0 ? 0 : (double)driveUsed / total;
            // The index wraps around the palette, so drives 1 and 7 share a colour.
            var color = DriveColors[index % DriveColors.Length];
            segments.Add((fraction, color));
            descriptions.Add($"{DisplayName(drive)} {fraction * 100:0.0} Prozent");

            _heroLegend.Add(new LegendItem
            {
                Text = DisplayName(drive),
                Detail = SizeFormatter.Format(driveUsed),
                SwatchColor = color,
                BackColor = Theme.Surface,
                AccessibleName = $"{DisplayName(drive)}: {SizeFormatter.Format(driveUsed)} belegt",
            });
        }

        // The free entry uses the border colour with an outline swatch, so it is distinct from the
        // drive colours. It is always added last.
        _heroLegend.Add(new LegendItem
        {
            Text = "Frei",
            Detail = SizeFormatter.Format(free),
            SwatchColor = Theme.Border,
            SwatchOutline = true,
            BackColor = Theme.Surface,
            AccessibleName = $"Frei: {SizeFormatter.Format(free)}",
        });
        foreach (var item in _heroLegend)
        {
            _heroCard.Controls.Add(item);
        }

        // The accessible description spells out the bar for screen readers, for example "C: 30.0
        // Prozent, D: 10.0 Prozent".
        _heroBar.SetSegments(segments);
        _heroBar.AccessibleDescription = $"Belegung je Laufwerk: {string.Join(", ", descriptions)} der Gesamtkapazität";
        UpdateHeroStats();
    }

    /// <summary>
    /// The issue stat and its description depend only on the loaded result. Without one, they show
    /// a dash and "no analysis yet".
    /// </summary>
    private void UpdateHeroStats()
    {
        _issuesStat.Value = _lastResult is null ? "–" : _lastResult.TotalIssueCount.ToString("N0");
        _issuesStat.AccessibleDescription = _lastResult is null
            ? "Noch keine Analyse"
            : $"Hinweise der letzten Analyse von {_lastResult.RootPath}";
    }

    /// <summary>
    /// Fills the last-analysis card in one of three states: a loaded result, only a remembered
    /// path, or nothing. The chip and buttons are shown or hidden per state through SetShown.
    /// </summary>
    private void UpdateLastCard()
    {
        var result = _lastResult;
        var path = result?.RootPath ?? _recentPath;
        // A path starting with two backslashes gets the network icon. A root such as "C:\" trims
        // to "C:", whose length of two or less gets the drive icon. Any longer path, or no path,
        // gets the folder icon.
        _lastIcon.Icon = path?.StartsWith("\\\\", StringComparison.Ordinal) == true
            ? UiIcon.Network
            : path is not null && path.TrimEnd('\\').Length <= 2 ? UiIcon.Drive : UiIcon.Folder;

        if (result is not null)
        {
            _lastPath.Text = result.RootPath;
            SetShown(_lastChip, ref _chipShown, true);
            // A cancelled scan is marked as a partial result with warning styling. Otherwise the
            // chip tells whether the result came from the cache or is current.
            if (result.IsCancelled)
            {
                _lastChip.Text = "Teilergebnis";
                _lastChip.SetWarning();
                _lastChip.DotColor = Theme.Warning;
            }
            else
            {
                _lastChip.Text = _lastFromCache ? "Im Cache" : "Aktuell";
                _lastChip.SetLive();
                _lastChip.DotColor = Theme.Success;
            }

            // Example layout: "Heute, 14:05 · Dauer 01:30 · size · 1.234 Dateien · 56 Ordner". The
            // size is formatted with the root's approximation flag.
            _lastMeta.Text =
                $"{FormatWhen(result.CompletedAt)} · Dauer {result.Duration:mm\\:ss} · " +
                $"{SizeFormatter.Format(result.Root.AllocatedSize, result.Root.IsApproximate)} · " +
                $"{result.Root.FileCount:N0} Dateien · {result.Root.DirectoryCount:N0} Ordner";
            SetShown(_openResultButton, ref _openShown, true);
            SetShown(_rescanButton, ref _rescanShown, true);
        }
        else if (path is not null)
        {
            // Only a path is known. If a recent-scan entry matches it, the meta line shows that
            // entry's figures; otherwise it shows a note that distinguishes network paths. Opening
            // is hidden because no result is loaded.
            _lastPath.Text = path;
            var entry = _recentScans.FirstOrDefault(candidate => PathsEqual(candidate.Path, path));
            SetShown(_lastChip, ref _chipShown, false);
            _lastMeta.Text = entry is null
                ? path.StartsWith("\\\\", StringComparison.Ordinal)
                    ? "Netzwerkpfad · zuletzt gewähltes Ziel"
                    : "Zuletzt gewähltes Ziel"
                : $"Stand {FormatWhen(entry.CompletedAt)} · {SizeFormatter.Format(entry.AllocatedSize)} · {entry.FileCount:N0} Dateien · {entry.DirectoryCount:N0} Ordner";
            SetShown(_openResultButton, ref _openShown, false);
            SetShown(_rescanButton, ref _rescanShown, true);
        }
        else
        {
            // Nothing chosen yet: both action buttons and the chip are hidden, so MeasureLastCard
            // reserves no action row.
            _lastPath.Text = "Noch keine Analyse";
            SetShown(_lastChip, ref _chipShown, false);
            _lastMeta.Text = "Wählen Sie unten ein Laufwerk oder oben einen Ordner bzw. UNC-Pfad.";
            SetShown(_openResultButton, ref _openShown, false);
            SetShown(_rescanButton, ref _rescanShown, false);
        }

        // The chip is resized to its new text here, because ArrangeLastCard reads its width to
        // right-align it and narrow the caption and path.
        _lastChip.Size = _lastChip.GetPreferredSize(Size.Empty);
        _rescanButton.AccessibleDescription = path;
        _lastCard.AccessibleDescription = $"{_lastPath.Text} · {_lastMeta.Text}";
    }

    /// <summary>
    /// Rebuilds the category breakdown of the loaded result. The previous legend items are removed
    /// and disposed first.
    /// </summary>
    private void UpdateCategories()
    {
        foreach (var item in _categoryItems)
        {
            _categoryCard.Controls.Remove(item);
            item.Dispose();
        }
        _categoryItems.Clear();

        // File types are grouped by category and their allocated sizes summed. Empty categories
        // are dropped and the rest are sorted largest first. Example: images 600, videos 300 and
        // documents 100 give shares of 60.0 %, 30.0 % and 10.0 %.
        var slices = _lastResult is null
            ? []
            : _lastResult.FileTypes
                .GroupBy(item => item.Category)
                .Select(group => (Category: group.Key, Size: group.Sum(item => item.AllocatedSize)))
                .Where(slice => slice.Size > 0)
                .OrderByDescending(slice => slice.Size)
                .ToArray();
        var total = slices.Sum(slice => slice.Size);

        // The empty text replaces the bar both when no result is loaded and when the result has no
        // allocated files. The subtitle tells these two cases apart.
        if (_lastResult is null || total <= 0)
        {
            _categorySubtitle.Text = _lastResult is null
                ? "Kategorie anklicken öffnet die Dateitypen."
                : $"Letzte Analyse von {_lastResult.RootPath} enthält keine belegten Dateien.";
            SetShown(_categoryBar, ref _categoryShown, false);
            _categoryEmpty.Visible = true;
            return;
        }

        _categorySubtitle.Text = $"Letzte Analyse von {_lastResult.RootPath} · Kategorie anklicken öffnet die Dateitypen.";
        SetShown(_categoryBar, ref _categoryShown, true);
        _categoryEmpty.Visible = false;

        var segments = new List<(double Fraction, Color Color)>();
        foreach (var slice in slices)
        {
            var fraction = (double)slice.Size / total;
            var color = Theme.CategoryColor(slice.Category);
            segments.Add((fraction, color));
            // A local copy of the category is captured by the click handler, so each legend item
            // reports its own category.
            var category = slice.Category;
            var item = new LegendItem
            {
                Text = category,
                Detail = SizeFormatter.Format(slice.Size),
                Percent = $"{fraction * 100:0.0} %",
                SwatchColor = color,
                Interactive = true,
                RowLayout = true,
                BackColor = Theme.Surface,
                AccessibleName = $"{category} in Dateitypen anzeigen",
                AccessibleDescription = $"{SizeFormatter.Format(slice.Size)}, {fraction * 100:0.0} Prozent",
            };
            // Clicking a category only raises CategoryRequested. The owner decides how to show the
            // file types.
            item.Click += (_, _) => CategoryRequested?.Invoke(category);
            _categoryItems.Add(item);
            _categoryCard.Controls.Add(item);
        }

        _categoryBar.SetSegments(segments);
        _categoryBar.AccessibleDescription = $"Anteile der Dateikategorien an {_lastResult.RootPath}";
    }

    /// <summary>
    /// The loaded result's root is passed along with the entries, presumably so the table can treat
    /// the matching row differently.
    /// </summary>
    private void UpdateRecentTable()
    {
        _recentTable.SetEntries(_recentScans, _lastResult?.RootPath);
    }

    /// <summary>
    /// Rewrites the status chip of each drive card. A drive more than 90 % full shows a warning
    /// regardless of scan history. Otherwise the chip shows when the drive root was last analysed,
    /// from the recent-scan list.
    /// </summary>
    private void UpdateDriveChips()
    {
        foreach (var entry in _driveCards)
        {
            var used = Math.Max(0, entry.Drive.TotalSize - entry.Drive.AvailableFreeSpace);
            var fill = entry.Drive.TotalSize == 0 ? 0 : (double)used / entry.Drive.TotalSize;
            // Example: 100 GB total with 8 GB free gives a fill of 0.92, so the chip reads "Fast
            // voll".
            if (fill > 0.9)
            {
                entry.Status.Text = "Fast voll";
                entry.Status.SetWarning();
                entry.Status.DotColor = Theme.Warning;
            }
            else
            {
                var recent = _recentScans.FirstOrDefault(candidate => PathsEqual(candidate.Path, entry.Drive.RootPath));
                entry.Status.Text = recent is null ? "Noch nicht analysiert" : "Analysiert · " + FormatWhen(recent.CompletedAt);
                entry.Status.SetNeutral();
                // The dot appears only for an analysed drive. A null colour leaves the
                // not-yet-analysed chip without the success dot.
                entry.Status.DotColor = recent is null ? null : Theme.Success;
            }

            entry.Status.Size = entry.Status.GetPreferredSize(Size.Empty);
            entry.Status.AccessibleName = entry.Status.Text;
        }
    }

    /// <summary>
    /// Sizes the canvas to its content. Changing the canvas height can show or hide the view's
    /// scrollbar, which changes the canvas width. The layout is therefore redone for the new width,
    /// up to three passes, stopping once the width holds steady.
    /// </summary>
    private void LayoutCanvas()
    {
        // Skipped before construction finishes, during a layout already in progress, and while the
        // canvas has no width.
        if (!_ready || _layingOut || _canvas.ClientSize.Width <= 0)
        {
            return;
        }

        _layingOut = true;
        try
        {
            // The cap of three passes keeps a width that keeps flipping from looping forever. The
            // last pass's positions are kept in that case.
            for (var pass = 0; pass < 3; pass++)
            {
                var widthBefore = _canvas.ClientSize.Width;
                var contentHeight = LayoutContent(widthBefore);
                if (_canvas.Height != contentHeight)
                {
                    _canvas.Height = contentHeight;
                }

                if (_canvas.ClientSize.Width == widthBefore)
                {
                    break;
                }
            }
        }
        finally
        {
            _layingOut = false;
        }
    }

    /// <summary>
    /// Places every card top to bottom within the given canvas width and returns the total height.
    /// Each block switches between side-by-side and stacked arrangements at fixed scaled widths.
    /// All spacing goes through Scale, so it grows with DPI.
    /// </summary>
    private int LayoutContent(int width)
    {
        var margin = Scale(24);
        var gap = Scale(16);
        // The content width never drops below 300 scaled units, even if the canvas is narrower, so
        // cards may then extend past the visible edge.
        var content = Math.Max(Scale(300), width - margin * 2);
        var y = Scale(20);

        // Example at 96 DPI with a canvas 1248 wide: content is 1200, which is at least 860, so
        // the hero card gets (1200 - 16) * 0.63 = 745 and the last-analysis card gets 1200 - 16 -
        // 745 = 439.
        if (content >= Scale(860))
        {
            var heroWidth = (int)((content - gap) * 0.63);
            var lastWidth = content - gap - heroWidth;
            // Both top cards take the taller of their two measured heights, so their bottoms line
            // up.
            var topHeight = Math.Max(LayoutHero(heroWidth), MeasureLastCard(lastWidth));
            _heroCard.SetBounds(margin, y, heroWidth, topHeight);
            _lastCard.SetBounds(margin + heroWidth + gap, y, lastWidth, topHeight);
            ArrangeLastCard(lastWidth, topHeight);
            y += topHeight + gap;
        }
        else
        {
            var heroHeight = LayoutHero(content);
            _heroCard.SetBounds(margin, y, content, heroHeight);
            y += heroHeight + gap;
            var lastHeight = MeasureLastCard(content);
            _lastCard.SetBounds(margin, y, content, lastHeight);
            ArrangeLastCard(content, lastHeight);
            y += lastHeight + gap;
        }

        y += Scale(4);
        _drivesTitle.Location = new Point(margin, y);
        _drivesHint.SetBounds(margin, y + Scale(26), Math.Max(Scale(120), content - _driveFilter.Width - Scale(24)), Scale(18));
        // When the hint and the filter do not fit on one line, the hint takes the full width and
        // the filter moves to its own row below.
        if (content < _driveFilter.Width + Scale(320))
        {
            _drivesHint.Width = content;
            _driveFilter.Location = new Point(margin, y + Scale(52));
            y += Scale(52) + _driveFilter.Height + Scale(12);
        }
        else
        {
            _driveFilter.Location = new Point(margin + content - _driveFilter.Width, y + Scale(6));
            y += Scale(56);
        }

        // The filter index selects which cards are shown: 1 non-removable, 2 removable, any other
        // value all. A set makes the following visibility check and grid placement quick lookups.
        var visibleCards = _driveCards.Where(entry => _driveFilter.SelectedIndex switch
        {
            1 => !entry.Drive.IsRemovable,
            2 => entry.Drive.IsRemovable,
            _ => true,
        }).Select(entry => entry.Card).ToHashSet();

        foreach (var entry in _driveCards)
        {
            entry.Card.Visible = visibleCards.Contains(entry.Card);
        }

        // With no visible card, the message explains why, based on the filter. The text is
        // replaced only after loading finished, so a loading or error text stays as it is.
        if (visibleCards.Count == 0)
        {
            _drivesMessage.Visible = true;
            if (_drivesLoaded)
            {
                _drivesMessage.Text = _driveFilter.SelectedIndex switch
                {
                    1 => "Keine bereiten lokalen Laufwerke gefunden.",
                    2 => "Keine Wechseldatenträger verbunden.",
                    _ => "Keine bereiten Laufwerke gefunden.",
                };
            }

            _drivesMessage.SetBounds(margin, y + Scale(4), content, Scale(22));
            y += Scale(40);
        }
        else
        {
            // While a reload is pending or after it failed, the loading or error text stands above
            // the cards that are still shown.
            _drivesMessage.Visible = !_drivesLoaded;
            if (!_drivesLoaded)
            {
                _drivesMessage.SetBounds(margin, y + Scale(4), content, Scale(22));
                y += Scale(40);
            }

            // Example: content 800 gives two columns, each (800 - 16) / 2 = 392 wide. Content of
            // 1000 or more gives three columns, and below 640 gives one.
            var columns = content >= Scale(1000) ? 3 : content >= Scale(640) ? 2 : 1;
            var cardWidth = (content - (columns - 1) * gap) / columns;
            var cardHeight = Scale(164);
            var visibleIndex = 0;
            foreach (var entry in _driveCards.Where(entry => visibleCards.Contains(entry.Card)))
            {
                var column = visibleIndex % columns;
                var row = visibleIndex / columns;
                entry.Card.SetBounds(margin + column * (cardWidth + gap), y + row * (cardHeight + gap), cardWidth, cardHeight);
                visibleIndex++;
            }

            // Rounds up to whole rows. Four cards in three columns make (4 + 2) / 3 = 2 rows. The
            // trailing gap separates the grid from the next block.
            var rows = (visibleIndex + columns - 1) / columns;
            y += rows * cardHeight + (rows - 1) * gap + gap;
        }

        y += Scale(4);
        if (content >= Scale(960))
        {
            // Example: content 1200 gives the category card (1200 - 16) / 2.4 = 493 and the
            // recent-scans card 1200 - 16 - 493 = 691. Both take the taller measured height.
            var categoryWidth = (int)((content - gap) / 2.4);
            var recentWidth = content - gap - categoryWidth;
            var pairHeight = Math.Max(LayoutCategoryCard(categoryWidth), LayoutRecentCard(recentWidth));
            _categoryCard.SetBounds(margin, y, categoryWidth, pairHeight);
            _recentCard.SetBounds(margin + categoryWidth + gap, y, recentWidth, pairHeight);
            y += pairHeight;
        }
        else
        {
            var categoryHeight = LayoutCategoryCard(content);
            _categoryCard.SetBounds(margin, y, content, categoryHeight);
            y += categoryHeight + gap;
            var recentHeight = LayoutRecentCard(content);
            _recentCard.SetBounds(margin, y, content, recentHeight);
            y += recentHeight;
        }

        // Adds a bottom margin, so the returned height is the full height the canvas needs.
        return y + Scale(24);
    }

    /// <summary>
    /// Positions the hero card's children for the given card width and returns the card height it
    /// needs. Layout runs from the caption through the value line, stats and bar to the wrapped
    /// legend rows.
    /// </summary>
    private int LayoutHero(int width)
    {
        var pad = Scale(24);
        var y = Scale(20);
        var innerWidth = width - pad * 2;

        _heroCaption.SetBounds(pad, y, innerWidth, Scale(16));
        var valueSize = _heroValue.PreferredSize;
        _heroValue.Location = new Point(pad - Scale(3), y + Scale(18));
        var ofSize = _heroOf.PreferredSize;
        // The "of total" text sits right of the large value, with its bottom raised 7 units above
        // the value's bottom, so both texts share roughly one baseline.
        _heroOf.Location = new Point(_heroValue.Left + valueSize.Width + Scale(6), _heroValue.Top + valueSize.Height - ofSize.Height - Scale(7));

        var stats = new[] { _freeStat, _drivesStat, _issuesStat };
        var statSizes = stats.Select(stat => stat.GetPreferredSize(Size.Empty)).ToArray();
        var statsWidth = statSizes.Sum(size => size.Width) + Scale(24) * (stats.Length - 1);
        var statHeight = statSizes.Max(size => size.Height);
        int statTop, statRight, statY;
        // The three stats go on the value line, right-aligned, when they fit after the "of total"
        // text. Otherwise they start on a new row under the value. statTop marks where the bar may
        // begin in each case.
        if (_heroOf.Right + Scale(24) + statsWidth <= pad + innerWidth)
        {
            statRight = pad + innerWidth - statsWidth;
            statY = _heroValue.Top + valueSize.Height - statHeight - Scale(4);
            statTop = _heroValue.Top + valueSize.Height;
        }
        else
        {
            statRight = pad;
            statY = _heroValue.Top + valueSize.Height + Scale(8);
            statTop = statY + statHeight;
        }

        for (var index = 0; index < stats.Length; index++)
        {
            stats[index].SetBounds(statRight, statY, statSizes[index].Width, statSizes[index].Height);
            statRight += statSizes[index].Width + Scale(24);
        }

        var barTop = statTop + Scale(14);
        _heroBar.SetBounds(pad, barTop, innerWidth, Scale(14));
        barTop += Scale(14) + Scale(14);

        var x = pad;
        var itemHeight = Scale(22);
        foreach (var item in _heroLegend)
        {
            var preferred = item.GetPreferredSize(Size.Empty);
            // A legend item that would overflow the line starts a new row. The first item of a row
            // never wraps, so an over-wide item stays on its row and is cut to the inner width.
            if (x > pad && x + preferred.Width > pad + innerWidth)
            {
                x = pad;
                barTop += itemHeight + Scale(4);
            }

            item.SetBounds(x, barTop, Math.Min(preferred.Width, innerWidth), itemHeight);
            x += preferred.Width + Scale(20);
        }

        // Adds the height of the last legend row. With no legend items, only the space below the
        // bar counts.
        if (_heroLegend.Count > 0)
        {
            barTop += itemHeight;
        }

        return barTop + Scale(20);
    }

    /// <summary>
    /// Returns the height that ArrangeLastCard fills: top padding, the 44-unit header with icon,
    /// caption and path, a 12-unit gap, the meta text of up to three lines, an optional action row,
    /// and bottom padding. The 48 units subtracted match the two 24-unit paddings used there.
    /// </summary>
    private int MeasureLastCard(int width)
    {
        var contentWidth = width - Scale(48);
        var metaHeight = MeasureWrapped(_lastMeta, contentWidth, 3);
        // The action row is reserved if either button is meant to be shown, using the rescan
        // button's height for both.
        var actionsHeight = _openShown || _rescanShown ? Scale(14) + _rescanButton.Height : 0;
        return Scale(20) + Scale(44) + Scale(12) + metaHeight + actionsHeight + Scale(20);
    }

    /// <summary>
    /// Places the last-analysis card's children within the height that LayoutContent chose, which
    /// can exceed the measured height when the hero card is taller.
    /// </summary>
    private void ArrangeLastCard(int width, int height)
    {
        var pad = Scale(24);
        var y = Scale(20);
        var innerWidth = width - pad * 2;

        _lastIcon.SetBounds(pad, y + Scale(2), Scale(40), Scale(40));
        var textLeft = _lastIcon.Right + Scale(12);
        // When the chip is shown, the caption and path stop short of it by the chip width plus 12.
        // Both keep at least 60 units of width.
        var chipWidth = _chipShown ? _lastChip.Width + Scale(12) : 0;
        _lastChip.Location = new Point(pad + innerWidth - _lastChip.Width, y + Scale(10));
        _lastCaption.SetBounds(textLeft, y, Math.Max(Scale(60), pad + innerWidth - textLeft - chipWidth), Scale(16));
        _lastPath.SetBounds(textLeft, y + Scale(18), Math.Max(Scale(60), pad + innerWidth - textLeft - chipWidth), Scale(26));

        var metaTop = y + Scale(44) + Scale(12);
        _lastMeta.SetBounds(pad, metaTop, innerWidth, MeasureWrapped(_lastMeta, innerWidth, 3));

        // Buttons are anchored to the bottom of the card, so the extra height of a taller
        // neighbour card appears above them.
        var actionY = height - Scale(20) - _rescanButton.Height;
        var x = pad;
        foreach (var (button, shown) in new[] { (_openResultButton, _openShown), (_rescanButton, _rescanShown) })
        {
            if (!shown)
            {
                continue;
            }

            var buttonWidth = Math.Min(innerWidth, button.GetPreferredSize(Size.Empty).Width);
            // A button that does not fit beside an earlier one ends the placement. The first
            // button always fits, capped at the inner width.
            if (x > pad && x + buttonWidth > pad + innerWidth)
            {
                break;
            }

            button.SetBounds(x, actionY, buttonWidth, button.Height);
            x += buttonWidth + Scale(8);
        }
    }

    /// <summary>
    /// Positions the category card's children and returns its height. It shows either the wrapped
    /// empty text or the bar plus a grid of legend items, according to _categoryShown.
    /// </summary>
    private int LayoutCategoryCard(int width)
    {
        var pad = Scale(24);
        var innerWidth = width - pad * 2;
        var y = Scale(20);

        _categoryTitle.Location = new Point(pad, y);
        y += Scale(28);
        _categorySubtitle.SetBounds(pad, y, innerWidth, Scale(18));
        y += Scale(18) + Scale(14);

        if (!_categoryShown)
        {
            _categoryEmpty.SetBounds(pad, y, innerWidth, MeasureWrapped(_categoryEmpty, innerWidth, 3));
            return _categoryEmpty.Bottom + Scale(20);
        }

        _categoryBar.SetBounds(pad, y, innerWidth, Scale(14));
        y += Scale(14) + Scale(14);

        // Two columns once the inner width reaches 380 scaled units. Example: inner width 400
        // gives columns of (400 - 20) / 2 = 190.
        var columns = innerWidth >= Scale(380) ? 2 : 1;
        var columnGap = Scale(20);
        var columnWidth = (innerWidth - (columns - 1) * columnGap) / columns;
        var rowHeight = Scale(30);
        for (var index = 0; index < _categoryItems.Count; index++)
        {
            var column = index % columns;
            var row = index / columns;
            // Each item starts 8 units left of the padding and is 16 units wider than its column,
            // so it reaches 8 units beyond the column on both sides. In the example, each item is
            // 206 wide.
            _categoryItems[index].SetBounds(pad - Scale(8) + column * (columnWidth + columnGap), y + row * (rowHeight + Scale(4)), columnWidth + Scale(16), rowHeight);
        }

        var rows = (_categoryItems.Count + columns - 1) / columns;
        // Example: five items in two columns make three rows, giving y + 3 * 30 + 2 * 4 + 18.
        return y + rows * rowHeight + Math.Max(0, rows - 1) * Scale(4) + Scale(18);
    }

    /// <summary>
    /// Places the title, the subtitle and the table, and returns the card height. The table reports
    /// its own height through MeasureHeight.
    /// </summary>
    private int LayoutRecentCard(int width)
    {
        var pad = Scale(20);
        var innerWidth = width - pad * 2;
        _recentTitle.Location = new Point(pad, Scale(16));
        _recentSubtitle.SetBounds(pad, Scale(44), innerWidth, Scale(18));
        var tableTop = Scale(74);
        var tableHeight = _recentTable.MeasureHeight();
        // The table spans the card minus one unit on each side, rather than the padded inner
        // width.
        _recentTable.SetBounds(1, tableTop, width - 2, tableHeight);
        return tableTop + tableHeight + Scale(8);
    }

    /// <summary>
    /// Builds one clickable card for a drive and returns it together with its status chip. The chip
    /// starts empty until UpdateDriveChips fills it. Children are positioned in the card's own
    /// Resize handler, so each SetBounds from LayoutContent re-arranges them.
    /// </summary>
    private (DriveCardPanel Card, ChipLabel Status) CreateDriveCard(DriveSnapshot drive)
    {
        var card = new DriveCardPanel
        {
            AccessibleName = $"{drive.RootPath} analysieren",
            AccessibleDescription = $"{SizeFormatter.Format(drive.AvailableFreeSpace)} frei",
        };
        // Activating the card raises ScanRequested with the drive root. The captured snapshot is
        // the one the card was built from.
        card.Activated = () => ScanRequested?.Invoke(drive.RootPath);

        // Same clamp and 90 % threshold as UpdateDriveChips, so the warning colours here agree
        // with the chip text.
        var used = Math.Max(0, drive.TotalSize - drive.AvailableFreeSpace);
        var fill = drive.TotalSize == 0 ? 0 : (double)used / drive.TotalSize;
        // Compares the root of the system directory, for example "C:\", with the drive root after
        // trimming backslashes from both, ignoring case.
        // Under Mono the system directory is empty, which GetPathRoot refuses; no drive is the system drive there.
        var system = Environment.SystemDirectory.Length > 0 && string.Equals(Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\'), drive.RootPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        var nearlyFull = fill > 0.9;

        var iconHost = new IconTile
        {
            Icon = drive.IsRemovable ? UiIcon.RemovableDrive : UiIcon.Drive,
            Image = _iconProvider.GetDriveIcon(drive.RootPath),
            AccessibleName = drive.IsRemovable ? "Wechseldatenträger" : "Lokales Laufwerk",
        };
        var label = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Text = DisplayName(drive),
            Font = Theme.Font(12, FontStyle.Bold),
            ForeColor = Theme.Text,
            BackColor = Color.Transparent,
        };
        // The meta line joins format and drive kind, for example "NTFS · Lokales Laufwerk". On the
        // system drive it adds a third part.
        var meta = new[]
        {
            drive.DriveFormat,
            drive.IsRemovable ? "Wechseldatenträger" : "Lokales Laufwerk",
        }.Concat(system ? ["Systemlaufwerk"] : []);
        var metaLabel = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Text = string.Join(" · ", meta),
            Font = Theme.Font(9),
            ForeColor = Theme.MutedText,
            BackColor = Color.Transparent,
        };
        var percentage = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.TopRight,
            Text = $"{fill * 100:0} %",
            Font = Theme.Font(18, FontStyle.Bold),
            ForeColor = nearlyFull ? Theme.Warning : Theme.Text,
            BackColor = Color.Transparent,
        };
        var bar = new StorageUsageBar { Fraction = fill, FillColor = nearlyFull ? Theme.Warning : Theme.Primary };
        var usage = new Label { AutoSize = true, Text = $"{SizeFormatter.Format(used)} von {SizeFormatter.Format(drive.TotalSize)} belegt", Font = Theme.Font(9), ForeColor = Theme.Text, BackColor = Color.Transparent };
        var free = new Label { AutoSize = true, Text = $"{SizeFormatter.Format(drive.AvailableFreeSpace)} frei", Font = Theme.Font(9, nearlyFull ? FontStyle.Bold : FontStyle.Regular), ForeColor = nearlyFull ? Theme.Warning : Theme.MutedText, BackColor = Color.Transparent };
        var statusChip = new ChipLabel();
        var action = new Label
        {
            AutoSize = true,
            Text = "Analysieren ›",
            Font = Theme.Font(9.75F, FontStyle.Bold),
            ForeColor = Theme.Primary,
            BackColor = Color.Transparent,
            AccessibleName = drive.RootPath + " jetzt analysieren",
        };
        card.Controls.AddRange([iconHost, label, metaLabel, percentage, bar, usage, free, statusChip, action]);

        // Icon, title and percentage form the top row, the usage bar follows, and the used and
        // free texts sit below it. The status chip and the action text are anchored to the bottom
        // edge, so they follow the card height.
        card.Resize += (_, _) =>
        {
            var pad = Scale(20);
            var right = card.ClientSize.Width - pad;
            iconHost.SetBounds(pad, Scale(18), Scale(40), Scale(40));
            percentage.SetBounds(right - Scale(84), Scale(16), Scale(84), Scale(34));
            label.SetBounds(iconHost.Right + Scale(12), Scale(17), Math.Max(Scale(80), percentage.Left - iconHost.Right - Scale(20)), Scale(24));
            metaLabel.SetBounds(label.Left, Scale(40), label.Width, Scale(18));
            bar.SetBounds(pad, Scale(72), Math.Max(Scale(80), right - pad), Scale(8));
            usage.Location = new Point(pad, Scale(88));
            free.Location = new Point(right - free.Width, Scale(88));
            // The action text is centred vertically on the chip's row, right-aligned to the
            // padding.
            var statusY = card.ClientSize.Height - Scale(18) - statusChip.Height;
            statusChip.Location = new Point(pad, statusY);
            action.Location = new Point(right - action.Width, statusY + (statusChip.Height - action.Height) / 2);
        };
        card.BindInteractiveChildren();

        return (card, statusChip);
    }

    /// <summary>
    /// Writes the intended state into the flag together with Visible, so layout code can read what
    /// was requested even while the view itself is hidden.
    /// </summary>
    private static void SetShown(Control control, ref bool flag, bool shown)
    {
        flag = shown;
        control.Visible = shown;
    }

    /// <summary>
    /// Redoes the layout each time the view becomes visible, so positions reflect state that was
    /// set while it was hidden.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            LayoutCanvas();
        }
    }

    private static Label CreateOverline(string text) => new()
    {
        AutoSize = false,
        Text = text,
        Font = Theme.Font(8.5F, FontStyle.Bold),
        ForeColor = Theme.MutedText,
        BackColor = Theme.Surface,
    };

    private static Label CreateSectionTitle(string text, Color background) => new()
    {
        AutoSize = true,
        Text = text,
        Font = Theme.Font(13, FontStyle.Bold),
        ForeColor = Theme.Text,
        BackColor = background,
    };

    /// <summary>
    /// Muted labels ellipsize by default. Callers that need wrapping turn AutoEllipsis off and size
    /// the label with MeasureWrapped.
    /// </summary>
    private static Label CreateMuted(string text, Color? background = null) => new()
    {
        AutoSize = false,
        AutoEllipsis = true,
        Text = text,
        Font = Theme.Font(9.75F),
        ForeColor = Theme.MutedText,
        BackColor = background ?? Theme.Surface,
    };

    /// <summary>
    /// Gives the card buttons a bold smaller font and a fixed height. MeasureLastCard and
    /// ArrangeLastCard read that height for the action row.
    /// </summary>
    private static void MakeSmall(Button button)
    {
        button.Font = Theme.Font(9.75F, FontStyle.Bold);
        button.Height = 34;
    }

    /// <summary>
    /// Returns the height a label needs to wrap its text within the width, at least one and at most
    /// maxLines lines, plus 2 scaled units. The height of "Ag" gives one line.
    /// </summary>
    private int MeasureWrapped(Label label, int width, int maxLines)
    {
        var lineHeight = TextRenderer.MeasureText("Ag", label.Font).Height;
        var measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(1, width), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
        // Example: a line height of 17 with maxLines 3 allows 17 to 51. A text measuring 68 is
        // clamped to 51 and returns 53 at 96 DPI.
        return Math.Clamp(measured, lineHeight, lineHeight * maxLines) + Scale(2);
    }

    /// <summary>
    /// Formats in local time: "Heute, HH:mm" for today, "Gestern, HH:mm" for the previous calendar
    /// day, and otherwise day.month.year with hours and minutes.
    /// </summary>
    internal static string FormatWhen(DateTimeOffset value)
    {
        var local = value.LocalDateTime;
        var today = DateTime.Today;
        if (local.Date == today)
        {
            return $"Heute, {local:HH:mm}";
        }

        if (local.Date == today.AddDays(-1))
        {
            return $"Gestern, {local:HH:mm}";
        }

        return local.ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// Compares ignoring case and any trailing slashes or backslashes, so "C:\" and "c:" are equal.
    /// </summary>
    private static bool PathsEqual(string left, string right) =>
        string.Equals(left.TrimEnd('\\', '/'), right.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: label "Daten" on root "D:\" gives "Daten (D:)". A blank label falls back to
    /// "Lokaler Datenträger".
    /// </summary>
    private static string DisplayName(DriveSnapshot drive) =>
        $"{(string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Lokaler Datenträger" : drive.VolumeLabel)} ({drive.RootPath.TrimEnd('\\')})";

    /// <summary>
    /// Converts 96-DPI pixels to the control's DPI. Example: at 144 DPI, Scale(24) is 36.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96.0);

    /// <summary>
    /// Lists the drives and probes each one in parallel. Enumeration that takes over two seconds
    /// yields an empty list, and drives whose probe times out or returns null are left out. The
    /// rest come back sorted by root path, ignoring case.
    /// </summary>
    private static async Task<IReadOnlyList<DriveSnapshot>> LoadDriveSnapshotsAsync(CancellationToken cancellationToken)
    {
        // Runs on the thread pool with no token, so the enumeration itself cannot be cancelled.
        // The cancellation token only ends the wait in WaitAsync.
        var enumeration = Task.Run(DriveInfo.GetDrives, CancellationToken.None);
        DriveInfo[] drives;
        try
        {
            // WaitAsync stops waiting after two seconds or on cancellation, but the enumeration
            // keeps running in the background. Cancellation surfaces as
            // OperationCanceledException, which ReloadDrivesAsync handles.
            drives = await enumeration.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return [];
        }

        // Every probe has its own two-second limit and all run concurrently, so a slow drive
        // delays the whole list by at most about that long.
        var snapshots = await Task.WhenAll(drives.Select(drive => ProbeDriveAsync(drive, cancellationToken)))
            .ConfigureAwait(false);
        return snapshots
            .Where(snapshot => snapshot is not null)
            .Select(snapshot => snapshot!)
            .OrderBy(snapshot => snapshot.RootPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Reads one drive's snapshot on a pool thread. Returns null when that takes over two seconds,
    /// so the caller drops the drive. Cancellation propagates as an exception, as in the
    /// enumeration.
    /// </summary>
    private static async Task<DriveSnapshot?> ProbeDriveAsync(DriveInfo drive, CancellationToken cancellationToken)
    {
        var probe = Task.Run(() => CreateDriveSnapshot(drive), CancellationToken.None);
        try
        {
            return await probe.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Plain values read once per drive. Cards, totals, filters and chips use only these, so layout
    /// never touches the drive again.
    /// </summary>
    private sealed record DriveSnapshot(
        string RootPath,
        string VolumeLabel,
        string DriveFormat,
        bool IsRemovable,
        long TotalSize,
        long AvailableFreeSpace);
}
