/*
 * Shows a borderless, rounded confirmation dialog before entries are moved to the Windows recycle
 * bin. The constructor builds a German summary sentence from the number of files and folders and
 * the total allocated size. It then lists up to six paths when more than one entry is selected.
 * The header, body and footer are docked panels, and the window height is computed from the list
 * height. Confirming closes with DialogResult.Yes. The cancel button, the close button and Escape
 * all close with Cancel.
 */
using System.Drawing.Drawing2D;
using FileAgent.Core;

namespace FileAgent.WinForms;

/// <summary>
/// Within this dialog only Path and IsDirectory are read. The size shown comes from the separate
/// allocatedSize argument.
/// </summary>
sealed record RecycleSelection(string Path, bool IsDirectory, long AllocatedSize, long FileCount = 0, long DirectoryCount = 0);

sealed class RecycleConfirmDialog : Form
{
    private const int DialogRadius = 20;

    public RecycleConfirmDialog(IReadOnlyList<RecycleSelection> selection, long allocatedSize)
    {
        Text = "In den Papierkorb verschieben?";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.Font(10.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        ClientSize = new Size(520, 320);
        AccessibleName = "In den Papierkorb verschieben?";

        // Every entry that is not a directory counts as a file, so fileCount plus directoryCount
        // always equals selection.Count.
        var fileCount = selection.Count(item => !item.IsDirectory);
        var directoryCount = selection.Count - fileCount;
        // The two singular cases apply only when the selection has exactly one entry, so
        // selection[0] is that entry. A single file shows just its name, while a single folder
        // shows its full path. Examples: 3 files give "3 Dateien", 2 folders give "2 Ordner", and
        // 2 files plus 1 folder give "3 Einträge". An empty selection matches (_, 0) and gives "0
        // Dateien".
        var itemPhrase = (fileCount, directoryCount) switch
        {
            ( > 0, 0) when fileCount == 1 => $"Die Datei „{System.IO.Path.GetFileName(selection[0].Path)}“",
            (0, > 0) when directoryCount == 1 => $"Der Ordner „{selection[0].Path}“",
            (_, 0) => $"{fileCount:N0} Dateien",
            (0, _) => $"{directoryCount:N0} Ordner",
            _ => $"{selection.Count:N0} Einträge"
        };
        var verb = selection.Count == 1 ? "wird" : "werden";

        var header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Theme.Surface };
        var accent = new Panel { BackColor = Theme.Accent, Location = new Point(24, 24), Size = new Size(4, 28) };
        // The rounded clip is rebuilt on every resize. Changing the height from 28 to 29 right
        // after attaching the handler forces a Resize, so the clip is applied once at startup.
        accent.Resize += (_, _) =>
        {
            using var path = Theme.RoundedRectangle(new RectangleF(0, 0, accent.Width, accent.Height), 2);
            accent.Region = new Region(path);
        };
        accent.Size = new Size(4, 29);
        var title = new Label
        {
            AutoSize = false,
            Text = "In den Papierkorb verschieben?",
            Font = Theme.Font(14.5f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(40, 20),
            Size = new Size(400, 36),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var closeButton = new ModernButton
        {
            Icon = UiIcon.Close,
            Size = new Size(34, 34),
            Location = new Point(ClientSize.Width - 24 - 34, 18),
            AccessibleName = "Schließen",
            DialogResult = DialogResult.Cancel
        };
        Theme.StyleGhostButton(closeButton, Theme.Surface);
        closeButton.Padding = new Padding(0);
        header.Controls.Add(accent);
        header.Controls.Add(title);
        header.Controls.Add(closeButton);
        // Keeps the close button 24 px from the right edge. The title then ends 12 px before the
        // button, but never becomes narrower than 120 px.
        header.Resize += (_, _) =>
        {
            closeButton.Location = new Point(header.ClientSize.Width - 24 - closeButton.Width, 18);
            title.Width = Math.Max(120, closeButton.Left - 12 - title.Left);
        };

        var body = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(251, 253, 255),
            Padding = new Padding(40, 4, 24, 16)
        };
        var message = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 64,
            Text = $"{itemPhrase} mit {SizeFormatter.Format(allocatedSize, approximate: false)} {verb} in den Windows-Papierkorb verschoben. " +
                   "Mit Strg+Z oder über den Papierkorb lässt sich die Aktion rückgängig machen.",
            Font = Theme.Font(11.25f),
            ForeColor = Theme.SubtleText
        };
        var list = new Panel { Dock = DockStyle.Top, Height = 0, BackColor = Color.Transparent };
        // With 10 entries, the first six paths are shown plus "… und 4 weitere Einträge", making
        // seven lines.
        var items = selection.Take(6).Select(item => item.Path).ToList();
        if (selection.Count > items.Count)
        {
            items.Add($"… und {selection.Count - items.Count:N0} weitere Einträge");
        }

        // The path list is shown only when more than one entry is selected. For a single entry its
        // height stays 0 and it takes no space.
        if (selection.Count > 1)
        {
            var y = 0;
            foreach (var item in items)
            {
                list.Controls.Add(new Label
                {
                    AutoSize = false,
                    AutoEllipsis = true,
                    Text = item,
                    Font = Theme.Font(9.0f),
                    ForeColor = Theme.MutedText,
                    Location = new Point(0, y),
                    Size = new Size(440, 18),
                    Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
                });
                y += 18;
            }

            list.Height = y + 8;
        }

        body.Controls.Add(list);
        body.Controls.Add(message);
        // Docked controls are laid out from the back of the z-order. Keeping the list in front
        // makes the message dock at the top and the list directly beneath it.
        list.BringToFront();

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 74, BackColor = Theme.SurfaceMuted };
        var separator = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
        var cancelButton = new ModernButton
        {
            Text = "Abbrechen",
            Size = new Size(120, 42),
            CornerRadius = 10,
            DialogResult = DialogResult.Cancel,
            AccessibleName = "Abbrechen"
        };
        Theme.StyleSecondaryButton(cancelButton);
        cancelButton.Height = 42;
        // Confirming closes with Yes, whereas every other way of closing gives Cancel.
        var confirmButton = new ModernButton
        {
            Text = "Verschieben",
            Icon = UiIcon.Trash,
            Size = new Size(150, 42),
            CornerRadius = 10,
            DialogResult = DialogResult.Yes,
            AccessibleName = "In den Papierkorb verschieben"
        };
        Theme.StyleDangerButton(confirmButton);
        // The height is set again after styling so both buttons stay 42 px tall. That matches the
        // 42 used to centre them vertically in the footer.
        confirmButton.Height = 42;

