/*
 * Draws a button that sizes itself to its label and optional icon glyph. Its rounded surface takes
 * fill, border and label colors from the Theme palette, chosen by variant and by hover, pressed
 * and enabled state. The mouse overrides keep two flags and repaint. FitWidth reruns when the text
 * or font changes or the control is created. FitWidth and OnPaint reserve the same scaled 20 units
 * for the glyph, so the centered content fits the computed width.
 */
namespace WelveVo.UI;

using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>
/// Flat, fully owner-drawn button. The native <see cref="Button"/> looks dated even with
/// visual styles, so this paints its own rounded surface from the <see cref="Theme"/> palette
/// and sizes itself to its text.
/// </summary>
internal class ModernButton : Button
{
    // Mono's Windows Forms has no Control.LogicalToDeviceUnits; this hides it with the same scaling.
    private new int LogicalToDeviceUnits(int value) => Theme.Scale(value);

    /// <summary>
    /// The attribute matches the initializer, so designers leave the default unserialized.
    /// </summary>
    [DefaultValue(ButtonVariant.Secondary)]
    public ButtonVariant Variant { get; set; } = ButtonVariant.Secondary;

    /// <summary>Icon-font glyph (a Segoe Fluent Icons or MDL2 Assets code point) drawn before the label.</summary>
    [DefaultValue(null)]
    public string? Glyph { get; set; }

    /// <summary>
    /// Leaving the control clears both flags, so a press dragged outside stops looking pressed.
    /// </summary>
    private bool _hover;
    private bool _down;

    public ModernButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Cursor = Cursors.Hand;
        Font = Theme.Bold;
        AutoSize = false;
        Height = 36;
        Margin = new Padding(0, 0, 8, 0);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        FitWidth();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        FitWidth();
    }

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        FitWidth();
    }

    /// <summary>
    /// Width is the larger of a scaled 36 and text + icon + padding, where padding is 28, or 16
    /// without text. With unscaled units, 60 px of text plus a glyph gives 108, and a glyph alone
    /// gives 36. Setting Glyph does not rerun this, so the glyph counts from the next text, font or
    /// creation change. The icon font is loaded only to check that it is available, then disposed.
    /// </summary>
    private void FitWidth()
    {
        int textWidth = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font).Width;
        using Font? icon = Glyph is not null ? Theme.Icons(10f) : null;
        int iconWidth = icon is not null ? LogicalToDeviceUnits(20) : 0;
        Width = Math.Max(LogicalToDeviceUnits(36), textWidth + iconWidth + LogicalToDeviceUnits(textWidth > 0 ? 28 : 16));
        Height = LogicalToDeviceUnits(36);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // BackColor is transparent, so clearing with the parent's color makes the corners outside
        // the rounded path match the parent.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        Theme.Smooth(g);

        // Resting/hover surface, border and label tone per variant.
        bool primary = Variant == ButtonVariant.Primary;
        bool danger = Variant == ButtonVariant.Danger;
        bool ghost = Variant == ButtonVariant.Ghost;

        // Primary uses a subtle left-to-right gradient, not a flat block of color.
        var (fill, border, label) =
            primary
                ? (_down ? Theme.Ocean : _hover ? Theme.AccentHover : Theme.Accent, Color.Empty, Theme.OnAccent)
            : danger
                ? (_down ? Theme.Danger : _hover ? Theme.Blend(Theme.Card, Theme.Danger, 0.15f) : Theme.Card,
                   Theme.Blend(Theme.Card, Theme.Danger, 0.4f), Theme.Danger)
            : ghost
                ? (_down ? Theme.Border : _hover ? Theme.Hover : Color.Empty, Color.Empty, Theme.Text)
            : (_down ? Theme.Border : _hover ? Theme.Hover : Theme.Card, Theme.Border, Theme.Text);

        if (danger && _down) label = Theme.Card; // contrast when the red fill is active

        // When disabled, primary gets a Subtle fill with a Card-colored label. Other variants keep
        // their fill and only switch the label to Subtle.
        if (!Enabled)
        {
            label = Variant == ButtonVariant.Primary ? Theme.Card : Theme.Subtle;
            if (Variant == ButtonVariant.Primary) fill = Theme.Subtle;
        }

        // The half-pixel inset keeps the 1 px border on pixel centers inside the control's edge.
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using GraphicsPath path = Theme.RoundPath(bounds, LogicalToDeviceUnits(8));
        if (fill != Color.Empty)
        {
            // The gradient applies only to an enabled, unpressed primary outside high contrast. A
            // pressed primary falls through to the solid Ocean fill.
            if (Variant == ButtonVariant.Primary && Enabled && !_down && Theme.Mode != ThemeMode.HighContrast)
            {
                using var gradient = new LinearGradientBrush(Rectangle.Ceiling(bounds),
                    _hover ? Theme.AccentHover : Theme.Teal, _hover ? Theme.Ocean : Theme.Accent,
                    LinearGradientMode.Horizontal);
                g.FillPath(gradient, path);
            }
            else
            {
                using var fillBrush = new SolidBrush(fill);
                g.FillPath(fillBrush, path);
            }
        }
        if (border != Color.Empty)
        {
            using var borderPen = new Pen(border);
            g.DrawPath(borderPen, path);
        }
        // The focus ring shows when keyboard cues are on, and always in high contrast.
        if (Focused && (ShowFocusCues || Theme.Mode == ThemeMode.HighContrast))
        {
            using var focusPen = new Pen(Theme.Mode == ThemeMode.HighContrast
                ? Theme.Text : Color.FromArgb(170, Theme.Accent), 2);
            g.DrawPath(focusPen, path);
        }

        Font? icon = Glyph is not null ? Theme.Icons(10.5f) : null;
        try
        {
            int textWidth = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(g, Text, Font).Width;
            int iconWidth = icon is not null ? LogicalToDeviceUnits(20) : 0;
            // Content is centered as a block. For example, Width 108, text 60 and icon 20 give x =
            // 14, with the glyph at 14–34 and the text from 34. The text rectangle gets 2 extra
            // pixels so the measured text is not clipped.
            int x = (Width - textWidth - iconWidth) / 2;
            if (icon is not null)
            {
                TextRenderer.DrawText(g, Glyph, icon, new Rectangle(x, 0, iconWidth, Height), label,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += iconWidth;
            }
            if (textWidth > 0)
            {
                TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, textWidth + 2, Height), label,
                    TextFormatFlags.VerticalCenter);
            }
        }
        finally { icon?.Dispose(); }
    }
}
