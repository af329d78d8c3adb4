/*
 * Shows a borderless, rounded popup that filters a fixed list of commands as the user types and
 * runs the chosen one. Each text change rebuilds `_visible`, refills the owner-drawn list and
 * resizes the window to fit the matches. Arrow keys and Enter are caught in the search box, so
 * focus stays there while the list selection moves. Running a command closes the palette first and
 * then posts the command to the owner's message loop. Escape, or the window losing activation,
 * closes the palette without running anything.
 */
using System.Drawing.Drawing2D;
using System.Linq;

namespace FileAgent.WinForms;

internal sealed class CommandPalette : Form
{
    private const int CsDropShadow = 0x0002_0000; // CS_DROPSHADOW – subtly separates the borderless window from the backdrop
    private const int PaletteWidth = 560;
    private const int ItemHeight = 40;
    private const int MaxVisibleItems = 8;

    private readonly IReadOnlyList<PaletteCommand> _commands;
    private readonly TextBox _search;
    private readonly ListBox _list;
    private readonly Label _empty;
    private readonly Panel _listHost;

    /// <summary>
    /// Matches for the current query, in list order; a list index is always an index into this
    /// list, both for drawing and for running a command.
    /// </summary>
    private List<PaletteCommand> _visible = [];
    /// <summary>
    /// Row under the mouse pointer, or -1 when none; only used to paint the hover background.
    /// </summary>
    private int _hoverIndex = -1;
    /// <summary>
    /// Set by Execute before it calls Close, so the Deactivate raised while closing does not call
    /// Close a second time.
    /// </summary>
    private bool _executing;

    public CommandPalette(IReadOnlyList<PaletteCommand> commands)
    {
        _commands = commands;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = Theme.Surface;
        Font = Theme.Font(10.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Befehlssuche";
        AccessibleName = "Befehlssuche";
        ClientSize = new Size(PaletteWidth, 120);

        // Search header ----------------------------------------------------
        var searchHost = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = Theme.Surface,
            Padding = new Padding(12),
        };
        var field = new FieldPanel
        {
            Dock = DockStyle.Fill,
            AccessibleName = "Befehle durchsuchen",
        };
        var searchIcon = new IconTile
        {
            Icon = UiIcon.Search,
            FillColor = Color.Transparent,
            ForeColor = Theme.MutedText,
            Size = new Size(24, 24),
            Location = new Point(10, 8),
        };
        _search = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = Theme.Font(10.5f),
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            AccessibleDescription = "Seite, Laufwerk oder Befehl suchen …",
            AccessibleName = "Befehle durchsuchen",
        };
        var escHint = new KeyHintLabel { Text = "Esc" };
        field.Controls.Add(searchIcon);
        field.Controls.Add(_search);
        field.Controls.Add(escHint);
        // Keeps the Esc hint right-aligned and the search box between the icon and the hint.
        // Example: field width 536 and hint width 40 put the hint at 486 and the box at x 40 with
        // width 436, leaving 10 px before the hint.
        field.Resize += (_, _) =>
        {
            var hintSize = escHint.GetPreferredSize(Size.Empty);
            escHint.SetBounds(field.Width - 10 - hintSize.Width, (field.Height - hintSize.Height) / 2, hintSize.Width, hintSize.Height);
            var searchHeight = _search.PreferredHeight;
            _search.SetBounds(ItemHeight, (field.Height - searchHeight) / 2, Math.Max(80, escHint.Left - 50), searchHeight);
        };

        searchHost.Controls.Add(field);

