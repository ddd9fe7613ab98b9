/*
 * Builds the Options and Usage stats pages of the main form and handles template editing and
 * deletion, the cheat-sheet hotkey and the admin switch that hides the Licence page. Option
 * controls write to _settings through event handlers, and each handler returns early while
 * _loadingOptions is set, so filling controls from code does not save anything. Changes to the
 * shared template library go through PublishChange, which takes an edit lambda and an action tag.
 * Global hotkeys are unregistered while a modal editor is open or the cheat-key recorder has
 * focus, and RegisterHotkeys restores them afterwards. The stats page draws a bar chart from
 * _summary.RunsByDay.
 */
using System.Drawing;
using System.Windows.Forms;
using WelveVo.Core;

namespace WelveVo.UI;

internal sealed partial class MainForm : Form
{
    private void EditTemplateCore(Macro m, bool isNew, Guid folderId)
    {
        // Global hotkeys stay off for the whole time the editor dialog is open, so keys typed into
        // it cannot fire macros.
        _hotkeys.UnregisterAll();
        try
        {
            using var editor = new MacroEditorForm(m, isNew, _policy, TemplateConflict, TemplateAbbrevConflict, []);
            // A cancelled dialog publishes nothing, but the finally block still re-registers the
            // hotkeys.
            if (editor.ShowDialog(this) != DialogResult.OK) return;
            var result = editor.Result;
            PublishChange(lib =>
            {
                var folder = lib.Folders.First(f => f.Id == folderId);
                // Upsert by Id: an existing template is replaced at the same position in the
                // folder, and a new one is added at the end.
                var i = folder.Macros.FindIndex(x => x.Id == result.Id);
                if (i >= 0) folder.Macros[i] = result; else folder.Macros.Add(result);
            }, isNew ? "new-template" : "edit-template");
        }
        finally
        {
            // Runs even if the dialog or the publish throws, so hotkeys are never left
            // unregistered.
            RegisterHotkeys();
        }
    }

