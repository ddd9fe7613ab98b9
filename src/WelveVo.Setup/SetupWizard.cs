/*
 * Runs the installer as a six-page wizard. Only one page is visible at a time, and the current
 * step is the StepRail's Current value, which GoTo, Next and Back all read and set. The controls
 * start from a default InstallOptions, and the install folder comes from an existing install when
 * there is one. On the Install step the control values are copied back into that one options
 * object, Installer.Install runs on a worker thread with progress passed back to the UI, and the
 * wizard then moves to the finished page or shows the error. While that runs, _installing blocks
 * closing the form.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelveVo.UI;

namespace WelveVo.Setup
{
    /// <summary>
    /// The interactive installer: the six steps StepRail names, filling one InstallOptions and
    /// handing it to Installer.Install on the Install step.
    /// </summary>
    sealed class SetupWizard : Form
    {
        // Page headings, one per StepRail step.
        static readonly string[] Titles = { "Welcome to WelveVo", "Where should WelveVo be installed?", "How should WelveVo start?", "Data & licence", "Installing WelveVo", "WelveVo is installed" };
        /// <summary>
        /// Subtitles runs parallel to Titles. GoTo indexes both by step, so each needs one entry
        /// per page in _pages.
        /// </summary>
        static readonly string[] Subtitles =
        {
            "Run Setup on each Remote Desktop host as an administrator.",
            "Program files go in a local folder that users can run but not change.",
            "These settings apply to everyone who signs in to this computer.",
            "Where macros and shared templates are kept, and the licence to use.",
            "Please wait while Setup copies files and saves settings.",
            "Setup has finished.",
        };

        /// <summary>
        /// Holds the single options object. Its defaults seed the controls in the constructor, and
        /// Install overwrites its fields from the controls just before installing.
        /// </summary>
        readonly InstallOptions _o = new InstallOptions();
        readonly StepRail _rail = new StepRail();
        readonly Label _title = new Label { Dock = DockStyle.Top, Height = 34, Font = Theme.H2, UseMnemonic = false };
        readonly Label _subtitle = new Label { Dock = DockStyle.Top, Height = 40, Font = Theme.Subtitle };
        readonly Panel _body = new Panel { Dock = DockStyle.Fill };
        /// <summary>
        /// Pages are indexed by step number. GoTo and Next hard-code that order: 1 is the folder
        /// page, 3 is the last choice page, 4 is progress and 5 is done.
        /// </summary>
        readonly Control[] _pages;
        readonly ModernButton _back = Theme.Btn("Back", null, ButtonVariant.Secondary);
        readonly ModernButton _next = Theme.Btn("Next", null, ButtonVariant.Primary);
        readonly ModernButton _cancel = Theme.Btn("Cancel", null, ButtonVariant.Ghost);
        /// <summary>
        /// Set only while Install is awaiting the installer; OnFormClosing refuses to close while
        /// it is set.
        /// </summary>
        bool _installing;

        readonly TextBox _dir = new TextBox();
        /// <summary>
        /// Shows the message from Installer.ValidateDir, or is left empty when the folder is
        /// accepted.
        /// </summary>
        readonly Label _dirProblem = new Label { Dock = DockStyle.Top, Height = 44 };
        readonly ToggleSwitch _allUsers = new ToggleSwitch { Dock = DockStyle.Top, Text = "Start WelveVo for every user at sign-in", Description = "Users cannot turn it off; when off, each user chooses in Options." };
        /// <summary>
        /// These three cards stand for the start mode. Install reads them in a fixed order, Window,
        /// then Hidden, then Tray as the fallback, so if both Window and Hidden are checked, Window
        /// wins.
        /// </summary>
        readonly OptionCard _tray = new OptionCard { Text = "In the tray", Description = "Starts quietly in the notification area; the window opens from the tray icon.", Glyph = "\uE7C4" };
        readonly OptionCard _window = new OptionCard { Text = "With its window", Description = "Opens the main window at sign-in.", Glyph = "\uE8A7" };
        readonly OptionCard _hidden = new OptionCard { Text = "Hidden", Description = "Runs with no window and no tray icon.", Glyph = "\uED1A" };
        readonly ToggleSwitch _notify = new ToggleSwitch { Dock = DockStyle.Top, Text = "Startup notification", Description = "A short balloon from the tray icon when WelveVo starts." };
        readonly ToggleSwitch _startMenu = new ToggleSwitch { Dock = DockStyle.Top, Text = "Start menu shortcut" };
        readonly ToggleSwitch _desktop = new ToggleSwitch { Dock = DockStyle.Top, Text = "Desktop shortcut" };
        readonly TextBox _data = new TextBox();
        readonly TextBox _shared = new TextBox();
        readonly TextBox _key = new TextBox();
        readonly TextBox _licFile = new TextBox();
        readonly ToggleSwitch _hideLic = new ToggleSwitch { Dock = DockStyle.Top, Text = "Hide the Licence page", Description = "Users do not see licence details; WelveVo administrators can still open it." };
        readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Top, Height = 22 };
        readonly Label _status = new Label { Dock = DockStyle.Top, Height = 90, Padding = new Padding(0, 12, 0, 0), UseMnemonic = false };
        readonly Label _done = new Label { Dock = DockStyle.Top, Height = 120 };

        public SetupWizard()
        {
            Text = "WelveVo Setup";
            Icon = Theme.AppIcon();
            Font = Theme.Base;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(920, 640);
            BackColor = Theme.Card; ForeColor = Theme.Text;

            // A reinstall offers the folder of the existing install, as the silent install does.
            _dir.Text = Installer.ExistingInstallDir() ?? _o.InstallDir;
            // Validates again on every edit, so the message under the field follows what is typed
            // or browsed.
            _dir.TextChanged += (_, _) => ShowDirProblem();
            _allUsers.Checked = _o.StartForAllUsers;
            // Only the card whose name equals _o.StartMode is checked. Any other value leaves all
            // three unchecked, and Install then saves Tray.
            _tray.Checked = _o.StartMode == "Tray"; _window.Checked = _o.StartMode == "Window"; _hidden.Checked = _o.StartMode == "Hidden";
            _notify.Checked = _o.StartupNotification;
            _startMenu.Checked = _o.StartMenuShortcut;
            _desktop.Checked = _o.DesktopShortcut;
            _hideLic.Checked = _o.HideLicencePage;
            _data.Text = _o.DataPath;
            _shared.Text = _o.SharedPath;
            _dirProblem.ForeColor = Theme.Danger;
            _subtitle.ForeColor = Theme.Muted;

            // The order of these pages must match Titles, Subtitles and the step numbers used in
            // GoTo and Next.
            _pages = new Control[]
            {
                Page(Note("WelveVo types keystrokes and text for you, in any application, on the Remote Desktop hosts where your team works.", 52),
                    new FeatureRow { Title = "Keystroke macros and text snippets", Description = "Record keys or type text once, then run it with a hotkey or an abbreviation." },
                    new FeatureRow { Title = "Works through Remote Desktop", Description = "Hotkeys are caught even while a Remote Desktop client is in front." },
                    new FeatureRow { Title = "Shared templates", Description = "Administrators publish macros that everyone can copy to their own list." },
                    new FeatureRow { Title = "Encrypted and managed by IT", Description = "Each user's macros are stored encrypted; IT policy decides what may run where." }),
                Page(Field("Install folder", _dir, Browse(_dir, false)), _dirProblem,
                    Note("Administrators and the system can change this folder; users can only run the program from it. Network folders, drive roots, the Windows folder and user profiles are refused.", 60)),
                Page(_allUsers, Note("When WelveVo starts", 28), _tray, _window, _hidden, _notify, _startMenu, _desktop),
                Page(Field("Macro folder for each user", _data, null), Note("Variables such as %APPDATA% are kept as typed and resolved for each user.", 30),
                    Field("Shared templates folder", _shared, null),
                    Field("Licence key (optional)", _key, null),
                    Field("Licence file (optional)", _licFile, Browse(_licFile, true)),
                    _hideLic),
                Page(_progress, _status),
                Page(_done),
            };
            // Every page is added hidden; GoTo makes the one for the current step visible.
            foreach (var p in _pages) { p.Visible = false; _body.Controls.Add(p); }

            // With RightToLeft flow, the first control added (_next) sits at the right edge, with
            // Back and then Cancel to its left.
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 14, 28, 0), BackColor = Theme.Surface };
            footer.Controls.AddRange(new Control[] { _next, _back, _cancel });
            _next.Click += (_, _) => Next();
            // Back moves one step down from the rail's current step. It is only visible on steps 1
            // to 3, or on step 4 after a failed install, where it returns to step 3.
            _back.Click += (_, _) => GoTo(_rail.Current - 1);
            // Close goes through OnFormClosing, which refuses while installing. Cancel is also
            // disabled for that time.
            _cancel.Click += (_, _) => Close();

            // Docking lays out the last added control first. Here _title and then _subtitle take
            // the top of the content, and _body fills the rest. At form level, _rail is placed
            // first, then the footer, then the content.
            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(36, 28, 36, 12) };
            content.Controls.Add(_body);
            content.Controls.Add(_subtitle);
            content.Controls.Add(_title);
            Controls.Add(content);
            Controls.Add(footer);
            Controls.Add(_rail);
            GoTo(0);
        }

        /// <summary>Stacks the controls top-down (docking lays out the last added first).</summary>
        static Panel Page(params Control[] top)
        {
            var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // Adding in reverse order means top[0] is added last and docked first, so it appears
            // at the top. For example, Page(a, b, c) adds c, b, a and shows a, b, c from top down.
            // Each control's Dock is forced to Top.
            for (int i = top.Length - 1; i >= 0; i--)
            {
                top[i].Dock = DockStyle.Top;
                p.Controls.Add(top[i]);
            }
            return p;
        }

        /// <summary>
        /// The label is not auto-sized, so the caller's height decides how many wrapped lines show.
        /// Page sets the width through docking.
        /// </summary>
        static Label Note(string text, int height) => new Label { Text = text, Height = height, ForeColor = Theme.Muted, Padding = new Padding(0, 6, 0, 0) };

        /// <summary>A bold caption over a rounded text field, with an optional browse button beside it.</summary>
        static Control Field(string caption, TextBox box, Control browse)
        {
            // The top padding of 26 leaves room for the caption, which is placed absolutely at (0,
            // 2) rather than docked.
            var p = new Panel { Height = 74, Padding = new Padding(0, 26, 0, 8) };
            p.Controls.Add(new RoundField(box, 40));
            if (browse != null)
            {
                // The browse button is added after this 10-pixel spacer, so it docks first at the
                // far right and the spacer sits between it and the field.
                p.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
                browse.Dock = DockStyle.Right;
                p.Controls.Add(browse);
            }
            p.Controls.Add(new Label { Text = caption, Font = Theme.Bold, Location = new Point(0, 2), AutoSize = true });
            return p;
        }

        static ModernButton Browse(TextBox target, bool file)
        {
            // One button type serves both pickers. If the user cancels a dialog, the text is left
            // as it was.
            var b = Theme.Btn("Browse…", "\uE838", ButtonVariant.Secondary);
            b.Click += (_, _) =>
            {
                if (file)
                {
                    using (var d = new OpenFileDialog { Title = "Choose the licence file", Filter = "Licence files (*.lic)|*.lic|All files (*.*)|*.*" })
                        if (d.ShowDialog() == DialogResult.OK) target.Text = d.FileName;
                }
                else
                {
                    // The folder dialog opens at the current text. Setting the chosen path fires
                    // TextChanged on _dir, which validates the folder again.
                    using (var d = new FolderBrowserDialog { Description = "Choose the installation folder", SelectedPath = target.Text })
                        if (d.ShowDialog() == DialogResult.OK) target.Text = d.SelectedPath;
                }
            };
            return b;
        }

        /// <returns>True when the folder is acceptable; otherwise its problem is shown under the field.</returns>
        bool ShowDirProblem()
        {
            // A null result means the folder is acceptable; anything else is the message to show.
            string problem = Installer.ValidateDir(_dir.Text);
            _dirProblem.Text = problem ?? "";
            return problem == null;
        }

        void GoTo(int step)
        {
            // The old page is hidden before Current changes, because Current still names it at
            // this point.
            _pages[_rail.Current].Visible = false;
            // Invalidate makes the rail repaint to show the new current step.
            _rail.Current = step; _rail.Invalidate();
            _pages[step].Visible = true;
            _title.Text = Titles[step]; _subtitle.Text = Subtitles[step];
            // Back is offered on the choice pages only; once installing starts there is no going back
            // until it fails.
            _back.Visible = step is >= 1 and <= 3;
            // Cancel is hidden on the finished page, where Finish closes the form instead.
            _cancel.Visible = step < 5;
            _next.Text = step == 3 ? "Install" : step == 5 ? "Finish" : "Next";
            // Next is hidden during installing. Install either moves on to step 5 or stays on step
            // 4 with Back shown.
            _next.Visible = step != 4;
            // Checks the folder again on arrival, for example when returning from a later step.
            if (step == 1) ShowDirProblem();
        }

        void Next()
        {
            int step = _rail.Current;
            // The folder page blocks moving on until the folder is valid, and puts focus back in
            // the field.
            if (step == 1 && !ShowDirProblem()) { _dir.Focus(); return; }
            if (step == 3) { Install(); return; }
            if (step == 5) { Close(); return; }
            GoTo(step + 1);
        }

        /// <summary>
        /// Install is async void because it runs from a click. Every installer failure is caught
        /// below, so none escapes the handler.
        /// </summary>
        async void Install()
        {
            // Only the install folder and licence file are trimmed. The data and shared paths and
            // the key are saved as typed, so variables such as %APPDATA% stay unresolved.
            _o.InstallDir = _dir.Text.Trim();
            _o.StartForAllUsers = _allUsers.Checked;
            _o.StartMode = _window.Checked ? "Window" : _hidden.Checked ? "Hidden" : "Tray";
            _o.StartupNotification = _notify.Checked;
            _o.StartMenuShortcut = _startMenu.Checked;
            _o.DesktopShortcut = _desktop.Checked;
            _o.HideLicencePage = _hideLic.Checked;
            _o.DataPath = _data.Text;
            _o.SharedPath = _shared.Text;
            _o.LicenceKey = _key.Text;
            _o.LicenseFile = _licFile.Text.Trim();

            // Going to step 4 hides Next and Back. Cancel stays visible but is disabled on the
            // next line.
            GoTo(4);
            _status.ForeColor = Theme.Text; _progress.Value = 0;
            _installing = true; _cancel.Enabled = false;
            try
            {
                // The work runs off the UI thread so the window keeps painting; progress is handed back to it.
                await Task.Run(() => Installer.Install(_o, (p, s) => BeginInvoke(new Action(() => { _progress.Value = p; _status.Text = s; }))));
                // Built only after Install returns without throwing. \r\n gives the label its line
                // breaks.
                _done.Text = $"WelveVo {Installer.Version} is installed in {_o.InstallDir}.\r\n\r\n" + (_o.StartForAllUsers
                    ? "It starts for every user the next time they sign in."
                    : "Users start it themselves, and each can choose in Options to start it at sign-in.");
                GoTo(5);
            }
            catch (Exception ex)
            {
                // On failure the wizard stays on step 4. The full exception goes to the log, the
                // message goes under the progress bar, and Back is revealed so the settings can be
                // changed and the install run again from step 3.
                Installer.Log("Install failed: " + ex);
                _subtitle.Text = "Setup could not finish.";
                _status.ForeColor = Theme.Danger;
                _status.Text = $"Installation failed: {ex.Message}\r\n\r\nThe setup log is {Installer.LogPath}. Go back to change the settings, or cancel.";
                _back.Visible = true;
            }
            finally { _installing = false; _cancel.Enabled = true; }
        }

        /// <summary>
        /// Closing is cancelled by any route while installing, including the title-bar close
        /// button. The base call still raises the FormClosing event.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A half-finished install would leave the machine settings and files out of step.
            if (_installing) e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
