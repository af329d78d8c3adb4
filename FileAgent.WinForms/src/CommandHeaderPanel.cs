/*
 * Builds a two-row header: a title bar with the sidebar toggle, breadcrumb, page title, command
 * search and result actions, and below it a target bar where a drive, folder or UNC path is typed
 * and a scan is started. Owners drive it through the public setters, which update shared flags and
 * then request a layout. All positioning happens in LayoutCommandSurface, reached from OnLayout,
 * which places controls from the right edge inward in DPI-scaled pixels. Each edit of TargetBox
 * reclassifies the path to refresh the kind chip and the drive or folder icon.
 */
namespace FileAgent.WinForms;

internal sealed class CommandHeaderPanel : Panel
{
    /// <summary>
    /// Heights are logical units at 96 DPI; the title bar is scaled when laid out, but
    /// RequiredHeight returns these unscaled values.
    /// </summary>
    public const int TitleBarHeight = 64;
    public const int TargetBarHeight = 72;
    public const int TotalHeight = TitleBarHeight + TargetBarHeight;

    private readonly Panel _titleBar;
    private readonly Panel _content;
    private readonly Panel _targetHost;
    private readonly Label _crumb;
    private readonly Label _pageTitle;
    private readonly CardPanel _targetCard;
    private readonly FieldPanel _pathField;
    private readonly PictureBox _targetIcon;
    private readonly Label _targetLabel;
    private readonly ChipLabel _targetKindChip;
    private readonly KeyHintLabel _shortcutHint;
    private readonly ShellIconProvider _iconProvider;
    /// <summary>
    /// Read by LayoutCommandSurface to skip laying out the target card while the target bar is
    /// hidden.
    /// </summary>
    private bool _targetBarVisible = true;
    /// <summary>
    /// Decides whether Refresh and Export are given space to the left of the admin button.
    /// </summary>
    private bool _actionsVisible = true;
    /// <summary>
    /// Set only at the end of the constructor; until then layout is skipped, so layout passes
    /// triggered while controls are still being built do nothing.
    /// </summary>
    private bool _initialized;
    private bool _isScanning;
    private bool _isPaused;

    public TextBox TargetBox { get; }
    public Button BrowseButton { get; }
    public Button ScanButton { get; }
    public Button RefreshButton { get; }
    public Button ExportButton { get; }
    public Button AdminButton { get; }
    public Button SidebarToggleButton { get; }
    public Button CommandButton { get; }

    public CommandHeaderPanel(bool isAdministrator)
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        AccessibleName = "Kommandozentrale";
        _iconProvider = new ShellIconProvider();