    private void DeleteTemplate()
    {
        var m = Selected;
        // Three things are needed: a selected template, admin rights confirmed by RequireAdmin,
        // and a folder currently being viewed.
        if (m == null || !RequireAdmin() || _viewFolder is not { } folderId) return;
        // The default button is No (Button2), so pressing Enter does not delete the template.
        if (MessageBox.Show(this, $"Remove the template “{m.Name}” for everyone?", "WelveVo",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // The id is read once here, so the lambda does not depend on what Selected returns later.
        var id = m.Id;
        // RemoveAll drops every macro in that folder with a matching id.
        PublishChange(lib => lib.Folders.First(x => x.Id == folderId).Macros.RemoveAll(x => x.Id == id), "delete-template");
    }

    private void RegisterCheatSheet()
    {
        _cheatStatus = "";
        var b = _settings.CheatSheetHotkey;
        // If any condition fails, the method returns without registering and without updating
        // _cheatInfo. UpdateOptionsState later copies the cleared _cheatStatus into it.
        if (!_settings.CheatSheetEnabled || b == null || b.Key == 0 || !_license.AllowsPlayback || SecurityPolicy.ValidateKey(b.Key) != null) return;
        // When registration fails, owner names what already holds the key combination, and that
        // name goes into the status text.
        if (!_hotkeys.Register(CheatSheetId, b, out var owner))
            _cheatStatus = $"{b} is already in use ({owner}). Choose another key.";
        _cheatInfo.Text = _cheatStatus;
        UpdateLicenceOption();
    }

    private void UpdateLicenceOption()
    {
        var forced = _policy.HideLicencePage || _machine.HideLicencePage;
        // The previous flag is restored instead of set to false, so a call made during a load does
        // not end the load's guard early.
        var wasLoading = _loadingOptions;
        _loadingOptions = true;
        _hideLicSwitch.Visible = IsAdmin;
        // Setting Checked here fires CheckedChanged, and the guard above stops that handler from
        // publishing.
        _hideLicSwitch.Checked = forced || _templates?.Library.HideLicencePage == true;
        // A forced hide shows as checked but locked, because it can only be undone at the
        // installer or policy level.
        _hideLicSwitch.Enabled = IsAdmin && !forced;
        _hideLicSwitch.Description = forced
            ? "Hidden by the installer or Group Policy on this computer. Change it there to show Licence again."
            : "Removes Licence from the left-hand menu and the system tray right-click menu for everyone, including you. Administrators can still open it from here.";
        _loadingOptions = wasLoading;
        _openLicBtn.Visible = IsAdmin && HideLicencePage;
    }

    private void ShowCheatSheet()
    {
        // Each entry pairs a group label with a macro. Personal macros come first, then each
        // template folder in library order.
        var items = new List<(string, Macro)>();
        // Each group holds only enabled macros with no validation error, sorted by name using
        // case-insensitive current-culture comparison. A missing store or template library gives
        // an empty group.
        foreach (var m in (_store?.Library.Macros ?? new List<Macro>())
                     .Where(m => m.Enabled && m.ValidationError == null)
                     .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
            items.Add(("My macros", m));
        foreach (var folder in _templates?.Library.Folders ?? new List<TemplateFolder>())
            foreach (var m in folder.Macros
                         .Where(m => m.Enabled && m.ValidationError == null)
                         .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
                items.Add((folder.Name, m));
        // The cheat-sheet form is created on first use and then reused for later calls.
        _cheat ??= new CheatSheetForm();
        _cheat.ShowSheet(items);
    }

    private static Panel Row(string label, Control c, int width = 280)
    {
        // Every row is a fixed 46-pixel strip. The label sits at x=0 and the control at x=240, so
        // labels longer than about 240 pixels run into the control.
        var p = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Card };
        c.Location = new Point(240, 8); c.Width = width;
        p.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(0, 12), Font = Theme.Bold, ForeColor = Theme.Text });
        p.Controls.Add(c);
        return p;
    }

    // ------------------------------------------------------------------
    // Options page
    // ------------------------------------------------------------------
    private Control BuildOptionsPage()
    {
        var page = new Panel { BackColor = Theme.Background, AutoScroll = true };

        // ---- appearance ----
        var appearance = new CardPanel { Dock = DockStyle.Top, Height = 276, Title = "Appearance & accessibility", Subtitle = "Light, dark and high-contrast themes. Works with screen readers and the keyboard alone." };
        // The order of these items must match the index mappings in SelectedIndexChanged and
        // LoadOptionsFromSettings: 0 System, 1 Light, 2 Dark, 3 HighContrast.
        _themeBox.Items.AddRange(["Match Windows", "Light", "Dark", "High contrast"]);
        appearance.Controls.Add(new Label { Dock = DockStyle.Top, Height = 60, ForeColor = Theme.Muted, BackColor = Theme.Card, Text = "Keyboard: Tab moves between controls · F6 switches between the menu and the page · Ctrl+N new macro · Ctrl+T new text snippet · Ctrl+F search · Enter or F2 edit · Del delete · F1 cheat sheet. Windows high contrast is followed automatically." });
        appearance.Controls.Add(_reduceMotion);
        appearance.Controls.Add(Row("Theme", _themeBox));

        // ---- cheat sheet ----
        var cheat = new CardPanel { Dock = DockStyle.Top, Height = 232, Title = "Shortcut cheat sheet", Subtitle = "A pop-up list of all your macros and shared templates" };
        cheat.Controls.Add(_cheatInfo);
        cheat.Controls.Add(Row("Key that opens it", _cheatKey));
        cheat.Controls.Add(_cheatEnabled);
        // ---- startup ----
        var startup = new CardPanel { Dock = DockStyle.Top, Height = 136, Title = "Startup", Subtitle = "How WelveVo starts when you sign in" };
        startup.Controls.Add(_autoStart);

        // ---- macros ----
        var macros = new CardPanel { Dock = DockStyle.Top, Height = 216, Title = "Macros", Subtitle = "Control playback across all applications" };
        macros.Controls.Add(_remoteDesk);
        macros.Controls.Add(_pause);

        // ---- library ----
        var library = new CardPanel { Dock = DockStyle.Top, Height = 182, Title = "Your macro library", Subtitle = "Encrypted and stored in your home drive so it follows you to any Remote Desktop server" };
        var libBtns = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Card };
        var import = Theme.Btn("Import macros", "\uE8B5", ButtonVariant.Secondary);
        var export = Theme.Btn("Export macros", "\uEDE1", ButtonVariant.Secondary);
        import.Click += (_, _) => ImportMacros();
        export.Click += (_, _) => ExportMacros();
        libBtns.Controls.AddRange([import, export]);
        _storeInfo.BackColor = Theme.Card;
        library.Controls.Add(libBtns);
        library.Controls.Add(_storeInfo);

        // ---- admin ----
        var admin = new CardPanel { Dock = DockStyle.Top, Height = 268, Title = "Administrator", Subtitle = "Administrators publish shared templates for everyone and can see usage stats" };
        _adminButton = Theme.Btn("Enter admin code", "\uE7EF", ButtonVariant.Primary);
        _adminButton.Click += (_, _) => OnAdminButton();
        var adminBtns = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Card };
        adminBtns.Controls.Add(_adminButton);
        _openLicBtn.Margin = new Padding(8, 0, 0, 0);

