/*
 * Lays out the left column of the window at fixed offsets. The brand sits at the top, the
 * navigation buttons stack below it, the terms button is pinned to the bottom and the target card
 * sits just above it. Each navigation button's full label is kept so that Collapsed can blank the
 * labels and restore them. The target card is hidden while collapsed or while no caption is set.
 * AddNavigationButton, SetTarget and Collapsed all end by re-running layout.
 */
using System.ComponentModel;

namespace FileAgent.WinForms;

/// <summary>
/// The left column of the main window: the brand at the top, the page navigation below it, and at
/// the bottom the current or last scan target with its drive usage and the button for the terms
/// of use. Collapsed, it shows only the icons.
/// </summary>
internal sealed class SidebarPanel : Panel
{
    private readonly PictureBox _brandIcon;
    private readonly Label _brandTitle;
    private readonly Label _brandSubtitle;
    /// <summary>
    /// Holds each button's full label, because its own Text is emptied while collapsed and could
    /// not be restored from the button.
    /// </summary>
    private readonly List<(NavigationButton Button, string Text)> _navigationButtons = [];
    private readonly CardPanel _targetCard;
    private readonly Label _targetCaption;
    private readonly Label _targetLabel;
    private readonly StorageUsageBar _targetUsage;
    private readonly ToolTip _toolTip = new();
    private bool _collapsed;