        _titleBar = new Panel
        {
            Dock = DockStyle.Top,
            BackColor = Theme.Surface,
            AccessibleName = "Titelzeile"
        };
        // The border is drawn on the bottom pixel row, which stays uncovered because _content is
        // sized one pixel shorter than the title bar.
        _titleBar.Paint += delegate(object _, PaintEventArgs eventArgs)
        {
            using var pen = new Pen(Theme.Border);
            eventArgs.Graphics.DrawLine(pen, 0, _titleBar.Height - 1, _titleBar.Width, _titleBar.Height - 1);
        };
        _content = new Panel
        {
            BackColor = Theme.Surface,
            AccessibleName = "Kopfbereich"
        };
        _titleBar.Controls.Add(_content);
        _targetHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            AccessibleName = "Ziel-Leiste"
        };
        // The Fill host is added before the Top title bar so that the title bar is docked first
        // and the target host takes only the remaining height.
        Controls.Add(_targetHost);
        Controls.Add(_titleBar);

        SidebarToggleButton = new ModernButton
        {
            Icon = UiIcon.Sidebar,
            AccessibleName = "Seitenleiste ein- oder ausklappen"
        };
        Theme.StyleGhostButton(SidebarToggleButton, Theme.Surface, destructive: false);
        SidebarToggleButton.Padding = Padding.Empty;
        // The property is typed as Button but always holds a ModernButton, which the cast below
        // for SetPalette depends on.
        SidebarToggleButton.ForeColor = Theme.SubtleText;
        ((ModernButton)SidebarToggleButton).SetPalette(
            Theme.Surface,
            Theme.SubtleText,
            Theme.MenuHover,
            Theme.SoftBlue,
            Color.Transparent,
            Color.Transparent,
            Theme.Surface,
            Theme.DisabledText,
            Color.Transparent);

        _crumb = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(9f),
            ForeColor = Theme.MutedText,
            TextAlign = ContentAlignment.BottomLeft,
            Text = "FileAgent"
        };
        _pageTitle = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Font = Theme.Font(15f, FontStyle.Bold),
            ForeColor = Theme.Text,
            TextAlign = ContentAlignment.TopLeft,
            Text = "Übersicht"
        };
        CommandButton = new ModernButton
        {
            Text = "Suchen oder Befehl …",
            Icon = UiIcon.Search,
            KeyHint = "Strg+K",
            AccessibleName = "Befehlssuche öffnen"
        };
        Theme.StyleCommandButton(CommandButton);
        ExportButton = new ModernButton
        {
            Text = "CSV exportieren",
            Icon = UiIcon.Export,
            AccessibleName = "Aktuelle Ansicht als CSV exportieren",
            Enabled = false
        };
        Theme.StyleToolbarButton(ExportButton);
        RefreshButton = new ModernButton
        {
            Text = "Erneut analysieren",
            Icon = UiIcon.Refresh,
            AccessibleName = "Aktuelles Ziel erneut analysieren",
            Enabled = false
        };
        Theme.StylePrimaryButton(RefreshButton);
        RefreshButton.Font = Theme.Font(9.75f, FontStyle.Bold);
        RefreshButton.Padding = new Padding(12, 0, 12, 0);
        AdminButton = new ModernButton
        {
            Text = isAdministrator ? "Administratormodus" : "Als Administrator",
            AccessibleName = isAdministrator
                ? "FileAgent läuft mit erhöhten Rechten"
                : "FileAgent mit erhöhten Rechten neu starten",
            Icon = UiIcon.Shield
        };
        Theme.StyleGhostButton(AdminButton, Theme.Surface, destructive: true);
        // When already elevated the button only shows the state and cannot be clicked.
        AdminButton.Enabled = !isAdministrator;

        _targetCard = new CardPanel { AccessibleName = "Analyseziel" };
        _pathField = new FieldPanel { AccessibleName = "Pfad zum Analyseziel" };
        _targetIcon = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = _iconProvider.GetFolderIcon(),
            BackColor = Color.Transparent,
            TabStop = false,
            AccessibleName = "Symbol des Analyseziels"
        };
        _targetLabel = new Label
        {
            AutoSize = false,
            Text = "NEUES ZIEL",
            Font = Theme.Font(8.5f, FontStyle.Bold),
            ForeColor = Theme.MutedText,
            TextAlign = ContentAlignment.MiddleLeft,
            AccessibleName = "Ziel für die Analyse"
        };
        TargetBox = new TextBox
        {
            AccessibleDescription = "Laufwerk, Ordner oder UNC-Pfad eingeben …",
            Font = Theme.Font(10.5f),
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            AccessibleName = "Laufwerk, Ordner oder UNC-Pfad"
        };
        // Every keystroke reclassifies the target, so the chip and icon follow the typed text
        // without waiting for a scan.
        TargetBox.TextChanged += delegate { UpdateTargetPresentation(); };
        _targetKindChip = new ChipLabel
        {
            Visible = false,
            AccessibleName = "Art des Analyseziels"
        };
        _shortcutHint = new KeyHintLabel
        {
            Text = "Strg+L",
            AccessibleName = "Tastenkürzel Strg+L"
        };
        BrowseButton = new ModernButton
        {
            Text = "Ordner auswählen",
            AccessibleName = "Ordner auswählen"
        };
        Theme.StyleSecondaryButton(BrowseButton);
        ScanButton = new ModernButton
        {
            Text = "Analysieren",
            AccessibleName = "Analyse starten"
        };
        Theme.StylePrimaryButton(ScanButton);
        _pathField.Controls.Add(_targetIcon);
        _pathField.Controls.Add(_targetLabel);
        _pathField.Controls.Add(TargetBox);
        _pathField.Controls.Add(_targetKindChip);
        _pathField.Controls.Add(_shortcutHint);
        _targetCard.Controls.Add(_pathField);
        _targetCard.Controls.Add(BrowseButton);
        _targetCard.Controls.Add(ScanButton);

        _content.Controls.Add(SidebarToggleButton);
        _content.Controls.Add(_crumb);
        _content.Controls.Add(_pageTitle);
        _content.Controls.Add(CommandButton);
        _content.Controls.Add(ExportButton);
        _content.Controls.Add(RefreshButton);
        _content.Controls.Add(AdminButton);
        _targetHost.Controls.Add(_targetCard);
        // The flag must be set before these calls, or neither the target presentation nor the
        // layout would apply their positions.
        _initialized = true;
        UpdateTargetPresentation();
        PerformLayout();
    }

    /// <summary>
    /// Drops to the title bar height alone when the target bar is hidden.
    /// </summary>
    public int RequiredHeight => _targetBarVisible ? TotalHeight : TitleBarHeight;

    public void SetPageContext(string title, string crumb)
    {
        _pageTitle.Text = title;
        _crumb.Text = crumb;
        // The breadcrumb doubles as the accessible description of the title.
        _pageTitle.AccessibleDescription = crumb;
    }

    public void SetTargetBarVisible(bool visible)
    {
        _targetBarVisible = visible;
        _targetHost.Visible = visible;
        PerformLayout();
    }

    public void SetResultActionsVisible(bool visible)
    {
        _actionsVisible = visible;
        ExportButton.Visible = visible;
        RefreshButton.Visible = visible;
        PerformLayout();
    }

    public void SetScanning(bool scanning)
    {
        _isScanning = scanning;
        // Ending a scan also clears the pause flag, so the next scan does not start out labelled
        // as paused.
        if (!scanning) _isPaused = false;
        UpdateScanStateText();
        UpdateTargetPresentation();
    }

    public void SetPaused(bool paused)
    {
        // Only affects the labels while scanning, because UpdateScanStateText checks _isScanning
        // before _isPaused.
        _isPaused = paused;
        UpdateScanStateText();
    }

    private void UpdateScanStateText()
    {
        // For example, scanning and paused gives "Analyse pausiert", scanning alone gives "Analyse
        // läuft …", and not scanning gives "Analysieren" regardless of the pause flag.
        ScanButton.Text = !_isScanning
            ? "Analysieren"
            : _isPaused ? "Analyse pausiert" : "Analyse läuft …";
        RefreshButton.Text = _isScanning ? "Analyse läuft …" : "Erneut analysieren";
        // A new label can change the buttons' preferred widths, so the right-to-left placement
        // must run again.
        if (_initialized) PerformLayout();
    }

    private void UpdateTargetPresentation()
    {
        var path = TargetBox.Text.Trim();
        var kind = GetTargetKind(path);
        // The label text changes width, which is why the layout measures it afresh on every pass.
        _targetLabel.Text = _isScanning ? "AKTUELLES ZIEL" : "NEUES ZIEL";
        _targetKindChip.Text = kind;
        // An empty path produces an empty kind, which hides the chip.
        _targetKindChip.Visible = kind.Length > 0;
        if (kind.Length > 0)
        {
            if (_isScanning)
                _targetKindChip.SetLive();
            else
                _targetKindChip.SetNeutral();
        }
        // Only an exact drive root gets its drive icon; any deeper path, relative path or network
        // path shows the folder icon.
        var driveRoot = TryGetDriveRoot(path);
        _targetIcon.Image = driveRoot is null
            ? _iconProvider.GetFolderIcon()
            : _iconProvider.GetDriveIcon(driveRoot);
        _targetIcon.AccessibleDescription = kind.Length == 0 ? "Noch kein Ziel ausgewählt" : kind;
        if (_initialized) PerformLayout();
    }

    /// <summary>
    /// Checks run in order: empty, then a leading double backslash, then an exact drive root, with
    /// everything else treated as a folder. For example "C:\" gives "LOKALES LAUFWERK" while
    /// "C:\Temp" gives "ORDNER"; whether the path exists is never checked.
    /// </summary>
    private static string GetTargetKind(string path)
    {
        if (path.Length == 0) return string.Empty;
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return "NETZWERKPFAD";
        if (TryGetDriveRoot(path) is not null) return "LOKALES LAUFWERK";
        return "ORDNER";
    }

    /// <summary>
    /// Returns the root only when the whole path is that root, ignoring trailing separators and
    /// letter case. For example "C:\Data" has root "C:\" but normalizes to "C:\Data", so it yields
    /// null, and a relative "Temp" has an empty root and yields null.
    /// </summary>
    private static string? TryGetDriveRoot(string path)
    {
        if (path.Length == 0 || path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root)) return null;
            var normalized = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The untrimmed root, such as "C:\", is returned and passed to the icon provider.
            return string.Equals(normalized, root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                ? root
                : null;
        }
        catch (ArgumentException)
        {
            // Input that makes GetPathRoot throw an ArgumentException is treated as not being a
            // drive root.
            return null;
        }
    }

    protected override void OnLayout(LayoutEventArgs layoutEventArgs)
    {
        base.OnLayout(layoutEventArgs);
        LayoutCommandSurface();
    }

    protected override void Dispose(bool disposing)
    {
        // The panel creates and owns the icon provider, so it disposes it along with its controls.
        if (disposing) _iconProvider.Dispose();
        base.Dispose(disposing);
    }

    private void LayoutCommandSurface()
    {
        // Layout is skipped before construction finishes and while the client area has no size,
        // such as when minimized.
        if (!_initialized || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

        _titleBar.Height = ScaleLogical(TitleBarHeight);

        var panelPadding = ScaleLogical(24);
        // Content never narrows below 480 logical units; in a narrower window the content runs
        // past the right edge instead of being squeezed.
        var contentWidth = Math.Max(ScaleLogical(480), ClientSize.Width - panelPadding * 2);
        // Inset 16 on the left and the 24 panel padding on the right; the height stops one pixel
        // short of the bar to leave its border line visible.
        _content.SetBounds(
            ScaleLogical(16),
            0,
            Math.Max(ScaleLogical(480), ClientSize.Width - ScaleLogical(16) - panelPadding),
            _titleBar.Height - 1);
        var titleBarHeight = _content.Height;

        var navigationTarget = ScaleLogical(40);
        SidebarToggleButton.SetBounds(0, (titleBarHeight - navigationTarget) / 2, navigationTarget, navigationTarget);

        var buttonHeight = ScaleLogical(34);
        var actionGap = ScaleLogical(8);
        // A cursor moving leftward; each placement returns the next free right edge, one gap
        // beyond the placed control.
        var right = _content.Width;
        // The admin button is always the rightmost control, with its minimum width enforced even
        // when its text is shorter.
        right = PlaceRight(AdminButton, right, buttonHeight, titleBarHeight, actionGap, 140);
        if (_actionsVisible)
        {
            right = PlaceRight(RefreshButton, right, buttonHeight, titleBarHeight, actionGap, 150);
            right = PlaceRight(ExportButton, right, buttonHeight, titleBarHeight, actionGap, 140);
        }
        var textLeft = SidebarToggleButton.Right + ScaleLogical(12);
        // Keeps 180 logical units for the title text and caps the search button at 300. At 96 DPI
        // with right 700 and textLeft 52, 700 − 8 − 52 − 180 = 460 is capped to 300; with right
        // 400 the result is 160, below 200, so the button is hidden.
        var availableCommandWidth = Math.Min(
            ScaleLogical(300),
            Math.Max(0, right - actionGap - textLeft - ScaleLogical(180)));
        var showCommand = availableCommandWidth >= ScaleLogical(200);
        CommandButton.Visible = showCommand;
        var commandHeight = ScaleLogical(40);
        if (showCommand)
        {
            CommandButton.SetBounds(
                right - availableCommandWidth,
                (titleBarHeight - commandHeight) / 2,
                availableCommandWidth,
                commandHeight);
            right = CommandButton.Left - ScaleLogical(16);
        }
        // The title keeps at least 120 units of width, even if it then overlaps controls on narrow
        // widths.
        var textWidth = Math.Max(ScaleLogical(120), right - textLeft);

        _crumb.SetBounds(
            textLeft,
            ScaleLogical(9),
            textWidth,
            ScaleLogical(18));
        _pageTitle.SetBounds(
            textLeft,
            ScaleLogical(26),
            textWidth,
            ScaleLogical(28));

        // The title bar layout above runs even when the target bar is hidden.
        if (!_targetBarVisible) return;

        var cardTop = ScaleLogical(16);
        var cardHeight = ScaleLogical(56);
        _targetCard.Radius = ScaleLogical(8);
        _targetCard.SetBounds(panelPadding, cardTop, contentWidth, cardHeight);
        var innerGap = ScaleLogical(8);
        // Centres the 40-unit buttons in the 56-unit card; at 96 DPI that is (56 − 40) / 2 = 8.
        var buttonY = (cardHeight - commandHeight) / 2;
        var scanWidth = PreferredWidth(ScanButton, 132);
        var browseWidth = PreferredWidth(BrowseButton, 150);
        // Coordinates are relative to the card: Scan sits at the right edge, Browse to its left,
        // and the path field takes what remains.
        ScanButton.SetBounds(contentWidth - innerGap - scanWidth, buttonY, scanWidth, commandHeight);
        BrowseButton.SetBounds(
            ScanButton.Left - innerGap - browseWidth,
            buttonY,
            browseWidth,
            commandHeight);
        var fieldRight = BrowseButton.Left - innerGap;
        _pathField.Radius = ScaleLogical(8);
        // The field keeps at least 220 units and can then overlap the buttons in a narrow card.
        _pathField.SetBounds(
            innerGap,
            buttonY,
            Math.Max(ScaleLogical(220), fieldRight - innerGap),
            commandHeight);

        var fieldHeight = _pathField.Height;
        var fieldPadding = ScaleLogical(11);
        var targetIconSize = ScaleLogical(20);
        _targetIcon.SetBounds(fieldPadding, (fieldHeight - targetIconSize) / 2, targetIconSize, targetIconSize);
        // Measured from the current text because the label alternates between two captions of
        // different length; 4 units of slack keep it from clipping.
        var targetLabelWidth = TextRenderer.MeasureText(
            _targetLabel.Text,
            _targetLabel.Font,
            Size.Empty,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + ScaleLogical(4);
        _targetLabel.SetBounds(
            _targetIcon.Right + ScaleLogical(10),
            0,
            targetLabelWidth,
            fieldHeight);

        // Trailing items are placed from the field's right edge: the shortcut hint first, then the
        // kind chip if it has text.
        var trailingRight = _pathField.Width - ScaleLogical(10);
        var shortcutSize = _shortcutHint.GetPreferredSize(Size.Empty);
        _shortcutHint.SetBounds(
            trailingRight - shortcutSize.Width,
            (fieldHeight - shortcutSize.Height) / 2,
            shortcutSize.Width,
            shortcutSize.Height);
        var reservedRight = _shortcutHint.Left - ScaleLogical(10);
        // Uses the chip's text rather than its Visible flag; both follow the same kind value from
        // UpdateTargetPresentation.
        if (_targetKindChip.Text.Length > 0)
        {
            var chipSize = _targetKindChip.GetPreferredSize(Size.Empty);
            _targetKindChip.SetBounds(
                reservedRight - chipSize.Width,
                (fieldHeight - chipSize.Height) / 2,
                chipSize.Width,
                chipSize.Height);
            reservedRight = _targetKindChip.Left - ScaleLogical(10);
        }
        var inputLeft = _targetLabel.Right + ScaleLogical(8);
        var inputHeight = TargetBox.PreferredHeight;
        // The text box fills the gap between the label and the trailing items, vertically centred
        // at its own preferred height and never narrower than 120 units.
        TargetBox.SetBounds(
            inputLeft,
            (fieldHeight - inputHeight) / 2,
            Math.Max(ScaleLogical(120), reservedRight - inputLeft),
            inputHeight);
    }

    /// <summary>
    /// Right-aligns the control against the given edge, centres it vertically in the bar, and
    /// returns the left edge minus the gap for the next control.
    /// </summary>
    private int PlaceRight(
        Control control,
        int right,
        int height,
        int barHeight,
        int gap,
        int minimumWidth)
    {
        var width = PreferredWidth(control, minimumWidth);
        control.SetBounds(right - width, (barHeight - height) / 2, width, height);
        return control.Left - gap;
    }

    /// <summary>
    /// The minimum is scaled from logical units, while the preferred size is already in pixels, so
    /// both are compared at the current DPI.
    /// </summary>
    private int PreferredWidth(Control control, int minimumLogicalWidth)
    {
        return Math.Max(ScaleLogical(minimumLogicalWidth), control.GetPreferredSize(Size.Empty).Width);
    }

    /// <summary>
    /// Converts logical units to pixels with a floor of 1. For example, 24 at 144 DPI gives 24 ×
    /// 144 / 96 = 36, and 0 gives 1.
    /// </summary>
    private int ScaleLogical(int value)
    {
        return Math.Max(1, (int)Math.Round(value * Theme.DeviceDpi / 96d));
    }
}
