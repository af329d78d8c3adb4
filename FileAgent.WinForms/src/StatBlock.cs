using System.ComponentModel;

namespace FileAgent.WinForms;

/// <summary>
/// A key figure: small uppercase caption above a bold value in the given point size. The
/// preferred size fits both texts.
/// </summary>
internal sealed class StatBlock : Control
{
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    private readonly string _caption;
    private readonly Font _captionFont = Theme.Font(8.5f, FontStyle.Bold);
    private string _value = "–";

    public StatBlock(string caption, float valueSize)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        _caption = caption;
        Font = Theme.Font(valueSize, FontStyle.Bold);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        AccessibleName = caption;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Value
    {
        get => _value;
        set { _value = value; Invalidate(); }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        var caption = TextRenderer.MeasureText(_caption, _captionFont, Size.Empty, Flags);
        var value = TextRenderer.MeasureText(_value, Font, Size.Empty, Flags);
        return new Size(Math.Max(caption.Width, value.Width) + Theme.Scale(2), caption.Height + Theme.Scale(2) + value.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var highContrast = SystemInformation.HighContrast;
        var captionHeight = TextRenderer.MeasureText(e.Graphics, _caption, _captionFont, Size.Empty, Flags).Height;
        TextRenderer.DrawText(e.Graphics, _caption, _captionFont, new Rectangle(0, 0, Width, captionHeight),
            highContrast ? SystemColors.WindowText : Theme.MutedText, Flags | TextFormatFlags.EndEllipsis);
        var top = captionHeight + Theme.Scale(2);
        TextRenderer.DrawText(e.Graphics, _value, Font, new Rectangle(0, top, Width, Math.Max(1, Height - top)),
            highContrast ? SystemColors.WindowText : Theme.Text, Flags | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _captionFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
