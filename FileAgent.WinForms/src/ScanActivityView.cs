/*
 * Shows the live state of a scan as a card with a state chip, a title, the current path, pause and
 * cancel buttons, a progress indicator and six stat columns. The owner calls BeginScan to reset
 * everything, then UpdateProgress with each ScanProgress snapshot, SetPaused whenever the pause
 * state changes, ShowCancelling once cancelling starts and EndScan at the end. The buttons only
 * raise PauseRequested and CancelRequested, so the view changes its look only when the owner
 * answers with SetPaused or ShowCancelling. The sweeping activity line shows until a snapshot
 * carries an estimated fraction, and from then on the determinate bar replaces it. OnLayout places
 * every child at fixed scaled offsets.
 */
using FileAgent.Core;

namespace FileAgent.WinForms;

/// <summary>
/// The card above the pages while a scan or folder refresh runs: its state, the path being read,
/// the progress with the remaining time, the running totals, and buttons to pause or cancel. The
/// bar shows the estimated share once ScanService gives one and sweeps until then.
/// </summary>
internal sealed class ScanActivityView : CardPanel
{
    private readonly ChipLabel _stateChip;
    private readonly Label _title;
    private readonly Label _path;
    private readonly ModernButton _pauseButton;
    private readonly ModernButton _cancelButton;
    private readonly StorageUsageBar _progressBar;
    private readonly ActivityLineControl _activityLine;
    private readonly StatBlock _filesStat = new("DATEIEN", 12f);
    private readonly StatBlock _foldersStat = new("ORDNER", 12f);
    private readonly StatBlock _sizeStat = new("BELEGT", 12f);
    private readonly StatBlock _issuesStat = new("HINWEISE", 12f);
    private readonly StatBlock _elapsedStat = new("DAUER", 12f);
    private readonly StatBlock _remainingStat = new("RESTZEIT", 12f);
    /// <summary>
    /// Set by BeginScan and appended to every path line, so the reader count stays visible while
    /// UpdateProgress swaps in each new path.
    /// </summary>
    private string _workerText = string.Empty;

    public ScanActivityView()
    {
        AccessibleName = "Laufende Analyse";
        _stateChip = new ChipLabel { DotColor = Theme.Success };
        _title = new Label { AutoSize = true, Font = Theme.Font(11.5f, FontStyle.Bold), ForeColor = Theme.Text };
        _path = new Label { AutoSize = false, AutoEllipsis = true, Font = Theme.Font(9f), ForeColor = Theme.MutedText };
        _pauseButton = new ModernButton { Text = "Pausieren", Icon = UiIcon.Pause };
        Theme.StyleSecondaryButton(_pauseButton);
        // The click does not change the button itself; its label and icon follow only when the
        // owner calls SetPaused.
        _pauseButton.Click += (_, _) => PauseRequested?.Invoke();
        _cancelButton = new ModernButton { Text = "Abbrechen", Icon = UiIcon.Close };
        Theme.StyleDangerButton(_cancelButton, false, false);
        _cancelButton.Click += (_, _) => CancelRequested?.Invoke();
        _progressBar = new StorageUsageBar { Visible = false, AccessibleName = "Geschätzter Fortschritt" };
        _activityLine = new ActivityLineControl { AccessibleName = "Analyse läuft" };
        Controls.AddRange([_stateChip, _title, _path, _pauseButton, _cancelButton, _progressBar, _activityLine,
            _filesStat, _foldersStat, _sizeStat, _issuesStat, _elapsedStat, _remainingStat]);
        // The workspace row sizes itself to this height.
        Height = Theme.Scale(136);
    }

    public event Action? CancelRequested;

    public event Action? PauseRequested;

    public void BeginScan(string path, int workerCount)
    {
        // The count is formatted with N0, so it gets the culture's digit grouping and no decimals.
        _workerText = $"{workerCount:N0} parallele Leser";
        _title.Text = "Analyse läuft";
        _path.Text = path + " · " + _workerText;
        _filesStat.Value = _foldersStat.Value = _issuesStat.Value = "0";
        _sizeStat.Value = SizeFormatter.Format(0);
        _elapsedStat.Value = "00:00";
        _remainingStat.Value = "wird ermittelt";
        // Each scan starts indeterminate: the bar is hidden and the activity line is shown again,
        // even if the previous scan had switched to the bar.
        _progressBar.Visible = false;
        _progressBar.Fraction = 0;
        _activityLine.Visible = true;
        _activityLine.IsRunning = true;
        _pauseButton.Enabled = _cancelButton.Enabled = true;
        // Resets the chip, title, pause button and activity line to the running state shared with
        // SetPaused.
        SetPaused(false);
        PerformLayout();
    }

