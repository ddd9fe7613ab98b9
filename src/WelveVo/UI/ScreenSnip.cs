using System.Runtime.InteropServices;
using WelveVo.Core;

namespace WelveVo.UI;

internal sealed class ScreenSnip : Form
{
    private readonly Bitmap _shot;
    private Point _start;
    private Rectangle _sel;
    private bool _dragging;
    public Rectangle Selection { get; private set; }

    /// <summary>
    /// The form is sized to the whole virtual screen and paints the captured bitmap, so it looks
    /// like a frozen desktop.
    /// </summary>
    private ScreenSnip(Bitmap shot, Rectangle bounds)
    {
        _shot = shot;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Any non-left button cancels the snip outright.
        if (e.Button == MouseButtons.Left) { _dragging = true; _start = e.Location; _sel = Rectangle.Empty; }
        else { DialogResult = DialogResult.Cancel; Close(); }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging) return;
        // Normalised so dragging up or left still gives a positive-size rectangle.
        _sel = Rectangle.FromLTRB(Math.Min(_start.X, e.X), Math.Min(_start.Y, e.Y),
            Math.Max(_start.X, e.X), Math.Max(_start.Y, e.Y));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        // Boxes under 8 px either way count as a stray click; the overlay stays open for another
        // drag.
        if (_sel.Width < 8 || _sel.Height < 8) { Invalidate(); return; }
        Selection = _sel;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImageUnscaled(_shot, 0, 0);
        // Dim everything outside the selection.
        using var dim = new SolidBrush(Color.FromArgb(120, 11, 27, 51));
        using (var region = new Region(ClientRectangle))
        {
            // Cutting the selection out of the dim region leaves it at full brightness.
            if (!_sel.IsEmpty) region.Exclude(_sel);
            g.FillRegion(dim, region);
        }
        if (!_sel.IsEmpty)
            using (var pen = new Pen(Theme.Teal, 2))
                g.DrawRectangle(pen, _sel);
        var hint = "Drag a box around the text you want  •  Esc to cancel";
        var sz = TextRenderer.MeasureText(hint, Theme.Bold);
        var box = new Rectangle((Width - sz.Width) / 2 - 18, 24, sz.Width + 36, 40);
        Theme.Smooth(g);
        using (var path = Theme.RoundPath(box, 20))
        using (var b = new SolidBrush(Color.FromArgb(235, 11, 27, 51)))
            g.FillPath(b, path);
        TextRenderer.DrawText(g, hint, Theme.Bold, box, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        // The overlay owns the screenshot and frees it; the caller's crop is cloned before this
        // runs.
        if (disposing) _shot.Dispose();
        base.Dispose(disposing);
    }

    public static async Task<string?> CaptureTextAsync(Form owner)
    {
        // Hide the form and its owner so they aren't captured in the shot.
        var forms = new List<Form> { owner };
        if (owner.Owner != null) forms.Add(owner.Owner);
        var opacity = forms.Select(f => f.Opacity).ToList();
        // Opacity 0 keeps the windows present but invisible, so they are left out of the capture
        // without losing focus order.
        foreach (var f in forms) f.Opacity = 0;
        try
        {
            // Without the delay the windows may still be on screen when the copy is taken.
            await Task.Delay(250);   // let the window repaint as transparent
            // The virtual screen can start at negative coordinates on multi-monitor setups; the
            // overlay is placed at the same bounds so mouse points map straight into the bitmap.
            var bounds = SystemInformation.VirtualScreen;
            var full = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(full)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            using var snip = new ScreenSnip(full, bounds);
            if (snip.ShowDialog() != DialogResult.OK) return null;
            using var crop = full.Clone(snip.Selection, full.PixelFormat);
            // Windows are shown again before OCR so the wait cursor is visible.
            foreach (var f in forms) f.Opacity = 1;
            owner.UseWaitCursor = true;
            try
            {
                var txt = await OcrService.ReadTextAsync(crop);
                AuditLog.Write("SNIP_TEXT", $"chars={txt.Length}");
                return txt;
            }
            finally { owner.UseWaitCursor = false; }
        }
        finally
        {
            // A saved opacity of 0 is restored as 1 so a window never stays invisible.
            for (var i = 0; i < forms.Count; i++) forms[i].Opacity = opacity[i] == 0 ? 1 : opacity[i];
            owner.Activate();
        }
    }
}