        // IsAdmin is checked again because the click can still arrive after admin rights have been
        // given up.
        _openLicBtn.Click += (_, _) =>
        {
            if (!IsAdmin) return;
            _adminLicenceOpen = true;
            ShowPage("licence");
        };
        adminBtns.Controls.Add(_openLicBtn);
        _adminStatus.BackColor = Theme.Card;
        admin.Controls.Add(_hideLicSwitch);
        admin.Controls.Add(adminBtns);
        admin.Controls.Add(_adminStatus);

        // Non-admins and programmatic loads never publish. If PublishChange reports failure, the
        // switch is set back under the loading guard so the revert does not publish the opposite
        // change.
        _hideLicSwitch.CheckedChanged += (_, _) =>
        {
            if (_loadingOptions || !IsAdmin) return;
            var want = _hideLicSwitch.Checked;
            if (!PublishChange(lib => lib.HideLicencePage = want, want ? "hide-licence" : "show-licence"))
            { _loadingOptions = true; _hideLicSwitch.Checked = !want; _loadingOptions = false; }
            // Runs whether the publish succeeded or not, so the menus match the current state.
            ApplyLicenceVisibility();
        };

        // ---- installation settings (read-only summary) ----
        var installed = new CardPanel { Dock = DockStyle.Top, Height = 272, Title = "Installation settings", Subtitle = "Set by IT when WelveVo was installed. Re-run the installer or use Group Policy to change them." };
        _adminInfo.BackColor = Theme.Card;
        installed.Controls.Add(_adminInfo);
        UpdateAdminInfo();

        _autoStart.CheckedChanged += (_, _) => OnAutoStartChanged();

        // This handler has no _loadingOptions guard and LoadOptionsFromSettings never sets _pause,
        // so it runs only on real toggles. It mirrors the state into the tray item, suspends text
        // expansion and re-registers hotkeys.
        _pause.CheckedChanged += (_, _) =>
        {
            _trayPause.Checked = _pause.Checked;
            if (_expander != null) _expander.Suspended = _pause.Checked;
            RegisterHotkeys();
            AuditLog.Write(_pause.Checked ? "PAUSED" : "RESUMED", "");
        };