    public void UpdateProgress(ScanProgress progress)
    {
        _path.Text = progress.CurrentPath + " · " + _workerText;
        _filesStat.Value = progress.FilesScanned.ToString("N0");
        _foldersStat.Value = progress.DirectoriesScanned.ToString("N0");
        _sizeStat.Value = SizeFormatter.Format(progress.AllocatedBytesScanned);
        _issuesStat.Value = progress.IssueCount.ToString("N0");
        // Under an hour the time shows as minutes and seconds, so 75 s gives "01:15". From one
        // hour on, hours are added, so 3725 s gives "1:02:05".
        _elapsedStat.Value = progress.Elapsed.TotalHours >= 1 ? progress.Elapsed.ToString(@"h\:mm\:ss") : progress.Elapsed.ToString(@"mm\:ss");
        // There are three tiers. From one hour, whole hours and minutes are shown, so 90 min gives
        // "ca. 1:30 Std.". From one minute, the value is rounded up, so 2.2 min gives "ca. 3
        // Min.". Below a minute the text is fixed. A null estimate keeps the pending text.
        _remainingStat.Value = progress.EstimatedRemaining is { } remaining
            ? remaining.TotalHours >= 1 ? $"ca. {(int)remaining.TotalHours}:{remaining.Minutes:00} Std."
                : remaining.TotalMinutes >= 1 ? $"ca. {Math.Ceiling(remaining.TotalMinutes):0} Min."
                : "unter 1 Min."
            : "wird ermittelt";
        // No branch switches back, so once a fraction has arrived, a later snapshot without one
        // leaves the bar at its last value until the next BeginScan.
        if (progress.EstimatedFraction is { } fraction)
        {
            _progressBar.Fraction = fraction;
            _progressBar.Visible = true;
            _activityLine.Visible = false;
        }

        PerformLayout();
    }

    public void SetPaused(bool paused)
    {
        _stateChip.Text = paused ? "Pausiert" : "Live";
        _stateChip.DotColor = paused ? Theme.Warning : Theme.Success;
        if (paused)
        {
            _stateChip.SetWarning();
        }
        else
        {
            _stateChip.SetLive();
        }

        _title.Text = paused ? "Analyse pausiert" : "Analyse läuft";
        _pauseButton.Text = paused ? "Fortsetzen" : "Pausieren";
        _pauseButton.Icon = paused ? UiIcon.Play : UiIcon.Pause;
        // The activity line's running state follows the pause state, while its visibility is left
        // as it was.
        _activityLine.IsRunning = !paused;
        PerformLayout();
    }

    public void ShowCancelling()
    {
        _stateChip.Text = "Wird abgebrochen";
        _stateChip.DotColor = Theme.DangerText;
        _stateChip.SetNeutral();
        _title.Text = "Analyse wird beendet …";
        // Both buttons stay disabled from here on. EndScan disables them too, and only BeginScan
        // enables them again.
        _pauseButton.Enabled = _cancelButton.Enabled = false;
        PerformLayout();
    }

    /// <summary>
    /// Leaves the texts and totals as the last update set them, so the final figures stay on the
    /// card.
    /// </summary>
    public void EndScan()
    {
        _activityLine.IsRunning = false;
        _pauseButton.Enabled = _cancelButton.Enabled = false;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Layout can run before the constructor body has created the children. _activityLine is
        // the last child that is assigned, so once it exists all the others used below exist too.
        if (_activityLine is null)
        {
            return;
        }

        var inset = Theme.Scale(20);
        var right = ClientSize.Width - inset;
        var cancelWidth = _cancelButton.GetPreferredSize(Size.Empty).Width;
        // The buttons are right-aligned: cancel ends at the right inset and pause sits 8 px to its
        // left, both at their preferred widths.
        _cancelButton.SetBounds(right - cancelWidth, Theme.Scale(16), cancelWidth, _cancelButton.Height);
        var pauseWidth = _pauseButton.GetPreferredSize(Size.Empty).Width;
        _pauseButton.SetBounds(_cancelButton.Left - Theme.Scale(8) - pauseWidth, Theme.Scale(16), pauseWidth, _pauseButton.Height);

        _stateChip.Size = _stateChip.GetPreferredSize(Size.Empty);
        _stateChip.Location = new Point(inset, Theme.Scale(16));
        _title.Location = new Point(_stateChip.Right + Theme.Scale(10), Theme.Scale(15));
        // The path runs up to 16 px before the pause button and is never narrower than 80 px. The
        // label's ellipsis cuts long paths.
        _path.SetBounds(inset, Theme.Scale(44), Math.Max(Theme.Scale(80), _pauseButton.Left - Theme.Scale(16) - inset), Theme.Scale(18));

        var barTop = Theme.Scale(68);
        _progressBar.SetBounds(inset, barTop, Math.Max(1, right - inset), Theme.Scale(6));
        // The line is 10 px tall and starts 2 px above the 6 px bar, so both centre on the same y
        // (71 unscaled). Only one of them is visible at a time.
        _activityLine.SetBounds(inset, barTop - Theme.Scale(2), Math.Max(1, right - inset), Theme.Scale(10));

        StatBlock[] stats = [_filesStat, _foldersStat, _sizeStat, _issuesStat, _elapsedStat, _remainingStat];
        // The inner width is split into six equal columns of at least 90 px, each drawn 8 px
        // narrower to leave a gap. For example, 720 px gives 120 px columns 112 px wide. Below 540
        // px the columns stay at 90 px and run past the right inset.
        var columnWidth = Math.Max(Theme.Scale(90), (right - inset) / stats.Length);
        for (var index = 0; index < stats.Length; index++)
        {
            stats[index].SetBounds(inset + index * columnWidth, Theme.Scale(84), columnWidth - Theme.Scale(8), Theme.Scale(40));
        }
    }
}
