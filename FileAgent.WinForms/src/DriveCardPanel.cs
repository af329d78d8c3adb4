/*
 * The card turns a click on itself or on any bound non-button descendant, and Enter or Space, into
 * PerformActivate, which focuses the card and then invokes Activated. Hover and focus both feed
 * SetHighlighted, which switches the border between Theme.Primary and Theme.Border.
 * BindInteractiveChildren wires only the children present when it is called, so it has to run
 * after the card's content is built. The outline stays while either the pointer is over the card
 * or the card has focus.
 */
using System.ComponentModel;

namespace FileAgent.WinForms;

/// <summary>
/// Card of one drive on the overview. The whole card, including its children, acts as one push
/// button that raises Activated; it is outlined while hovered or focused.
/// </summary>
internal sealed class DriveCardPanel : CardPanel
{
    private bool _highlighted;

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action? Activated { get; set; }

    public DriveCardPanel()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        Radius = 18;
    }

    public void PerformActivate()
    {
        // Focusing first moves the keyboard position and the outline to this card, even when a
        // child was clicked.
        Focus();
        Activated?.Invoke();
    }

    public void BindInteractiveChildren() => BindChildren(Controls);

    protected override void OnClick(EventArgs eventArgs)
    {
        base.OnClick(eventArgs);
        PerformActivate();
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        base.OnMouseEnter(eventArgs);
        SetHighlighted(true);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        // MouseLeave also fires when the pointer moves onto a child, so the pointer position is
        // checked before the outline drops.
        if (!ClientRectangle.Contains(PointToClient(Control.MousePosition)))
            SetHighlighted(Focused);
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        base.OnGotFocus(eventArgs);
        SetHighlighted(true);
    }

    protected override void OnLostFocus(EventArgs eventArgs)
    {
        base.OnLostFocus(eventArgs);
        SetHighlighted(ClientRectangle.Contains(PointToClient(Control.MousePosition)));
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        if (eventArgs.KeyCode is Keys.Enter or Keys.Space)
        {
            PerformActivate();
            eventArgs.Handled = true;
        }
    }

    private void BindChildren(Control.ControlCollection controls)
    {
        foreach (Control control in controls)
        {
            control.Cursor = Cursors.Hand;
            control.MouseEnter += (_, _) => SetHighlighted(true);
            control.MouseLeave += (_, _) =>
            {
                if (!ClientRectangle.Contains(PointToClient(Control.MousePosition)))
                    SetHighlighted(Focused);
            };
            // Buttons retain their own semantics, but every other visual part
            // participates in the same one-click drive-selection gesture.
            if (control is not Button)
                control.Click += (_, _) => PerformActivate();
            // Recursion reaches nested children, such as labels inside inner panels.
            BindChildren(control.Controls);
        }
    }

    private void SetHighlighted(bool highlighted)
    {
        // Children raise enter events repeatedly, so an unchanged state skips the repaint.
        if (_highlighted == highlighted) return;
        _highlighted = highlighted;
        BorderColor = highlighted ? Theme.Primary : Theme.Border;
        Invalidate();
    }
}