    public SidebarPanel(Image brandIcon)
    {
        BackColor = Theme.Surface;
        AccessibleName = "Seitenleiste";
        _brandIcon = new PictureBox { Image = brandIcon, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(Theme.Scale(36), Theme.Scale(36)), BackColor = Theme.Surface };
        _brandTitle = new Label { AutoSize = true, Text = "FileAgent", Font = Theme.Font(13f, FontStyle.Bold), ForeColor = Theme.PrimaryDark, BackColor = Theme.Surface };
        _brandSubtitle = new Label { AutoSize = true, Text = "Speicheranalyse", Font = Theme.Font(8.75f), ForeColor = Theme.MutedText, BackColor = Theme.Surface };
        _targetCard = new CardPanel { FillColor = Theme.SurfaceMuted, Visible = false, AccessibleName = "Scan-Ziel" };
        _targetCaption = new Label { AutoSize = false, Font = Theme.Font(8f, FontStyle.Bold), ForeColor = Theme.MutedText, BackColor = Theme.SurfaceMuted };
        _targetLabel = new Label { AutoSize = false, AutoEllipsis = true, Font = Theme.Font(9.5f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Theme.SurfaceMuted };
        _targetUsage = new StorageUsageBar { Visible = false, Height = Theme.Scale(6) };
        _targetCard.Controls.Add(_targetCaption);
        _targetCard.Controls.Add(_targetLabel);
        _targetCard.Controls.Add(_targetUsage);
        TermsButton = new ModernButton { Text = "Nutzungsbedingungen", Icon = UiIcon.ShieldCheck, TextAlign = ContentAlignment.MiddleLeft, AccessibleName = "Nutzungsbedingungen anzeigen" };
        Theme.StyleGhostButton(TermsButton, Theme.Surface);
        Controls.Add(_brandIcon);
        Controls.Add(_brandTitle);
        Controls.Add(_brandSubtitle);
        Controls.Add(_targetCard);
        Controls.Add(TermsButton);
    }

    public ModernButton TermsButton { get; }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            _collapsed = value;
            foreach (var (button, text) in _navigationButtons)
            {
                // Only the labels are cleared, so the icons stay. The panel does not change its
                // own width here; the buttons follow whatever ClientSize it is given.
                button.Text = value ? string.Empty : text;
            }

            TermsButton.Text = value ? string.Empty : "Nutzungsbedingungen";
            PerformLayout();
            Invalidate();
        }
    }

    public NavigationButton AddNavigationButton(string text, UiIcon icon)
    {
        // A new button takes on the current collapsed state, and its AccessibleName keeps the full
        // text even while its label is blank.
        var button = new NavigationButton { Text = _collapsed ? string.Empty : text, Icon = icon, AccessibleName = text };
        _navigationButtons.Add((button, text));
        Controls.Add(button);
        PerformLayout();
        return button;
    }

    /// <summary>
    /// Shows the scan target: a caption such as "AKTUELLES ZIEL", its name and size, the share of
    /// its drive in use when known, and a tooltip. A null caption hides the target.
    /// </summary>
    public void SetTarget(string? caption, string? label, double? usedFraction, string? tooltip)
    {
        // OnLayout recomputes this from the caption text, and PerformLayout below runs it. So an
        // empty caption also ends up hidden, not only a null one.
        _targetCard.Visible = caption is not null && !_collapsed;
        _targetCaption.Text = caption ?? string.Empty;
        _targetLabel.Text = label ?? string.Empty;
        _targetUsage.Visible = usedFraction is not null;
        _targetUsage.Fraction = usedFraction ?? 0;
        // A null fraction compares as false here, so an unknown usage gets the primary colour.
        // Above 90 %, for example 0.95, the bar turns to the warning colour.
        _targetUsage.FillColor = usedFraction > 0.9 ? Theme.Warning : Theme.Primary;
        _toolTip.SetToolTip(_targetCard, tooltip);
        _toolTip.SetToolTip(_targetLabel, tooltip);
        PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Layout can run before the constructor has created the children, so it does nothing until
        // the target card exists.
        if (_targetCard is null)
        {
            return;
        }

        // The inset is 14 px when collapsed and 16 px otherwise, and the content is never narrower
        // than 40 px.
        var inset = Theme.Scale(_collapsed ? 14 : 16);
        var width = Math.Max(Theme.Scale(40), ClientSize.Width - inset * 2);
        // When collapsed, the icon is centred in the narrow column. Otherwise it starts at the
        // inset, next to the hidden brand labels.
        _brandIcon.Location = new Point(_collapsed ? (ClientSize.Width - _brandIcon.Width) / 2 : inset, Theme.Scale(22));
        _brandTitle.Visible = _brandSubtitle.Visible = !_collapsed;
        _brandTitle.Location = new Point(_brandIcon.Right + Theme.Scale(10), Theme.Scale(18));
        _brandSubtitle.Location = new Point(_brandIcon.Right + Theme.Scale(11), Theme.Scale(42));

        var top = Theme.Scale(86);
        foreach (var (button, _) in _navigationButtons)
        {
            button.SetBounds(inset, top, width, Theme.Scale(40));
            // The buttons are 40 px tall at a 44 px step, which leaves 4 px between them, starting
            // at y 86.
            top += Theme.Scale(44);
        }

        TermsButton.SetBounds(inset, ClientSize.Height - Theme.Scale(56), width, Theme.Scale(38));
        _targetCard.Visible = !_collapsed && _targetCaption.Text.Length > 0;
        // The card is 84 px tall with the usage bar and 68 px without it, and it sits 12 px above
        // the terms button. For a height of 700, the terms button's top is 644 and a card with the
        // bar starts at 644 - 12 - 84 = 548.
        var cardHeight = Theme.Scale(_targetUsage.Visible ? 84 : 68);
        _targetCard.SetBounds(inset, TermsButton.Top - Theme.Scale(12) - cardHeight, width, cardHeight);
        var cardInset = Theme.Scale(12);
        var cardWidth = Math.Max(1, width - cardInset * 2);
        _targetCaption.SetBounds(cardInset, Theme.Scale(10), cardWidth, Theme.Scale(18));
        _targetLabel.SetBounds(cardInset, Theme.Scale(30), cardWidth, Theme.Scale(22));
        // At y 62 and 6 px tall, the bar fits only the 84 px card. In the 68 px card it is hidden
        // anyway.
        _targetUsage.SetBounds(cardInset, Theme.Scale(62), cardWidth, Theme.Scale(6));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The thin line that separates the sidebar from the workspace.
        using var pen = new Pen(Theme.Border);
        // The line is drawn on the last pixel column, so it lies inside the client area.
        e.Graphics.DrawLine(pen, ClientSize.Width - 1, 0, ClientSize.Width - 1, ClientSize.Height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tooltip component is not among the Controls, so the base dispose does not reach
            // it, and it is released here.
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }
}
