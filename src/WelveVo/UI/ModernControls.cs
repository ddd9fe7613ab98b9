/*
 * Owner-drawn Windows Forms controls that share the Theme colors, fonts, rounded-path helper and
 * icon font. Most of them clear to the parent's back color, fill a rounded path, stroke its border
 * and then draw text with TextRenderer. CardPanel reserves room for its header through its top
 * padding in OnLayout, and StatCard draws its tile content on top of CardPanel's painting.
 * SearchBox and RoundField each host an inner input and repaint their frame whenever that input
 * gains or loses focus. ModernListView records which row is under the pointer, and
 * ModernMenuRenderer recolors menus through its own color table.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveVo.UI
{
    /// <summary>Card with double-buffered painting and an optional header.</summary>
    internal class CardPanel : Panel
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }

        public CardPanel()
        {
            // With UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer, all drawing happens
            // in OnPaint into an off-screen buffer. ResizeRedraw repaints the whole card on
            // resize, because the rounded outline depends on the size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Padding = new Padding(20, 18, 20, 18);
        }

        /// <summary>
        /// Pushes the top padding below the header band so laid-out children start under it: 52 px
        /// for a title alone, 74 px when a subtitle is drawn too. This applies only when Title is
        /// set, and Padding is assigned only when it differs, so each layout pass does not request
        /// another one.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            int hdr = string.IsNullOrEmpty(Subtitle) ? 52 : 74;
            if (!string.IsNullOrEmpty(Title) && Padding.Top != hdr) Padding = new Padding(Padding.Left, hdr, Padding.Right, Padding.Bottom);
            base.OnLayout(levent);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Painting the parent's color first fills the corners outside the rounded path so they
            // match whatever the card sits on. Theme.Background is used while there is no parent.
            g.Clear(Parent?.BackColor ?? Theme.Background);
            Theme.Smooth(g);
            // The half-pixel offset and the 2 px size reduction keep the 1 px border stroke inside
            // the client area so it is not clipped.
            using (var p = Theme.RoundPath(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 12))
            {
                g.FillPath(Theme.CardBrush, p);
                using (var pen = new Pen(Theme.Border))
                    g.DrawPath(pen, p);
            }
            // The title at y 16 and the subtitle at y 42 fall inside the 52 or 74 px band reserved
            // in OnLayout.
            if (!string.IsNullOrEmpty(Title))
                TextRenderer.DrawText(g, Title, Theme.H2, new Point(18, 16), Theme.Text, TextFormatFlags.NoPrefix);
            if (!string.IsNullOrEmpty(Subtitle))
                TextRenderer.DrawText(g, Subtitle, Theme.Subtitle, new Point(19, 42), Theme.Muted);
        }
    }

    /// <summary>Metric tile.</summary>
    internal sealed class StatCard : CardPanel
    {
        /// <summary>
        /// Each assignment rebuilds AccessibleName as "Label: value" and repaints, so Label must be
        /// set before Value for the name to include it.
        /// </summary>
        public string Value { get => _value; set { _value = value; AccessibleName = Label + ": " + value; Invalidate(); } }
        private string _value = "0"; public string Label { get; set; } = ""; public string Glyph { get; set; } = ""; public Color Tint { get; set; } = Theme.Accent;

        public StatCard()
        {
            Height = 92;
            AccessibleRole = AccessibleRole.StaticText;
        }
        /// <summary>
        /// Draws over the base card: an optional tinted badge with the glyph, a value line that
        /// shrinks to fit, and a label of up to two wrapped lines.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            // This is the scale relative to 96 DPI. At 144 DPI it is 1.5: a 24 px margin, a 60 px
            // badge, and a compact threshold of 285 px. (Theme.Scale stands in for DeviceDpi, which
            // Mono's Windows Forms lacks.)
            float scale = Theme.Scale(96) / 96f;
            int margin = (int)(16 * scale), badge = (int)(40 * scale);
            // Below 190 scaled px the tile is compact: the badge is skipped and the text starts at
            // the left margin.
            bool compact = Width < (int)(190 * scale);
            var br = new RectangleF(margin, (Height - badge) / 2f, badge, badge);
            if (!compact)
            {
            using (var p = Theme.RoundPath(br, 10 * scale))
            using (var b = new SolidBrush(Color.FromArgb(28, Tint)))
                g.FillPath(b, p);
            // The null check skips the glyph whenever Theme.Icons yields no font.
            using (var fi = Theme.Icons(14))
                if (fi != null) TextRenderer.DrawText(g, Glyph, fi, Rectangle.Round(br), Tint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // At scale 1 the text column starts at 16 + 40 + 12 = 68 px. Its width is whatever
            // remains before the right margin, but never less than 20 px.
            int textX = compact ? margin : margin + badge + (int)(12 * scale);
            int w = Math.Max(20, Width - textX - margin);
            var font = Theme.Stat;
            var size = TextRenderer.MeasureText(g, _value, font, Size.Empty, TextFormatFlags.NoPadding);
            Font temp = null;
            // An overwide value gets a proportionally smaller font. For example, a 20 pt font
            // measuring 200 px in a 150 px column becomes 15 pt, with 8 pt as the floor. The value
            // is then measured again, and temp keeps the new font so only that copy is disposed.
            if (size.Width > w)
            {
                temp = new Font(font.FontFamily, Math.Max(8f, font.Size * w / size.Width), font.Style);
                font = temp; size = TextRenderer.MeasureText(g, _value, font, Size.Empty, TextFormatFlags.NoPadding);
            }
            // The label is measured with word wrap inside the column. Its height is capped at two
            // lines of the small font, using "Ag" to get a line height that covers ascenders and
            // descenders.
            var labelSize = TextRenderer.MeasureText(g, Label, Theme.Small, new Size(w, int.MaxValue), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            int smallHeight = TextRenderer.MeasureText(g, "Ag", Theme.Small).Height;
            int labelHeight = Math.Min(labelSize.Height, smallHeight * 2);
            // Centers the value and label as one block vertically, keeping at least 6 scaled px
            // from the top.
            int top = Math.Max((int)(6 * scale), (Height - size.Height - labelHeight) / 2);
            TextRenderer.DrawText(g, _value, font, new Rectangle(textX, top, w, size.Height), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // The label sits directly under the value, indented 2 px, and runs to 4 scaled px
            // above the bottom edge, with at least one line of height. EndEllipsis cuts off
            // whatever still overflows.
            TextRenderer.DrawText(g, Label, Theme.Small, new Rectangle(textX + 2, top + size.Height, w - 2, Math.Max(smallHeight, Height - top - size.Height - (int)(4 * scale))), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // Only the scaled copy is disposed; Theme.Stat is left alone.
            temp?.Dispose();
        }
    }

    /// <summary>Gradient hero banner.</summary>
    internal sealed class GradientHeader : Control
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Glyph { get; set; } = "";
        public GradientHeader() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        /// <summary>
        /// Fills a horizontal gradient from Theme.Primary to a fixed color and adds a 3 px
        /// teal-to-accent strip along the bottom. A 42 px translucent white badge sits at x 20, and
        /// the title and subtitle start at x 76, just past the badge, above and below the vertical
        /// midpoint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            using (var gb = new LinearGradientBrush(ClientRectangle, Theme.Primary, Color.FromArgb(14, 58, 96), LinearGradientMode.Horizontal))
                g.FillRectangle(gb, ClientRectangle);
            using (var lb = new LinearGradientBrush(new Rectangle(0, Height - 3, Width, 3), Theme.Teal, Theme.Accent, LinearGradientMode.Horizontal))
                g.FillRectangle(lb, 0, Height - 3, Width, 3);
            var br = new RectangleF(20, (Height - 42) / 2f, 42, 42);
            using (var p = Theme.RoundPath(br, 10))
            using (var b = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                g.FillPath(b, p);
            using (var fi = Theme.Icons(15))
                if (fi != null) TextRenderer.DrawText(g, Glyph, fi, Rectangle.Round(br), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Title, Theme.H2, new Point(76, Height / 2 - 24), Color.White);
            TextRenderer.DrawText(g, Subtitle, Theme.Subtitle, new Point(77, Height / 2 + 2), Color.FromArgb(190, 210, 235));
        }
    }

    /// <summary>Icon search box with a borderless inner TextBox (theme radius).</summary>
    internal sealed class SearchBox : Panel
    {
        /// <summary>
        /// The borderless TextBox lets the panel's rounded outline serve as its border. It is
        /// exposed so callers can read its text and handle its events.
        /// </summary>
        public TextBox Box { get; } = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Base };
        public SearchBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(300, 38); BackColor = Theme.Card;
            Margin = new Padding(0, 0, 10, 0);
            Controls.Add(Box);
            Box.AccessibleName = "Search";
            // Repaints on focus changes so the border switches between accent and normal. Clicks
            // on the panel's own area pass focus to the box.
            Box.GotFocus += (_, _) => Invalidate();
            Box.LostFocus += (_, _) => Invalidate();
            Click += (_, _) => Box.Focus();
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Starts the box at x 36 to clear the icon column at x 12 to 32 and leaves 10 px on
            // the right. It is centered on its preferred height: with a 38 px panel and a 20 px
            // box, the top is 9.
            Box.SetBounds(36, (Height - Box.PreferredHeight) / 2, Width - 46, Box.PreferredHeight);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent?.BackColor ?? Theme.Background);
            Theme.Smooth(g);
            using (var p = Theme.RoundPath(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 9))
            {
                g.FillPath(Theme.CardBrush, p);
                // While the box is focused, the outline is drawn in the accent color and thickened
                // to 1.6 px.
                using (var pen = new Pen(Box.Focused ? Theme.Accent : Theme.Border, Box.Focused ? 1.6f : 1f))
                    g.DrawPath(pen, p);
            }
            // Draws a fixed icon-font glyph, vertically centered in a 20 px column at the left.
            using (var fi = Theme.Icons(10))
                if (fi != null) TextRenderer.DrawText(g, "\uE721", fi, new Rectangle(12, 0, 20, Height), Theme.Muted, TextFormatFlags.VerticalCenter);
        }
    }

    internal sealed class ModernListView : ListView
    {
        /// <summary>
        /// Index of the item under the pointer, or -1 when it is over no item.
        /// </summary>
        public int HoverIndex { get; private set; } = -1;

        public ModernListView()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // GetItemAt returns null over empty space, which maps to -1.
            int idx = (GetItemAt(e.X, e.Y)?.Index) ?? -1;
            if (idx != HoverIndex)
            {
                int old = HoverIndex;
                HoverIndex = idx;
                // Only the rows that lost and gained the hover are invalidated, not the whole
                // list. The old index is range-checked because items may have been removed since
                // it was recorded.
                if (old >= 0 && old < Items.Count) Invalidate(Items[old].Bounds);
                if (idx >= 0) Invalidate(Items[idx].Bounds);
            }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Repaints the last hovered row, then clears the index.
            if (HoverIndex >= 0 && HoverIndex < Items.Count) Invalidate(Items[HoverIndex].Bounds);
            HoverIndex = -1;
        }
    }

    internal sealed class ModernMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// The base renderer takes the custom color table, so borders, drop-down backgrounds and
        /// separators come from Theme.
        /// </summary>
        public ModernMenuRenderer() : base(new Colors()) { RoundedEdges = true; }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only selected, enabled items get a background: a rounded soft-accent fill inset 4 px
            // at the sides and 1 px at the top and bottom. Other items are left on the drop-down
            // background from the color table.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            var g = e.Graphics;
            Theme.Smooth(g);
            var r = new RectangleF(4, 1, e.Item.Width - 8, e.Item.Height - 2);
            using (var p = Theme.RoundPath(r, 6))
            using (var b = new SolidBrush(Theme.AccentSoft))
                g.FillPath(b, p);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Replaces the text color only when the item's fore color is a system color, so custom
            // colors set by callers are kept. Disabled items use Theme.Subtle.
            if (e.Item.ForeColor.IsSystemColor) e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Subtle;
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Giving each gradient's begin, middle and end the same card color makes the professional
        /// renderer's gradients flat. The dark separator uses the border color, and the light one
        /// blends into the card.
        /// </summary>
        private sealed class Colors : ProfessionalColorTable
        {
            public override Color StatusStripGradientBegin => Theme.Card;
            public override Color StatusStripGradientEnd => Theme.Card;
            public override Color ToolStripBorder => Theme.Border;
            public override Color ToolStripDropDownBackground => Theme.Card;
            public override Color ImageMarginGradientBegin => Theme.Card;
            public override Color ImageMarginGradientMiddle => Theme.Card;
            public override Color ImageMarginGradientEnd => Theme.Card;
            public override Color MenuBorder => Theme.Border;
            public override Color SeparatorDark => Theme.Border;
            public override Color SeparatorLight => Theme.Card;
        }
    }

    /// <summary>
    /// Always-on feature row: a check icon with a bold title and a muted
    /// description - no switch.
    /// </summary>
    internal sealed class FeatureRow : Control
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";

        public FeatureRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Fixed 70 px rows docked to the top, so several rows stack in their container.
            Dock = DockStyle.Top; Height = 70; BackColor = Theme.Card;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clears to the card color rather than the parent's, because the row is rectangular
            // and fills its area.
            g.Clear(Theme.Card);
            Theme.Smooth(g);
            // A 40 px success-tinted badge at the left edge holds a fixed check-style glyph. The
            // title is drawn at x 56, and the description wraps in the area from y 34 to the
            // bottom.
            var br = new RectangleF(0, 12, 40, 40);
            using (var p = Theme.RoundPath(br, 10))
            using (var b = new SolidBrush(Color.FromArgb(28, Theme.Success)))
                g.FillPath(b, p);
            using (var fi = Theme.Icons(13))
                if (fi != null) TextRenderer.DrawText(g, "\uE73E", fi, Rectangle.Round(br), Theme.Success, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Title, Theme.Bold, new Point(56, 12), Theme.Text);
            TextRenderer.DrawText(g, Description, Theme.Base, new Rectangle(56, 34, Width - 60, Height - 34), Theme.Muted, TextFormatFlags.WordBreak);
        }
    }

    /// <summary>
    /// A rounded container that hosts a borderless input (TextBox /
    /// NumericUpDown / ComboBox) with consistent theme-radius framing: an
    /// accent border appears whenever the inner control holds focus.
    /// </summary>
    internal sealed class RoundField : Panel
    {
        public Control Inner { get; }

        /// <summary>
        /// Strips the inner control's own border, or makes a combo flat, so the panel's rounded
        /// frame replaces it. Multiline text boxes get padding that OnLayout uses as their inset.
        /// </summary>
        public RoundField(Control inner, int height = 38)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Inner = inner;
            Height = height; Dock = DockStyle.Fill; BackColor = Theme.Background;
            Margin = new Padding(0, 0, 0, 2);

            if (inner is TextBoxBase tbb) { tbb.BorderStyle = BorderStyle.None; if (tbb.Multiline) Padding = new Padding(12, 10, 6, 8); }
            if (inner is NumericUpDown nud) nud.BorderStyle = BorderStyle.None;
            if (inner is ComboBox cbo) cbo.FlatStyle = FlatStyle.Flat;
            inner.BackColor = Theme.Surface; inner.ForeColor = Theme.Text;
            // Keeps a bold font already set on the inner control; any other font becomes
            // Theme.Base.
            inner.Font = inner.Font.Bold ? inner.Font : Theme.Base;
            Controls.Add(inner);
            inner.GotFocus += (_, _) => Invalidate();
            inner.LostFocus += (_, _) => Invalidate();
            Click += (_, _) => inner.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (Inner is TextBoxBase tb && tb.Multiline)
            {
                // Multiline text fills the padded area and skips the single-line centering.
                Inner.SetBounds(Padding.Left, Padding.Top, Width - Padding.Horizontal, Height - Padding.Vertical);
                return;
            }
            // A ComboBox keeps its own height and is inset 6 px on both sides. Other controls use
            // their preferred height at x 12 with the top at least 2: for a 38 px field and a 23
            // px control, the top is 7.
            int fontH = Inner.PreferredSize.Height;
            if (Inner is ComboBox) Inner.SetBounds(6, (Height - Inner.Height) / 2, Width - 12, Inner.Height);
            else Inner.SetBounds(12, Math.Max(2, (Height - fontH) / 2), Width - 22, fontH);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent?.BackColor ?? Theme.Card);
            Theme.Smooth(g);
            // ContainsFocus is also true when a child of the inner control has focus, so the
            // accent frame appears in that case as well.
            bool focused = Inner.ContainsFocus;
            // Colors are reapplied on every paint so the inner control's background always matches
            // the fill drawn around it.
            Inner.BackColor = Theme.Surface; Inner.ForeColor = Theme.Text;
            // The 1 px inset and 3 px reduction leave room for the 2 px focused stroke inside the
            // client area.
            using (var p = Theme.RoundPath(new RectangleF(1, 1, Width - 3, Height - 3), 9))
            {
                using (var b = new SolidBrush(Theme.Surface))
                    g.FillPath(b, p);
                using (var pen = new Pen(focused ? Theme.Accent : Theme.Border, focused ? 2f : 1f))
                    g.DrawPath(pen, p);
            }
        }
    }
}