        footer.Controls.Add(separator);
        footer.Controls.Add(cancelButton);
        footer.Controls.Add(confirmButton);
        // Each button grows to its preferred width, with a minimum of 132 or 112 px. The confirm
        // button sits 24 px from the right and is centred vertically, which is 16 px in a 74 px
        // footer. The cancel button sits 10 px to its left.
        footer.Resize += (_, _) =>
        {
            confirmButton.Width = Math.Max(132, confirmButton.GetPreferredSize(Size.Empty).Width);
            cancelButton.Width = Math.Max(112, cancelButton.GetPreferredSize(Size.Empty).Width);
            confirmButton.Location = new Point(footer.ClientSize.Width - 24 - confirmButton.Width, (footer.ClientSize.Height - 42) / 2);
            cancelButton.Location = new Point(confirmButton.Left - 10 - cancelButton.Width, confirmButton.Top);
        };

        // The Fill body is added first so it docks last and takes only the space left by the
        // header and footer.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
        CancelButton = cancelButton;
        // The 136 px is the header (68), the message (64) and the body's top padding (4). The
        // extra 16 is the bottom padding and 74 is the footer. One entry gives 226 px; ten entries
        // give 136 + 134 + 16 + 74 = 360 px.
        ClientSize = new Size(520, 136 + list.Height + 16 + 74);
        // Focus starts on Abbrechen, so pressing Enter right away cancels instead of moving
        // anything.
        Load += (_, _) => cancelButton.Focus();
        Resize += (_, _) => ApplyRoundedRegion();
        ApplyRoundedRegion();
    }

    /// <summary>
    /// In high-contrast mode, or below 8 px in either direction, the window stays rectangular.
    /// Otherwise the corner radius scales with DPI, for example 20 px at 96 DPI and 30 px at 144
    /// DPI. The old region is disposed only after the new one is assigned.
    /// </summary>
    private void ApplyRoundedRegion()
    {
        if (SystemInformation.HighContrast || Width < 8 || Height < 8)
        {
            Region = null;
            return;
        }

        using var path = Theme.RoundedRectangle(new RectangleF(0, 0, Width, Height), DialogRadius * Theme.DeviceDpi / 96f);
        var previous = Region;
        Region = new Region(path);
        previous?.Dispose();
    }

    /// <summary>
    /// Because the window has no border, the outline is drawn here. It uses the same radius, inset
    /// by half a pixel so the stroke falls inside the clipped region.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var border = new Pen(Theme.BorderStrong);
        using var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), DialogRadius * Theme.DeviceDpi / 96f);
        e.Graphics.DrawPath(border, path);
    }

    /// <summary>
    /// With KeyPreview enabled, the form receives Escape even while a child control has focus. It
    /// closes with Cancel and marks the key as handled.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            e.Handled = true;
        }
    }
}
