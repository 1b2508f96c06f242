using System;
using System.Drawing.Drawing2D;

namespace PacketConsolePro;

/// <summary>
/// On/off slide switch: a rounded track with a round knob, left and grey when off, right and red
/// when on. A click, Space or Enter toggles it. It has no caption; a label sits beside it.
/// </summary>
internal sealed class RepeaterSlideSwitch : Control
{
    private bool isChecked;

    public RepeaterSlideSwitch()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.Selectable,
            true);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    public event EventHandler? CheckedChanged;

    /// <summary>
    /// CheckedChanged is raised only when the value changes, after it is stored, so a handler may
    /// set Checked again (for example back to false) without recursing.
    /// </summary>
    public bool Checked
    {
        get { return isChecked; }
        set
        {
            if (isChecked == value)
            {
                return;
            }

            isChecked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        Focus();
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Enter would otherwise go to the form's dialog-key handling instead of OnKeyDown.
        return keyData == Keys.Enter || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter)
        {
            Checked = !Checked;
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        // The track is twice as wide as it is tall and sits at the left, vertically centred; a
        // wider control does not stretch it.
        int trackHeight = Math.Min(ClientSize.Height - 3, 22);
        if (trackHeight <= 4)
        {
            return;
        }

        int trackWidth = Math.Min(ClientSize.Width - 3, trackHeight * 2);
        Rectangle track = new Rectangle(1, (ClientSize.Height - trackHeight) / 2, trackWidth, trackHeight);
        int knobSize = trackHeight - 4;
        int knobX = isChecked ? track.Right - knobSize - 2 : track.Left + 2;
        Rectangle knob = new Rectangle(knobX, track.Top + 2, knobSize, knobSize);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = new GraphicsPath())
        using (Brush trackBrush = new SolidBrush(isChecked ? Color.FromArgb(192, 0, 0) : Color.FromArgb(190, 190, 190)))
        using (Pen trackPen = new Pen(isChecked ? Color.FromArgb(130, 0, 0) : Color.FromArgb(140, 140, 140)))
        using (Brush knobBrush = new SolidBrush(Color.White))
        using (Pen knobPen = new Pen(Color.FromArgb(120, 120, 120)))
        {
            path.AddArc(track.Left, track.Top, track.Height, track.Height, 90, 180);
            path.AddArc(track.Right - track.Height, track.Top, track.Height, track.Height, 270, 180);
            path.CloseFigure();
            e.Graphics.FillPath(trackBrush, path);
            e.Graphics.DrawPath(trackPen, path);
            e.Graphics.FillEllipse(knobBrush, knob);
            e.Graphics.DrawEllipse(knobPen, knob);
        }

        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(track, 1, 1));
        }
    }
}
