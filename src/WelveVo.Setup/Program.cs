/*
 * Entry point of the setup program: it parses command-line switches, then either uninstalls, runs
 * the interactive SetupWizard, or performs a silent install driven entirely by those switches,
 * returning a process exit code. Exit codes used are 0 (success or user declined), 1 (exception),
 * 2 (bad directory or mode), 3 (desktop runtime missing) and 4 (WelveVo still running without
 * force). OptionCard and StepRail are self-painted WinForms controls for the wizard, both drawing
 * with shared Theme colours, fonts and rounded paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WelveVo.UI;

namespace WelveVo.Setup
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Keys are case-insensitive, so /Quiet, -quiet and /QUIET all match the checks below.
            var opts = Parse(args);
            bool silent = opts.ContainsKey("quiet") || opts.ContainsKey("s") || opts.ContainsKey("silent");
            bool uninstall = opts.ContainsKey("uninstall");

            // Visual styles must be enabled before any form or message box is created, so this
            // precedes both the uninstall prompts and the wizard.
            if (!silent)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }

            if (uninstall)
            {
                // Declining the confirmation is not an error, so it exits with 0.
                if (!silent && MessageBox.Show("Remove WelveVo from this computer?\r\n\r\nUsers' macros on their home drives are kept.",
                        "WelveVo Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
                // Silent uninstall needs /force to close running copies and otherwise exits with
                // 4, while interactive uninstall asks first.
                if (Installer.RunningInstances().Length > 0)
                {
                    if (silent && !opts.ContainsKey("force")) return 4;
                    if (!silent && MessageBox.Show("WelveVo is running in one or more user sessions. Close it everywhere and continue?",
                            "WelveVo Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return 4;
                    Installer.CloseRunningInstances();
                }
                // The progress callback is discarded during uninstall; any exception is logged and
                // turned into exit code 1.
                try { Installer.Uninstall((_, _) => { }); if (!silent) MessageBox.Show("WelveVo has been removed.\r\nUsers' macros on their home drives were kept.", "WelveVo Setup", MessageBoxButtons.OK, MessageBoxIcon.Information); return 0; }
                catch (Exception ex) { Installer.Log("Uninstall failed: " + ex); if (!silent) MessageBox.Show("Uninstall failed: " + ex.Message, "WelveVo Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            }

            if (!silent)
            {
                // The wizard does its own installing and reporting, so the exit code is 0 whatever
                // happens inside it.
                Application.Run(new SetupWizard());
                return 0;
            }

            // ---- Silent install ----
            var o = new InstallOptions();
            try
            {
                // Without /dir, an existing installation's folder is reused so an upgrade lands in
                // place; if none is found the InstallOptions default stays.
                if (opts.TryGetValue("dir", out var dir)) o.InstallDir = dir; else { var existing = Installer.ExistingInstallDir(); if (existing != null) o.InstallDir = existing; }
                // Boolean switches are on for any value except "0"; a bare /allusers gets "1" from
                // Parse and enables it, /allusers=0 disables it.
                if (opts.TryGetValue("allusers", out var a)) o.StartForAllUsers = a != "0";
                // Mode is checked case-insensitively and normalised to a capitalised word, e.g.
                // "TRAY" becomes "tray" then "Tray"; any other value exits with 2 before anything
                // is changed.
                if (opts.TryGetValue("mode", out var mode)) { var m = mode.ToLowerInvariant(); if (m is not ("tray" or "window" or "hidden")) return 2; o.StartMode = char.ToUpperInvariant(m[0]) + m.Substring(1); }
                if (opts.TryGetValue("notify", out var n)) o.StartupNotification = n != "0";
                if (opts.TryGetValue("startmenu", out var sm)) o.StartMenuShortcut = sm != "0";
                if (opts.TryGetValue("desktop", out var dsk)) o.DesktopShortcut = dsk != "0";
                if (opts.TryGetValue("datapath", out var data)) o.DataPath = data;
                if (opts.TryGetValue("key", out var key)) o.LicenceKey = key;
                if (opts.TryGetValue("sharedpath", out var shared)) o.SharedPath = shared;
                // Both spellings are accepted; if both are given, the "licence" value wins because
                // it is tried first.
                if (opts.TryGetValue("licence", out var licence) || opts.TryGetValue("license", out licence)) o.LicenseFile = licence;

                // ValidateDir returns null for an acceptable folder, otherwise a message that is
                // logged.
                var dirProblem = Installer.ValidateDir(o.InstallDir);
                if (dirProblem != null) { Installer.Log("Bad dir: " + dirProblem); return 2; }
                // /ignoreruntime skips the runtime check that would otherwise stop the install
                // with exit code 3.
                if (!Installer.DesktopRuntimeInstalled() && !opts.ContainsKey("ignoreruntime")) { Installer.Log(".NET 8 Desktop Runtime missing"); return 3; }
                if (Installer.RunningInstances().Length > 0)
                {
                    // Silent install never closes running copies unless /force is given.
                    if (!opts.ContainsKey("force")) return 4;
                    Installer.CloseRunningInstances();
                }
                // Progress is written to the log as "[percent%] message" lines.
                Installer.Install(o, (p, s) => Installer.Log($"[{p}%] {s}"));
                return 0;
            }
            catch (Exception ex) { Installer.Log("Install failed: " + ex); return 1; }
        }

        /// <summary>
        /// Strips leading slashes and dashes, then splits at the first '=' or ':' into key and
        /// value, trimming quotes from the value; e.g. /dir="C:\Apps" gives dir → C:\Apps. A
        /// separator at position 0 or 1 is not split on, so the whole text becomes a key with value
        /// "1", as does a bare switch. Repeated keys keep the last value.
        /// </summary>
        static Dictionary<string, string> Parse(string[] args)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in args)
            {
                var s = a.TrimStart('/', '-');
                int i = s.IndexOfAny(new[] { '=', ':' });
                if (i > 1) d[s.Substring(0, i)] = s.Substring(i + 1).Trim('"');
                else d[s] = "1";
            }
            return d;
        }
    }

    /// <summary>Card-style radio button (description under the title) for choice pages like "where should it start?".</summary>
    sealed class OptionCard : RadioButton
    {
        /// <summary>
        /// Second line of text, drawn under the title and cut with an ellipsis when too wide.
        /// </summary>
        public string Description { get; set; } = "";
        /// <summary>
        /// Text drawn in the icon font inside the rounded square on the left.
        /// </summary>
        public string Glyph { get; set; } = "";
        /// <summary>
        /// Set while the pointer is over the card; it switches the unchecked fill from Card to
        /// Surface.
        /// </summary>
        bool _hover;

        public OptionCard()
        {
            // UserPaint with double buffering means OnPaint draws the whole control, so the
            // default radio glyph never appears.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoSize = false; Height = 70; Dock = DockStyle.Top;
            Cursor = Cursors.Hand; Font = Theme.Bold;
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Checked changes the fill, border width and dot, so the card must repaint.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing to the parent's colour makes the area outside the rounded corners blend
            // with the page.
            g.Clear(Parent?.BackColor ?? Theme.Card);
            Theme.Smooth(g);
            // Card inset leaves 4px above and 5px below; at the default height of 70 this gives a
            // 61px-high card.
            var r = new RectangleF(1, 4, Width - 3, Height - 9);
            using (var p = Theme.RoundPath(r, 10))
            {
                using (var fill = new SolidBrush(Checked ? Theme.AccentSoft : (_hover ? Theme.Surface : Theme.Card))) g.FillPath(fill, p);
                using (var pen = new Pen(Checked ? Theme.Accent : Theme.Border, Checked ? 2f : 1f)) g.DrawPath(pen, p);
            }
            // 36px icon square centred vertically in the card: with r.Y 4 and r.Height 61 its top
            // is 4 + 12.5 = 16.5.
            var iconRect = new RectangleF(14, r.Y + (r.Height - 36) / 2, 36, 36);
            using (var p = Theme.RoundPath(iconRect, 9))
            using (var fill = new SolidBrush(Color.FromArgb(Checked ? 40 : 18, Theme.Accent))) g.FillPath(fill, p);
            // The glyph is skipped when Theme.Icons returns no font.
            using (var f = Theme.Icons(12.5f)) if (f != null) TextRenderer.DrawText(g, Glyph, f, Rectangle.Round(iconRect), Theme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Text, Theme.Bold, new Point(62, (int)r.Y + 11), Theme.Text);
            TextRenderer.DrawText(g, Description, Theme.Small, new Rectangle(62, (int)r.Y + 32, Width - 110, 22), Theme.Muted, TextFormatFlags.EndEllipsis);
            // 18px radio circle 36px in from the right edge, centred on the card; the checked dot
            // is inset 4px on each side.
            var box = new RectangleF(Width - 36, r.Y + r.Height / 2 - 9, 18, 18);
            using (var pen = new Pen(Checked ? Theme.Accent : Theme.Subtle, 1.6f)) g.DrawEllipse(pen, box);
            if (Checked) using (var dot = new SolidBrush(Theme.Accent)) g.FillEllipse(dot, box.X + 4, box.Y + 4, 10, 10);
        }
    }

    /// <summary>Left-hand step indicator (vertical progress rail).</summary>
    sealed class StepRail : Control
    {
        /// <summary>
        /// Labels for each row; the array length sets how many rows are drawn.
        /// </summary>
        public string[] Steps = { "Welcome", "Install location", "Startup & behaviour", "Data & licence", "Install", "Finish" };
        /// <summary>
        /// Steps with a lower index are drawn as done with a check mark, the equal index as active,
        /// higher ones as pending.
        /// </summary>
        public int Current;
        public StepRail()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Left; Width = 260;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            using (var b = new LinearGradientBrush(ClientRectangle, Theme.Primary, Color.FromArgb(12, 48, 84), LinearGradientMode.Vertical))
                g.FillRectangle(b, ClientRectangle);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(Theme.Logo(), new RectangleF(28, 34, 50, 45));
            TextRenderer.DrawText(g, "WelveVo", Theme.H2, new Point(94, 36), Color.White);
            TextRenderer.DrawText(g, "Setup · v1.0.0", Theme.Small, new Point(96, 62), Color.FromArgb(140, 165, 200));

            // Rows start 130px down and are 50px apart, so the sixth row sits at 380.
            int y = 130;
            for (int i = 0; i < Steps.Length; i++)
            {
                bool done = i < Current, active = i == Current;
                var circle = new RectangleF(30, y, 26, 26);
                if (done || active)
                {
                    using (var b = new LinearGradientBrush(Rectangle.Round(circle), Theme.Teal, Theme.Accent, 45f))
                        g.FillEllipse(b, circle);
                }
                else
                {
                    using (var pen = new Pen(Color.FromArgb(70, 95, 130), 1.5f)) g.DrawEllipse(pen, circle);
                }
                TextRenderer.DrawText(g, done ? "✓" : (i + 1).ToString(), Theme.SmallBold, Rectangle.Round(circle),
                    (done || active) ? Color.White : Color.FromArgb(120, 145, 180), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Connector from just below one circle to the next, omitted after the last step
                // and teal once that step is done.
                if (i < Steps.Length - 1)
                    using (var pen = new Pen(done ? Theme.Teal : Color.FromArgb(50, 75, 110), 2f))
                        g.DrawLine(pen, 43, y + 30, 43, y + 46);
                TextRenderer.DrawText(g, Steps[i], active ? Theme.Bold : Theme.Base, new Point(70, y + 4),
                    active ? Color.White : (done ? Color.FromArgb(190, 210, 235) : Color.FromArgb(120, 145, 180)), TextFormatFlags.NoPrefix);
                y += 50;
            }
            // Tagline is positioned from the bottom, so it follows the control's height.
            TextRenderer.DrawText(g, "Secure keyboard macros\r\nfor Remote Desktop", Theme.Small, new Rectangle(30, Height - 64, Width - 40, 40), Color.FromArgb(120, 145, 180));
        }
    }
}
