/*
 * Draws a focusable navigation item. It paints a rounded highlight pill when hovered or selected,
 * a vertical gradient bar at the left when selected, a focus outline, then an icon glyph and its
 * label. Selected is set from outside and repaints the item. Enter or Space raise Click as a mouse
 * click would. All offsets are fixed pixels, with no Theme.Scale.
 */
namespace WelveVo.UI;

using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>Left-rail navigation button with a glyph and accent indicator bar.</summary>
internal sealed class NavButton : Control
{
    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }

    /// <summary>Icon-font glyph (a Segoe Fluent Icons or MDL2 Assets code point) drawn ahead of the label.</summary>
    public string Glyph { get; set; } = "";

    private bool _hover;
    private bool _selected;

    public NavButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Height = 44;
        Dock = DockStyle.Top;
        Cursor = Cursors.Hand;
        Font = Theme.Bold;
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keyboard activation runs the same Click handlers as a mouse click. The key still passes
        // on to the base class.
        if (e.KeyCode is Keys.Enter or Keys.Space) OnClick(EventArgs.Empty);
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The area outside the pill shows Theme.Primary whatever the parent's color is.
        g.Clear(Theme.Primary); // behind the rounded pill so the corners stay crisp
        Theme.Smooth(g);

        // The pill is inset 10 px from each side and 3 px from the top and bottom.
        var pill = new RectangleF(10, 3, Width - 20, Height - 6);
        if (_selected || _hover)
        {
            using GraphicsPath path = Theme.RoundPath(pill, 8);
            using var fill = new SolidBrush(_selected ? Color.FromArgb(34, 60, 100) : Theme.PrimaryLight);
            g.FillPath(fill, path);
        }
        if (_selected)
        {
            // The bar is 4 px wide and 12 px short of the top and bottom. The brush rectangle runs
            // slightly taller, from 10 to Height−10, so the gradient covers the whole bar.
            using var bar = new LinearGradientBrush(new Rectangle(10, 10, 4, Height - 20), Theme.Teal, Theme.Accent,
                LinearGradientMode.Vertical);
            using GraphicsPath barPath = Theme.RoundPath(new RectangleF(10, 12, 4, Height - 24), 2);
            g.FillPath(bar, barPath);
        }
        if (Focused && ShowFocusCues)
        {
            using var focus = new Pen(Theme.Teal, 2);
            using GraphicsPath path = Theme.RoundPath(pill, 8);
            g.DrawPath(focus, path);
        }

        // Selected items use white text with a teal glyph. Unselected items use one grey-blue for
        // both.
        Color color = _selected ? Color.White : Color.FromArgb(180, 196, 220);
        // If the icon font is unavailable, no glyph is drawn and the label moves left to x 26,
        // where the glyph would have been.
        Font? icons = Theme.Icons(12f);
        try
        {
            if (icons is not null)
            {
                TextRenderer.DrawText(g, Glyph, icons, new Rectangle(26, 0, 26, Height),
                    _selected ? Theme.Teal : color, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(icons is not null ? 58 : 26, 0, Width - 60, Height), color,
                TextFormatFlags.VerticalCenter);
        }
        finally { icons?.Dispose(); }
    }
}
