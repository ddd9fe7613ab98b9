/*
 * Draws a checkbox as a sliding switch. A track on the right blends from the off color to the on
 * color, a white knob slides along it, and the label and an optional muted description sit on the
 * left. _anim holds the knob position from 0 (off) to 1 (on). OnPaint uses it for both the knob
 * position and the track color. After each Checked change a 12 ms timer eases it toward the new
 * state, or it jumps straight there.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelveVo.UI;

/// <summary>An on/off switch with a smooth slide - used instead of a checkbox where a setting reads as "on/off" rather than "ticked".</summary>
internal sealed class ToggleSwitch : CheckBox
{
    // Mono's Windows Forms has no Control.LogicalToDeviceUnits; this hides it with the same scaling.
    private new int LogicalToDeviceUnits(int value) => Theme.Scale(value);

    private float _anim;
    private string? _desc;
    /// <summary>
    /// The timer runs only while the knob is moving and stops once it reaches its target.
    /// </summary>
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 12 };

    /// <summary>Secondary line under the label – e.g. "Shift+1 → ...".</summary>
    public string? Description
    {
        get => _desc;
        set { _desc = value; AccessibleDescription = value; Invalidate(); }
    }

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AutoSize = false;
        Cursor = Cursors.Hand;
        Font = Theme.Bold;
        Height = 52;

        _t.Tick += (_, _) =>
        {
            float target = Checked ? 1 : 0;
            // Each tick covers 35% of the remaining distance, so after n ticks 0.65^n remains. It
            // drops below 0.02 on the tenth tick, about 120 ms nominal, then snaps to the target.
            _anim += (target - _anim) * 0.35f;
            if (Math.Abs(target - _anim) < 0.02f) { _anim = target; _t.Stop(); }
            Invalidate();
        };
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        base.OnCheckedChanged(e);
        // With no handle yet, or with ReduceMotion set, the knob jumps to its end position.
        if (IsHandleCreated && !Theme.ReduceMotion) _t.Start();
        else { _anim = Checked ? 1 : 0; Invalidate(); }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Card); // card surface so the switch keeps its contrast
        Theme.Smooth(g);

        int w = LogicalToDeviceUnits(44), h = LogicalToDeviceUnits(24);
        var track = new RectangleF(Width - w - 2, (Height - h) / 2f, w, h);
        Color on = Enabled ? Theme.Accent : Theme.Blend(Theme.Card, Theme.Accent, 0.45f);
        Color off = Enabled ? Theme.Subtle : Theme.Border;

        using (GraphicsPath p = Theme.RoundPath(track, h / 2f))
        using (var b = new SolidBrush(Theme.Blend(off, on, _anim)))
            g.FillPath(b, p);

        // The knob diameter is h−6, and it travels from track.X+3 to the track's right end minus
        // 3. Unscaled, d is 18 and the travel is 20, so _anim 0.5 puts the knob at track.X+13.
        float d = h - 6, x = track.X + 3 + (w - d - 6) * _anim;
        // The shadow is the same circle drawn 1 px lower, under the white knob.
        using (var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillEllipse(shadow, x, track.Y + 4, d, d);
        g.FillEllipse(Brushes.White, x, track.Y + 3, d, d);

        // Text stops 16 px before the track.
        int textW = Width - w - 16;
        bool hasDesc = !string.IsNullOrEmpty(Description);
        Color labelColor = Enabled ? Theme.Text : Theme.Muted;
        // With a description, the label sits in a 22 px band from y 6 and the description starts
        // at y 27. Without one, the label is centered vertically.
        TextRenderer.DrawText(g, Text, Font,
            new Rectangle(0, hasDesc ? 6 : 0, textW, hasDesc ? 22 : Height),
            labelColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (hasDesc)
            TextRenderer.DrawText(g, Description!, Theme.Small, new Rectangle(0, 27, textW, Height - 27), Theme.Muted,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);

        // The focus rectangle surrounds the track 3 px outside it.
        if (Focused && ShowFocusCues)
            using (var pen = new Pen(Theme.Accent, 2))
                g.DrawRectangle(pen, track.X - 3, track.Y - 3, track.Width + 6, track.Height + 6);
    }
}
