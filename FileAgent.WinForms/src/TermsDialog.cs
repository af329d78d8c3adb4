using FileAgent.Core;

namespace FileAgent.WinForms;

/// <summary>
/// Shows UsageTerms.Text. At first start it asks for consent: accepting returns OK and declining
/// returns Cancel, which ends the program. Opened later from the sidebar or the palette, it only
/// shows the text with a close button.
/// </summary>
internal sealed class TermsDialog : Form
{
    public TermsDialog(bool acceptanceRequired = false, bool canDecline = true)
    {
        Text = acceptanceRequired ? "FileAgent – Nutzungsbedingungen annehmen" : "FileAgent – Nutzungsbedingungen";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = acceptanceRequired;
        BackColor = Theme.Background;
        Font = Theme.Font(9.75f);
        ClientSize = new Size(760, 640);
        MinimumSize = new Size(520, 420);

        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Background, Padding = new Padding(24, 18, 24, 0) };
        header.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Nutzungsbedingungen",
            Font = Theme.Font(15f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(22, 14)
        });
        header.Controls.Add(new Label
        {
            AutoSize = true,
            Text = acceptanceRequired
                ? $"Version {UsageTerms.Version} · Stand {UsageTerms.EffectiveDate} · Bitte lesen und zustimmen, um FileAgent zu verwenden."
                : $"Version {UsageTerms.Version} · Stand {UsageTerms.EffectiveDate}",
            ForeColor = Theme.MutedText,
            Location = new Point(24, 48)
        });

        var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 8, 12) };
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.Font(10f),
            Text = UsageTerms.Text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            AccessibleName = "Text der Nutzungsbedingungen"
        };
        card.Controls.Add(text);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 0, 24, 0), BackColor = Theme.Background };
        body.Controls.Add(card);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 68,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(24, 14, 20, 0),
            BackColor = Theme.Background
        };
        if (acceptanceRequired)
        {
            var accept = new ModernButton { Text = "Zustimmen und fortfahren", DialogResult = DialogResult.OK, AutoSize = false };
            Theme.StylePrimaryButton(accept);
            accept.Width = accept.GetPreferredSize(Size.Empty).Width;
            footer.Controls.Add(accept);
            AcceptButton = accept;
            if (canDecline)
            {
                var decline = new ModernButton { Text = "Ablehnen und beenden", DialogResult = DialogResult.Cancel };
                Theme.StyleSecondaryButton(decline);
                decline.Width = decline.GetPreferredSize(Size.Empty).Width;
                footer.Controls.Add(decline);
                CancelButton = decline;
            }
        }
        else
        {
            var close = new ModernButton { Text = "Schließen", DialogResult = DialogResult.OK };
            Theme.StylePrimaryButton(close);
            close.Width = close.GetPreferredSize(Size.Empty).Width;
            footer.Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
        }

        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
        // The text starts at its top, not with everything selected.
        Shown += (_, _) =>
        {
            text.SelectionStart = 0;
            text.SelectionLength = 0;
            footer.Controls[0].Focus();
        };
    }
}
