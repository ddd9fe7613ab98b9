/*
 * Draws a label as a fully rounded pill filled with its BackColor, with centered text in whatever
 * color Theme.Contrast picks against that fill. Each text change resizes it to the measured text
 * plus a scaled 26 units and resets the height, so any manual size is replaced.
 */
namespace WelveVo.UI;

using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>Colored pill tag (e.g. status, score) drawn with rounded ends.</summary>
internal sealed class PillLabel : Label
{
    // Mono's Windows Forms has no Control.LogicalToDeviceUnits; this hides it with the same scaling.
    private new int LogicalToDeviceUnits(int value) => Theme.Scale(value);

    public PillLabel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AutoSize = false;
        Font = Theme.SmallBold;
        ForeColor = Color.White;
        Height = 26;
        Cursor = Cursors.Hand;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // With unscaled units, text measuring 40 px gives a width of 66.
        Width = TextRenderer.MeasureText(Text, Font).Width + LogicalToDeviceUnits(26);
        Height = LogicalToDeviceUnits(26);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        Theme.Smooth(g);
        using GraphicsPath path = Theme.RoundPath(new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f);
        using var brush = new SolidBrush(BackColor);
        g.FillPath(brush, path);
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Theme.Contrast(BackColor),
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }
}