        var topSeparator = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };

        // Results ----------------------------------------------------------
        _listHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Surface,
            Padding = new Padding(0, 6, 0, 6),
        };
        _list = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = ItemHeight,
            IntegralHeight = false,
            BackColor = Theme.Surface,
            Font = Theme.Font(10.5f),
            AccessibleName = "Treffer",
        };
        _list.DrawItem += ListOnDrawItem;
        // IndexFromPoint returns -1 below the last row, which clears the hover. The list is
        // repainted only when the hovered row changes.
        _list.MouseMove += (_, e) =>
        {
            var index = _list.IndexFromPoint(e.Location);
            if (index != _hoverIndex)
            {
                _hoverIndex = index;
                _list.Invalidate();
            }

            _list.Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
        };
        _list.MouseLeave += (_, _) =>
        {
            _hoverIndex = -1;
            _list.Invalidate();
        };
        _list.MouseClick += (_, e) =>
        {
            var index = _list.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                Execute(index);
            }
        };

        _empty = new Label
        {
            Dock = DockStyle.Fill,
            Visible = false,
            Text = "Keine Treffer. Versuchen Sie „Analyse“ oder einen Laufwerksbuchstaben.",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.MutedText,
            Font = Theme.Font(9f),
        };
        _listHost.Controls.Add(_list);
        _listHost.Controls.Add(_empty);

        var footer = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            Text = "↑ ↓ wählen   ·   Enter ausführen   ·   Esc schließen",
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 16, 0),
            BackColor = Theme.SurfaceMuted,
            ForeColor = Theme.MutedText,
            Font = Theme.Font(9f),
        };
        var bottomSeparator = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };

        // Docking works from the last-added control backwards. The footer takes the bottom edge
        // with its separator above it, and the search header takes the top with its separator
        // below it. The list host, added first, fills the rest.
        Controls.Add(_listHost);
        Controls.Add(topSeparator);
        Controls.Add(searchHost);
        Controls.Add(bottomSeparator);
        Controls.Add(footer);

        _search.TextChanged += (_, _) => ApplyFilter();
        _search.KeyDown += SearchOnKeyDown;

        // Clicking outside the palette dismisses it like Escape.
        Deactivate += (_, _) =>
        {
            if (!_executing && !IsDisposed)
            {
                Close();
            }
        };

        // Fills the list and sets the height before the window is first shown.
        ApplyFilter();
    }

    /// <summary>
    /// The drop-shadow class style only takes effect when the window handle is created, so it is
    /// added here.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.ClassStyle |= CsDropShadow;
            return parameters;
        }
    }

    /// <summary>
    /// Width is 560 scaled px, but never less than 320 and otherwise 32 px narrower than the owner.
    /// Example at 96 DPI: an owner 1000 wide gives 560, and one 300 wide gives 320. The palette is
    /// centred horizontally, 88 px below the owner's client top.
    /// </summary>
    public void ShowFor(Form owner)
    {
        Owner = owner;
        var bounds = owner.RectangleToScreen(owner.ClientRectangle);
        var width = Math.Min(Scale(PaletteWidth), Math.Max(Scale(320), bounds.Width - Scale(32)));
        Width = width;
        Location = new Point(bounds.Left + (bounds.Width - width) / 2, bounds.Top + Scale(88));
        Show(owner);
        _search.Focus();
    }

    /// <summary>
    /// Clips the window to a rounded rectangle with a 16 px scaled radius. High contrast and very
    /// small sizes keep a plain rectangle instead.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (SystemInformation.HighContrast || Width < 8 || Height < 8)
        {
            Region = null;
            return;
        }

        using var path = Theme.RoundedRectangle(new RectangleF(0, 0, Width, Height), Scale(16));
        var previous = Region;
        Region = new Region(path);
        // The old region is disposed only after the new one is assigned, so the form never points
        // to a disposed region.
        previous?.Dispose();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Theme.BorderStrong);
        // The half-pixel inset keeps the 1 px outline inside the clipped region so it is not cut
        // off.
        using var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Scale(16));
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// Runs before the focused child sees the key, so Escape closes the palette even while the text
    /// box has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void SearchOnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Down:
                MoveSelection(1);
                // SuppressKeyPress stops the text box from moving its caret or beeping, so these
                // keys only drive the list.
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Up:
                MoveSelection(-1);
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Enter:
                if (_list.SelectedIndex >= 0)
                {
                    Execute(_list.SelectedIndex);
                }
                e.Handled = e.SuppressKeyPress = true;
                break;
        }
    }

    private void MoveSelection(int delta)
    {
        if (_visible.Count == 0)
        {
            return;
        }

        // Wraps around in both directions, and adding Count keeps the left operand non-negative.
        // Example: with 5 items, 0 − 1 gives (0 − 1 + 5) % 5 = 4, and 4 + 1 gives 0.
        var next = (_list.SelectedIndex + delta + _visible.Count) % _visible.Count;
        _list.SelectedIndex = next;
    }

    private void ApplyFilter()
    {
        // An empty query after trimming matches every command. Otherwise the label or the group
        // must contain it, ignoring case under the current culture.
        var query = _search.Text.Trim();
        _visible = _commands.Where(command => query.Length == 0
            || command.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || command.Group.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var command in _visible)
        {
            // Only labels go into the ListBox. ListOnDrawItem reads the full command from
            // `_visible` by the same index.
            _ = _list.Items.Add(command.Label);
        }

        _list.EndUpdate();
        if (_visible.Count > 0)
        {
            // The first match is preselected so that Enter works right after typing.
            _list.SelectedIndex = 0;
        }

        _empty.Visible = _visible.Count == 0;
        _list.Visible = _visible.Count > 0;
        // At least one row is kept so the empty-state label has room, and beyond 8 matches the
        // list scrolls.
        var visibleItems = Math.Clamp(_visible.Count, 1, MaxVisibleItems);
        // Header 64 + separator 1 + list padding 12 + rows × 40 + separator 1 + footer 36, each
        // scaled. Example at 96 DPI with 3 matches: 64 + 1 + 12 + 120 + 1 + 36 = 234.
        ClientSize = new Size(ClientSize.Width, Scale(64) + 1 + Scale(12) + (Scale(ItemHeight) * visibleItems) + 1 + Scale(36));
    }

    private void Execute(int index)
    {
        if (index < 0 || index >= _visible.Count)
        {
            return;
        }

        var command = _visible[index];
        // Owner is read before Close, and the command is posted with BeginInvoke so it runs after
        // the palette is gone. Without a live owner it runs right away.
        var owner = Owner;
        _executing = true;
        Close();
        if (owner is not null && !owner.IsDisposed)
        {
            _ = owner.BeginInvoke(command.Execute);
        }
        else
        {
            command.Execute();
        }
    }

    private void ListOnDrawItem(object? sender, DrawItemEventArgs e)
    {
        // The ListBox can request a draw with index -1 or a stale index while it is being
        // refilled. Those requests are ignored.
        if (e.Index < 0 || e.Index >= _visible.Count)
        {
            return;
        }

        var command = _visible[e.Index];
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var selected = (e.State & DrawItemState.Selected) != 0;
        var hovered = e.Index == _hoverIndex;
        var highContrast = SystemInformation.HighContrast;

        // Selected wins over hovered. In high contrast only the system highlight and window
        // colours are used.
        using (var backgroundBrush = new SolidBrush(highContrast
            ? (selected ? SystemColors.Highlight : SystemColors.Window)
            : selected ? Theme.SoftBlue : (hovered ? Theme.MenuHover : Theme.Surface)))
        {
            graphics.FillRectangle(backgroundBrush, e.Bounds);
        }

        var textBrushColor = highContrast
            ? (selected ? SystemColors.HighlightText : SystemColors.WindowText)
            : selected ? Theme.Primary : Theme.Text;
        var iconSize = Scale(18);
        var iconRect = new RectangleF(e.Bounds.X + Scale(16), e.Bounds.Y + ((e.Bounds.Height - iconSize) / 2f), iconSize, iconSize);
        // Commands without an icon get a chevron, so every row's label starts at the same x
        // position.
        Theme.DrawIcon(graphics, command.Icon == UiIcon.None ? UiIcon.ChevronRight : command.Icon, iconRect, highContrast ? textBrushColor : selected ? Theme.Primary : Theme.MutedText);

        // The bold badge font is created and disposed on every row draw.
        using var badgeFont = Theme.Font(9f, FontStyle.Bold);
        var groupSize = TextRenderer.MeasureText(graphics, command.Group, badgeFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        // The group badge is right-aligned 16 px from the row edge and is 16 px wider than its
        // measured text, giving 8 px padding on each side.
        var badgeRect = new RectangleF(
            e.Bounds.Right - Scale(16) - groupSize.Width - Scale(16),
            e.Bounds.Y + ((e.Bounds.Height - Scale(24)) / 2f),
            groupSize.Width + Scale(16),
            Scale(24));
        using (var badgePath = Theme.RoundedRectangle(badgeRect, Scale(8)))
        using (var badgeBrush = new SolidBrush(highContrast ? SystemColors.Window : Theme.Background))
        using (var borderPen = new Pen(highContrast ? SystemColors.WindowText : Theme.Border))
        {
            graphics.FillPath(badgeBrush, badgePath);
            graphics.DrawPath(borderPen, badgePath);
        }

        TextRenderer.DrawText(graphics, command.Group, badgeFont, Rectangle.Round(badgeRect), highContrast ? SystemColors.WindowText : Theme.SubtleText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // The label fills the space between icon and badge with 12 px gaps, and long labels end in
        // an ellipsis rather than running under the badge.
        var textRect = Rectangle.FromLTRB(
            (int)iconRect.Right + Scale(12),
            e.Bounds.Top,
            (int)badgeRect.Left - Scale(12),
            e.Bounds.Bottom);
        TextRenderer.DrawText(graphics, command.Label, _list.Font, textRect, textBrushColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Converts a design size at 96 DPI to device pixels. Example: at 144 DPI, 16 becomes 24.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * Theme.DeviceDpi / 96d);
}
