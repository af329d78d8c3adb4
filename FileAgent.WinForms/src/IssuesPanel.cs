/*
 * Shows a card that summarises scan issues grouped by kind: each kind gets a bold count line and a
 * clickable path line, laid out in a grid of one to three columns above a word-wrapped footnote.
 * SetIssues rebuilds the label pairs and triggers layout. OnLayout places them, and MeasureHeight
 * repeats the same arithmetic so a host can size the card for a given width. The close button and
 * the path lines pass their clicks out through CloseRequested and PathRequested. AppIconAssets
 * separately loads the embedded brand icon as a bitmap that does not depend on its stream.
 */
namespace FileAgent.WinForms;

using FileAgent.Core;

internal sealed class IssuesPanel : CardPanel
{
    private static readonly Color PanelFill = Color.FromArgb(255, 253, 247);
    private readonly Label _title;
    private readonly ModernButton _closeButton;
    private readonly Label _footnote;
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// One entry per issue kind, in display order; OnLayout places them row by row.
    /// </summary>
    private readonly List<(Label Summary, Label Path)> _groups = [];
    /// <summary>
    /// Set last in the constructor, so a layout pass raised before the child controls exist does
    /// nothing.
    /// </summary>
    private readonly bool _ready;

    public IssuesPanel()
    {
        FillColor = PanelFill;
        BorderColor = Theme.WarningBorder;
        AccessibleName = "Hinweise der letzten Analyse";
        _title = new Label
        {
            AutoSize = true,
            Text = "Hinweise der letzten Analyse",
            Font = Theme.Font(10.5F, FontStyle.Bold),
            ForeColor = Theme.Text,
            BackColor = PanelFill
        };
        _closeButton = new ModernButton
        {
            Text = "Schließen",
            AccessibleName = "Hinweise schließen"
        };
        Theme.StyleGhostButton(_closeButton, PanelFill, true);
        // The panel does not hide itself; the host decides what closing means.
        _closeButton.Click += (_, _) => CloseRequested?.Invoke();
        _footnote = new Label
        {
            AutoSize = false,
            Font = Theme.Font(9F),
            ForeColor = Theme.MutedText,
            BackColor = PanelFill
        };
        Controls.Add(_title);
        Controls.Add(_closeButton);
        Controls.Add(_footnote);
        _ready = true;
    }

    public event Action? CloseRequested;

    public event Action<string>? PathRequested;

    internal static string KindLabel(ScanIssueKind kind) => kind switch
    {
        ScanIssueKind.AccessDenied => "Zugriff verweigert",
        ScanIssueKind.NotFound => "Nicht mehr vorhanden",
        ScanIssueKind.IoError => "Lesefehler",
        ScanIssueKind.ReparsePointSkipped => "Verknüpfung übersprungen",
        ScanIssueKind.SizeEstimated => "Größe geschätzt",
        _ => "Sonstige Hinweise"
    };

    public void SetIssues(IReadOnlyList<ScanIssue> issues, long totalCount)
    {
        // The labels from the previous call are removed from the panel and the tooltip and
        // disposed, so repeated calls neither pile up controls nor keep their handles.
        foreach ((Label summary, Label path) in _groups)
        {
            Controls.Remove(summary);
            Controls.Remove(path);
            _toolTip.SetToolTip(path, null);
            summary.Dispose();
            path.Dispose();
        }
        _groups.Clear();

        // Groups are sorted by issue count, largest first; ties keep the order in which their
        // kinds first appear, because LINQ ordering is stable.
        var categories = issues.GroupBy(issue => issue.Kind).OrderByDescending(group => group.Count());
        foreach (IGrouping<ScanIssueKind, ScanIssue> category in categories)
        {
            ScanIssue first = category.First();
            var summary = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Text = $"{category.Count():N0} × {KindLabel(category.Key)}",
                Font = Theme.Font(9.75F, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = PanelFill
            };
            var detail = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Text = category.Count() > 1 ? first.Path + " und " + (category.Count() - 1).ToString("N0") + " weitere" : first.Path,
                Font = Theme.Font(9.75F),
                ForeColor = Theme.MutedText,
                BackColor = PanelFill,
                Cursor = Cursors.Hand,
                AccessibleName = KindLabel(category.Key) + ": " + first.Path + " im Baum anzeigen"
            };
            // Captured in a local per group so that each label's handler reports its own first
            // path.
            string clickedPath = first.Path;
            detail.Click += (_, _) => PathRequested?.Invoke(clickedPath);
            detail.MouseEnter += (_, _) => detail.ForeColor = Theme.Primary;
            detail.MouseLeave += (_, _) => detail.ForeColor = Theme.MutedText;
            // The tooltip lists at most six entries, so large groups do not produce an oversized
            // tooltip.
            IEnumerable<string> preview = category.Take(6).Select(issue => issue.Path + " – " + issue.Message);
            _toolTip.SetToolTip(detail, string.Join(Environment.NewLine, preview) + Environment.NewLine + "Klicken, um den ersten Eintrag im Baum zu zeigen.");
            _groups.Add((summary, detail));
            Controls.Add(summary);
            Controls.Add(detail);
        }

