/*
 * Builds the drive overview screen. At the top is a summary card showing total used and free
 * space, with an optional button to rescan the last target. Below it is a wrapping, scrolling
 * panel with one card per ready drive. ReloadDrivesAsync replaces the panel with a loading
 * message, gathers drive snapshots on background threads under two-second bounds, then rebuilds
 * the cards and the summary on the UI thread. The recent-path button and each card's activation
 * both raise ScanRequested with a path and leave the scan itself to the subscriber. The Resize
 * handler, UpdateSummaryLayout and LayoutDriveCards keep the widths in step with the control's
 * size.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using FileAgent.Core;

namespace FileAgent.WinForms;

internal sealed partial class OverviewView : UserControl
{
    /// <summary>
    /// Holds either drive cards or a single message label; ReloadDrivesAsync and ShowCardMessage
    /// both dispose its current children before adding new ones.
    /// </summary>
    private readonly FlowLayoutPanel _cards;
    private readonly Label _storageSummary;
    private readonly StorageUsageBar _totalUsageBar;
    private readonly Button _recentButton;
    private readonly CardPanel _summaryCard;
    /// <summary>
    /// Owned by this view and released in Dispose; CreateDriveCard asks it for each card's drive
    /// icon.
    /// </summary>
    private readonly ShellIconProvider _iconProvider;
    /// <summary>
    /// Either null or a non-blank path, as SetRecentPath enforces; the recent button is visible
    /// exactly when this is set.
    /// </summary>
    private string? _recentPath;

    /// <summary>
    /// Raised with a drive root path or the recent path; with no subscriber, cards and the recent
    /// button do nothing.
    /// </summary>
    public event Action<string>? ScanRequested;

    public OverviewView()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(28, 24, 28, 24);
        _iconProvider = new ShellIconProvider();

        var title = new Label
        {
            AutoSize = true,
            Text = "Laufwerke",
            Font = Theme.Font(18, FontStyle.Bold),
            ForeColor = Theme.PrimaryDark,
            Location = new Point(28, 18)
        };
        var subtitle = new Label
        {
            AutoSize = true,
            Text = "Wählen Sie ein Laufwerk aus oder geben Sie oben einen bestimmten Ordner ein.",
            Font = Theme.Font(9.5f),
            ForeColor = Theme.MutedText,
            Location = new Point(30, 51)
        };

        // Width here uses the control's size at construction time. The Resize handler recomputes
        // it with the same 420 minimum and 56-pixel allowance, which is 28 on each side to match
        // Padding.
        _summaryCard = new CardPanel
        {
            Radius = 18,
            Location = new Point(28, 80),
            Size = new Size(Math.Max(420, Width - 56), 102),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _summaryCard.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "SPEICHERÜBERSICHT",
            Font = Theme.Font(8.25f, FontStyle.Bold),
            ForeColor = Theme.MutedText,
            Location = new Point(24, 15)
        });
        _storageSummary = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Text = "Lokale Laufwerke werden ermittelt …",
            Font = Theme.Font(12, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(24, 38),
            Size = new Size(Math.Max(120, _summaryCard.Width - 48), 27),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _totalUsageBar = new StorageUsageBar
        {
            Location = new Point(24, 72),
            Size = new Size(Math.Max(120, _summaryCard.Width - 48), 9),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        // Starts hidden and is positioned roughly; the Resize handler places it at summary width
        // minus button width minus 24.
        _recentButton = new ModernButton
        {
            Text = "Letztes Ziel analysieren",
            AutoEllipsis = true,
            Visible = false,
            Size = new Size(226, 42),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new Point(_summaryCard.Width - 250, 32)
        };
        Theme.StyleSecondaryButton(_recentButton);
        _recentButton.Click += (_, _) =>
        {
            // The guard matters because SetRecentPath stores null for a blank path.
            if (!string.IsNullOrWhiteSpace(_recentPath))
                ScanRequested?.Invoke(_recentPath);
        };
        _summaryCard.Controls.Add(_storageSummary);
        _summaryCard.Controls.Add(_totalUsageBar);
        _summaryCard.Controls.Add(_recentButton);

        // Top 200 sits below the summary card, which ends at 80 + 102 = 182. The height
        // subtraction of 218 is that 200 plus an 18-pixel bottom gap.
        _cards = new FlowLayoutPanel
        {
            AutoScroll = true,
            BackColor = Theme.Background,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Location = new Point(24, 200),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Size = new Size(Math.Max(100, Width - 48), Math.Max(100, Height - 218)),
            Padding = new Padding(4)
        };

        Controls.Add(title);
        Controls.Add(subtitle);
        Controls.Add(_summaryCard);
        Controls.Add(_cards);
        // The summary card width is set first because the button position and UpdateSummaryLayout
        // both read it. The cards panel is resized before LayoutDriveCards reads its ClientSize.
        // For example, Width 1000 gives a card width of 944 and a button left of 944 - 226 - 24 =
        // 694.
        Resize += (_, _) =>
        {
            _summaryCard.Width = Math.Max(420, Width - 56);
            _recentButton.Left = _summaryCard.Width - _recentButton.Width - 24;
            UpdateSummaryLayout();
            _cards.Size = new Size(Math.Max(100, Width - 48), Math.Max(100, Height - 218));
            LayoutDriveCards();
        };
    }

    protected override void Dispose(bool disposing)
    {
        // Only the icon provider is released here; child controls in Controls are disposed by the
        // base UserControl.
        if (disposing)
            _iconProvider.Dispose();
        base.Dispose(disposing);
    }

    public void SetRecentPath(string? path)
    {
        // Whitespace-only input counts as no path, which hides the button.
        _recentPath = string.IsNullOrWhiteSpace(path) ? null : path;
        _recentButton.Visible = _recentPath is not null;
        _recentButton.AccessibleDescription = _recentPath;
        if (_recentPath is not null)
        {
            // Trailing separators are trimmed first so a folder path ending in a separator still
            // yields its last folder name rather than an empty string.
            var name = Path.GetFileName(_recentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // When no file name can be extracted, as can happen for a bare drive root, the whole
            // path is shown instead.
            if (string.IsNullOrWhiteSpace(name)) name = _recentPath;
            _recentButton.Text = "Erneut: " + name;
        }
        // Button visibility changes the space left for the summary text and bar, so the widths are
        // recomputed.
        UpdateSummaryLayout();
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the UI thread, so the controls below may be touched. On
    /// cancellation it returns silently and leaves the loading message in place. Any other failure
    /// shows an error message unless the view is already disposed.
    /// </summary>
    public async Task ReloadDrivesAsync(CancellationToken cancellationToken = default)
    {
        ShowCardMessage("Laufwerke werden geladen …");
        IReadOnlyList<DriveSnapshot> drives;
        try
        {
            drives = await LoadDriveSnapshotsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            if (!IsDisposed)
                ShowCardMessage("Die lokalen Laufwerke konnten nicht geladen werden.");
            return;
        }

        // The view may have been closed, or this reload cancelled, while the snapshots were
        // loading.
        if (IsDisposed || cancellationToken.IsCancellationRequested) return;

        // Suspending layout batches the removal and all card additions into a single layout pass
        // at ResumeLayout.
        _cards.SuspendLayout();
        // Removed cards and labels are disposed, so their handles do not pile up.
        foreach (var control in _cards.Controls.Cast<Control>().ToArray()) control.Dispose();
        _cards.Controls.Clear();
        foreach (var drive in drives)
            _cards.Controls.Add(CreateDriveCard(drive));
        // Sizes the new cards to the current one- or two-column width before layout resumes.
        LayoutDriveCards();

        if (drives.Count > 0)
        {
            // Totals cover every listed drive. For example, 500 GB total and 200 GB free gives 300
            // GB used and a fraction of 0.6. Math.Max keeps used from going negative if free
            // exceeds total.
            var total = drives.Sum(drive => drive.TotalSize);
            var free = drives.Sum(drive => drive.AvailableFreeSpace);
            var used = Math.Max(0, total - free);
            _storageSummary.Text = $"{drives.Count:N0} Laufwerke · {SizeFormatter.Format(used)} belegt · {SizeFormatter.Format(free)} frei";
            _totalUsageBar.Fraction = total == 0 ? 0 : (double)used / total;
        }
        else
        {
            _storageSummary.Text = "Keine bereiten lokalen Laufwerke verfügbar";
            _totalUsageBar.Fraction = 0;
        }

        // Each snapshot adds one card, so this holds only when drives is empty.
        if (_cards.Controls.Count == 0)
        {
            _cards.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Keine bereiten lokalen Laufwerke gefunden.",
                Font = Theme.Font(11),
                ForeColor = Theme.MutedText,
                Margin = new Padding(12)
            });
        }
        _cards.ResumeLayout();
    }

    /// <summary>
    /// GetDrives runs on the thread pool with CancellationToken.None, so the token only stops the
    /// waiting, not the enumeration. A timeout yields an empty list, which ReloadDrivesAsync
    /// reports as no ready drives. Cancellation surfaces as an OperationCanceledException from
    /// WaitAsync.
    /// </summary>
    private static async Task<IReadOnlyList<DriveSnapshot>> LoadDriveSnapshotsAsync(CancellationToken cancellationToken)
    {
        var driveInfoTask = Task.Run(DriveInfo.GetDrives, CancellationToken.None);
        DriveInfo[] allDrives;
        try
        {
            // The two-second bound prevents the overview from waiting indefinitely.
            allDrives = await driveInfoTask.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return [];
        }

        // All probes run concurrently, each with its own two-second bound, so the total wait stays
        // near two seconds plus enumeration time.
        var snapshotTasks = allDrives.Select(drive => ProbeDriveAsync(drive, cancellationToken));
        var snapshots = await Task.WhenAll(snapshotTasks).ConfigureAwait(false);
        // Null snapshots, such as timed-out probes, are dropped. The rest are sorted
        // case-insensitively by root path so the card order is stable.
        return snapshots
            .Where(snapshot => snapshot is not null)
            .Select(snapshot => snapshot!)
            .OrderBy(snapshot => snapshot.RootPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static async Task<DriveSnapshot?> ProbeDriveAsync(DriveInfo drive, CancellationToken cancellationToken)
    {
        // Every drive is probed independently and therefore cannot
        // delay or suppress the rendering of healthy drives.
        var probeTask = Task.Run(() => CreateDriveSnapshot(drive), CancellationToken.None);
        try
        {
            // On timeout the probe task keeps running in the background; its eventual result is
            // ignored.
            return await probeTask.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Used for the loading and error states, with the same dispose-then-clear step as
    /// ReloadDrivesAsync.
    /// </summary>
    private void ShowCardMessage(string message)
    {
        _cards.SuspendLayout();
        // Removed cards and labels are disposed, so their handles do not pile up.
        foreach (var control in _cards.Controls.Cast<Control>().ToArray()) control.Dispose();
        _cards.Controls.Clear();
        _cards.Controls.Add(new Label
        {
            AutoSize = true,
            Text = message,
            Font = Theme.Font(11),
            ForeColor = Theme.MutedText,
            Margin = new Padding(12)
        });
        _cards.ResumeLayout();
    }

    /// <summary>
    /// Cards are a fixed 206 pixels high; LayoutDriveCards later overrides the width. The Activated
    /// closure captures this drive's root path.
    /// </summary>
    private Control CreateDriveCard(DriveSnapshot drive)
    {
        var card = new DriveCardPanel
        {
            Size = new Size(420, 206),
            Margin = new Padding(8),
            Padding = new Padding(22),
            AccessibleName = drive.RootPath + " analysieren",
            AccessibleDescription = SizeFormatter.Format(drive.AvailableFreeSpace) + " frei"
        };
        card.Activated = () => ScanRequested?.Invoke(drive.RootPath);

        var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Lokaler Datenträger" : drive.VolumeLabel;
        // Used space is clamped at zero, and a zero TotalSize gives a fraction of 0 instead of
        // dividing by zero. For example, 1000 GB total and 50 GB free gives 0.95, shown as "95 %"
        // in the warning color because it exceeds 0.9.
        var usedSpace = Math.Max(0, drive.TotalSize - drive.AvailableFreeSpace);
        var usageFraction = drive.TotalSize == 0 ? 0 : (double)usedSpace / drive.TotalSize;
        var iconPanel = new CardPanel
        {
            Radius = 12,
            FillColor = Theme.SoftBlue,
            BorderColor = Color.FromArgb(218, 231, 249),
            Location = new Point(22, 16),
            Size = new Size(46, 46),
            AccessibleName = drive.IsRemovable ? "Wechseldatenträger" : "Lokales Laufwerk"
        };
        var icon = new PictureBox
        {
            Image = _iconProvider.GetDriveIcon(drive.RootPath),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Location = new Point(8, 8),
            Size = new Size(30, 30),
            TabStop = false
        };
        iconPanel.Controls.Add(icon);

        var driveLabel = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Text = $"{label}  ({drive.RootPath.TrimEnd('\\')})",
            Font = Theme.Font(13, FontStyle.Bold),
            ForeColor = Theme.PrimaryDark,
            Location = new Point(80, 17),
            Size = new Size(222, 28),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        var percentageLabel = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Text = $"{usageFraction * 100:0} %",
            Font = Theme.Font(13, FontStyle.Bold),
            ForeColor = usageFraction > 0.9 ? Theme.Warning : Theme.Primary,
            Location = new Point(330, 16),
            Size = new Size(66, 30)
        };
        var typeLabel = new Label
        {
            AutoSize = true,
            Text = $"{drive.DriveFormat} · {(drive.IsRemovable ? "Wechseldatenträger" : "Lokales Laufwerk")}",
            Font = Theme.Font(9),
            ForeColor = Theme.MutedText,
            Location = new Point(80, 45)
        };
        var usageLabel = new Label
        {
            AutoSize = true,
            Text = SizeFormatter.Format(usedSpace) + " von " + SizeFormatter.Format(drive.TotalSize) + " belegt",
            Font = Theme.Font(9.5f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(24, 77)
        };
        var progressBackground = new StorageUsageBar
        {
            Location = new Point(24, 108),
            Size = new Size(372, 9),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Fraction = usageFraction,
            FillColor = usageFraction > 0.9 ? Theme.Warning : Theme.Primary
        };
        var freeLabel = new Label
        {
            AutoSize = true,
            Text = SizeFormatter.Format(drive.AvailableFreeSpace) + " frei",
            Font = Theme.Font(9),
            ForeColor = Theme.MutedText,
            Location = new Point(24, 125)
        };
        var readyLabel = new Label
        {
            AutoSize = true,
            Text = "●  BEREIT",
            Font = Theme.Font(8.25f, FontStyle.Bold),
            ForeColor = Theme.TealDark,
            Location = new Point(24, 171)
        };
        var scanButton = new ModernButton
        {
            Text = "Jetzt analysieren",
            Location = new Point(248, 154),
            Size = new Size(148, 38)
        };
        Theme.StylePrimaryButton(scanButton);
        // The button goes through card.PerformActivate, so it and the card trigger the same
        // Activated handler.
        scanButton.Click += (_, _) => card.PerformActivate();

        card.Controls.Add(iconPanel);
        card.Controls.Add(driveLabel);
        card.Controls.Add(percentageLabel);
        card.Controls.Add(typeLabel);
        card.Controls.Add(usageLabel);
        card.Controls.Add(progressBackground);
        card.Controls.Add(freeLabel);
        card.Controls.Add(readyLabel);
        card.Controls.Add(scanButton);
        // Keeps right-aligned children anchored when LayoutDriveCards resizes the card. At a
        // client width of 420, the percentage label sits at 420 - 66 - 22 = 332 and the drive
        // label gets 332 - 80 - 12 = 240.
        card.Resize += (_, _) =>
        {
            percentageLabel.Left = card.ClientSize.Width - percentageLabel.Width - 22;
            driveLabel.Width = Math.Max(100, percentageLabel.Left - driveLabel.Left - 12);
            progressBackground.Width = Math.Max(140, card.ClientSize.Width - 48);
            scanButton.Left = card.ClientSize.Width - scanButton.Width - 24;
        };
        card.BindInteractiveChildren();
        return card;
    }

    private void UpdateSummaryLayout()
    {
        // Reserves the button width plus 48 when the button is visible, otherwise 24, then another
        // 24 for the left inset. A 944-wide card with the button shown gives 944 - 274 - 24 = 646.
        var availableWidth = Math.Max(120, _summaryCard.Width - (_recentButton.Visible ? _recentButton.Width + 48 : 24) - 24);
        _storageSummary.Width = availableWidth;
        _totalUsageBar.Width = availableWidth;
    }

    private void LayoutDriveCards()
    {
        // A zero width occurs before the panel has been laid out; sizing cards from it would be
        // meaningless.
        if (_cards.ClientSize.Width <= 0) return;
        var available = Math.Max(360, _cards.ClientSize.Width - _cards.Padding.Horizontal);
        // Client width 1000 with 8 pixels of padding leaves 992, so two columns of 992 / 2 - 16 =
        // 480 each; the 16 matches a card's 8-pixel margin on each side. At 600, one column of
        // 576. The result is always clamped to the range 344 to 580.
        var columns = available >= 760 ? 2 : 1;
        var width = Math.Clamp(available / columns - 16, 344, 580);
        foreach (var control in _cards.Controls.OfType<DriveCardPanel>())
            control.Size = new Size(width, 206);
    }

    /// <summary>
    /// Holds the drive values read once during probing; the cards and the summary read only these
    /// fields.
    /// </summary>
    private sealed record DriveSnapshot(
        string RootPath,
        string VolumeLabel,
        string DriveFormat,
        bool IsRemovable,
        long TotalSize,
        long AvailableFreeSpace);
}
