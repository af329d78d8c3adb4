/*
 * Builds the header above each page: a title and subtitle, a toolbar with refresh, export and
 * administrator buttons, and a target card holding an icon, a path box, a browse button and a scan
 * button. The owner gets the text box and buttons through public properties and wires their
 * events. The panel itself only rewrites the target label, the icon and the scan button caption,
 * driven by typing in the path box and by SetScanning and SetPaused. All positions are computed by
 * hand in OnLayout from the right edge of a centred content panel and scaled to the monitor DPI.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using FileAgent.Core;
using System.IO;

namespace FileAgent.WinForms;

internal sealed class CommandHeaderPanel : Panel
{
    private const int MaximumContentWidth = 1320;

    private readonly Panel _content;
    private readonly Label _pageTitle;
    private readonly Label _pageSubtitle;
    private readonly CardPanel _targetCard;
    private readonly CardPanel _targetIconHost;
    private readonly PictureBox _targetIcon;
    private readonly CardPanel _pathField;
    private readonly Label _targetLabel;
    private readonly ShellIconProvider _iconProvider;
    /// <summary>
    /// Stays false until every child exists. Adding _content can already raise a layout pass while
    /// the buttons are still null, so LayoutCommandSurface returns early until this is set.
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

    public CommandHeaderPanel(bool isAdministrator)
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        AccessibleName = "Kommandozentrale";
        _iconProvider = new ShellIconProvider();

        _content = new Panel
        {
            BackColor = Theme.Background,
            AccessibleName = "Kopfbereich"
        };
        Controls.Add(_content);

        _pageTitle = new Label
        {
            AutoEllipsis = true,
            Font = Theme.Font(15, FontStyle.Bold),
            ForeColor = Theme.PrimaryDark,
            Text = "Speicherübersicht"
        };

        _pageSubtitle = new Label
        {
            AutoEllipsis = true,
            Font = Theme.Font(8.75f),
            ForeColor = Theme.MutedText,
            Text = "Laufwerk oder Ordner auswählen und Speicherverteilung verstehen."
        };

        // Refresh and export start disabled, and this class never enables them again; that is left
        // to whoever holds the button properties.
        RefreshButton = CreateToolbarButton("Aktualisieren", "Aktuelles Ziel erneut analysieren");
        RefreshButton.Enabled = false;
        ExportButton = CreateToolbarButton("CSV exportieren", "Aktuelle Ansicht als CSV exportieren");
        ExportButton.Enabled = false;
        // When already elevated, the button only reports the state: it is disabled and tinted dark
        // teal. Otherwise it offers a restart with elevated rights in the primary colour.
        AdminButton = CreateToolbarButton(isAdministrator ? "Administratormodus" : "Als Administrator",
            isAdministrator ? "FileAgent läuft mit erhöhten Rechten" : "FileAgent mit erhöhten Rechten neu starten");
        AdminButton.ForeColor = isAdministrator ? Theme.TealDark : Theme.Primary;
        AdminButton.Enabled = !isAdministrator;

        _targetCard = new CardPanel
        {
            Radius = 15,
            BorderColor = Color.FromArgb(216, 225, 238),
            AccessibleName = "Analyseziel"
        };
        _targetIconHost = new CardPanel
        {
            Radius = 12,
            FillColor = Theme.SoftBlue,
            BorderColor = Color.FromArgb(218, 231, 249),
            AccessibleName = "Symbol des Analyseziels"
        };
        _targetIcon = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.CenterImage,
            Image = _iconProvider.GetFolderIcon(),
            BackColor = Color.Transparent,
            TabStop = false
        };
        _targetIconHost.Controls.Add(_targetIcon);

        _pathField = new CardPanel
        {
            Radius = 10,
            BorderColor = Color.FromArgb(205, 217, 234),
            AccessibleName = "Pfad zum Analyseziel"
        };
        _targetLabel = new Label
        {
            AutoSize = false,
            Text = "ZIEL FÜR DIE ANALYSE",
            Font = Theme.Font(7.25f, FontStyle.Bold),
            ForeColor = Theme.Primary,
            AccessibleName = "Ziel für die Analyse"
        };
        TargetBox = new TextBox
        {
            PlaceholderText = "Laufwerk, Ordner oder UNC-Pfad eingeben …",
            Font = Theme.Font(10.25f),
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Theme.Text,
            AccessibleName = "Laufwerk, Ordner oder UNC-Pfad"
        };
        // Runs on every keystroke, so the kind label and drive icon follow the typed text at once.
        TargetBox.TextChanged += (_, _) => UpdateTargetPresentation();

        BrowseButton = new ModernButton { Text = "Ordner auswählen", AccessibleName = "Ordner auswählen" };
        Theme.StyleSoftButton(BrowseButton);
        ScanButton = new ModernButton { Text = "Analysieren", AccessibleName = "Analyse starten" };
        Theme.StylePrimaryButton(ScanButton);

        _pathField.Controls.Add(_targetLabel);
        _pathField.Controls.Add(TargetBox);
        _targetCard.Controls.Add(_targetIconHost);
        _targetCard.Controls.Add(_pathField);
        _targetCard.Controls.Add(BrowseButton);
        _targetCard.Controls.Add(ScanButton);

        _content.Controls.Add(_pageTitle);
        _content.Controls.Add(_pageSubtitle);
        _content.Controls.Add(RefreshButton);
        _content.Controls.Add(ExportButton);
        _content.Controls.Add(AdminButton);
        _content.Controls.Add(_targetCard);

        // Layout is allowed only from here on. The explicit calls apply the initial label and icon
        // and run the first full layout that earlier passes skipped.
        _initialized = true;
        UpdateTargetPresentation();
        PerformLayout();
    }

    public void SetPageContext(string title, string subtitle)
    {
        _pageTitle.Text = title;
        _pageSubtitle.Text = subtitle;
    }

    /// <summary>
    /// Ending a scan also clears the pause flag, so the next scan does not start with the
    /// "pausiert" caption. The target label is refreshed because its prefix switches between the
    /// idle wording and the current-target wording.
    /// </summary>
    public void SetScanning(bool scanning)
    {
        _isScanning = scanning;
        if (!scanning)
        {
            _isPaused = false;
        }

        UpdateScanStateText();
        UpdateTargetPresentation();
    }

    /// <summary>
    /// Changes only the caption. While no scan runs, UpdateScanStateText ignores the flag and keeps
    /// "Analysieren".
    /// </summary>
    public void SetPaused(bool paused)
    {
        _isPaused = paused;
        UpdateScanStateText();
    }

    private void UpdateScanStateText()
    {
        ScanButton.Text = !_isScanning
            ? "Analysieren"
            : _isPaused ? "Analyse pausiert" : "Analyse läuft …";
    }

    /// <summary>
    /// The text is trimmed first. "C:\" gives "ZIEL FÜR DIE ANALYSE  ·  LOKALES LAUFWERK" and the
    /// drive icon for "C:\". "C:\Daten" gives "ORDNER" with the folder icon. "\\server\share" gives
    /// "NETZWERKPFAD", also with the folder icon. An empty box shows only the state text.
    /// </summary>
    private void UpdateTargetPresentation()
    {
        string target = TargetBox.Text.Trim();
        string kind = GetTargetKind(target);
        string state = _isScanning ? "AKTUELLES ANALYSEZIEL" : "ZIEL FÜR DIE ANALYSE";
        _targetLabel.Text = kind.Length == 0 ? state : $"{state}  ·  {kind}";

        string? driveRoot = TryGetDriveRoot(target);
        _targetIcon.Image = driveRoot is null
            ? _iconProvider.GetFolderIcon()
            : _iconProvider.GetDriveIcon(driveRoot);
        _targetIconHost.AccessibleDescription = kind.Length == 0
            ? "Noch kein Ziel ausgewählt"
            : kind;
    }

    /// <summary>
    /// Anything that is neither a UNC path nor a bare drive root, including relative text, counts
    /// as a folder.
    /// </summary>
    private static string GetTargetKind(string path)
    {
        if (path.Length == 0)
        {
            return string.Empty;
        }

        if (path.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return "NETZWERKPFAD";
        }

        return TryGetDriveRoot(path) is null ? "ORDNER" : "LOKALES LAUFWERK";
    }

    private static string? TryGetDriveRoot(string path)
    {
        // UNC paths are rejected up front because GetPathRoot returns the whole share root for
        // them, and that root would pass the comparison below.
        if (path.Length == 0 || path.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            string? root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            // The root is returned only when the whole path is that root, ignoring trailing
            // separators and case. "c:" and "C:\" both match; "C:\Windows" does not, since
            // "C:\Windows" differs from "C:".
            return string.Equals(
                path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase) ? root : null;
        }
        catch (ArgumentException)
        {
            // Text that GetPathRoot rejects is treated as having no drive root.
            return null;
        }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        LayoutCommandSurface();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _iconProvider.Dispose();
        }

        base.Dispose(disposing);
    }

    private Button CreateToolbarButton(string text, string accessibleName)
    {
        Button button = new ModernButton { Text = text, AccessibleName = accessibleName };
        Theme.StyleToolbarButton(button);
        return button;
    }

    private void LayoutCommandSurface()
    {
        if (!_initialized || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        int outerPadding = ScaleLogical(22);
        // Content width is the client width less 22 logical pixels per side, kept between 520 and
        // 1320, then centred. At 96 DPI a 1000-pixel client gives width 956 at left 22. A
        // 2000-pixel client gives 1320 at left 340. A 400-pixel client still gives 520 at left 22,
        // wider than the panel.
        int contentWidth = Math.Min(ScaleLogical(MaximumContentWidth), Math.Max(ScaleLogical(520), ClientSize.Width - outerPadding * 2));
        int left = Math.Max(outerPadding, (ClientSize.Width - contentWidth) / 2);
        _content.SetBounds(left, ScaleLogical(10), contentWidth, Math.Max(ScaleLogical(116), ClientSize.Height - ScaleLogical(18)));

        int gap = ScaleLogical(2);
        int smallGap = ScaleLogical(6);
        int adminWidth = ScaleLogical(154);
        int exportWidth = ScaleLogical(132);
        int refreshWidth = ScaleLogical(116);
        int toolbarHeight = ScaleLogical(36);

        // The toolbar is placed right to left from the content's right edge with 6-pixel gaps. At
        // width 956, admin spans 802–956, export 664–796 and refresh 542–658.
        AdminButton.SetBounds(contentWidth - adminWidth, gap, adminWidth, toolbarHeight);
        ExportButton.SetBounds(AdminButton.Left - smallGap - exportWidth, gap, exportWidth, toolbarHeight);
        RefreshButton.SetBounds(ExportButton.Left - smallGap - refreshWidth, gap, refreshWidth, toolbarHeight);

        // The title gets the space left of refresh minus 24, but never less than 220.
        int titleWidth = Math.Max(ScaleLogical(220), RefreshButton.Left - ScaleLogical(24));
        _pageTitle.SetBounds(0, 0, titleWidth, ScaleLogical(27));
        _pageSubtitle.SetBounds(0, ScaleLogical(28), titleWidth, ScaleLogical(18));

        int cardTop = ScaleLogical(51);
        int cardHeight = ScaleLogical(62);
        // The radius is set again on each pass so the corner follows the current DPI.
        _targetCard.Radius = ScaleLogical(15);
        _targetCard.SetBounds(0, cardTop, contentWidth, cardHeight);

        int rightPadding = ScaleLogical(10);
        int innerGap = ScaleLogical(8);
        int scanWidth = ScaleLogical(148);
        int browseWidth = ScaleLogical(136);
        int buttonHeight = ScaleLogical(42);
        // The buttons are centred vertically in the card: (62 − 42) / 2 = 10 at 96 DPI.
        int buttonTop = (cardHeight - buttonHeight) / 2;

        // Scan sits at the right and browse to its left; the path field fills the space between
        // the icon and browse. At width 956, scan starts at 798, browse at 654, and the field
        // spans 62 to 646.
        ScanButton.SetBounds(contentWidth - rightPadding - scanWidth, buttonTop, scanWidth, buttonHeight);
        BrowseButton.SetBounds(ScanButton.Left - innerGap - browseWidth, buttonTop, browseWidth, buttonHeight);

        int pathRight = BrowseButton.Left - innerGap;
        int pathTop = ScaleLogical(9);
        int pathHeight = ScaleLogical(44);
        int iconHostSize = ScaleLogical(44);
        _targetIconHost.SetBounds(rightPadding, pathTop, iconHostSize, iconHostSize);
        // 9 + 26 + 9 = 44, so the 26-pixel icon is centred in the 44-pixel host.
        _targetIcon.SetBounds(ScaleLogical(9), ScaleLogical(9), ScaleLogical(26), ScaleLogical(26));

        int pathLeft = _targetIconHost.Right + ScaleLogical(8);
        _pathField.SetBounds(pathLeft, pathTop, Math.Max(ScaleLogical(190), pathRight - pathLeft), pathHeight);
        _targetLabel.SetBounds(ScaleLogical(12), ScaleLogical(5), Math.Max(ScaleLogical(160), _pathField.Width - ScaleLogical(24)), ScaleLogical(13));
        TargetBox.SetBounds(ScaleLogical(12), ScaleLogical(19), Math.Max(ScaleLogical(170), _pathField.Width - ScaleLogical(24)), ScaleLogical(22));
    }

    /// <summary>
    /// Converts a 96-DPI logical size to device pixels, rounded and never below 1. At 144 DPI, 22
    /// becomes 33.
    /// </summary>
    private int ScaleLogical(int value)
        => Math.Max(1, (int)Math.Round(value * DeviceDpi / 96.0));
}
