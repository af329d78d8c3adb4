/*
 * Builds the main storage-analysis window in code and runs at most one scan at a time, either a
 * full scan or a single-folder refresh. User actions from the header, the footer buttons and the
 * views all funnel into StartScanAsync, RefreshFolderAsync, ExportAsync, RecycleAsync and the
 * pause and cancel handlers. These share the scan state in _isScanning, _scanCancellation,
 * _scanPauseController and _isPaused. Progress reaches the labels and views through a Progress<T>
 * callback. A finished result passes through ApplyScanResult into every view and is then written
 * to the cache in the background. Closing is staged: MainFormOnFormClosing cancels the first user
 * close, CompleteCloseAsync waits briefly for the settings and cache writes, then sets _allowClose
 * and closes again.
 */
using System.ComponentModel;
using System.Diagnostics;
using FileAgent.Core;

namespace FileAgent.WinForms;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Services passed in by the constructor; this form only calls them and never disposes them.
    /// </summary>
    private readonly IScanService _scanService;
    private readonly ICsvExportService _csvExportService;
    private readonly IRecycleBinService _recycleBinService;
    private readonly IPrivilegeService _privilegeService;
    private readonly ISettingsStore _settingsStore;
    private readonly IScanCacheStore _scanCacheStore;
    private readonly IAppLogger _logger;
    /// <summary>
    /// When this is not blank, InitializeAsync scans it at once and skips the cache check for the
    /// last path.
    /// </summary>
    private readonly string _startupPath;

    /// <summary>
    /// All five views sit in _contentHost at the same time; ShowView toggles Visible and z-order so
    /// that exactly one of them shows.
    /// </summary>
    private readonly OverviewView _overviewView;
    private readonly AnalysisView _analysisView;
    private readonly FileTypesView _fileTypesView;
    private readonly LargestFilesView _largestFilesView;
    private readonly ScanActivityView _scanActivityView;
    private readonly Panel _contentHost;
    private readonly CommandHeaderPanel _commandHeader;
    private readonly TextBox _targetBox;
    private readonly Button _scanButton;
    private readonly Button _refreshButton;
    private readonly Button _exportButton;
    private readonly Button _adminButton;
    private readonly Button _pauseButton;
    private readonly Button _cancelButton;
    private readonly Label _statusLabel;
    private readonly Label _statusDetails;
    private readonly ActivityLineControl _progressBar;
    /// <summary>
    /// Filled by AddNavigationButton while CreateSidebar runs in the constructor, before ShowView
    /// or SetScanState read it.
    /// </summary>
    private readonly Dictionary<AppView, NavigationButton> _navigation = new();
    private readonly ToolTip _toolTip;
    private readonly Image _brandIconImage;
    /// <summary>
    /// Cancelled when closing starts so that drive and cache loading in InitializeAsync stop;
    /// disposed in FormClosed.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();

    /// <summary>
    /// Non-null only while a full scan or folder refresh runs; each run creates its own source and
    /// disposes it in its finally block.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Has the same lifetime as _scanCancellation; the finally blocks call Resume before dropping
    /// it so that nothing stays blocked on a pause.
    /// </summary>
    private ScanPauseController? _scanPauseController;
    /// <summary>
    /// Holds the most recently started cache write, which CompleteCloseAsync waits for with a
    /// timeout; it starts completed so that waiting costs nothing when no save has begun.
    /// </summary>
    private Task _cacheSaveTask = Task.CompletedTask;
    /// <summary>
    /// Null before the first result and during a full scan, because StartScanAsync clears it;
    /// export, refresh, recycle and folder refresh all check it.
    /// </summary>
    private ScanResult? _result;
    private AppSettings _settings = new();
    private AppView _currentView = AppView.Overview;
    /// <summary>
    /// One guard for both full scans and folder refreshes, so starting either one while the other
    /// runs is refused or deferred.
    /// </summary>
    private bool _isScanning;
    private bool _isPaused;
    /// <summary>
    /// Set once the user confirms closing during a scan. While it is set, progress callbacks and
    /// scan endings skip UI updates, and the scan's finally block or the timeout finishes the
    /// close.
    /// </summary>
    private bool _closeAfterScan;
    /// <summary>
    /// Set by CompleteCloseAsync just before its own Close call, so MainFormOnFormClosing lets that
    /// second close through.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Makes CompleteCloseAsync run only once, even when it is reached from the close handler, a
    /// scan's finally block and the cancellation timeout.
    /// </summary>
    private bool _closePreparationStarted;
    /// <summary>
    /// A folder refresh requested while a scan was running; only the latest request is kept, and it
    /// runs from the finally block of the current run.
    /// </summary>
    private string? _pendingFolderRefreshPath;

    /// <summary>
    /// Tests or callers can replace this confirmation; returning Yes cancels the scan and closes
    /// the form, and any other result keeps the scan running.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<DialogResult> ConfirmCloseDuringScan { get; set; }

    /// <summary>
    /// Builds the whole control tree, wires every event and shows the overview; settings, drives
    /// and any startup scan wait until InitializeAsync runs on Shown.
    /// </summary>
    public MainForm(
        IScanService scanService,
        ICsvExportService csvExportService,
        IRecycleBinService recycleBinService,
        IPrivilegeService privilegeService,
        ISettingsStore settingsStore,
        IScanCacheStore scanCacheStore,
        IAppLogger logger,
        string startupPath)
    {
        _scanService = scanService;
        _csvExportService = csvExportService;
        _recycleBinService = recycleBinService;
        _privilegeService = privilegeService;
        _settingsStore = settingsStore;
        _scanCacheStore = scanCacheStore;
        _logger = logger;
        _startupPath = startupPath;
        ConfirmCloseDuringScan = ShowCloseDuringScanConfirmation;
        Text = "FileAgent – Speicheranalyse";
        // ExtractAssociatedIcon can return null, so the generic application icon is the fallback.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        _brandIconImage = AppIconAssets.LoadBrandIcon();
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1100, 700);
        Size = new Size(1440, 900);
        BackColor = Theme.Background;
        Font = Theme.Font(9.25f);
        AutoScaleMode = AutoScaleMode.Dpi;

        TableLayoutPanel shell = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Background
        };
        // The sidebar column has a fixed width of 220 px and the content column takes the rest.
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(shell);
        shell.Controls.Add(CreateSidebar(), 0, 0);

        TableLayoutPanel main = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            BackColor = Theme.Background
        };
        // The header row is fixed at 138 px and the footer at 68 px; the views fill the height
        // between them.
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 138));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        shell.Controls.Add(main, 1, 0);

        // The header panel owns the path box and the command buttons; the form keeps references to
        // them so that SetScanState can switch them together.
        _commandHeader = new CommandHeaderPanel(_privilegeService.IsAdministrator);
        _targetBox = _commandHeader.TargetBox;
        Button browseButton = _commandHeader.BrowseButton;
        _scanButton = _commandHeader.ScanButton;
        _refreshButton = _commandHeader.RefreshButton;
        _exportButton = _commandHeader.ExportButton;
        _adminButton = _commandHeader.AdminButton;
        // The handler is async void by necessity; a second Enter during a scan is ignored by the
        // _isScanning guard in StartScanAsync.
        _targetBox.KeyDown += async (_, eventArgs) =>
        {
            if (eventArgs.KeyCode != Keys.Enter)
            {
                return;
            }

            // Suppressing the key press keeps Enter from reaching the single-line box as input
            // after the scan has been started.
            eventArgs.SuppressKeyPress = true;
            await StartScanAsync(_targetBox.Text);
        };
        browseButton.Click += (_, _) => BrowseForFolder();
        _scanButton.Click += async (_, _) => await StartScanAsync(_targetBox.Text);
        // Rescans the current result's root; with no result the path is null and StartScanAsync
        // shows its missing-target message.
        _refreshButton.Click += async (_, _) => await StartScanAsync(_result?.RootPath);
        _exportButton.Click += async (_, _) => await ExportAsync();
        _adminButton.Click += (_, _) => RestartAsAdministrator();
        _toolTip = new ToolTip();
        _toolTip.SetToolTip(_targetBox, "Scan-Ziel eingeben · Strg+L");
        _toolTip.SetToolTip(browseButton, "Ordner auswählen");
        _toolTip.SetToolTip(_scanButton, "Analyse starten · Enter im Pfadfeld");
        _toolTip.SetToolTip(_refreshButton, "Aktuelles Ziel erneut analysieren");
        _toolTip.SetToolTip(_exportButton, "Aktuelle Ansicht als CSV exportieren");
        _toolTip.SetToolTip(_adminButton, "FileAgent mit erhöhten Rechten neu starten");
        main.Controls.Add(_commandHeader, 0, 0);

        _contentHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        _overviewView = new OverviewView();
        _analysisView = new AnalysisView();
        _fileTypesView = new FileTypesView();
        _largestFilesView = new LargestFilesView();
        _scanActivityView = new ScanActivityView();
        // Every way of starting a full scan from a view ends in StartScanAsync and its single-scan
        // guard.
        _overviewView.ScanRequested += path => StartScanAsync(path);
        // The analysis and largest-files views take plain delegates rather than events, so each
        // holds exactly one handler that this form assigns.
        _analysisView.OpenRequested = OpenInExplorer;
        _analysisView.CopyRequested = CopyPath;
        _analysisView.RecycleRequested = path => RecycleAsync(path);
        // Folder rescans go through RequestFolderRefresh, which queues the request when a scan is
        // running.
        _analysisView.RescanRequested = RequestFolderRefresh;
        _largestFilesView.OpenRequested = OpenInExplorer;
        _largestFilesView.CopyRequested = CopyPath;
        _largestFilesView.RecycleRequested = path => RecycleAsync(path);
        // The activity view's cancel and pause share their handlers with the footer buttons, so
        // both routes change the same state.
        _scanActivityView.CancelRequested += RequestScanCancellation;
        _scanActivityView.PauseRequested += ToggleScanPause;
        _contentHost.Controls.Add(_overviewView);
        _contentHost.Controls.Add(_analysisView);
        _contentHost.Controls.Add(_fileTypesView);
        _contentHost.Controls.Add(_largestFilesView);
        _contentHost.Controls.Add(_scanActivityView);
        main.Controls.Add(_contentHost, 0, 1);

        Panel footer = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            AccessibleName = "Status und Scan-Steuerung"
        };
        Panel footerLine = new()
        {
            Dock = DockStyle.Top,
            Height = 1,
            BackColor = Theme.Border
        };
        // Six columns: status text filling the width, progress line at 180 px, a 12 px gap, pause
        // at 110 px, an 8 px gap and cancel at 96 px.
        TableLayoutPanel footerGrid = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 6,
            RowCount = 1,
            BackColor = Color.White,
            Margin = Padding.Empty,
            Padding = new Padding(20, 7, 18, 7)
        };
        footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
        footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12f));
        footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8f));
        footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
        footerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        Panel statusText = new() { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty };
        _statusLabel = new Label
        {
            Text = "Bereit",
            AutoEllipsis = true,
            Font = Theme.Font(9f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(0, 2),
            Size = new Size(420, 20),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        _statusDetails = new Label
        {
            Text = "Wählen Sie ein Laufwerk oder einen Ordner aus.",
            AutoEllipsis = true,
            Font = Theme.Font(8.5f),
            ForeColor = Theme.MutedText,
            Location = new Point(0, 25),
            Size = new Size(620, 18),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        // The progress line and both scan buttons stay hidden until SetScanState(true) shows them.
        _progressBar = new ActivityLineControl
        {
            Visible = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 17, 8, 17),
            AccessibleName = "Fortschritt der laufenden Analyse"
        };
        _cancelButton = new ModernButton
        {
            Text = "Abbrechen",
            Visible = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 5, 0, 5),
            MinimumSize = new Size(96, 38)
        };
        Theme.StyleSecondaryButton(_cancelButton);
        _cancelButton.Click += (_, _) => RequestScanCancellation();
        _pauseButton = new ModernButton
        {
            Text = "Pausieren",
            Visible = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 5, 0, 5),
            MinimumSize = new Size(110, 38)
        };
        Theme.StyleSoftButton(_pauseButton);
        _pauseButton.Click += (_, _) => ToggleScanPause();
        statusText.Controls.Add(_statusLabel);
        statusText.Controls.Add(_statusDetails);
        // The labels are placed absolutely rather than docked, so their width follows the panel
        // here, with a floor of 120 px.
        statusText.Resize += (_, _) =>
        {
            _statusLabel.Width = Math.Max(120, statusText.ClientSize.Width);
            _statusDetails.Width = Math.Max(120, statusText.ClientSize.Width);
        };
        footerGrid.Controls.Add(statusText, 0, 0);
        footerGrid.Controls.Add(_progressBar, 1, 0);
        footerGrid.Controls.Add(_pauseButton, 3, 0);
        footerGrid.Controls.Add(_cancelButton, 5, 0);
        footer.Controls.Add(footerGrid);
        footer.Controls.Add(footerLine);
        footerLine.BringToFront();
        main.Controls.Add(footer, 0, 2);

        // Deferring loading to Shown lets the window appear before settings, drives and any scan
        // are loaded.
        Shown += async (_, _) => await InitializeAsync();
        FormClosing += MainFormOnFormClosing;
        FormClosed += (_, _) => _lifetimeCancellation.Dispose();

        // Setting the first view here gives the header its title and hides every other view before
        // the form is shown.
        ShowView(AppView.Overview);
    }

    /// <summary>
    /// Returns the left column with the brand block, navigation buttons and a footer holding the
    /// terms button and a version label.
    /// </summary>
    private Control CreateSidebar()
    {
        Panel sidebar = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(12, 18, 12, 14)
        };

        Panel brandPanel = new() { Dock = DockStyle.Top, Height = 82, BackColor = Color.White };
        PictureBox brandIcon = new()
        {
            Image = _brandIconImage,
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(8, 6),
            Size = new Size(46, 46)
        };
        Label brand = new()
        {
            AutoSize = true,
            Text = "FileAgent",
            Font = Theme.Font(16f, FontStyle.Bold),
            ForeColor = Theme.PrimaryDark,
            Location = new Point(62, 8)
        };
        Label subtitle = new()
        {
            AutoSize = true,
            Text = "Speicheranalyse",
            Font = Theme.Font(8.5f, FontStyle.Bold),
            ForeColor = Theme.TealDark,
            Location = new Point(64, 38)
        };
        brandPanel.Controls.Add(brandIcon);
        brandPanel.Controls.Add(brand);
        brandPanel.Controls.Add(subtitle);
        sidebar.Controls.Add(brandPanel);

        FlowLayoutPanel navigation = new()
        {
            Dock = DockStyle.Top,
            Height = 292,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.White,
            Padding = new Padding(0, 2, 0, 0)
        };
        navigation.Controls.Add(new Label
        {
            Text = "BEREICHE",
            AutoSize = false,
            Size = new Size(196, 24),
            Margin = new Padding(10, 0, 0, 6),
            Font = Theme.Font(7.5f, FontStyle.Bold),
            ForeColor = Theme.MutedText,
            TextAlign = ContentAlignment.BottomLeft
        });
        AddNavigationButton(navigation, AppView.Overview, "Übersicht");
        AddNavigationButton(navigation, AppView.Scanning, "Live-Scan");
        AddNavigationButton(navigation, AppView.Analysis, "Analyse");
        AddNavigationButton(navigation, AppView.FileTypes, "Dateitypen");
        AddNavigationButton(navigation, AppView.LargestFiles, "Größte Dateien");
        // The live-scan entry stays hidden until SetScanState shows it during a scan.
        _navigation[AppView.Scanning].Visible = false;
        sidebar.Controls.Add(navigation);
        navigation.BringToFront();

        Panel sidebarFooter = new() { Dock = DockStyle.Bottom, Height = 102, BackColor = Color.White };
        ModernButton termsButton = new()
        {
            Text = "Nutzungsbedingungen",
            Location = new Point(2, 2),
            Size = new Size(192, 38),
            Font = Theme.Font(8.9f, FontStyle.Bold),
            AccessibleName = "Nutzungsbedingungen öffnen"
        };
        Theme.StyleSecondaryButton(termsButton);
        termsButton.Click += (_, _) => ShowTerms();
        Label versionLabel = new()
        {
            AutoSize = false,
            Location = new Point(4, 48),
            Size = new Size(188, 44),
            Text = "FileAgent 1.0 · AllaLix\nBedingungen 07.08.2026",
            ForeColor = Theme.MutedText,
            Font = Theme.Font(8.25f)
        };
        sidebarFooter.Controls.Add(termsButton);
        sidebarFooter.Controls.Add(versionLabel);
        // The terms button and version label are placed absolutely, so their widths follow the
        // footer width minus a small inset, with a floor of 120 px.
        sidebarFooter.Resize += (_, _) =>
        {
            termsButton.Width = Math.Max(120, sidebarFooter.ClientSize.Width - 4);
            versionLabel.Width = Math.Max(120, sidebarFooter.ClientSize.Width - 8);
        };
        sidebar.Controls.Add(sidebarFooter);

        return sidebar;
    }

    /// <summary>
    /// Registering the button in _navigation lets ShowView mark it active and SetScanState show or
    /// hide it; calling this again for the same view replaces the map entry but leaves the earlier
    /// button in the panel.
    /// </summary>
    private void AddNavigationButton(Control parent, AppView view, string text)
    {
        NavigationButton button = new()
        {
            Text = text,
            Width = 196,
            Margin = new Padding(0, 2, 0, 2)
        };
        button.Click += (_, _) => ShowView(view);
        _navigation[view] = button;
        parent.Controls.Add(button);
    }

    /// <summary>
    /// Records the view in _currentView, which ExportAsync reads to pick the CSV kind; Overview and
    /// any unlisted value share the default title and view.
    /// </summary>
    private void ShowView(AppView view)
    {
        _currentView = view;
        var (title, subtitle) = view switch
        {
            AppView.Scanning => ("Analyse läuft", "Der aktuelle Pfad und die wichtigsten Kennzahlen werden laufend aktualisiert."),
            AppView.Analysis => ("Ordneranalyse", "Speicherfresser in der Hierarchie und Treemap schnell erkennen."),
            AppView.FileTypes => ("Dateitypen", "Belegten Speicher nach Erweiterung und Kategorie vergleichen."),
            AppView.LargestFiles => ("Größte Dateien", "Die größten einzelnen Dateien des analysierten Ziels prüfen."),
            _ => ("Analyseziel wählen", "Laufwerk, Ordner oder UNC-Pfad festlegen und Speicherverteilung verstehen.")
        };
        _commandHeader.SetPageContext(title, subtitle);
        _overviewView.Visible = view == AppView.Overview;
        _analysisView.Visible = view == AppView.Analysis;
        _fileTypesView.Visible = view == AppView.FileTypes;
        _largestFilesView.Visible = view == AppView.LargestFiles;
        _scanActivityView.Visible = view == AppView.Scanning;
        foreach ((AppView navigationView, NavigationButton button) in _navigation)
        {
            button.Active = navigationView == view;
        }

        // Visibility alone leaves the z-order among the stacked views unchanged, so the chosen
        // view is also brought to the front.
        Control activeView = view switch
        {
            AppView.Analysis => _analysisView,
            AppView.FileTypes => _fileTypesView,
            AppView.LargestFiles => _largestFilesView,
            AppView.Scanning => _scanActivityView,
            _ => _overviewView
        };
        activeView.BringToFront();
    }

    /// <summary>
    /// Ctrl+L jumps to the path box and selects its text, but only while no scan runs, because
    /// SetScanState disables the box during scans; returning true marks the key as handled.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.L) && !_isScanning)
        {
            _targetBox.Focus();
            _targetBox.SelectAll();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// The tooltip and the brand image are not released through the Controls collection, so they
    /// are disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
            _brandIconImage.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs once after the window is shown: loads settings, restores the window, loads drives, then
    /// scans a startup path directly, or for the last path either loads a usable cache entry or
    /// starts a new scan.
    /// </summary>
    private async Task InitializeAsync()
    {
        _logger.Info("ApplicationStarted", _privilegeService.IsAdministrator ? "Administratormodus" : "Standardmodus");
        _settings = await _settingsStore.LoadAsync();
        RestoreWindowSettings();
        _overviewView.SetRecentPath(_settings.LastScanPath);
        _statusLabel.Text = "Laufwerke werden geladen …";
        _statusDetails.Text = "Langsame oder nicht bereite Datenträger blockieren die Oberfläche nicht.";
        // Loading drives is cancellable by the lifetime token, so closing the window during a slow
        // drive query ends this method at the next check.
        await _overviewView.ReloadDrivesAsync(_lifetimeCancellation.Token);
        if (_lifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        _statusLabel.Text = "Bereit";
        _statusDetails.Text = "Wählen Sie ein Laufwerk oder einen Ordner aus.";

        // A startup path wins over the saved last path; when both are blank nothing more happens.
        string? initialPath = string.IsNullOrWhiteSpace(_startupPath)
            ? _settings.LastScanPath
            : _startupPath;
        if (string.IsNullOrWhiteSpace(initialPath))
        {
            return;
        }

        _targetBox.Text = initialPath;
        if (!string.IsNullOrWhiteSpace(_startupPath))
        {
            await StartScanAsync(_startupPath);
            return;
        }

        _statusLabel.Text = "Letzte Analyse wird geprüft …";
        _statusDetails.Text = "Ergebnisse bis zu zehn Minuten werden lokal aus dem Cache geladen.";
        ScanCacheEntry? entry;
        try
        {
            // Only a cancellation caused by closing is swallowed here; any other exception from
            // the cache store escapes this method.
            entry = await _scanCacheStore.LoadAsync(_lifetimeCancellation.Token);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        // ScanCachePolicy decides whether the entry matches this path and is fresh enough at the
        // current time; accepting the entry is relied on to mean it is not null.
        if (ScanCachePolicy.CanUse(entry, initialPath, DateTimeOffset.Now))
        {
            ApplyScanResult(entry!.Result, fromCache: true);
        }
        else
        {
            _statusLabel.Text = "Letzte Analyse ist älter als zehn Minuten";
            _statusDetails.Text = "FileAgent startet automatisch eine aktuelle Analyse.";
            await StartScanAsync(initialPath);
        }
    }

    /// <summary>
    /// Shows the terms dialog modally; the using statement disposes it after it closes.
    /// </summary>
    private void ShowTerms()
    {
        using TermsDialog dialog = new(false)
        {
            Icon = Icon
        };
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Starts a full scan of one path. It clears the previous result, streams progress into the
    /// footer, activity view and analysis view, and applies the final result. The finally block
    /// resets the shared scan state and then either completes a pending close or runs a queued
    /// folder refresh.
    /// </summary>
    private async Task StartScanAsync(string? path)
    {
        // A scan or folder refresh is already running; the request is dropped, not queued.
        if (_isScanning)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            MessageBox.Show(
                this,
                "Wählen Sie zuerst ein Laufwerk, einen Ordner oder einen UNC-Pfad aus.",
                "Scan-Ziel fehlt",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        string fullPath;
        try
        {
            // Trimming and GetFullPath normalise the input, so for example "  C:\Data\..\Temp "
            // becomes "C:\Temp"; a relative path is resolved against the current directory.
            fullPath = Path.GetFullPath(path.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            MessageBox.Show(this, "Der angegebene Pfad ist ungültig.", "Ungültiger Pfad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // All guard state is set before the first await, so clicks that arrive during the scan see
        // _isScanning and return.
        _isScanning = true;
        _isPaused = false;
        _scanPauseController = new ScanPauseController();
        ScanRequest scanRequest = new(fullPath, PauseController: _scanPauseController);
        // The log records only whether the target is a UNC path starting with two backslashes, not
        // the path itself.
        _logger.Info("ScanStarted", fullPath.StartsWith(@"\\", StringComparison.Ordinal) ? "Netzwerkziel" : "Lokales Ziel");
        _scanCancellation = new CancellationTokenSource();
        _targetBox.Text = fullPath;
        _settings.LastScanPath = fullPath;
        _overviewView.SetRecentPath(fullPath);
        // Clearing the result disables export, folder refresh and recycle for the whole scan and
        // empties the file-type and largest-file views.
        _result = null;
        _analysisView.BeginLiveScan(fullPath);
        _fileTypesView.SetResult(null);
        _largestFilesView.SetResult(null);
        _exportButton.Enabled = false;
        SetScanState(true);
        _statusLabel.Text = "Analyse läuft …";
        _statusDetails.Text = fullPath;
        _scanActivityView.BeginScan(fullPath, scanRequest.WorkerCount);
        ShowView(AppView.Scanning);
        // Captured by the progress callback so that it switches to the analysis view only once,
        // the first time the view reports a live hierarchy; later updates leave the user's current
        // view alone.
        bool liveHierarchyShown = false;

        // The Progress instance is created on the UI thread, so its callback runs there and may
        // touch controls; after a confirmed close or disposal it does nothing.
        Progress<ScanProgress> progress = new(scanProgress =>
        {
            if (_closeAfterScan || IsDisposed)
            {
                return;
            }
            // While paused, the footer labels keep the pause message, but the activity and
            // analysis views still receive progress.
            if (!_isPaused)
            {
                _statusLabel.Text = scanProgress.CurrentPath;
                _statusDetails.Text = $"{scanProgress.FilesScanned:N0} Dateien · {scanProgress.DirectoriesScanned:N0} Ordner · " +
                                      $"{SizeFormatter.Format(scanProgress.AllocatedBytesScanned)} · {scanProgress.IssueCount:N0} Hinweise · " +
                                      $"{scanProgress.Elapsed:mm\\:ss}{FormatEstimate(scanProgress)}";
            }
            _scanActivityView.UpdateProgress(scanProgress);
            if (_analysisView.UpdateLiveScan(scanProgress) && !liveHierarchyShown)
            {
                liveHierarchyShown = true;
                ShowView(AppView.Analysis);
            }
        });

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which ApplyScanResult and the finally
            // block need.
            ScanResult result = await _scanService.ScanAsync(scanRequest, progress, _scanCancellation.Token).ConfigureAwait(true);
            if (_closeAfterScan || IsDisposed)
            {
                return;
            }

            ApplyScanResult(result);
            // Cancelled partial results are not cached. When a folder refresh is queued, the write
            // is skipped here and RefreshFolderAsync caches the merged result instead.
            if (!result.IsCancelled && _pendingFolderRefreshPath is null)
            {
                _cacheSaveTask = PersistScanCacheAsync(result);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (_closeAfterScan || IsDisposed)
            {
                return;
            }

            _statusLabel.Text = "Analyse fehlgeschlagen";
            _statusDetails.Text = exception.Message;
            _logger.Error("ScanFailed", exception);
            MessageBox.Show(this, exception.Message, "Scan nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _analysisView.EndLiveScan();
            ShowView(AppView.Overview);
        }
        catch (OperationCanceledException) when (_scanCancellation?.IsCancellationRequested == true)
        {
            if (!_closeAfterScan && !IsDisposed)
            {
                _statusLabel.Text = "Analyse abgebrochen";
                _statusDetails.Text = "Die Analyse wurde sicher beendet.";
                ShowView(_analysisView.EndLiveScan() ? AppView.Analysis : AppView.Overview);
            }
        }
        finally
        {
            // The shared state is reset even after an error or cancellation; SetScanState must
            // come after _isScanning is cleared so the buttons match the idle state.
            if (!IsDisposed)
            {
                _scanActivityView.EndScan();
            }
            _scanCancellation?.Dispose();
            _scanCancellation = null;
            _scanPauseController?.Resume();
            _scanPauseController = null;
            _isPaused = false;
            _isScanning = false;
            if (!IsDisposed)
            {
                SetScanState(false);
            }
            // _closeAfterScan is cleared before closing so that
            // CloseAfterCancellationTimeoutAsync, which checks it, does not start a second close.
            if (_closeAfterScan && !IsDisposed)
            {
                _closeAfterScan = false;
                _ = CompleteCloseAsync();
            }
            else if (!IsDisposed && _pendingFolderRefreshPath is { } pendingFolderPath)
            {
                _pendingFolderRefreshPath = null;
                // A folder refresh queued during the scan runs now, against the result just
                // applied.
                await RefreshFolderAsync(pendingFolderPath).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Entry point for folder rescans from the analysis view: during a scan it queues the path,
    /// replacing any earlier request, and marks it as pending in the view; otherwise it starts the
    /// refresh without awaiting it.
    /// </summary>
    private void RequestFolderRefresh(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (_isScanning)
        {
            _pendingFolderRefreshPath = path;
            _analysisView.SetFolderRefreshState(false, path);
            _statusLabel.Text = "Ordneraktualisierung vorgemerkt";
            _statusDetails.Text = path + " wird direkt nach der laufenden Analyse aktualisiert.";
            return;
        }

        _ = RefreshFolderAsync(path);
    }

    /// <summary>
    /// Rescans one folder and merges the new subtree into the current result instead of replacing
    /// it. Unlike StartScanAsync, it keeps _result and the views populated while it runs.
    /// </summary>
    private async Task RefreshFolderAsync(string path)
    {
        // Also reached from a finally block or directly; if another run has started in between,
        // the path is queued again.
        if (_isScanning)
        {
            _pendingFolderRefreshPath = path;
            _analysisView.SetFolderRefreshState(false, path);
            return;
        }

        // The merge uses the result as it was when the refresh started; without any result there
        // is nothing to merge into.
        ScanResult? currentResult = _result;
        if (currentResult is null)
        {
            _statusLabel.Text = "Ordner kann noch nicht aktualisiert werden";
            _statusDetails.Text = "Warten Sie, bis das erste Analyseergebnis verfügbar ist.";
            return;
        }

        _isScanning = true;
        _isPaused = false;
        _scanPauseController = new ScanPauseController();
        _scanCancellation = new CancellationTokenSource();
        ScanRequest scanRequest = new(path, PauseController: _scanPauseController);
        _analysisView.SetFolderRefreshState(true);
        SetScanState(true);
        _statusLabel.Text = "Ausgewählter Ordner wird aktualisiert …";
        _statusDetails.Text = path;
        _scanActivityView.BeginScan(path, scanRequest.WorkerCount);
        _logger.Info("FolderRefreshStarted", path);

        Progress<ScanProgress> progress = new(scanProgress =>
        {
            // Unlike the full-scan callback, this one skips every update while paused, including
            // the activity view.
            if (_closeAfterScan || IsDisposed || _isPaused)
            {
                return;
            }
            _statusLabel.Text = "Ordner wird aktualisiert · " + scanProgress.CurrentPath;
            _statusDetails.Text = $"{scanProgress.FilesScanned:N0} Dateien · " +
                                  $"{scanProgress.DirectoriesScanned:N0} Ordner · " +
                                  $"{SizeFormatter.Format(scanProgress.AllocatedBytesScanned)} · " +
                                  $"{scanProgress.Elapsed:mm\\:ss}{FormatEstimate(scanProgress)}";
            _scanActivityView.UpdateProgress(scanProgress);
        });

        try
        {
            ScanResult result = await _scanService
                .ScanAsync(scanRequest, progress, _scanCancellation.Token)
                .ConfigureAwait(true);
            if (_closeAfterScan || IsDisposed)
            {
                return;
            }
            // A cancelled refresh is discarded as a whole, so a partial subtree never replaces
            // complete data.
            if (result.IsCancelled)
            {
                _statusLabel.Text = "Ordneraktualisierung abgebrochen";
                _statusDetails.Text = "Das bisherige Analyseergebnis bleibt unverändert.";
                return;
            }

            // ReplaceSubtree combines the earlier result with the refreshed folder; the merged
            // result is what gets applied and cached.
            ScanResult updatedResult = ScanResultSubtreeUpdater.ReplaceSubtree(currentResult, result);
            ApplyScanResult(updatedResult);
            _statusLabel.Text = "Ordner erfolgreich aktualisiert";
            _statusDetails.Text = $"{path} · Stand {updatedResult.CompletedAt.LocalDateTime:dd.MM.yyyy HH:mm:ss}";
            _logger.Info(
                "FolderRefreshCompleted",
                $"Ordner={path}; Dateien={result.Root.FileCount}");
            _cacheSaveTask = PersistScanCacheAsync(updatedResult);
        }
        catch (OperationCanceledException) when (_scanCancellation?.IsCancellationRequested == true)
        {
            if (!_closeAfterScan && !IsDisposed)
            {
                _statusLabel.Text = "Ordneraktualisierung abgebrochen";
                _statusDetails.Text = "Das bisherige Analyseergebnis bleibt unverändert.";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            if (!_closeAfterScan && !IsDisposed)
            {
                _statusLabel.Text = "Ordner konnte nicht aktualisiert werden";
                _statusDetails.Text = exception.Message;
                _logger.Error("FolderRefreshFailed", exception);
                MessageBox.Show(
                    this,
                    exception.Message,
                    "Ordneraktualisierung fehlgeschlagen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            if (!IsDisposed)
            {
                _scanActivityView.EndScan();
            }
            _scanCancellation?.Dispose();
            _scanCancellation = null;
            _scanPauseController?.Resume();
            _scanPauseController = null;
            _isPaused = false;
            _isScanning = false;
            if (!IsDisposed)
            {
                SetScanState(false);
                // Clears the refreshing indicator, or shows the next queued path as pending when
                // another request arrived during this run.
                _analysisView.SetFolderRefreshState(false, _pendingFolderRefreshPath);
            }
            if (_closeAfterScan && !IsDisposed)
            {
                _closeAfterScan = false;
                _ = CompleteCloseAsync();
            }
            else if (!IsDisposed && _pendingFolderRefreshPath is { } pendingFolderPath)
            {
                _pendingFolderRefreshPath = null;
                await RefreshFolderAsync(pendingFolderPath).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// The only place a result reaches the views. It also syncs the path box, the saved last path
    /// and the recent path, enables refresh and export, and switches to the analysis view. Status
    /// text and log entry differ for cached and fresh results.
    /// </summary>
    private void ApplyScanResult(ScanResult result, bool fromCache = false)
    {
        _result = result;
        _targetBox.Text = result.RootPath;
        _settings.LastScanPath = result.RootPath;
        _overviewView.SetRecentPath(result.RootPath);
        _analysisView.SetResult(result);
        _fileTypesView.SetResult(result);
        _largestFilesView.SetResult(result);
        _refreshButton.Enabled = true;
        _exportButton.Enabled = true;
        ShowView(AppView.Analysis);
        if (fromCache)
        {
            _statusLabel.Text = "Letzte Analyse aus lokalem Cache geladen";
            _statusDetails.Text = $"Stand {result.CompletedAt.LocalDateTime:dd.MM.yyyy HH:mm:ss} · {SizeFormatter.Format(result.Root.AllocatedSize, result.Root.IsApproximate)} · {result.Root.FileCount:N0} Dateien · {result.Root.DirectoryCount:N0} Ordner";
            // The age is clamped at zero in case CompletedAt lies in the future; for example a
            // result finished 90.4 s ago logs "90".
            _logger.Info("ScanCacheLoaded", $"AlterSekunden={Math.Max(0, (DateTimeOffset.Now - result.CompletedAt).TotalSeconds):0}");
        }
        else
        {
            // A cancelled full scan still applies its partial result, and the status says so.
            _statusLabel.Text = result.IsCancelled ? "Analyse abgebrochen – Teilergebnis" : "Analyse abgeschlossen";
            string approximate = result.Root.IsApproximate ? " · enthält Näherungswerte" : string.Empty;
            _statusDetails.Text =
                $"{SizeFormatter.Format(result.Root.AllocatedSize, result.Root.IsApproximate)} · {result.Root.FileCount:N0} Dateien · {result.Root.DirectoryCount:N0} Ordner · {result.TotalIssueCount:N0} Hinweise · {result.Duration:mm\\:ss}{approximate}";
            _logger.Info(
                "ScanCompleted",
                $"Dateien={result.Root.FileCount}; Ordner={result.Root.DirectoryCount}; Hinweise={result.TotalIssueCount}; Abgebrochen={result.IsCancelled}; DauerMs={result.Duration.TotalMilliseconds:0}");
        }
    }

    /// <summary>
    /// Runs detached, and its task is kept in _cacheSaveTask; every exception is logged rather than
    /// thrown, so waiting on it during close never faults.
    /// </summary>
    private async Task PersistScanCacheAsync(ScanResult result)
    {
        try
        {
            await _scanCacheStore.SaveAsync(result).ConfigureAwait(false);
            _logger.Info("ScanCacheSaved", $"Ordner={result.Root.DirectoryCount}; Dateien={result.Root.FileCount}");
        }
        catch (Exception exception)
        {
            _logger.Error("ScanCacheSaveFailed", exception);
        }
    }

    /// <summary>
    /// Switches every scan-related control between the running and idle states. Refresh also needs
    /// a result, the admin button stays off once elevated, and the pause caption is reset each
    /// time.
    /// </summary>
    private void SetScanState(bool scanning)
    {
        _commandHeader.SetScanning(scanning);
        _scanButton.Enabled = !scanning;
        _commandHeader.BrowseButton.Enabled = !scanning;
        _refreshButton.Enabled = !scanning && _result is not null;
        _targetBox.Enabled = !scanning;
        _progressBar.Visible = scanning;
        _progressBar.IsRunning = scanning;
        _pauseButton.Visible = scanning;
        _pauseButton.Enabled = scanning;
        _pauseButton.Text = "Pausieren";
        _cancelButton.Visible = scanning;
        _cancelButton.Enabled = scanning;
        _adminButton.Enabled = !scanning && !_privilegeService.IsAdministrator;
        if (_navigation.TryGetValue(AppView.Scanning, out NavigationButton? scanningView))
        {
            scanningView.Visible = scanning;
        }
    }

    private void RequestScanCancellation()
    {
        // Repeated cancel requests, or one made with no scan running, are ignored.
        if (!_isScanning || _scanCancellation is null || _scanCancellation.IsCancellationRequested)
        {
            return;
        }

        _scanCancellation.Cancel();
        // Paused workers are resumed so that they can observe the cancellation and finish.
        _scanPauseController?.Resume();
        _isPaused = false;
        _commandHeader.SetPaused(false);
        _scanActivityView.ShowCancelling();
        // Both buttons are disabled because the scan is already ending; SetScanState re-enables
        // them for the next run.
        _pauseButton.Enabled = false;
        _cancelButton.Enabled = false;
        _statusLabel.Text = _closeAfterScan
            ? "Analyse wird beendet – FileAgent schließt …"
            : "Analyse wird beendet …";
        _statusDetails.Text = _closeAfterScan
            ? "FileAgent wartet kurz auf die Hintergrundarbeit und schließt anschließend automatisch."
            : "Laufende Dateisystemzugriffe werden sicher abgeschlossen.";
        // Shows the live-scan view so the user sees the cancelling state, even from another view.
        ShowView(AppView.Scanning);
    }

    /// <summary>
    /// Flips between paused and running. The guard returns when no scan runs, when there is no
    /// controller, or when the token source is null or already cancelled, because "!= false" is
    /// true for both null and true.
    /// </summary>
    private void ToggleScanPause()
    {
        if (!_isScanning || _scanPauseController is null || _scanCancellation?.IsCancellationRequested != false)
        {
            return;
        }

        if (_isPaused)
        {
            _scanPauseController.Resume();
            _isPaused = false;
            _pauseButton.Text = "Pausieren";
            _commandHeader.SetPaused(false);
            _scanActivityView.SetPaused(false);
            _statusLabel.Text = "Analyse läuft …";
            _statusDetails.Text = _targetBox.Text;
            return;
        }

        _scanPauseController.Pause();
        _isPaused = true;
        _pauseButton.Text = "Fortsetzen";
        _commandHeader.SetPaused(true);
        _scanActivityView.SetPaused(true);
        _statusLabel.Text = "Analyse pausiert";
        _statusDetails.Text = "Die Hintergrundarbeiter warten. Mit „Fortsetzen“ läuft die Analyse weiter.";
    }

    /// <summary>
    /// Builds the suffix for the progress line. Both estimates must be present. For example 1 h 5
    /// min gives "1:05 Std.", 2 min 10 s rounds up to "3 Min.", and 45 s gives "unter 1 Min.".
    /// </summary>
    private static string FormatEstimate(ScanProgress progress)
    {
        if (progress.EstimatedCompletion is not { } completion || progress.EstimatedRemaining is not { } remaining)
        {
            return " · Restzeit wird ermittelt";
        }

        string remainingText = remaining.TotalHours >= 1
            ? $"{(int)remaining.TotalHours}:{remaining.Minutes:00} Std."
            : remaining.TotalMinutes >= 1
                ? $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} Min."
                : "unter 1 Min.";
        return $" · ca. fertig {completion.LocalDateTime:HH:mm} · noch {remainingText}";
    }

    /// <summary>
    /// The second button, No, is the default, so pressing Enter does not end the scan.
    /// </summary>
    private DialogResult ShowCloseDuringScanConfirmation()
    {
        return MessageBox.Show(
            this,
            "Eine Analyse läuft noch.\n\n" +
            "Soll die Analyse beendet und FileAgent geschlossen werden?\n\n" +
            "Die aktuelle Analyse wird abgebrochen.",
            "Analyse beenden?",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
    }

    /// <summary>
    /// Gives a cancelled scan two seconds to finish. If it ends earlier, its finally block has
    /// already cleared _closeAfterScan and closed the form, so this returns without action.
    /// </summary>
    private async Task CloseAfterCancellationTimeoutAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
        if (!_closeAfterScan || !_isScanning || IsDisposed)
        {
            return;
        }

        _logger.Info("CloseDuringScanTimeout", "Die Anwendung wird nach Ablauf der Abbruchfrist geschlossen.");
        _closeAfterScan = false;
        await CompleteCloseAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Preselects the current path only if it names an existing folder; choosing a folder starts a
    /// scan without awaiting it.
    /// </summary>
    private void BrowseForFolder()
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "Ordner für die Speicheranalyse auswählen",
            ShowNewFolderButton = false,
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(_targetBox.Text) ? _targetBox.Text : string.Empty
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _targetBox.Text = dialog.SelectedPath;
            _ = StartScanAsync(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// Exports the current result as CSV. The kind follows the visible view, and Overview, Analysis
    /// and the live-scan view all export the folder overview. The suggested file name combines the
    /// kind with the current date in yyyy-MM-dd form.
    /// </summary>
    private async Task ExportAsync()
    {
        if (_result is null)
        {
            return;
        }

        CsvExportKind kind = _currentView switch
        {
            AppView.FileTypes => CsvExportKind.FileTypes,
            AppView.LargestFiles => CsvExportKind.LargestFiles,
            _ => CsvExportKind.FolderOverview
        };
        string name = kind switch
        {
            CsvExportKind.FileTypes => "Dateitypen",
            CsvExportKind.LargestFiles => "Groesste-Dateien",
            _ => "Ordner"
        };
        using SaveFileDialog dialog = new()
        {
            Title = "Analyse als CSV exportieren",
            Filter = "CSV-Datei (*.csv)|*.csv",
            DefaultExt = "csv",
            AddExtension = true,
            FileName = $"FileAgent-{name}-{DateTime.Now:yyyy-MM-dd}.csv"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Only I/O and access errors are shown to the user; success is reported in the footer.
            await _csvExportService.ExportAsync(_result, kind, dialog.FileName).ConfigureAwait(true);
            _statusLabel.Text = "CSV-Export abgeschlossen";
            _statusDetails.Text = dialog.FileName;
            _logger.Info("CsvExportCompleted", kind.ToString());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error("CsvExportFailed", exception);
            MessageBox.Show(this, exception.Message, "Export fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Passes the current result root, or else the typed path, to the restart; the form closes only
    /// when the service reports success, and that Close also goes through MainFormOnFormClosing.
    /// </summary>
    private void RestartAsAdministrator()
    {
        string? path = _result?.RootPath ?? _targetBox.Text;
        if (_privilegeService.RestartAsAdministrator(path))
        {
            Close();
        }
    }

    /// <summary>
    /// A file is opened in Explorer with "/select," so that it is highlighted; any other path is
    /// handed to the shell to open.
    /// </summary>
    private void OpenInExplorer(string path)
    {
        try
        {
            ProcessStartInfo startInfo = File.Exists(path)
                ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }
                : new ProcessStartInfo(path) { UseShellExecute = true };
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this, exception.Message, "Explorer konnte nicht geöffnet werden", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Clipboard access can fail when another process holds the clipboard or the thread is not STA;
    /// the failure is shown rather than thrown.
    /// </summary>
    private void CopyPath(string path)
    {
        try
        {
            Clipboard.SetText(path);
            _statusLabel.Text = "Pfad kopiert";
            _statusDetails.Text = path;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException or System.Threading.ThreadStateException)
        {
            MessageBox.Show(this, exception.Message, "Zwischenablage nicht verfügbar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Moves one file or folder to the recycle bin and then rescans the whole root. It is refused
    /// during scans and without a result, and DeletionPolicy may reject the path relative to the
    /// root with a message.
    /// </summary>
    private async Task RecycleAsync(string path)
    {
        if (_result is null || _isScanning)
        {
            return;
        }

        string? validationError = DeletionPolicy.Validate(path, _result.RootPath);
        if (validationError is not null)
        {
            MessageBox.Show(this, validationError, "Löschen nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string objectKind = Directory.Exists(path) ? "Ordner" : "Datei";
        // No is the default button, so the user must choose Yes explicitly.
        DialogResult result = MessageBox.Show(
            this,
            $"Soll dieser {objectKind} in den Windows-Papierkorb verschoben werden?\n\n{path}\n\nDer Eintrag kann aus dem Papierkorb wiederhergestellt werden.",
            "In den Papierkorb verschieben",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes)
        {
            return;
        }

        // The move is not cancellable, and ConfigureAwait(true) returns to the UI thread for the
        // message boxes and the rescan.
        RecycleResult recycleResult = await _recycleBinService.MoveToRecycleBinAsync(
            [path],
            _result.RootPath,
            CancellationToken.None).ConfigureAwait(true);

        if (!recycleResult.Succeeded)
        {
            _logger.Info("RecycleFailed", recycleResult.ErrorMessage ?? "Unbekannter Fehler");
            MessageBox.Show(this, recycleResult.ErrorMessage, "Löschen fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _statusLabel.Text = "In den Papierkorb verschoben";
        _logger.Info("RecycleCompleted", $"Anzahl={recycleResult.DeletedCount}");
        _statusDetails.Text = path;
        // The whole root is rescanned, so every view and the cache drop the removed entry.
        await StartScanAsync(_result.RootPath);
    }

    /// <summary>
    /// Applies saved bounds only when they are plausible. The size must be at least MinimumSize, so
    /// a saved 1000×800 is ignored because 1000 &lt; 1100. The position must be non-negative and
    /// overlap some screen's working area. Maximised is applied last, so the restored size stays
    /// the normal size.
    /// </summary>
    private void RestoreWindowSettings()
    {
        if (_settings.WindowWidth >= MinimumSize.Width && _settings.WindowHeight >= MinimumSize.Height)
        {
            Size = new Size(_settings.WindowWidth, _settings.WindowHeight);
        }

        if (_settings.WindowX >= 0 && _settings.WindowY >= 0)
        {
            Rectangle proposed = new(_settings.WindowX, _settings.WindowY, Width, Height);
            if (Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(proposed)))
            {
                StartPosition = FormStartPosition.Manual;
                Location = proposed.Location;
            }
        }

        if (_settings.IsMaximized)
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    /// <summary>
    /// Decides how a close proceeds. Once _allowClose is set the close passes. A user close during
    /// a scan asks for confirmation and turns into cancel-then-close. Any other user close is
    /// deferred to CompleteCloseAsync. Other reasons cancel work and save settings without waiting.
    /// </summary>
    private void MainFormOnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        if (!_allowClose && _isScanning && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            // Close was already confirmed; further close attempts are swallowed while the
            // cancellation runs.
            if (_closeAfterScan)
            {
                return;
            }

            if (ConfirmCloseDuringScan() != DialogResult.Yes)
            {
                _logger.Info("CloseDuringScanDeclined", "Die laufende Analyse wird fortgesetzt.");
                return;
            }

            _logger.Info("CloseDuringScanConfirmed", "Die laufende Analyse wird abgebrochen.");
            _closeAfterScan = true;
            RequestScanCancellation();
            // Starts the two-second fallback in case the scan does not end promptly after
            // cancellation.
            _ = CloseAfterCancellationTimeoutAsync();
            return;
        }

        // No scan is running; the close is postponed so that pending settings and cache writes get
        // a short chance to finish.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _ = CompleteCloseAsync();
            return;
        }

        // Non-user closes, such as a system shutdown, are not postponed; the settings save is
        // started but not awaited.
        _lifetimeCancellation.Cancel();
        _scanCancellation?.Cancel();
        AppSettings snapshot = CaptureWindowSettings();
        _ = SaveSettingsSafelyAsync(snapshot);
    }

    /// <summary>
    /// Prepares and performs the final close once: it snapshots the window settings before
    /// cancelling, waits at most 750 ms for the settings save and the last cache write, then sets
    /// _allowClose and closes again.
    /// </summary>
    private async Task CompleteCloseAsync()
    {
        if (_closePreparationStarted || IsDisposed)
        {
            return;
        }

        _closePreparationStarted = true;
        AppSettings snapshot = CaptureWindowSettings();
        _lifetimeCancellation.Cancel();
        _scanCancellation?.Cancel();

        if (!IsDisposed)
        {
            _statusLabel.Text = "FileAgent wird geschlossen …";
            _statusDetails.Text = "Einstellungen werden gespeichert; die Oberfläche bleibt reaktionsfähig.";
        }

        Task pendingWrites = Task.WhenAll(
            SaveSettingsSafelyAsync(snapshot),
            _cacheSaveTask);
        // WhenAny returns the delay task on timeout; the close then proceeds without the writes,
        // which are only logged as late.
        if (await Task.WhenAny(pendingWrites, Task.Delay(TimeSpan.FromMilliseconds(750))).ConfigureAwait(true) != pendingWrites)
        {
            _logger.Info("CloseWriteTimeout", "Das Schließen wartet nicht länger auf Einstellungs- oder Cache-Dateien.");
        }

        if (IsDisposed)
        {
            return;
        }

        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Copies the window bounds into _settings and returns a separate copy for saving. When the
    /// window is maximised or minimised, RestoreBounds supplies the normal-state rectangle, so
    /// restoring later gives a sensible size.
    /// </summary>
    private AppSettings CaptureWindowSettings()
    {
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowX = bounds.X;
        _settings.WindowY = bounds.Y;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.IsMaximized = WindowState == FormWindowState.Maximized;
        return new AppSettings
        {
            LastScanPath = _settings.LastScanPath,
            AcceptedTermsVersion = _settings.AcceptedTermsVersion,
            AcceptedTermsAt = _settings.AcceptedTermsAt,
            WindowX = _settings.WindowX,
            WindowY = _settings.WindowY,
            WindowWidth = _settings.WindowWidth,
            WindowHeight = _settings.WindowHeight,
            IsMaximized = _settings.IsMaximized
        };
    }

    /// <summary>
    /// Runs the save on the thread pool so a slow store does not hold the UI thread; failures are
    /// logged and never thrown to the close path.
    /// </summary>
    private async Task SaveSettingsSafelyAsync(AppSettings snapshot)
    {
        try
        {
            await Task.Run(() => _settingsStore.SaveAsync(snapshot)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.Error("SettingsSaveFailed", exception);
        }
    }

    /// <summary>
    /// The explicit values do not follow the sidebar order; ShowView and ExportAsync fall back to
    /// Overview behaviour for any value they do not list.
    /// </summary>
    private enum AppView
    {
        Overview = 0,
        Analysis = 1,
        FileTypes = 2,
        LargestFiles = 3,
        Scanning = 4
    }
}
