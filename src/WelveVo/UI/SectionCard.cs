namespace WelveVo.UI {
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// A rounded, padded group of controls with its own title.
    ///
    /// The caption and border are drawn by the control itself. Child controls
    /// are laid out inside a content area below the title via an overridden
    /// DisplayRectangle.
    /// </summary>
    internal sealed class SectionCard : GroupBox {
        /// <summary>Small accent glyph shown to the left of the title.</summary>
        public string Glyph { get; set; } = "";

        public SectionCard() {
            // The control paints itself, and double buffering prevents flicker while it is
            // resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // The 48-pixel top padding leaves space for the title band drawn in OnPaint; the
            // content area starts below it.
            Padding       = new Padding(18, 48, 18, 16);
            Font          = Theme.Base;
            BackColor     = Theme.Card;
            Margin        = new Padding(0, 0, 0, 14);
        }

        /// <summary>Content area below the title band; child controls are laid out inside this.</summary>
        public override Rectangle DisplayRectangle => new Rectangle(
            Padding.Left,
            Padding.Top,
            Math.Max(0, Width - Padding.Horizontal),
            Math.Max(0, Height - Padding.Vertical));

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Clear to the parent's background so the rounded corners blend in.
            g.Clear(Parent?.BackColor ?? Theme.Background);
            Theme.Smooth(g);

            // The half-pixel offset keeps the one-pixel border sharp, and the width and height are
            // reduced by 2 so the right and bottom edges are not cut off.
            using (GraphicsPath path = Theme.RoundPath(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 14))
            using (SolidBrush fill = new SolidBrush(Theme.Card))
            using (Pen border = new Pen(Theme.Border)) {
                g.FillPath(fill, path);
                g.DrawPath(border, path);

                // Title with a small leading glyph.
                int textX = 18;
                using (Font icon = Theme.Icons(12)) {
                    // When the icon font is unavailable or no glyph is set, the badge is left out
                    // and the title begins at 18 instead of 50.
                    if (icon != null && Glyph.Length > 0) {
                        RectangleF glyphRect = new RectangleF(16, 12, 26, 26);
                        using (GraphicsPath square = Theme.RoundPath(glyphRect, 7))
                        using (SolidBrush tint = new SolidBrush(Color.FromArgb(40, Theme.Accent))) {
                            g.FillPath(tint, square);
                        }
                        TextRenderer.DrawText(g, Glyph, icon, Rectangle.Round(glyphRect),
                            Theme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        textX = 50;
                    }
                    TextRenderer.DrawText(g, Text, Theme.Bold, new Rectangle(textX, 12, Width - textX - 16, 26),
                        Theme.Text, TextFormatFlags.VerticalCenter);
                }
            }
        }
    }
}