        _themeBox.SelectedIndexChanged += (_, _) =>
        {
            if (_loadingOptions) return;
            // Any other index, including -1 for no selection, maps to "System". For example, index
            // 2 is saved as "Dark" and then applied.
            _settings.Theme = _themeBox.SelectedIndex switch { 1 => "Light", 2 => "Dark", 3 => "HighContrast", _ => "System" };
            SaveSettings(); Theme.WriteSaved(_settings.Theme); Theme.Apply(Theme.Resolve(_settings.Theme));
        };
        _remoteDesk.CheckedChanged += (_, _) => { if (_loadingOptions) return; _settings.RemoteDesktopMode = _remoteDesk.Checked; SaveSettings(); RegisterHotkeys(); AuditLog.Write(_remoteDesk.Checked ? "RDP_MODE_ON" : "RDP_MODE_OFF", ""); };
        // Reduce motion is always on in a Remote Desktop session, whatever the saved setting says.
        _reduceMotion.CheckedChanged += (_, _) => { if (_loadingOptions) return; _settings.ReduceMotion = _reduceMotion.Checked; SaveSettings(); Theme.ReduceMotion = _settings.ReduceMotion || SystemInformation.TerminalServerSession; };
        _cheatEnabled.CheckedChanged += (_, _) => { if (_loadingOptions) return; _settings.CheatSheetEnabled = _cheatEnabled.Checked; SaveSettings(); RegisterHotkeys(); };
        // hold macros while the user records, so the key being recorded doesn't also fire a macro
        _cheatKey.Enter += (_, _) => _hotkeys.UnregisterAll();
        _cheatKey.Leave += (_, _) => RegisterHotkeys();
        // Checks run in order: the security policy first, then the user's own macros, then shared
        // templates. The first failure shows its message and leaves the saved hotkey unchanged. A
        // null value passes every check and clears the hotkey.
        _cheatKey.ValueChanged += (_, _) =>
        {
            if (_loadingOptions) return;
            var b = _cheatKey.Value;
            if (b != null && SecurityPolicy.ValidateKey(b.Key) is { } bad) { _cheatInfo.Text = bad; return; }
            if (b != null && (FindConflict(b, Guid.Empty) ?? TemplateConflict(b, Guid.Empty)) is { } taken)
            { _cheatInfo.Text = $"{b} is already used by “{taken}”."; return; }
            _cheatInfo.Text = "";
            // The new key is only saved here; it becomes active when Leave calls RegisterHotkeys.
            _settings.CheatSheetHotkey = b; SaveSettings();
        };

        // lay out bottom-up
        page.Controls.Add(installed);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(admin);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(library);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(macros);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(startup);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(cheat);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(appearance);
        // Added last, so with top docking the header sits above every card.
        page.Controls.Add(PageHeader("Options", null, "Appearance, accessibility, the cheat sheet and administrator access"));