        // The prefix appears only when the caller passed fewer issues than were counted in total.
        string hidden = totalCount > issues.Count ? $"Gezeigt werden {issues.Count:N0} von {totalCount:N0} Hinweisen. " : string.Empty;
        _footnote.Text = hidden + "Nicht lesbare Ordner blockieren den restlichen Scan nicht. Als Administrator neu starten, um geschützte Ordner mitzuzählen.";
        // Forces OnLayout to place the new labels right away.
        PerformLayout();
    }

    /// <summary>
    /// For example, at 96 DPI a width of 600 gives two columns; below 480 gives one, and from 760
    /// up gives three.
    /// </summary>
    private int Columns(int width) => width < Scale(760) ? (width < Scale(480) ? 1 : 2) : 3;

    public int MeasureHeight(int width)
    {
        int contentWidth = Math.Max(Scale(120), width - Scale(32));
        // Ceiling division: five groups in two columns need three rows, and no groups need none.
        int rows = (_groups.Count + Columns(width) - 1) / Math.Max(1, Columns(width));
        int footHeight = TextRenderer.MeasureText(_footnote.Text, _footnote.Font, new Size(contentWidth, int.MaxValue),
            TextFormatFlags.WordBreak).Height;
        // The terms mirror OnLayout: top margin, header row, gap, group rows, gap, footnote and
        // bottom margin. Changing either method without the other makes the measured height wrong.
        return Scale(14) + Scale(34) + Scale(4) + rows * Scale(44) + Scale(4) + footHeight + Scale(14);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (!_ready)
        {
            return;
        }

        int inset = Scale(16);
        int contentWidth = Math.Max(Scale(120), ClientSize.Width - inset * 2);
        int top = Scale(14);
        Size closeSize = _closeButton.GetPreferredSize(Size.Empty);
        // The button is right-aligned and reaches 8 scaled pixels into the right inset; the title
        // is then centred vertically against the button height.
        _closeButton.SetBounds(inset + contentWidth - closeSize.Width + Scale(8), top, closeSize.Width, _closeButton.Height);
        _title.Location = new Point(inset, top + (_closeButton.Height - _title.PreferredHeight) / 2);

        int rowTop = top + Scale(34) + Scale(4);
        int columns = Columns(ClientSize.Width);
        int gap = Scale(16);
        // Columns share the width left after the gaps between them; the remainder of the integer
        // division stays unused at the right.
        int itemWidth = (contentWidth - (columns - 1) * gap) / columns;
        for (int i = 0; i < _groups.Count; i++)
        {
            // Row-major placement: with three columns, item 4 lands in row 1, column 1.
            int row = i / columns;
            int column = i % columns;
            int x = inset + column * (itemWidth + gap);
            int y = rowTop + row * Scale(44);
            _groups[i].Summary.SetBounds(x, y, itemWidth, Scale(20));
            _groups[i].Path.SetBounds(x, y + Scale(20), itemWidth, Scale(18));
        }

        int footTop = rowTop + ((_groups.Count + columns - 1) / columns) * Scale(44) + Scale(4);
        int footHeight = TextRenderer.MeasureText(_footnote.Text, _footnote.Font, new Size(contentWidth, int.MaxValue),
            TextFormatFlags.WordBreak).Height;
        _footnote.SetBounds(inset, footTop, contentWidth, footHeight + Scale(2));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tooltip is a component rather than a child control, so it is disposed here
            // explicitly.
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96.0);
}

internal static class AppIconAssets
{
    private const string BrandIconResourceName = "FileAgent.BrandIcon.png";

    public static Image LoadBrandIcon()
    {
        using Stream stream = typeof(AppIconAssets).Assembly.GetManifestResourceStream(BrandIconResourceName)
            ?? throw new InvalidOperationException("Das eingebettete FileAgent-Symbol wurde nicht gefunden.");
        using Image source = Image.FromStream(stream, false, true);
        return new Bitmap(source);
    }
}
