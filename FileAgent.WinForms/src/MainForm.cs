/*
 * Main window that runs full scans and single-folder refreshes through the scan service and passes
 * each result to every view, the sidebar and the status bar. A scan and a refresh share
 * _isScanning, _scanCancellation and _scanPauseController, so only one of them runs at a time. A
 * refresh asked for meanwhile waits in _pendingFolderRefreshPath. Recycled entries are removed
 * from the current result without a rescan, and their undo tokens go on a stack; entries recycled
 * during a live scan are applied when that scan ends. Closing goes through CompleteCloseAsync,
 * which waits a short, bounded time for settings and cache writes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FileAgent.Core;

namespace FileAgent.WinForms;

internal sealed class MainForm : Form
{
    private readonly IScanService _scanService;
    private readonly ICsvExportService _csvExportService;
    private readonly IRecycleBinService _recycleBinService;
    private readonly IPrivilegeService _privilegeService;
    private readonly ISettingsStore _settingsStore;
    private readonly IScanCacheStore _scanCacheStore;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Empty when no startup path was passed. InitializeAsync scans a non-empty value at once and
    /// does not look at the cache for it.
    /// </summary>
    private readonly string _startupPath;

    private readonly OverviewView _overviewView;
    private readonly AnalysisView _analysisView;
    private readonly FileTypesView _fileTypesView;
    private readonly LargestFilesView _largestFilesView;
    private readonly ScanActivityView _scanActivityView;
    private readonly Panel _contentHost;
    private readonly ToastPanel _toast;
    private readonly TableLayoutPanel _rootLayout;
    private readonly TableLayoutPanel _workspace;
    private readonly SidebarPanel _sidebar;
    /// <summary>
    /// At most one palette exists at a time. It is set to null again when the palette closes, so
    /// the next open builds a fresh one.
    /// </summary>
    private CommandPalette? _commandPalette;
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
    private readonly ToolTip _toolTip;
    private readonly Image _brandIconImage;
    /// <summary>
    /// Filled by AddNavigationButton for the four page views; Scanning has no button. ShowView uses
    /// it to mark the active page, and SetScanState uses it for the live dot on Analysis.
    /// </summary>
    private readonly Dictionary<AppView, NavigationButton> _navigation = new();

    /// <summary>
    /// Exists only while a scan or folder refresh runs; both finally blocks dispose it and set it
    /// to null. RequestScanCancellation and ToggleScanPause treat null as "nothing to cancel or
    /// pause".
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    private ScanPauseController? _scanPauseController;
    /// <summary>
    /// The most recently started cache write. CompleteCloseAsync waits on it for a limited time. It
    /// starts completed, so a close without any save does not wait for it.
    /// </summary>
    private Task _cacheSaveTask = Task.CompletedTask;
    /// <summary>
    /// Set to null while a full scan runs and until its result is applied. RecycleAsync treats
    /// "scanning with no result" as a live scan and "scanning with a result" as a folder refresh.
    /// </summary>
    private ScanResult? _result;
    private AppSettings _settings = new();
    private AppView _currentView = AppView.Overview;
    private bool _isScanning;
    private bool _isPaused;
    /// <summary>
    /// Set once the user confirms closing during a scan. Progress reports are then ignored, and
    /// whichever comes first completes the close: the scan's finally block or
    /// CloseAfterCancellationTimeoutAsync.
    /// </summary>
    private bool _closeAfterScan;
    /// <summary>
    /// Set by CompleteCloseAsync right before its own Close call, so that call passes
    /// MainFormOnFormClosing without another confirmation.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Keeps CompleteCloseAsync from running its save-and-close sequence twice when several close
    /// paths trigger it.
    /// </summary>
    private bool _closePreparationStarted;
    /// <summary>
    /// Cancelled on close to stop drive loading, cache loading and sidebar drive queries. It is
    /// disposed only in FormClosed, after every user has been told to stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Newest deletion on top; Ctrl+Z and the toast's undo action restore the top entry. Cleared
    /// when a new full scan starts, because its entries refer to the old result.
    /// </summary>
    private readonly Stack<RecycleUndoOperation> _recycleUndoHistory = new();
    /// <summary>
    /// Deletions made while a full scan had no result yet. The scan's end either applies them to
    /// the new result or keeps only their undo tokens.
    /// </summary>
    private readonly List<PendingLiveRecycleOperation> _pendingLiveRecycleOperations = new();
    /// <summary>
    /// Blocks a second recycle or undo from starting while one is still awaiting the recycle-bin
    /// service.
    /// </summary>
    private bool _isRecycleOperation;
    /// <summary>
    /// Holds a single path, so a later request made during the same scan replaces an earlier one.
    /// </summary>
    private string? _pendingFolderRefreshPath;
    /// <summary>
    /// Raised with every sidebar target, so a drive query for an older target is discarded.
    /// </summary>
    private int _sidebarTargetVersion;

    /// <summary>
    /// Replaceable confirmation; the default asks with a message box. Only Yes lets
    /// MainFormOnFormClosing cancel the scan and close.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<DialogResult> ConfirmCloseDuringScan { get; set; }

    /// <summary>
    /// Replaceable confirmation; the default shows RecycleConfirmDialog. Any result other than Yes
    /// stops RecycleAsync before anything is moved.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<RecycleConfirmation, DialogResult> ConfirmRecycle { get; set; }

    /// <summary>
    /// AllocatedSize is the sum of the normalised selection's sizes, computed by RecycleAsync with
    /// negative sizes counted as zero and capped at long.MaxValue.
    /// </summary>
    internal sealed record RecycleConfirmation(
        IReadOnlyList<RecycleSelection> Selection,
        long AllocatedSize);

    /// <summary>
    /// PreviousResult is the result as it was before this deletion, so undo can rebuild it. It is
    /// null when no result existed to restore, as in PreservePendingLiveUndoWithoutResult.
    /// </summary>
    private sealed record RecycleUndoOperation(
        ScanResult? PreviousResult,
        RecycleUndoToken UndoToken);

    /// <summary>
    /// RemovedPaths are the paths the service reported as moved. A null UndoToken means this
    /// deletion cannot be undone.
    /// </summary>
    private sealed record PendingLiveRecycleOperation(
        IReadOnlyList<string> RemovedPaths,
        RecycleUndoToken? UndoToken);

    /// <summary>
    /// Scanning is never shown as a page of its own: ShowView maps it to Analysis.
    /// </summary>
    private enum AppView
    {
        Overview = 0,
        Analysis = 1,
        FileTypes = 2,
        LargestFiles = 3,
        Scanning = 4
    }

    /// <summary>
    /// Builds the whole layout without loading data. The root table has the sidebar column and the
    /// workspace; the workspace has four rows: command header, scan activity view (auto-sized),
    /// content host and status bar. Data loading starts only when Shown runs InitializeAsync.
    /// </summary>
    public MainForm(
        IScanService scanService,
        ICsvExportService csvExportService,
        IRecycleBinService recycleBinService,
        IPrivilegeService privilegeService,
        ISettingsStore settingsStore,
        IScanCacheStore scanCacheStore,
        IAppLogger logger,
        string? startupPath)
    {
        _scanService = scanService;
        _csvExportService = csvExportService;
        _recycleBinService = recycleBinService;
        _privilegeService = privilegeService;
        _settingsStore = settingsStore;
        _scanCacheStore = scanCacheStore;
        _logger = logger;
        _startupPath = startupPath ?? string.Empty;
        // Defaults are assigned here so that code holding the form can replace them after
        // construction.
        ConfirmCloseDuringScan = ShowCloseDuringScanConfirmation;
        ConfirmRecycle = ShowRecycleConfirmation;

        Text = "FileAgent – Speicheranalyse";
        // ExtractAssociatedIcon can return null; the system application icon is then used.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        _brandIconImage = AppIconAssets.LoadBrandIcon();
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1100, 700);
        Size = new Size(1440, 900);
        BackColor = Theme.Background;
        Font = Theme.Font(9.25f);
        AutoScaleMode = AutoScaleMode.Dpi;

        _toolTip = new ToolTip();
        _rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Background
        };
        // 248 is the expanded sidebar width; SetSidebarCollapsed switches this column between 248
        // and 76.
        _rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 248F));
        _rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Controls.Add(_rootLayout);

        _sidebar = CreateSidebar();
        _rootLayout.Controls.Add(_sidebar, 0, 0);

        _workspace = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = Padding.Empty,
            BackColor = Theme.Background
        };
        // Row 0's height is changed by ShowView: full height with the target bar on Overview,
        // title-bar height on the other pages.
        _workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, CommandHeaderPanel.TotalHeight));
        // The scan activity view sits in this auto-sized row, so the row takes no space while that
        // view is hidden outside a scan.
        _workspace.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        _rootLayout.Controls.Add(_workspace, 1, 0);

        _commandHeader = new CommandHeaderPanel(_privilegeService.IsAdministrator);
        _commandHeader.SidebarToggleButton.Click += (_, _) => SetSidebarCollapsed(!_settings.SidebarCollapsed);
        _commandHeader.CommandButton.Click += (_, _) => OpenCommandPalette();
        _toolTip.SetToolTip(_commandHeader.SidebarToggleButton, "Seitenleiste ein- oder ausklappen");
        _toolTip.SetToolTip(_commandHeader.CommandButton, "Seiten, Laufwerke und Befehle suchen · Strg+K");

        _targetBox = _commandHeader.TargetBox;
        var browseButton = _commandHeader.BrowseButton;
        _scanButton = _commandHeader.ScanButton;
        _refreshButton = _commandHeader.RefreshButton;
        _exportButton = _commandHeader.ExportButton;
        _adminButton = _commandHeader.AdminButton;
        // Enter in the target box starts a scan of the typed text. SuppressKeyPress stops the key
        // from being passed on to the text box.
        _targetBox.KeyDown += async (_, eventArgs) =>
        {
            if (eventArgs.KeyCode != Keys.Enter)
            {
                return;
            }

            eventArgs.SuppressKeyPress = true;
            await StartScanAsync(_targetBox.Text).ConfigureAwait(true);
        };
        browseButton.Click += (_, _) => BrowseForFolder();
        _scanButton.Click += async (_, _) => await StartScanAsync(_targetBox.Text).ConfigureAwait(true);
        // Rescans the current result's root. With no result, StartScanAsync receives null and
        // shows its missing-target message.
        _refreshButton.Click += async (_, _) => await StartScanAsync(_result?.RootPath).ConfigureAwait(true);
        _exportButton.Click += async (_, _) => await ExportAsync().ConfigureAwait(true);
        _adminButton.Click += (_, _) => RestartAsAdministrator();
        _toolTip.SetToolTip(_targetBox, "Scan-Ziel eingeben · Strg+L");
        _toolTip.SetToolTip(browseButton, "Ordner auswählen");
        _toolTip.SetToolTip(_scanButton, "Analyse starten · Enter im Pfadfeld");
        _toolTip.SetToolTip(_refreshButton, "Aktuelles Ziel erneut analysieren");
        _toolTip.SetToolTip(_exportButton, "Aktuelle Ansicht als CSV exportieren");
        _toolTip.SetToolTip(_adminButton, "FileAgent mit erhöhten Rechten neu starten");
        _workspace.Controls.Add(_commandHeader, 0, 0);

        _contentHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        _overviewView = new OverviewView();
        _analysisView = new AnalysisView();
        _fileTypesView = new FileTypesView();
        _largestFilesView = new LargestFilesView();
        _scanActivityView = new ScanActivityView
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(24, 16, 24, 0),
            Visible = false
        };
        _workspace.Controls.Add(_scanActivityView, 0, 1);
        _overviewView.ScanRequested += HandleOverviewScanRequest;
        // Goes to Analysis when there is a result or a scan is running; otherwise it stays on
        // Overview.
        _overviewView.OpenResultRequested += () => ShowView(_result is null && !_isScanning ? AppView.Overview : AppView.Analysis);
        _overviewView.CategoryRequested += ShowCategoryInFileTypes;
        // Only kept in _settings here; it reaches disk when the settings are saved at close.
        _analysisView.DetailsPanelCollapsedChanged += collapsed => _settings.AnalysisDetailsCollapsed = collapsed;
        _fileTypesView.LargestFilesRequested += extension =>
        {
            _largestFilesView.SetExtensionFilter(extension);
            ShowView(AppView.LargestFiles);
        };
        // If the analysis tree cannot reveal the path, the page does not change.
        _largestFilesView.FolderRequested += path =>
        {
            if (_analysisView.RevealPath(path))
            {
                ShowView(AppView.Analysis);
            }
        };
        _analysisView.OpenRequested = OpenInExplorer;
        _analysisView.CopyRequested = CopyPath;
        _analysisView.RecycleRequested = selection => RecycleAsync(selection);
        _analysisView.RescanRequested = RequestFolderRefresh;
        _largestFilesView.OpenRequested = OpenInExplorer;
        _largestFilesView.CopyRequested = CopyPath;
        _largestFilesView.RecycleRequested = selection => RecycleAsync(selection);
        _scanActivityView.CancelRequested += RequestScanCancellation;
        _scanActivityView.PauseRequested += ToggleScanPause;
        _contentHost.Controls.Add(_overviewView);
        _contentHost.Controls.Add(_analysisView);
        _contentHost.Controls.Add(_fileTypesView);
        _contentHost.Controls.Add(_largestFilesView);
        // The toast lives in the content host next to the views. ShowView brings it to the front
        // after each page switch so it stays above the visible view.
        _toast = new ToastPanel();
        _contentHost.Controls.Add(_toast);
        _workspace.Controls.Add(_contentHost, 0, 2);

        var statusPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            AccessibleName = "Status und Scan-Steuerung"
        };
        var border = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
        var statusLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 6,
            RowCount = 1,
            BackColor = Color.White,
            Margin = Padding.Empty,
            Padding = new Padding(24, 0, 18, 0)
        };
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12F));
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 144F));
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124F));
        statusLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var statusText = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Margin = Padding.Empty
        };
        _statusLabel = new Label
        {
            Text = "Bereit",
            AutoEllipsis = true,
            Font = Theme.Font(9f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(0, 8),
            Size = new Size(420, 18),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        _statusDetails = new Label
        {
            Text = "Wählen Sie ein Laufwerk oder einen Ordner aus.",
            AutoEllipsis = true,
            Font = Theme.Font(9f),
            ForeColor = Theme.MutedText,
            Location = new Point(0, 27),
            Size = new Size(620, 18),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        _progressBar = new ActivityLineControl
        {
            Visible = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 22, 8, 22),
            AccessibleName = "Fortschritt der laufenden Analyse"
        };
        _cancelButton = new ModernButton
        {
            Text = "Abbrechen",
            Visible = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 0, 6),
            MinimumSize = new Size(96, 38)
        };
        Theme.StyleDangerButton(_cancelButton, false, false);
        _cancelButton.Click += (_, _) => RequestScanCancellation();
        _pauseButton = new ModernButton
        {
            Text = "Pausieren",
            Visible = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 0, 6),
            MinimumSize = new Size(110, 38),
            Icon = UiIcon.Pause
        };
        Theme.StyleSecondaryButton(_pauseButton);
        _pauseButton.Click += (_, _) => ToggleScanPause();
        statusText.Controls.Add(_statusLabel);
        statusText.Controls.Add(_statusDetails);
        // The labels are placed by location, not docked, so their widths follow the panel here and
        // never drop below 120 pixels.
        statusText.Resize += (_, _) =>
        {
            _statusLabel.Width = Math.Max(120, statusText.ClientSize.Width);
            _statusDetails.Width = Math.Max(120, statusText.ClientSize.Width);
        };
        statusLayout.Controls.Add(statusText, 0, 0);
        statusLayout.Controls.Add(_progressBar, 1, 0);
        statusLayout.Controls.Add(_pauseButton, 3, 0);
        statusLayout.Controls.Add(_cancelButton, 5, 0);
        statusPanel.Controls.Add(statusLayout);
        statusPanel.Controls.Add(border);
        border.BringToFront();
        _workspace.Controls.Add(statusPanel, 0, 3);

        // Loading starts only after the window has been shown, so drive and cache loading happen
        // with the window already on screen.
        Shown += async (_, _) => await InitializeAsync().ConfigureAwait(true);
        FormClosing += MainFormOnFormClosing;
        FormClosed += (_, _) => _lifetimeCancellation.Dispose();
        // Sets the initial header height, page visibility and navigation highlight before the
        // window first appears.
        ShowView(AppView.Overview);
    }

    /// <summary>
    /// Adds the four page buttons in sidebar order and hooks up the terms button.
    /// </summary>
    private SidebarPanel CreateSidebar()
    {
        var sidebar = new SidebarPanel(_brandIconImage)
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        AddNavigationButton(sidebar, AppView.Overview, "Übersicht", UiIcon.Grid);
        AddNavigationButton(sidebar, AppView.Analysis, "Analyse", UiIcon.FolderTree);
        AddNavigationButton(sidebar, AppView.FileTypes, "Dateitypen", UiIcon.Pie);
        AddNavigationButton(sidebar, AppView.LargestFiles, "Größte Dateien", UiIcon.File);
        sidebar.TermsButton.Click += (_, _) => ShowTerms();
        _toolTip.SetToolTip(sidebar.TermsButton, "Nutzungsbedingungen anzeigen");
        return sidebar;
    }

    private void AddNavigationButton(SidebarPanel sidebar, AppView view, string text, UiIcon icon)
    {
        var button = sidebar.AddNavigationButton(text, icon);
        button.Click += (_, _) => ShowView(view);
        _toolTip.SetToolTip(button, text);
        _navigation[view] = button;
    }

    /// <summary>
    /// Updates the setting, the sidebar and the column width together; PerformLayout applies the
    /// new width at once, not on the next layout pass.
    /// </summary>
    private void SetSidebarCollapsed(bool collapsed)
    {
        _settings.SidebarCollapsed = collapsed;
        _sidebar.Collapsed = collapsed;
        _rootLayout.ColumnStyles[0].Width = collapsed ? 76F : 248F;
        _rootLayout.PerformLayout();
    }

    /// <summary>
    /// If a palette is still open, it is only activated, so its command list stays as it was built.
    /// A new palette gets its commands from BuildPaletteCommands at that moment. Its FormClosed
    /// handler disposes it and clears the field.
    /// </summary>
    private void OpenCommandPalette()
    {
        if (_commandPalette is { IsDisposed: false })
        {
            _commandPalette.Activate();
            return;
        }

        _commandPalette = new CommandPalette(BuildPaletteCommands());
        _commandPalette.FormClosed += (_, _) =>
        {
            _commandPalette?.Dispose();
            _commandPalette = null;
        };
        _commandPalette.ShowFor(this);
    }

    /// <summary>
    /// Builds the commands from the current state, not live. Page commands and the terms command
    /// are always present. Rescan, export and issues need a finished result and no running scan;
    /// drive scans and folder selection need no running scan; the admin restart needs neither
    /// administrator rights nor a running scan. Example: a non-administrator during a scan gets the
    /// four pages, the two view toggles and terms, seven commands.
    /// </summary>
    private IReadOnlyList<PaletteCommand> BuildPaletteCommands()
    {
        var commands = new List<PaletteCommand>
        {
            new("Übersicht", "Seite", UiIcon.Grid, () => ShowView(AppView.Overview)),
            new("Analyse", "Seite", UiIcon.FolderTree, () => ShowView(AppView.Analysis)),
            new("Dateitypen", "Seite", UiIcon.Pie, () => ShowView(AppView.FileTypes)),
            new("Größte Dateien", "Seite", UiIcon.File, () => ShowView(AppView.LargestFiles))
        };
        if (_result is not null && !_isScanning)
        {
            commands.Add(new PaletteCommand(
                $"Erneut analysieren · {_result.RootPath}",
                "Analyse",
                UiIcon.Refresh,
                () => _ = StartScanAsync(_result?.RootPath)));
            commands.Add(new PaletteCommand(
                "Aktuelle Ansicht als CSV exportieren",
                "Export",
                UiIcon.Export,
                () => _ = ExportAsync()));
            // The issue count in the label is taken when the palette opens.
            if (_analysisView.IssueCount > 0)
            {
                commands.Add(new PaletteCommand(
                    $"Hinweise der Analyse anzeigen ({_analysisView.IssueCount:N0})",
                    "Analyse",
                    UiIcon.Warning,
                    () =>
                    {
                        ShowView(AppView.Analysis);
                        _analysisView.SetIssuesOpen(true);
                    }));
            }
        }
        if (!_isScanning)
        {
            foreach (var drive in _overviewView.DriveTargets)
            {
                commands.Add(new PaletteCommand(
                    $"{drive.Name} analysieren",
                    "Laufwerk",
                    UiIcon.Drive,
                    () => _ = StartScanAsync(drive.RootPath)));
            }
            commands.Add(new PaletteCommand("Ordner auswählen …", "Analyse", UiIcon.Folder, BrowseForFolder));
        }
        commands.Add(new PaletteCommand(
            _settings.SidebarCollapsed ? "Seitenleiste ausklappen" : "Seitenleiste einklappen",
            "Ansicht",
            UiIcon.Sidebar,
            () => SetSidebarCollapsed(!_settings.SidebarCollapsed)));
        commands.Add(new PaletteCommand(
            _analysisView.DetailsPanelCollapsed ? "Speicherverteilung einblenden" : "Speicherverteilung einklappen",
            "Ansicht",
            UiIcon.Pie,
            () =>
            {
                ShowView(AppView.Analysis);
                _analysisView.SetDetailsPanelCollapsed(!_analysisView.DetailsPanelCollapsed);
            }));
        if (!_privilegeService.IsAdministrator && !_isScanning)
        {
            commands.Add(new PaletteCommand(
                "Als Administrator neu starten",
                "System",
                UiIcon.Shield,
                RestartAsAdministrator));
        }
        commands.Add(new PaletteCommand("Nutzungsbedingungen anzeigen", "Info", UiIcon.ShieldCheck, ShowTerms));
        return commands;
    }

    /// <summary>
    /// Increments the version first, even when clearing, so any drive query still running for an
    /// earlier target is discarded. The name is the last path segment after trailing separators are
    /// removed. For "D:\Data\" the name is "Data"; for "C:\" GetFileName returns an empty string,
    /// so the full path is shown. A size of zero or less shows the name alone.
    /// </summary>
    private void UpdateSidebarTarget(string? path, long allocatedSize, bool isApproximate, bool isCurrentResult)
    {
        _sidebarTargetVersion++;
        if (string.IsNullOrWhiteSpace(path))
        {
            _sidebar.SetTarget(null, null, null, null);
            return;
        }

        var trimmedPath = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmedPath);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = path;
        }

        var caption = isCurrentResult ? "AKTUELLES ZIEL" : "LETZTES ZIEL";
        var sizeText = allocatedSize > 0 ? $"{name} · {SizeFormatter.Format(allocatedSize, isApproximate)}" : name;
        _sidebar.SetTarget(caption, sizeText, null, path);
        // Shows the target at once without a usage bar; the drive query may fill one in later.
        _ = LoadSidebarDriveUsageAsync(path, caption, sizeText);
    }

    /// <summary>
    /// Reads drive label, total size and free space on the thread pool. The wait is limited to two
    /// seconds and ends early when the window closes, so a slow drive cannot hold the UI. UNC paths
    /// are skipped. Any of the listed exceptions leaves the target shown without a usage bar.
    /// </summary>
    private async Task LoadSidebarDriveUsageAsync(string path, string caption, string label)
    {
        // Captured before the first await, so it identifies the target this query was started for.
        var version = _sidebarTargetVersion;
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root))
            {
                return;
            }
            var volume = await Task.Run(() =>
            {
                var drive = new DriveInfo(root);
                // A drive that is not ready yields a total size of zero, which the check after the
                // await rejects.
                if (!drive.IsReady) return ((string?)null, 0L, 0L);
                return (string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Lokaler Datenträger" : drive.VolumeLabel,
                    drive.TotalSize, drive.AvailableFreeSpace);
            }).WaitAsync(TimeSpan.FromSeconds(2), _lifetimeCancellation.Token).ConfigureAwait(true);
            // A total size of zero, including the not-ready case, would divide by zero below. A
            // newer target shown meanwhile keeps its own usage.
            if (IsDisposed || volume.Item2 <= 0 || version != _sidebarTargetVersion)
            {
                return;
            }

            // Used fraction is (total − free) / total. Example: total 500 GB and 125 GB free give
            // 0.75, shown as "75 % belegt".
            var usedPercent = (double)(volume.Item2 - volume.Item3) / volume.Item2;
            // TrimEnd turns a root such as "C:\" into "C:" for the tooltip text.
            _sidebar.SetTarget(caption, label, usedPercent, $"{volume.Item1} ({root.TrimEnd('\\')}) zu {usedPercent * 100:0} % belegt");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or TimeoutException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Switches the content page and the header to the given view. The window title names the
    /// target only off Overview: the result's root, or the text box while a scan has no result yet.
    /// Overview shows the target bar at full header height; every other page shows the title bar
    /// with the result actions. The visible view is brought to the front, then the toast above it.
    /// </summary>
    private void ShowView(AppView view)
    {
        if (view == AppView.Scanning)
        {
            view = AppView.Analysis;
        }

        _currentView = view;
        var pageTitle = view switch
        {
            AppView.Analysis => "Analyse",
            AppView.FileTypes => "Dateitypen",
            AppView.LargestFiles => "Größte Dateien",
            _ => "Übersicht"
        };
        // Example: scanning "D:\" before any result exists gives "FileAgent · D:\" on the Analysis
        // page.
        var target = _result?.RootPath ?? (_isScanning ? _targetBox.Text : null);
        var windowTitle = view == AppView.Overview || string.IsNullOrWhiteSpace(target)
            ? "FileAgent"
            : $"FileAgent · {target}";
        _commandHeader.SetPageContext(pageTitle, windowTitle);
        var targetBarVisible = view == AppView.Overview;
        _commandHeader.SetTargetBarVisible(targetBarVisible);
        _commandHeader.SetResultActionsVisible(!targetBarVisible);
        // This row height must match what the header shows, or the header would be clipped or
        // leave a gap.
        _workspace.RowStyles[0].Height = targetBarVisible ? CommandHeaderPanel.TotalHeight : CommandHeaderPanel.TitleBarHeight;
        _overviewView.Visible = view == AppView.Overview;
        _analysisView.Visible = view == AppView.Analysis;
        _fileTypesView.Visible = view == AppView.FileTypes;
        _largestFilesView.Visible = view == AppView.LargestFiles;
        foreach (var (buttonView, button) in _navigation)
        {
            button.Active = buttonView == view;
        }
        var visibleView = view switch
        {
            AppView.Analysis => (Control)_analysisView,
            AppView.FileTypes => _fileTypesView,
            AppView.LargestFiles => _largestFilesView,
            _ => _overviewView
        };
        visibleView.BringToFront();
        _toast.BringToFront();
    }

    /// <summary>
    /// Can be called after an await that ends once the window is gone; it does nothing then.
    /// </summary>
    private void ShowToast(string title, string detail, Action? undo = null, UiIcon icon = UiIcon.Check)
    {
        if (IsDisposed)
        {
            return;
        }
        _toast.ShowMessage(title, detail, undo, icon);
    }

    /// <summary>
    /// Without a result there are no categories to filter, so the request is ignored.
    /// </summary>
    private void ShowCategoryInFileTypes(string category)
    {
        if (_result is null)
        {
            return;
        }
        _fileTypesView.SetCategoryFilter(category);
        ShowView(AppView.FileTypes);
    }

    /// <summary>
    /// A drive click during a scan does not start a second scan; it only shows the running
    /// analysis.
    /// </summary>
    private void HandleOverviewScanRequest(string path)
    {
        if (_isScanning)
        {
            ShowView(AppView.Analysis);
            return;
        }
        _ = StartScanAsync(path);
    }

    /// <summary>
    /// Holt das Hauptfenster oder ein sichtbares untergeordnetes Fenster in den Vordergrund.
    /// </summary>
    internal void RequestActivation()
    {
        // Without a handle, BeginInvoke cannot post to the UI thread, so activation is skipped.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // May be called from another thread; the call is posted to the UI thread and runs there
        // again.
        if (InvokeRequired)
        {
            BeginInvoke(RequestActivation);
            return;
        }
        // Prefers the last visible owned window, so activation does not bring the main window over
        // an open owned window. A minimized window is restored first, then shown, brought to the
        // front, activated and pushed to the foreground natively.
        var targetWindow = this.OwnedForms.LastOrDefault(form => form.Visible) ?? this;
        if (targetWindow.WindowState == FormWindowState.Minimized)
        {
            targetWindow.WindowState = FormWindowState.Normal;
        }
        if (!targetWindow.Visible)
        {
            targetWindow.Show();
        }
        targetWindow.BringToFront();
        targetWindow.Activate();
        NativeWindowActivation.BringToForeground(targetWindow.Handle);
    }

    /// <summary>
    /// Handles shortcuts before the focused control sees them; returning true marks a key as
    /// handled. Ctrl+Z undoes a recycle only when no text input has focus, so text boxes keep their
    /// own undo. Ctrl+L is ignored during scans, when the target box is disabled. Ctrl+K works at
    /// all times.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.Z) && !HasFocusedTextInput(this))
        {
            _ = UndoRecycleAsync();
            return true;
        }
        if (keyData == (Keys.Control | Keys.L) && !_isScanning)
        {
            if (_currentView != AppView.Overview)
            {
                ShowView(AppView.Overview);
            }
            _targetBox.Focus();
            _targetBox.SelectAll();
            return true;
        }
        if (keyData == (Keys.Control | Keys.K))
        {
            OpenCommandPalette();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// Walks down only into controls that contain the focus, so the search follows the focus path
    /// instead of the whole tree. TextBoxBase covers both text boxes and rich text boxes.
    /// </summary>
    private static bool HasFocusedTextInput(Control root)
    {
        foreach (Control control in root.Controls)
        {
            if (control is TextBoxBase && control.Focused)
            {
                return true;
            }
            if (control.ContainsFocus && HasFocusedTextInput(control))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The tooltip and the brand image are not in Controls, so the base disposal does not reach
    /// them.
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
    /// Startup sequence. Settings are loaded and applied first. The last target appears in the
    /// sidebar as "LETZTES ZIEL", with the size of the matching recent entry. Drives are loaded
    /// next. Then a startup path is scanned directly. Otherwise the last scan path is shown from
    /// the cache when ScanCachePolicy allows it, or rescanned when it does not. Without any path
    /// the window stays on Overview.
    /// </summary>
    private async Task InitializeAsync()
    {
        _logger.Info("ApplicationStarted", _privilegeService.IsAdministrator ? "Administratormodus" : "Standardmodus");
        _settings = await _settingsStore.LoadAsync().ConfigureAwait(true);
        RestoreWindowSettings();
        // RecentScans may be null after loading. It is made non-null before the overview and the
        // sidebar lookup use it.
        _settings.RecentScans ??= new();
        SetSidebarCollapsed(_settings.SidebarCollapsed);
        _analysisView.SetDetailsPanelCollapsed(_settings.AnalysisDetailsCollapsed);
        _overviewView.SetRecentScans(_settings.RecentScans);
        _overviewView.SetRecentPath(_settings.LastScanPath);
        var lastRecent = _settings.RecentScans.FirstOrDefault(entry =>
            string.Equals(entry.Path, _settings.LastScanPath, StringComparison.OrdinalIgnoreCase));
        UpdateSidebarTarget(_settings.LastScanPath, lastRecent?.AllocatedSize ?? 0L, false, false);
        _statusLabel.Text = "Laufwerke werden geladen …";
        _statusDetails.Text = "Langsame oder nicht bereite Datenträger blockieren die Oberfläche nicht.";
        await _overviewView.ReloadDrivesAsync(_lifetimeCancellation.Token).ConfigureAwait(true);
        // The window was closed while drives were loading; nothing after this step should start.
        if (_lifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        _statusLabel.Text = "Bereit";
        _statusDetails.Text = "Wählen Sie ein Laufwerk oder einen Ordner aus.";

        var initialPath = !string.IsNullOrWhiteSpace(_startupPath)
            ? _startupPath
            : _settings.LastScanPath;
        if (string.IsNullOrWhiteSpace(initialPath))
        {
            return;
        }

        _targetBox.Text = initialPath;
        // A startup path always gets a fresh scan and never the cached result.
        if (!string.IsNullOrWhiteSpace(_startupPath))
        {
            await StartScanAsync(_startupPath).ConfigureAwait(true);
            return;
        }

        _statusLabel.Text = "Letzte Analyse wird geprüft …";
        _statusDetails.Text = "Ergebnisse bis zu zehn Minuten werden lokal aus dem Cache geladen.";
        ScanCacheEntry? cachedResult;
        try
        {
            // Only a cancellation caused by closing ends initialization quietly; an
            // OperationCanceledException from any other source is not caught here.
            cachedResult = await _scanCacheStore.LoadAsync(_lifetimeCancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            return;
        }

        // CanUse decides from the entry, the target path and the current time. cachedResult is
        // only dereferenced when it returns true.
        if (ScanCachePolicy.CanUse(
            cachedResult,
            initialPath,
            DateTimeOffset.Now))
        {
            ApplyScanResult(cachedResult!.Result, fromCache: true);
        }
        else
        {
            _statusLabel.Text = "Letzte Analyse ist älter als zehn Minuten";
            _statusDetails.Text = "FileAgent startet automatisch eine aktuelle Analyse.";
            await StartScanAsync(initialPath).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// The dialog is modal, cannot be declined here and is disposed when it closes.
    /// </summary>
    private void ShowTerms()
    {
        using var dialog = new TermsDialog(canDecline: false)
        {
            Icon = Icon
        };
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Runs a full scan of the given path. Returns at once if a scan or refresh is running, and
    /// shows a message for an empty or invalid path. On success, deletions made during the scan are
    /// applied before the result reaches the views, and a complete result is cached. IO and access
    /// errors return to Overview. Cancellation keeps the live tree if it has content. The finally
    /// block resets shared state, then completes a pending close or runs a queued folder refresh.
    /// </summary>
    private async Task StartScanAsync(string? path)
    {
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

        string resolvedPath;
        try
        {
            // Input is trimmed, and relative paths are resolved against the process's current
            // directory before being used anywhere.
            resolvedPath = Path.GetFullPath(path.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            MessageBox.Show(
                this,
                "Der angegebene Pfad ist ungültig.",
                "Ungültiger Pfad",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // Set before the first await, so a second click or Enter reaches the guard above and
        // returns.
        _isScanning = true;
        // The new scan replaces the result these undo entries refer to, so they are dropped
        // together with pending live deletions.
        _recycleUndoHistory.Clear();
        _pendingLiveRecycleOperations.Clear();
        _isPaused = false;
        _scanPauseController = new ScanPauseController();
        // Progress is throttled to one report per 1000 ms. The pause controller travels with the
        // request, so ToggleScanPause can reach the running scan.
        var request = new ScanRequest(path: resolvedPath, progressThrottleMilliseconds: 1_000, pauseController: _scanPauseController);
        _logger.Info(
            "ScanStarted",
            resolvedPath.StartsWith(@"\\", StringComparison.Ordinal)
                ? "Netzwerkziel"
                : "Lokales Ziel");
        _scanCancellation = new CancellationTokenSource();
        _targetBox.Text = resolvedPath;
        _settings.LastScanPath = resolvedPath;
        _overviewView.SetLastResult(null);
        _overviewView.SetRecentPath(resolvedPath);
        UpdateSidebarTarget(resolvedPath, allocatedSize: 0, isApproximate: false, isCurrentResult: true);
        // A null result while scanning is what RecycleAsync treats as a live scan.
        _result = null;
        _analysisView.BeginLiveScan(resolvedPath);
        _fileTypesView.SetResult(null);
        _largestFilesView.SetResult(null);
        _exportButton.Enabled = false;
        SetScanState(true);
        _statusLabel.Text = "Analyse läuft …";
        _statusDetails.Text = resolvedPath;
        _scanActivityView.BeginScan(resolvedPath, request.WorkerCount);
        ShowView(AppView.Scanning);
        // Makes the switch to Analysis happen only once, the first time UpdateLiveScan returns
        // true, so later page changes by the user are not overridden.
        var liveHierarchyShown = false;

        var progress = new Progress<ScanProgress>(scanProgress =>
        {
            // Progress<T> may still deliver queued reports after a close was requested or the form
            // was disposed, or after the scan ended. These are ignored.
            if (_closeAfterScan || IsDisposed || !_isScanning)
            {
                return;
            }

            // While paused, the status bar keeps the pause message; the activity view and the live
            // tree still take each report.
            if (!_isPaused)
            {
                _statusLabel.Text = scanProgress.CurrentPath;
                _statusDetails.Text =
                    $"{scanProgress.FilesScanned:N0} Dateien · {scanProgress.DirectoriesScanned:N0} Ordner · "
                    + $"{SizeFormatter.Format(scanProgress.AllocatedBytesScanned)} · "
                    + $"{scanProgress.IssueCount:N0} Hinweise · "
                    + $"{scanProgress.Elapsed:mm\\:ss}"
                    + FormatEstimate(scanProgress);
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
            // The continuation resumes on the UI thread, which the view updates after this await
            // need.
            var rawResult = await _scanService.ScanAsync(request, progress, _scanCancellation.Token).ConfigureAwait(true);
            if (_closeAfterScan || IsDisposed)
            {
                return;
            }

            // Deletions made during the scan are removed before the result is shown, so the
            // deleted entries do not reappear.
            var result = ApplyPendingLiveRecycleOperations(rawResult);
            ApplyScanResult(result, fromCache: false);
            // Cancelled partial results are not cached. With a folder refresh queued, the refresh
            // that runs next saves its merged result itself when it completes.
            if (!result.IsCancelled && _pendingFolderRefreshPath is null)
            {
                _cacheSaveTask = PersistScanCacheAsync(result);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are handled here; any other exception is not caught by
            // this method.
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
            // The filter above matches only cancellation of this scan's own token. If the live
            // tree has content, Analysis stays shown; otherwise Overview.
            if (!_closeAfterScan && !IsDisposed)
            {
                _statusLabel.Text = "Analyse abgebrochen";
                _statusDetails.Text = "Die Analyse wurde sicher beendet.";
                ShowView(_analysisView.EndLiveScan() ? AppView.Analysis : AppView.Overview);
            }
        }
        finally
        {
            // Operations still pending here were never applied to a result because the scan
            // failed, was cancelled or the window closed. Their undo tokens are still kept.
            if (_pendingLiveRecycleOperations.Count > 0)
            {
                PreservePendingLiveUndoWithoutResult();
            }
            if (!IsDisposed)
            {
                _scanActivityView.EndScan();
            }

            // Setting these to null tells RequestScanCancellation and ToggleScanPause that nothing
            // is running any more.
            _scanCancellation?.Dispose();
            _scanCancellation = null;
            // The controller is resumed before it is released, so it is never left paused.
            _scanPauseController?.Resume();
            _scanPauseController = null;
            _isPaused = false;
            _isScanning = false;
            if (!IsDisposed)
            {
                SetScanState(false);
            }

            // A pending close wins over a queued folder refresh. The flag is cleared first, so
            // CloseAfterCancellationTimeoutAsync finds nothing left to do.
            if (_closeAfterScan && !IsDisposed)
            {
                _closeAfterScan = false;
                _ = CompleteCloseAsync();
            }
            else if (!IsDisposed
                && _pendingFolderRefreshPath is { } pendingFolderRefreshPath)
            {
                _pendingFolderRefreshPath = null;
                await RefreshFolderAsync(pendingFolderRefreshPath).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// During a scan the path is only queued, replacing any earlier queued path, and the analysis
    /// view shows it as waiting; otherwise the refresh starts at once.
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
    /// Rescans one folder and merges it into the current result with
    /// ScanResultSubtreeUpdater.ReplaceSubtree. It needs a finished result and uses the same shared
    /// state and cleanup as a full scan. A cancelled refresh leaves the result unchanged. The
    /// finally block runs the next queued refresh, awaiting it, so queued refreshes run one after
    /// another.
    /// </summary>
    private async Task RefreshFolderAsync(string path)
    {
        // A refresh requested while another scan runs is queued instead of started.
        if (_isScanning)
        {
            _pendingFolderRefreshPath = path;
            _analysisView.SetFolderRefreshState(false, path);
            return;
        }
        // The merge uses this snapshot, taken before the scan starts.
        var currentResult = _result;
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
        var request = new ScanRequest(path, progressThrottleMilliseconds: 1_000, pauseController: _scanPauseController);
        _analysisView.SetFolderRefreshState(true);
        SetScanState(true);
        _statusLabel.Text = "Ausgewählter Ordner wird aktualisiert …";
        _statusDetails.Text = path;
        _scanActivityView.BeginScan(path, request.WorkerCount);
        _logger.Info("FolderRefreshStarted", path);

        // Unlike the full scan's handler, this one also ignores every report while paused,
        // activity view included.
        var progress = new Progress<ScanProgress>(scanProgress =>
        {
            // A refresh of a small folder can finish before its last report arrives; that report
            // must not overwrite the final status.
            if (_closeAfterScan || IsDisposed || _isPaused || !_isScanning)
            {
                return;
            }
            _statusLabel.Text = "Ordner wird aktualisiert · " + scanProgress.CurrentPath;
            _statusDetails.Text =
                $"{scanProgress.FilesScanned:N0} Dateien · {scanProgress.DirectoriesScanned:N0} Ordner · "
                + $"{SizeFormatter.Format(scanProgress.AllocatedBytesScanned)} · "
                + $"{scanProgress.Elapsed:mm\\:ss}"
                + FormatEstimate(scanProgress);
            _scanActivityView.UpdateProgress(scanProgress);
        });

        try
        {
            var refreshedSubtree = await _scanService
                .ScanAsync(request, progress, _scanCancellation.Token).ConfigureAwait(true);
            if (_closeAfterScan || IsDisposed)
            {
                return;
            }
            // A cancelled subtree is discarded as a whole; partial folder data is never merged.
            if (refreshedSubtree.IsCancelled)
            {
                _statusLabel.Text = "Ordneraktualisierung abgebrochen";
                _statusDetails.Text = "Das bisherige Analyseergebnis bleibt unverändert.";
                return;
            }
            var mergedResult = ScanResultSubtreeUpdater.ReplaceSubtree(currentResult, refreshedSubtree);
            ApplyScanResult(mergedResult, fromCache: false);
            _statusLabel.Text = "Ordner erfolgreich aktualisiert";
            _statusDetails.Text =
                path + " · Stand " + mergedResult.CompletedAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss");
            _logger.Info(
                "FolderRefreshCompleted",
                $"Ordner={path}; Dateien={refreshedSubtree.Root.FileCount}");
            // The merged result replaces the cache entry, so a later start can load it.
            _cacheSaveTask = PersistScanCacheAsync(mergedResult);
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
                // Passes the path queued during this refresh, or null when none was queued.
                _analysisView.SetFolderRefreshState(false, _pendingFolderRefreshPath);
            }

            if (_closeAfterScan && !IsDisposed)
            {
                _closeAfterScan = false;
                _ = CompleteCloseAsync();
            }
            else if (!IsDisposed
                && _pendingFolderRefreshPath is { } pendingFolderRefreshPath)
            {
                _pendingFolderRefreshPath = null;
                await RefreshFolderAsync(pendingFolderRefreshPath).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Makes a result the current one: text box, last path, recent scans, sidebar and all three
    /// result views, then the Analysis page. A cached result gets a status line with its timestamp
    /// and totals; a fresh one gets completion or cancellation text, with an approximation hint
    /// when sizes are estimates.
    /// </summary>
    private void ApplyScanResult(ScanResult result, bool fromCache)
    {
        _result = result;
        _targetBox.Text = result.RootPath;
        _settings.LastScanPath = result.RootPath;
        RememberResult(result, fromCache);
        _analysisView.SetResult(result);
        _fileTypesView.SetResult(result);
        _largestFilesView.SetResult(result);
        _refreshButton.Enabled = true;
        _exportButton.Enabled = true;
        ShowView(AppView.Analysis);

        if (fromCache)
        {
            _statusLabel.Text = "Letzte Analyse aus lokalem Cache geladen";
            _statusDetails.Text = $"Stand {result.CompletedAt.LocalDateTime:dd.MM.yyyy HH:mm:ss} · "
                + $"{SizeFormatter.Format(result.Root.AllocatedSize, result.Root.IsApproximate)} · "
                + $"{result.Root.FileCount:N0} Dateien · "
                + $"{result.Root.DirectoryCount:N0} Ordner";
            // Age in seconds, clamped at zero, so a completion time later than the current clock
            // logs 0 instead of a negative age.
            _logger.Info("ScanCacheLoaded", $"AlterSekunden={Math.Max(0, (DateTimeOffset.Now - result.CompletedAt).TotalSeconds):0}");
            return;
        }

        _statusLabel.Text = result.IsCancelled
            ? "Analyse abgebrochen – Teilergebnis"
            : "Analyse abgeschlossen";
        var approximateHint = result.Root.IsApproximate ? " · enthält Näherungswerte" : string.Empty;
        _statusDetails.Text =
            $"{SizeFormatter.Format(result.Root.AllocatedSize, result.Root.IsApproximate)} · "
            + $"{result.Root.FileCount:N0} Dateien · {result.Root.DirectoryCount:N0} Ordner · "
            + $"{result.TotalIssueCount:N0} Hinweise · {result.Duration:mm\\:ss}{approximateHint}";
        _logger.Info(
            "ScanCompleted",
            $"Dateien={result.Root.FileCount}; Ordner={result.Root.DirectoryCount}; "
            + $"Hinweise={result.TotalIssueCount}; Abgebrochen={result.IsCancelled}; "
            + $"DauerMs={result.Duration.TotalMilliseconds:0}");
    }

    /// <summary>
    /// Writes with CancellationToken.None, so the close sequence's cancellation does not abort a
    /// cache write; CompleteCloseAsync waits for it only for a limited time instead. Every
    /// exception is logged and not rethrown, because callers only store or discard the task. After
    /// the await the code may run off the UI thread and touches only the logger.
    /// </summary>
    private async Task PersistScanCacheAsync(ScanResult result)
    {
        try
        {
            await _scanCacheStore.SaveAsync(result, CancellationToken.None).ConfigureAwait(false);
            _logger.Info(
                "ScanCacheSaved",
                $"Ordner={result.Root.DirectoryCount}; Dateien={result.Root.FileCount}");
        }
        catch (Exception exception)
        {
            _logger.Error("ScanCacheSaveFailed", exception);
        }
    }

    /// <summary>
    /// Enables or disables every control that depends on a running scan. Refresh also needs an
    /// existing result. The admin button stays disabled for administrators. The pause button's text
    /// is reset each time, so a new scan never starts labelled "Fortsetzen".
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
        _scanActivityView.Visible = scanning;
        if (_navigation.TryGetValue(AppView.Analysis, out var analysisButton))
        {
            analysisButton.ShowLiveDot = scanning;
        }
    }

    private void RequestScanCancellation()
    {
        // The condition is true when no token exists or cancellation was already requested, so a
        // second request is ignored.
        if (!_isScanning || _scanCancellation?.IsCancellationRequested != false)
        {
            return;
        }

        _scanCancellation.Cancel();
        // Eine pausierte Analyse muss auch abgebrochen werden können.
        _scanPauseController?.Resume();
        _isPaused = false;
        _commandHeader.SetPaused(false);
        _scanActivityView.ShowCancelling();
        _pauseButton.Enabled = false;
        _cancelButton.Enabled = false;
        _statusLabel.Text = _closeAfterScan
            ? "Analyse wird beendet – FileAgent schließt …"
            : "Analyse wird beendet …";
        _statusDetails.Text = _closeAfterScan
            ? "FileAgent wartet kurz auf die Hintergrundarbeit und schließt anschließend automatisch."
            : "Laufende Dateisystemzugriffe werden sicher abgeschlossen.";
        ShowView(AppView.Scanning);
    }

    /// <summary>
    /// Ignored when no scan runs or cancellation was requested, so a cancelling scan cannot be
    /// paused or resumed.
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
        }
        else
        {
            _scanPauseController.Pause();
            _isPaused = true;
            _pauseButton.Text = "Fortsetzen";
            _commandHeader.SetPaused(true);
            _scanActivityView.SetPaused(true);
            _statusLabel.Text = "Analyse pausiert";
            _statusDetails.Text =
                "Die Hintergrundarbeiter warten. Mit „Fortsetzen“ läuft die Analyse weiter.";
        }
    }

    /// <summary>
    /// Example: 1 h 5 min remaining gives "1:05 Std."; 4 min 10 s rounds up to "5 Min."; 30 s gives
    /// "unter 1 Min.". If either estimate is missing, a placeholder text is shown instead.
    /// </summary>
    private static string FormatEstimate(ScanProgress progress)
    {
        if (progress.EstimatedCompletion is not { } completion
            || progress.EstimatedRemaining is not { } remaining)
        {
            return " · Restzeit wird ermittelt";
        }

        // At exactly 60 seconds, TotalMinutes is 1 and the text is "1 Min."; Math.Max keeps the
        // minute count at least 1.
        var remainingText = remaining.TotalHours >= 1
            ? $"{(int)remaining.TotalHours}:{remaining.Minutes:00} Std."
            : remaining.TotalMinutes >= 1
                ? $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} Min."
                : "unter 1 Min.";
        return $" · ca. fertig {completion.LocalDateTime:HH:mm} · noch {remainingText}";
    }

    /// <summary>
    /// Button2 makes No the default, so Enter keeps the scan running.
    /// </summary>
    private DialogResult ShowCloseDuringScanConfirmation() =>
        MessageBox.Show(
            this,
            "Eine Analyse läuft noch.\n\nSoll die Analyse beendet und FileAgent geschlossen werden?\n\n" +
            "Die aktuelle Analyse wird abgebrochen.",
            "Analyse beenden?",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);

    /// <summary>
    /// Gives the cancelled scan two seconds to end before closing anyway.
    /// </summary>
    private async Task CloseAfterCancellationTimeoutAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
        // If the scan ended in time, its finally block has already cleared the flag and started
        // the close; nothing is left to do here.
        if (!_closeAfterScan || !_isScanning || IsDisposed)
        {
            return;
        }

        _logger.Info(
            "CloseDuringScanTimeout",
            "Die Anwendung wird nach Ablauf der Abbruchfrist geschlossen.");
        // Cleared before closing, so a scan that ends later does not start a second close from its
        // finally block.
        _closeAfterScan = false;
        await CompleteCloseAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The dialog opens at the typed folder only if it exists. Confirming starts a scan of the
    /// chosen folder.
    /// </summary>
    private void BrowseForFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Ordner für die Speicheranalyse auswählen",
            ShowNewFolderButton = false,
            SelectedPath = Directory.Exists(_targetBox.Text) ? _targetBox.Text : string.Empty
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _targetBox.Text = dialog.SelectedPath;
            _ = StartScanAsync(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// Exports the current result as CSV. The kind depends on the page shown: file types, largest
    /// files, or the folder hierarchy for Overview and Analysis. The suggested name combines the
    /// kind with today's date. IO and access errors are reported, and the status bar is left
    /// unchanged.
    /// </summary>
    private async Task ExportAsync()
    {
        if (_result is null)
        {
            return;
        }

        var kind = _currentView switch
        {
            AppView.FileTypes => CsvExportKind.FileTypes,
            AppView.LargestFiles => CsvExportKind.LargestFiles,
            _ => CsvExportKind.Hierarchy
        };
        var name = kind switch
        {
            CsvExportKind.FileTypes => "Dateitypen",
            CsvExportKind.LargestFiles => "Groesste-Dateien",
            _ => "Ordner"
        };
        using var dialog = new SaveFileDialog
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
    /// Passes the result's root, or else the typed text, to the new process. The window closes only
    /// if the service reports that the restart was started, and that close still goes through
    /// MainFormOnFormClosing.
    /// </summary>
    private void RestartAsAdministrator()
    {
        var target = _result?.RootPath ?? _targetBox.Text;
        if (_privilegeService.RestartAsAdministrator(target))
        {
            Close();
        }
    }

    /// <summary>
    /// The path is passed in quotes, so spaces in it do not split the Explorer argument.
    /// </summary>
    private void OpenInExplorer(string path)
    {
        try
        {
            // A file is selected in a new Explorer window. A folder is opened in Explorer.
            var startInfo = File.Exists(path)
                ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }
                : new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true };
            Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(
                this,
                exception.Message,
                "Explorer konnte nicht geöffnet werden",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void CopyPath(string path)
    {
        try
        {
            Clipboard.SetText(path);
            _statusLabel.Text = "Pfad kopiert";
            _statusDetails.Text = path;
            // Several paths arrive separated by line breaks. Example: three lines give the toast
            // "3 Pfade kopiert" with the first path and an ellipsis.
            var paths = path.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            ShowToast(
                paths.Length > 1 ? $"{paths.Length:N0} Pfade kopiert" : "Pfad kopiert",
                paths.Length > 1 ? paths[0] + " …" : path,
                icon: UiIcon.Copy);
        }
        catch (Exception exception) when (exception is ExternalException or ThreadStateException)
        {
            MessageBox.Show(
                this,
                exception.Message,
                "Zwischenablage nicht verfügbar",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Moves the selected entries to the recycle bin. Runs when idle with a result or during a live
    /// scan; it does not run during a folder refresh, after cancellation was requested, or while
    /// another recycle or undo runs. The selection is normalised and every item must pass
    /// DeletionPolicy, or nothing is moved. During a live scan the entries are only hidden and
    /// queued; otherwise they are removed from the result, which is cached, and an undo entry is
    /// pushed.
    /// </summary>
    private async Task RecycleAsync(IReadOnlyList<RecycleSelection> requestedSelection)
    {
        // Example: during a folder refresh _isScanning is true but _result is set, so isLiveScan
        // is false and the check below returns.
        var isLiveScan = _isScanning && _result is null;
        if ((!isLiveScan && _result is null) || (_isScanning && !isLiveScan)
            || _scanCancellation?.IsCancellationRequested == true || _isRecycleOperation
            || requestedSelection.Count == 0)
        {
            return;
        }
        // During a live scan there is no result yet; StartScanAsync has put the resolved path into
        // the text box.
        var scanRootPath = _result?.RootPath ?? _targetBox.Text;
        var selection = NormalizeRecycleSelection(requestedSelection);
        if (selection.Count == 0)
        {
            return;
        }
        foreach (var item in selection)
        {
            // The first item that fails the policy stops the whole operation, so a selection is
            // never partly moved for policy reasons.
            var policyError = DeletionPolicy.Validate(item.Path, scanRootPath);
            if (policyError is not null)
            {
                MessageBox.Show(
                    this,
                    policyError + "\n\n" + item.Path,
                    "Löschen nicht möglich",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
        }

        // Sum with negative sizes counted as zero; once the next item would exceed long.MaxValue,
        // the sum stays at long.MaxValue instead of overflowing.
        var totalSize = selection.Aggregate(0L, (sum, item) =>
            sum >= long.MaxValue - Math.Max(0, item.AllocatedSize) ? long.MaxValue : sum + Math.Max(0, item.AllocatedSize));
        var confirmation = new RecycleConfirmation(selection, totalSize);
        if (ConfirmRecycle(confirmation) != DialogResult.Yes)
        {
            return;
        }

        _isRecycleOperation = true;
        // Taken before the deletion, so the undo entry can restore the result as it was.
        var previousResult = _result;
        try
        {
            var result = await _recycleBinService
                .MoveToRecycleBinAsync(selection.Select(item => item.Path).ToArray(), scanRootPath)
                .ConfigureAwait(true);
            // Without an undo token, the code counts the first DeletedCount items of the selection
            // as moved.
            var movedPaths = result.UndoToken?.OriginalPaths
                ?? selection.Take(result.DeletedCount).Select(item => item.Path).ToArray();
            if (movedPaths.Count > 0)
            {
                var deletedPathSet = movedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var deletedEntries = selection.Where(item => deletedPathSet.Contains(item.Path)).ToArray();
                // Computed from the deleted entries before the content changes, so the analysis
                // view keeps its place.
                var keepVisibleLocation = DetermineLocationAfterRecycle(deletedEntries, scanRootPath);
                _analysisView.KeepLocationAfterContentChange(keepVisibleLocation);
                if (isLiveScan)
                {
                    _analysisView.HideEntries(deletedEntries);
                    _pendingLiveRecycleOperations.Add(new PendingLiveRecycleOperation(
                        movedPaths.ToArray(),
                        result.UndoToken));
                }
                else
                {
                    // previousResult is non-null here, because outside a live scan the guard at
                    // the top requires a result.
                    var updatedResult = ScanResultDeletionUpdater.RemovePaths(previousResult!, movedPaths);
                    DisplayLocalResult(updatedResult);
                    _cacheSaveTask = PersistScanCacheAsync(updatedResult);
                    if (result.UndoToken is { Items.Count: > 0 } undoToken)
                    {
                        _recycleUndoHistory.Push(new RecycleUndoOperation(previousResult, undoToken));
                    }
                }
                var deletedSize = deletedEntries.Aggregate(0L, (sum, item) =>
                    sum >= long.MaxValue - Math.Max(0L, item.AllocatedSize) ? long.MaxValue : sum + Math.Max(0L, item.AllocatedSize));
                _statusLabel.Text = result.DeletedCount == 1
                    ? "Eintrag in den Papierkorb verschoben"
                    : $"{result.DeletedCount:N0} Einträge in den Papierkorb verschoben";
                _statusDetails.Text = isLiveScan
                    ? $"{SizeFormatter.Format(deletedSize)} · Im Live-Ergebnis ausgeblendet · Strg+Z ist nach Abschluss der Analyse verfügbar."
                    : $"{SizeFormatter.Format(deletedSize)} · Strg+Z macht diesen Löschvorgang rückgängig.";
                // The toast gets an undo action only outside a live scan, where the undo entry
                // already exists.
                ShowToast(
                    _statusLabel.Text,
                    isLiveScan ? $"{SizeFormatter.Format(deletedSize)} freigegeben · Rückgängig nach Abschluss der Analyse mit Strg+Z" : $"{SizeFormatter.Format(deletedSize)} freigegeben",
                    !isLiveScan && result.UndoToken?.Items is { Count: > 0 } ? () => _ = UndoRecycleAsync() : null,
                    UiIcon.Check);
                _logger.Info("RecycleCompleted", $"Anzahl={result.DeletedCount}; OhneNeuscan=True; WährendScan={isLiveScan}");
            }
            // Runs even when some items were moved and applied above, so a partial success is
            // shown and then reported.
            if (!result.Succeeded)
            {
                _logger.Info("RecycleFailed", result.ErrorMessage ?? "Unbekannter Fehler");
                MessageBox.Show(
                    this,
                    result.ErrorMessage ?? "Nicht alle Einträge konnten in den Papierkorb verschoben werden.",
                    result.DeletedCount > 0 ? "Teilweise gelöscht" : "Löschen fehlgeschlagen",
                    MessageBoxButtons.OK,
                    result.DeletedCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
            }
        }
        finally
        {
            _isRecycleOperation = false;
        }
    }

    /// <summary>
    /// Restores the newest recycle entry. It does not run during a scan or another recycle
    /// operation. The entry is popped only if at least one item came back; items that did not come
    /// back are pushed again as a new token with the original creation time. Example: three
    /// deleted, two restored: PreviousResult minus the one missing path is shown, and a one-item
    /// token stays on the stack. With PreviousResult null the files return, but the shown result
    /// does not change.
    /// </summary>
    private async Task UndoRecycleAsync()
    {
        if (_isScanning || _isRecycleOperation)
        {
            return;
        }
        if (_recycleUndoHistory.Count == 0)
        {
            _statusLabel.Text = "Nichts zum Rückgängigmachen";
            _statusDetails.Text = "Es ist kein Löschvorgang dieser Sitzung mehr verfügbar.";
            return;
        }

        _isRecycleOperation = true;
        // Peek, not Pop, so a restore that brings nothing back leaves the entry for another try.
        var operation = _recycleUndoHistory.Peek();
        try
        {
            var restoreResult = await _recycleBinService
                .RestoreFromRecycleBinAsync(operation.UndoToken)
                .ConfigureAwait(true);
            if (restoreResult.RestoredCount == 0)
            {
                _logger.Info("RecycleUndoFailed", restoreResult.ErrorMessage ?? "Kein Eintrag wiederhergestellt");
                MessageBox.Show(
                    this,
                    restoreResult.ErrorMessage ?? "Der Löschvorgang konnte nicht rückgängig gemacht werden.",
                    "Rückgängig nicht möglich",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            _recycleUndoHistory.Pop();
            var restoredPaths = restoreResult.RestoredPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var remainingItems = operation.UndoToken.Items
                .Where(item => !restoredPaths.Contains(item.OriginalPath))
                .ToArray();
            // When everything came back, PreviousResult is shown as it was; otherwise the paths
            // still in the recycle bin are removed from it again.
            var updatedResult = operation.PreviousResult is null
                ? null
                : remainingItems.Length == 0
                    ? operation.PreviousResult
                    : ScanResultDeletionUpdater.RemovePaths(
                        operation.PreviousResult,
                        remainingItems.Select(item => item.OriginalPath).ToArray());
            if (remainingItems.Length > 0)
            {
                _recycleUndoHistory.Push(new RecycleUndoOperation(
                    operation.PreviousResult,
                    new RecycleUndoToken(remainingItems, operation.UndoToken.CreatedAt)));
            }
            if (updatedResult is not null)
            {
                DisplayLocalResult(updatedResult);
                _cacheSaveTask = PersistScanCacheAsync(updatedResult);
            }

            _statusLabel.Text = restoreResult.RestoredCount == 1
                ? "Löschen rückgängig gemacht"
                : $"{restoreResult.RestoredCount:N0} Einträge wiederhergestellt";
            _statusDetails.Text = remainingItems.Length == 0
                ? "Die Einträge wurden an ihren ursprünglichen Pfad zurückverschoben."
                : $"{remainingItems.Length:N0} Einträge konnten noch nicht wiederhergestellt werden.";
            ShowToast(_statusLabel.Text, _statusDetails.Text, icon: UiIcon.Refresh);
            _logger.Info("RecycleUndoCompleted", $"Anzahl={restoreResult.RestoredCount}");
            if (!restoreResult.Succeeded)
            {
                MessageBox.Show(
                    this,
                    restoreResult.ErrorMessage,
                    "Teilweise wiederhergestellt",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            _isRecycleOperation = false;
        }
    }

    /// <summary>
    /// Shows a result changed locally by recycling or undo. It stays on the current page if that is
    /// a result page, and sends Overview to Analysis. It writes no status text and logs nothing.
    /// </summary>
    private void DisplayLocalResult(ScanResult result)
    {
        var view = _currentView is AppView.Analysis or AppView.FileTypes or AppView.LargestFiles
            ? _currentView
            : AppView.Analysis;
        _result = result;
        _targetBox.Text = result.RootPath;
        _settings.LastScanPath = result.RootPath;
        RememberResult(result, false);
        _analysisView.SetResult(result);
        _fileTypesView.SetResult(result);
        _largestFilesView.SetResult(result);
        _refreshButton.Enabled = true;
        _exportButton.Enabled = true;
        ShowView(view);
    }

    /// <summary>
    /// Records the result in the settings' recent scans, then passes the updated list and the
    /// result to the overview and the sidebar.
    /// </summary>
    private void RememberResult(ScanResult result, bool fromCache)
    {
        _settings.RememberScan(result);
        _overviewView.SetRecentScans(_settings.RecentScans);
        _overviewView.SetLastResult(result, fromCache);
        UpdateSidebarTarget(result.RootPath, result.Root.AllocatedSize, result.Root.IsApproximate, isCurrentResult: true);
    }

    // Während der Analyse gelöschte Einträge werden erst am Ende aus dem Ergebnis entfernt;
    // Rückgängig entsteht daher aus den tatsächlich erfolgreichen Lösch-Tokens.
    private ScanResult ApplyPendingLiveRecycleOperations(ScanResult scanResult)
    {
        // Operations are applied in the order they happened, each to the output of the one before.
        // Each undo entry stores the result just before its own deletion, so undoing from the top
        // of the stack works back in reverse order. Paths are checked again against the final root
        // and de-duplicated; an operation with no valid path left is skipped together with its
        // undo token.
        var result = scanResult;
        foreach (var operation in _pendingLiveRecycleOperations)
        {
            var removedPaths = operation.RemovedPaths
                .Where(path => DeletionPolicy.Validate(path, scanResult.RootPath) is null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (removedPaths.Length == 0) continue;
            var previousResult = result;
            result = ScanResultDeletionUpdater.RemovePaths(result, removedPaths);
            if (operation.UndoToken is { Items.Count: > 0 } undoToken)
            {
                _recycleUndoHistory.Push(new RecycleUndoOperation(previousResult, undoToken));
            }
        }
        _pendingLiveRecycleOperations.Clear();
        return result;
    }

    // Wurde kein Analyseergebnis erzeugt, bleiben bereits erfolgreiche
    // Rückgängig-Informationen trotzdem nutzbar.
    private void PreservePendingLiveUndoWithoutResult()
    {
        // These entries have a null previous result, so undoing them restores the files but leaves
        // the shown result as it is.
        foreach (var operation in _pendingLiveRecycleOperations)
        {
            if (operation.UndoToken is { Items.Count: > 0 } undoToken)
            {
                _recycleUndoHistory.Push(new RecycleUndoOperation(null, undoToken));
            }
        }
        _pendingLiveRecycleOperations.Clear();
    }

    /// <summary>
    /// Removes blank paths, normalises the rest and keeps the first of any case-insensitive
    /// duplicate. Directories then come first, sorted by path length, so a parent directory is kept
    /// before anything inside it, and any item at or below a kept directory is dropped. Example:
    /// "C:\A" (directory), "C:\A\b.txt" and "c:\a\" reduce to the single item "C:\A".
    /// </summary>
    private static IReadOnlyList<RecycleSelection> NormalizeRecycleSelection(
        IReadOnlyList<RecycleSelection> selection)
    {
        var ordered = selection
            .Where(item => !string.IsNullOrWhiteSpace(item.Path))
            .Select(item => item with { Path = NormalizeRecyclePath(item.Path) })
            .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(item => item.IsDirectory)
            .ThenBy(item => item.Path.Length)
            .ToArray();
        var normalized = new List<RecycleSelection>(ordered.Length);
        foreach (var item in ordered)
        {
            if (!normalized.Any(parent => parent.IsDirectory && IsAtOrBelow(item.Path, parent.Path)))
            {
                normalized.Add(item);
            }
        }
        return normalized;
    }

    // Ermittelt den gemeinsamen übergeordneten Ordner der gelöschten Einträge innerhalb
    // des Scan-Ziels, damit die Ansicht nach dem Papierkorb-Vorgang dort bleibt.
    private static string? DetermineLocationAfterRecycle(
        IReadOnlyList<RecycleSelection> selection,
        string scanRootPath)
    {
        // Example: deleted "C:\Root\X\a.txt" and "C:\Root\Y\b.txt" give parents "C:\Root\X" and
        // "C:\Root\Y"; the candidate climbs from X to "C:\Root", which contains both. A candidate
        // outside the scan root falls back to the root.
        var normalizedRoot = NormalizeRecyclePath(scanRootPath);
        var parentPaths = selection
            .Select(item => Path.GetDirectoryName(item.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => NormalizeRecyclePath(path!))
            .ToArray();
        if (parentPaths.Length == 0)
        {
            return normalizedRoot;
        }

        var candidate = parentPaths[0];
        // Each pass moves the candidate one level up. At a drive root GetDirectoryName returns
        // null, which ends the loop with the scan root.
        while (parentPaths.Any(path => !IsAtOrBelow(path, candidate)))
        {
            var next = Path.GetDirectoryName(candidate.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(next))
            {
                return normalizedRoot;
            }
            candidate = NormalizeRecyclePath(next);
        }
        return IsAtOrBelow(candidate, normalizedRoot) ? candidate : normalizedRoot;
    }

    /// <summary>
    /// Compares case-insensitively on the normalised forms. A separator is appended before the
    /// prefix test, so "C:\Database" is not counted as below "C:\Data". A root such as "C:\"
    /// already ends with a separator and is used as it is.
    /// </summary>
    private static bool IsAtOrBelow(string path, string parent)
    {
        var normalizedPath = NormalizeRecyclePath(path);
        var normalizedParent = NormalizeRecyclePath(parent);
        if (string.Equals(normalizedPath, normalizedParent, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var prefix = normalizedParent.EndsWith(Path.DirectorySeparatorChar)
            || normalizedParent.EndsWith(Path.AltDirectorySeparatorChar)
            ? normalizedParent
            : normalizedParent + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(
            prefix,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the full path without trailing separators, except for a root, which keeps its own
    /// form. Example: "C:\Temp\" becomes "C:\Temp", while "C:\" stays "C:\". Every comparison in
    /// the recycle helpers relies on this single form.
    /// </summary>
    private static string NormalizeRecyclePath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath);
        return root is not null && string.Equals(
            fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase)
            ? root
            : fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Anything other than Yes, including closing the dialog, is reported as No.
    /// </summary>
    private DialogResult ShowRecycleConfirmation(RecycleConfirmation confirmation)
    {
        using var dialog = new RecycleConfirmDialog(confirmation.Selection, confirmation.AllocatedSize)
        {
            Icon = Icon
        };
        return dialog.ShowDialog(this) == DialogResult.Yes ? DialogResult.Yes : DialogResult.No;
    }

    /// <summary>
    /// The saved size is applied only if it is not smaller than the minimum size. The position is
    /// applied only if both coordinates are non-negative and the window would overlap the working
    /// area of some screen. Maximized state is applied last, on top of the restored normal bounds.
    /// </summary>
    private void RestoreWindowSettings()
    {
        if (_settings.WindowWidth >= MinimumSize.Width && _settings.WindowHeight >= MinimumSize.Height)
        {
            Size = new Size(_settings.WindowWidth, _settings.WindowHeight);
        }

        if (_settings.WindowX >= 0 && _settings.WindowY >= 0)
        {
            var proposedBounds = new Rectangle(_settings.WindowX, _settings.WindowY, Width, Height);
            var isVisible = Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(proposedBounds));
            if (isVisible)
            {
                StartPosition = FormStartPosition.Manual;
                Location = proposedBounds.Location;
            }
        }

        if (_settings.IsMaximized)
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    /// <summary>
    /// Three cases. A close already cleared by CompleteCloseAsync proceeds. A user close during a
    /// scan is cancelled and, after confirmation, the scan is cancelled too and the close finishes
    /// later. Any other user close is cancelled and sent through CompleteCloseAsync. Closes for
    /// other reasons proceed at once, with cancellation and a fire-and-forget settings save.
    /// </summary>
    private void MainFormOnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }
        // Every user close during a scan is cancelled first; it can only finish later, through
        // CompleteCloseAsync.
        if (!_allowClose
            && _isScanning
            && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            // A close is already pending, so a repeated click neither asks again nor starts
            // another timeout.
            if (_closeAfterScan)
            {
                return;
            }

            if (ConfirmCloseDuringScan() != DialogResult.Yes)
            {
                _logger.Info(
                    "CloseDuringScanDeclined",
                    "Die laufende Analyse wird fortgesetzt.");
                return;
            }

            _logger.Info(
                "CloseDuringScanConfirmed",
                "Die laufende Analyse wird abgebrochen.");
            // The confirmation is modal, so the scan may have ended while it was open. Its finally
            // block then found no pending close, and the window closes as without a scan.
            if (!_isScanning)
            {
                _ = CompleteCloseAsync();
                return;
            }

            _closeAfterScan = true;
            RequestScanCancellation();
            _ = CloseAfterCancellationTimeoutAsync();
            return;
        }

        // The window stays open until CompleteCloseAsync has given the pending writes their
        // chance.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _ = CompleteCloseAsync();
            return;
        }

        // This close cannot be delayed, so the save is started without waiting for it.
        _lifetimeCancellation.Cancel();
        _scanCancellation?.Cancel();
        var settings = CaptureWindowSettings();
        _ = SaveSettingsSafelyAsync(settings);
    }

    /// <summary>
    /// Runs once per window. The window settings are captured before anything is cancelled. Then
    /// the method waits up to 750 ms for the settings save and the last cache write, and closes
    /// again with _allowClose set.
    /// </summary>
    private async Task CompleteCloseAsync()
    {
        if (_closePreparationStarted || IsDisposed)
        {
            return;
        }

        _closePreparationStarted = true;
        var settings = CaptureWindowSettings();
        _lifetimeCancellation.Cancel();
        _scanCancellation?.Cancel();
        if (!IsDisposed)
        {
            _statusLabel.Text = "FileAgent wird geschlossen …";
            _statusDetails.Text = "Einstellungen werden gespeichert; die Oberfläche bleibt reaktionsfähig.";
        }

        // _cacheSaveTask is already completed when nothing was saved, so it adds no wait.
        var pendingWrites = Task.WhenAll(SaveSettingsSafelyAsync(settings), _cacheSaveTask);
        // Wenn ein Datenträger einen Dateischreibvorgang blockiert, darf das Fenster nicht
        // für immer hängen bleiben. Das Zeitlimit löst nur das UI-Schließen aus.
        if (await Task.WhenAny(pendingWrites, Task.Delay(TimeSpan.FromMilliseconds(750))).ConfigureAwait(true) != pendingWrites)
        {
            _logger.Info(
                "CloseWriteTimeout",
                "Das Schließen wartet nicht länger auf Einstellungs- oder Cache-Dateien.");
        }

        if (IsDisposed)
        {
            return;
        }

        // Set just before Close, so MainFormOnFormClosing lets this close through.
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Uses RestoreBounds when the window is maximized or minimized, so the normal size and
    /// position are stored. Writes the values into _settings and returns a separate copy, including
    /// a new recent-scans list, for the background save.
    /// </summary>
    private AppSettings CaptureWindowSettings()
    {
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowX = bounds.X;
        _settings.WindowY = bounds.Y;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.IsMaximized = WindowState == FormWindowState.Maximized;
        // A new object with a copied list, so the save running on another thread does not share a
        // list with the UI.
        return new AppSettings
        {
            LastScanPath = _settings.LastScanPath,
            AcceptedTermsVersion = _settings.AcceptedTermsVersion,
            AcceptedTermsAt = _settings.AcceptedTermsAt,
            WindowX = _settings.WindowX,
            WindowY = _settings.WindowY,
            WindowWidth = _settings.WindowWidth,
            WindowHeight = _settings.WindowHeight,
            IsMaximized = _settings.IsMaximized,
            SidebarCollapsed = _settings.SidebarCollapsed,
            AnalysisDetailsCollapsed = _settings.AnalysisDetailsCollapsed,
            RecentScans = (_settings.RecentScans ?? new()).ToList()
        };
    }

    /// <summary>
    /// Task.Run keeps any synchronous part of the store's save off the UI thread. All failures are
    /// logged, because callers never await errors from this task.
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
}