        // Runs after all handlers are attached, and the loading guard keeps them from saving while
        // the controls are filled.
        LoadOptionsFromSettings();
        return page;
    }

    private void LoadOptionsFromSettings()
    {
        _loadingOptions = true;
        // Items are only present once BuildOptionsPage has run. Setting SelectedIndex on an empty
        // list would throw ArgumentOutOfRangeException.
        if (_themeBox.Items.Count == 4)
            _themeBox.SelectedIndex = _settings.Theme switch { "Light" => 1, "Dark" => 2, "HighContrast" => 3, _ => 0 };
        _remoteDesk.Checked = _settings.RemoteDesktopMode;
        _reduceMotion.Checked = _settings.ReduceMotion;
        _cheatEnabled.Checked = _settings.CheatSheetEnabled;
        _cheatKey.Value = _settings.CheatSheetHotkey;
        _loadingOptions = false;
        // Set here as well as in the handler, because the handler returns early during a load.
        Theme.ReduceMotion = _settings.ReduceMotion || SystemInformation.TerminalServerSession;
    }

    /// <summary>
    /// With no user directory the settings change in memory only and are lost on exit.
    /// </summary>
    private void SaveSettings() { if (_userDir != null) _settings.Save(_userDir); }

    private void UpdateOptionsState()
    {
        // _adminButton is only assigned in BuildOptionsPage, so this does nothing until that page
        // exists.
        if (_adminButton == null) return;
        var hasAdminKey = !string.IsNullOrEmpty(_license.Data?.AdminPublicKey);
        _adminStatus.Text = IsAdmin
            ? "✓  You are an administrator. You can create and publish templates, manage the template folders and view usage stats."
            : hasAdminKey
                ? "Enter the admin code supplied with your Dorratix licence. You only need to do this once on your account."
                : "This licence does not include an administrator key, so shared templates are not available. Ask Dorratix for an updated licence.";
        _adminStatus.ForeColor = IsAdmin ? Theme.Success : Theme.Text;
        _adminButton.Text = IsAdmin ? "Stop being an administrator" : "Enter admin code";
        _adminButton.Variant = IsAdmin ? ButtonVariant.Secondary : ButtonVariant.Primary;
        // An administrator can always click to leave the role, but a non-admin can only enter a
        // code if the licence carries an admin public key.
        _adminButton.Enabled = IsAdmin || hasAdminKey;
        _cheatInfo.Text = _cheatStatus;
    }

    // ------------------------------------------------------------------
    // Stats page (administrator only). Anonymous counts – never what was typed.
    // ------------------------------------------------------------------
    private Control BuildStatsPage()
    {
        var page = new Panel { BackColor = Theme.Background };

        var refresh = Theme.Btn("Refresh", null, ButtonVariant.Secondary);
        refresh.Click += (_, _) => RefreshStatsAsync();

        // Four equal 25% columns. Margins leave no outer gap on the first and last card and 16
        // pixels between neighbours.
        var cards = new TableLayoutPanel { Dock = DockStyle.Top, Height = 96, ColumnCount = 4, BackColor = Theme.Background };
        for (var i = 0; i < 4; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        foreach (var (c, i) in new[] { _sRuns, _sHours, _sUsers, _sTemplates }.Select((c, i) => (c, i)))
        {
            c.Margin = new Padding(i == 0 ? 0 : 8, 0, i == 3 ? 0 : 8, 0);
            cards.Controls.Add(c, i, 0);
        }

        var chartCard = new CardPanel { Dock = DockStyle.Top, Height = 260, Title = "Macros run per day", Subtitle = "Last 30 days, everyone on this licence. Counts only – WelveVo never records what was typed or who typed it." };
        _chart.BackColor = Theme.Card;
        _chart.Paint += PaintChart;
        _chart.Resize += (_, _) => _chart.Invalidate();
        chartCard.Controls.Add(_chart);

        var topCard = new CardPanel { Dock = DockStyle.Fill, Title = "Most used shared templates" };
        _topList.Columns.Add("Template", 340);
        _topList.Columns.Add("Folder", 220);
        _topList.Columns.Add("Times used", 110, HorizontalAlignment.Right);
        topCard.Controls.Add(_topList);
        _topList.Resize += (_, _) =>
        {
            // Below 200 pixels the widths are left as they are. With w=600, column 2 is clamp(100,
            // 90, 140)=100, column 1 is (600−100)×2/5=200 and column 0 takes the remaining 300.
            var w = _topList.ClientSize.Width - 4;
            if (w < 200) return;
            _topList.Columns[2].Width = Math.Clamp(w / 6, 90, 140);
            _topList.Columns[1].Width = (w - _topList.Columns[2].Width) * 2 / 5;
            _topList.Columns[0].Width = w - _topList.Columns[1].Width - _topList.Columns[2].Width;
        };

        page.Controls.Add(topCard);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(chartCard);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(cards);
        page.Controls.Add(Spacer(6));
        page.Controls.Add(PageHeader("Usage stats", null, "For administrators. Anonymous counts from everyone using this licence.", refresh));
        return page;
    }

    private void PaintChart(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        var byDay = _summary?.RunsByDay;
        // An all-zero series is treated as empty, which also avoids dividing by a zero maximum
        // further down.
        if (byDay == null || byDay.Count == 0 || byDay.Values.Max() == 0)
        {
            TextRenderer.DrawText(g, "No macros have been run yet.", Theme.Subtitle, _chart.ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        var max = byDay.Values.Max();
        var days = byDay.Count;
        var top = _chart.Height - 24;
        // Each day gets an equal slot across the width minus 5-pixel side margins. With a width of
        // 610 and 30 days, step is 20, and bar i starts at 7+20i and is 16 wide.
        var i = 0; var step = (_chart.Width - 10f) / days;
        using var bar = new SolidBrush(Theme.Accent);
        foreach (var (day, count) in byDay)
        {
            // Bars are scaled so the busiest day reaches top−22, and any non-zero count is drawn
            // at least 2 pixels high so it stays visible.
            var h = count == 0 ? 0 : Math.Max(2f, (top - 22) * count / (float)max);
            if (h > 0) g.FillRectangle(bar, 5 + i * step + 2, top - h, Math.Max(2, step - 4), h);
            // Labels go on every fifth day and on the last day, so they don't overlap. Bars follow
            // the enumeration order of RunsByDay.
            if (i % 5 == 0 || i == days - 1)
                TextRenderer.DrawText(g, day[8..10] + "/" + day[5..7], Theme.Small, new Point((int)(5 + i * step), top + 4), Theme.Muted);
            i++;
        }
        TextRenderer.DrawText(g, $"Busiest day: {max:N0}", Theme.Small, new Point(6, 0), Theme.Muted);
    }
}
