using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace FileAgent.WinForms;

/// <summary>
/// Thin progress line for work of unknown length: while IsRunning, a highlight sweeps along the
/// track; otherwise only the track shows.
/// </summary>
internal sealed class ActivityLineControl : Control
{
    /// <summary>One sweep from left to right takes this long.</summary>
    private const double SweepMilliseconds = 1400;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private DateTime _startedAt;
    private bool _isRunning;

    public ActivityLineControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        AccessibleRole = AccessibleRole.ProgressBar;
        _timer.Tick += (_, _) => Invalidate();
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            if (value == _isRunning)
            {
                return;
            }

            _isRunning = value;
            _startedAt = DateTime.UtcNow;
            AccessibleDescription = value ? "Läuft" : null;
            if (value)
            {
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }

            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var highContrast = SystemInformation.HighContrast;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var height = Theme.Scale(4);
        var track = new RectangleF(0, (Height - height) / 2f, Width, height);
        using (var path = Theme.RoundedRectangle(track, height / 2f))
        using (var brush = new SolidBrush(highContrast ? SystemColors.Window : Theme.Border))
        {
            graphics.FillPath(brush, path);
        }

        if (!_isRunning || Width <= 0)
        {
            return;
        }

        // The highlight is 30 % of the width and enters from the left edge, so each sweep runs
        // from -30 % to 100 %.
        var length = Width * 0.3f;
        var phase = (DateTime.UtcNow - _startedAt).TotalMilliseconds % SweepMilliseconds / SweepMilliseconds;
        var x = (float)(phase * (Width + length)) - length;
        var state = graphics.Save();
        using var clip = Theme.RoundedRectangle(track, height / 2f);
        graphics.SetClip(clip);
        using (var path = Theme.RoundedRectangle(new RectangleF(x, track.Y, length, height), height / 2f))
        using (var brush = new SolidBrush(highContrast ? SystemColors.Highlight : Theme.Primary))
        {
            graphics.FillPath(brush, path);
        }

        graphics.Restore(state);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }
}
