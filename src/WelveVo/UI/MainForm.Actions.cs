/*
 * Handles the main window's user actions on macros: importing from the exchange folder, creating
 * (including from screen-captured text), editing, duplicating, toggling and deleting, all behind a
 * licence gate. Every change to the personal library goes through Save, which can pause to resolve
 * edits made in another session, and is followed by RegisterHotkeys so the live bindings match the
 * library. It also covers hiding to the tray instead of closing, start-up of the shared-macro
 * store, and the background timers. A guarded online licence renewal and the key-entry card of the
 * Licence page complete the file.
 */
using System.IO;
using System.Text.Json;
using WelveVo.Core;
using WelveVo.Licensing;
using WelveVo.Native;

namespace WelveVo.UI;

internal sealed partial class MainForm : Form
{
    /// <summary>Import macros someone exported; ones whose hotkey or abbreviation is already used come in disabled.</summary>
    private void ImportMacros()
    {
        if (!RequireLicence("import macros")) return;
        if (_store is null || _store.IsReadOnly) return;
        string? dir = ExchangeFolder();
        if (dir is null) { Info("The exchange folder could not be created."); return; }
        // Only the 50 most recently written .mhkx files are offered, newest first.
        var files = Directory.GetFiles(dir, "*.mhkx").OrderByDescending(File.GetLastWriteTimeUtc).Take(50).ToList();
        if (files.Count == 0)
        {
            Info("No macro files found.\r\n\r\nCopy a .mhkx file into this folder, then click Import again:\r\n" + dir);
            return;
        }
        // Pick which file from the exchange folder.
        using Form dlg = new Form { Text = "Import macros", StartPosition = FormStartPosition.CenterScreen, Size = new System.Drawing.Size(560, 440), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.FixedDialog, Icon = Theme.AppIcon() };
        var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.Base, BorderStyle = BorderStyle.None, IntegralHeight = false, ItemHeight = 28 };
        list.Items.AddRange(files.Select(f => Path.GetFileName(f)).ToArray());
        list.SelectedIndex = 0;
        var ok = Theme.Btn("Import", "\uE8B5", ButtonVariant.Primary); ok.DialogResult = DialogResult.OK;
        var cancel = Theme.Btn("Cancel", null, ButtonVariant.Secondary); cancel.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12), BackColor = Theme.Surface };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 12, 20, 12), BackColor = Theme.Card };
        body.Controls.Add(list);
        dlg.Controls.Add(body); dlg.Controls.Add(buttons);
        Theme.StyleDialog(dlg, "Import macros", "Files in your Exchange folder", "\uE8B5");
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        list.DoubleClick += (_, _) => dlg.DialogResult = DialogResult.OK;
        // A cancelled dialog, or one with nothing selected, leaves the library untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
        string path = files[list.SelectedIndex];
        MacroLibrary? incoming;
        try
        {
            // The size cap is checked before the file is read, so an oversized file never reaches
            // the deserializer.
            if (new FileInfo(path).Length > MaxImportBytes) throw new InvalidDataException("File is too large.");
            incoming = JsonSerializer.Deserialize<MacroLibrary>(File.ReadAllText(path), JsonDefaults.Options);
        }
        catch (Exception ex) { Info("This file could not be imported: " + ex.Message); return; }

        int added = 0, rejected = 0, disabled = 0;
        // A file that deserializes to null, or has no macro list, counts as zero macros and ends
        // with an "Imported 0" message.
        foreach (var m in incoming?.Macros ?? new List<Macro>())
        {
            // The cap counts macros already added by this loop, so with MaxMacros 100, 98 stored
            // and 5 valid incoming, 2 are added and 3 rejected.
            if (_store!.Library.Macros.Count >= _policy.MaxMacros) { rejected++; continue; }
            m.Id = Guid.NewGuid();     // never trust an id from another file
            // Null collections and strings become empty ones before validation.
            m.Steps ??= new List<MacroStep>();
            m.OnlyInApps ??= new List<string>();
            m.Description ??= ""; m.Name ??= "";
            if (_policy.ValidateMacro(m) is not null) { rejected++; continue; }
            // Import disabled if its hotkey or abbreviation is already used
            if ((m.Trigger is not null && FindConflict(m.Trigger, m.Id) is not null) ||
                (m.Abbreviation is not null && FindAbbrevConflict(m.Abbreviation, m.Id) is not null))
            { m.Enabled = false; disabled++; }
            // Both timestamps are set to the moment of import, whatever the file carried.
            m.CreatedUtc = m.ModifiedUtc = DateTime.UtcNow;
            _store.Library.Macros.Add(m); added++;
        }
        // Save runs only when something was added, so an import that adds nothing writes nothing
        // and leaves no audit entry.
        bool saved = added > 0 && Save();
        if (saved)
            AuditLog.Write("IMPORT", $"added={added} rejected={rejected} disabled={disabled}");
        // Runs even when nothing was saved, so bindings are rebuilt from whatever the store now
        // holds, including a reloaded store.
        RegisterHotkeys();
        // Save has already said why it failed, and a declined save reloaded the store without them.
        if (added > 0 && !saved) return;
        Info($"Imported {added} macro(s)." + (disabled > 0 ? $"\r\n{disabled} were disabled because their hotkey/abbreviation is already in use." : "") + (rejected > 0 ? $"\r\n{rejected} were rejected by security checks or limits." : ""));
    }

    // ---------------------------------------------------------------- DIALOGS

    private void Info(string text) => MessageBox.Show(this, text, "WelveVo", MessageBoxButtons.OK, MessageBoxIcon.Information);

    // ---------------------------------------------------------------- LICENCE GATE
    /// <summary>Editing needs a valid licence; running macros does not. Returns false and
    /// takes you to the Licence page when there is no valid licence.</summary>
    private bool RequireLicence(string action)
    {
        // The gate only looks at AllowsPlayback; callers stop their action whenever this returns
        // false.
        if (_license.AllowsPlayback) return true;
        MessageBox.Show(this, $"WelveVo needs to be licensed before you can {action}.\r\n\n{_license.Message}\r\n\nEnter your licence key on the Licence page, or contact your IT Service Desk.",
            "Licence required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        ShowPage("licence");
        return false;
    }

    private async Task SnipToNewSnippetAsync()
    {
        if (!RequireLicence("create macros")) return;
        if (_store is null || _store.IsReadOnly) return;
        try
        {
            // Null means the capture was cancelled, while an empty string means it finished but
            // found no text; the two get different handling.
            string? captured = await ScreenSnip.CaptureTextAsync(this);
            if (captured is null) return; // cancelled
            if (captured.Length == 0) { Info("No text was found in that area. Try snipping a larger area."); return; }
            // Goes through the full NewMacro path, so the licence, read-only and limit checks all
            // apply to the captured text as well.
            NewMacro(MacroKind.Text, prefill: captured);
        }
        catch (Exception ex) { Info(ex.Message); }
    }

    private void NewMacro(MacroKind kind) => NewMacro(kind, null);

    private void NewMacro(MacroKind kind, string? prefill)
    {
        if (!RequireLicence("create macros")) return;
        // While a shared folder is being viewed, creation goes to the template path and the
        // personal store is skipped.
        if (_viewFolder.HasValue) { NewTemplate(kind, prefill); return; }
        if (_store is null || _store.IsReadOnly) return;
        if (_store.Library.Macros.Count >= _policy.MaxMacros)
        {
            MessageBox.Show(this, $"You have reached the limit of {_policy.MaxMacros} macros.", "WelveVo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var macro = new Macro { Kind = kind };
        if (prefill is not null)
            macro.Steps = new List<MacroStep> { new() { Type = StepType.Text, Text = TextTokens.Sanitise(prefill) } };
        _hotkeys.UnregisterAll();   // so recording a combo cannot be blocked by an existing one
        try
        {
            // Cancelling the editor returns before anything is added, and the finally block still
            // restores the hotkeys.
            using var editor = Editor(macro, creating: true);
            if (editor.ShowDialog(this) != DialogResult.OK) return;
            _store.Library.Macros.Add(editor.Result);
            // The audit entry is written only when Save reports success.
            if (Save()) AuditLog.Write("MACRO_CREATED", $"macro=\"{macro.Name}\" id={macro.Id} hotkey={macro.Trigger}");
        }
        finally
        {
            RegisterHotkeys();
        }
    }

    private void EditSelected()
    {
        // The licence prompt appears only when a macro is selected; with nothing selected the
        // method falls through and returns without a prompt.
        if (Selected is not null && !RequireLicence("edit macros")) return;
        if (_viewFolder.HasValue) { EditTemplate(); return; }
        var selected = Selected;
        if (selected is null || _store is null || _store.IsReadOnly) return;
        // The editor works on a clone, so cancelling leaves the stored macro exactly as it was.
        var workingCopy = selected.Clone();
        _hotkeys.UnregisterAll();   // so recording keeps old bindings from blocking a new combo
        try
        {
            using var editor = Editor(workingCopy, creating: false);
            if (editor.ShowDialog(this) != DialogResult.OK) return;
            // The original is found by reference and swapped for the editor's result in the same
            // position in the list.
            int idx = _store.Library.Macros.IndexOf(selected);
            _store.Library.Macros[idx] = editor.Result;
            if (Save()) AuditLog.Write("MACRO_EDITED", $"macro=\"{workingCopy.Name}\" id={workingCopy.Id} hotkey={workingCopy.Trigger}");
        }
        finally
        {
            RegisterHotkeys();
        }
    }

    private void DuplicateSelected()
    {
        if (!RequireLicence("create macros")) return;
        var selected = Selected;
        // At the macro limit this returns silently, unlike NewMacro, which explains the limit.
        if (selected is null || _store is null || _store.IsReadOnly || _store.Library.Macros.Count >= _policy.MaxMacros) return;
        var copy = selected.Clone();
        copy.Id = Guid.NewGuid();
        // The result is cut to 80 characters: "Report" (6) gives "Report (copy)" (13), kept whole,
        // while a 78-character name gives 85 characters cut to 80, dropping the end of the suffix.
        copy.Name = (selected.Name + " (copy)").Substring(0, Math.Min(80, selected.Name.Length + 7));
        // The copy has no hotkey and starts disabled, so it cannot clash with the original until
        // the user edits it.
        copy.Trigger = null;
        copy.Enabled = false;
        // A personal copy of something from a central macro must not keep its central
        // function key and would otherwise collide with it on export.
        bool fromTemplate = _viewFolder.HasValue;
        if (fromTemplate)
        {
            copy.Abbreviation = null;
            copy.Category = "General";
            // A copy of a shared macro keeps the original name without the suffix, moves to
            // "General" and loses its abbreviation.
            copy.Name = selected.Name;
        }
        copy.ValidationError = "Assign a hotkey to this copy (Edit).";
        copy.CreatedUtc = copy.ModifiedUtc = DateTime.UtcNow;
        _store.Library.Macros.Add(copy);
        // The result of Save is not checked here; hotkeys are rebuilt either way.
        Save();
        RegisterHotkeys();
        if (fromTemplate)
            Info($"“{selected.Name}” was copied to My macros. Open My macros and give your copy its own hotkey or abbreviation.");
    }

    private void ToggleSelected()
    {
        if (!RequireLicence("change macros")) return;
        if (_viewFolder.HasValue) return;     // shared macros are always on
        var selected = Selected;
        if (selected is null || _store is null || _store.IsReadOnly) return;
        // Flips the stored macro directly, with no working copy, so the change stays in memory
        // even if Save fails.
        selected.Enabled = !selected.Enabled;
        Save();
        RegisterHotkeys();
    }

    private void DeleteSelected()
    {
        // Deletion needs no licence check, unlike create and edit.
        if (_viewFolder.HasValue) { DeleteTemplate(); return; }
        var selected = Selected;
        if (selected is null || _store is null || _store.IsReadOnly) return;
        // No is the default button, so pressing Enter cancels the deletion.
        var answer = MessageBox.Show(this, $"Delete “{selected.Name}”?", "WelveVo",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;
        // Removal is by reference, so only the selected instance goes.
        _store.Library.Macros.Remove(selected);
        if (Save()) AuditLog.Write("MACRO_DELETED", $"macro=\"{selected.Name}\" id={selected.Id}");
        RegisterHotkeys();
    }

    /// <summary>
    /// Returns true only when the store was written. Returns false when there is no store, when the
    /// user declines to overwrite changes from another session, or when writing throws.
    /// </summary>
    private bool Save()
    {
        if (_store is null) return false;
        try
        {
            if (_store.HasExternalChanges())
            {
                var answer = MessageBox.Show(this,
                    "Your macros were changed in another Remote Desktop session since they were loaded here.\r\n\r\nOverwrite them with this version?",
                    "WelveVo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Declining reloads the store from disk, discarding every unsaved in-memory
                // change, including the action that called Save.
                if (answer != DialogResult.Yes) { LoadStore(); return false; }
            }
            _store.Save();
            _statusLast.Text = $"Saved {DateTime.Now:HH:mm:ss}";
            return true;
        }
        catch (Exception ex)
        {
            // Failures are both written to the audit log and shown to the user, so callers need
            // not report them again.
            AuditLog.Write("SAVE_FAILED", ex.Message);
            MessageBox.Show(this, "Your macros could not be saved:\r\n\r\n" + ex.Message, "WelveVo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            // Runs on every path inside the try, so the list reflects the store whether the save
            // succeeded, was declined or failed.
            RefreshList();
        }
    }

    private void OnAutoStartChanged()
    {
        if (!_autoStart.Enabled || _store is null) return;
        try
        {
            // The per-user setting is written only when it differs from the checkbox.
            if (_autoStart.Checked != AutoStart.IsEnabledForUser()) AutoStart.SetForUser(_autoStart.Checked);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "WelveVo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // On failure the checkbox is reset to the real per-user state, so it never shows a
            // setting that was not applied.
            _autoStart.Checked = AutoStart.IsEnabledForUser();
        }
    }

    public void ShowMain()
    {
        Show();
        // Restores a minimized window before activating it, so it comes to the front at its normal
        // size.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        // The non-forced refresh is fire-and-forget; RefreshTemplatesAsync catches and logs its
        // own errors.
        _ = RefreshTemplatesAsync(force: false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _expander?.Dispose();
        _rdp?.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        bool sessionEnding = e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing;
        // Only a user close, without _reallyExit set, is turned into hiding to the tray; every
        // other close reason goes on to the real shutdown below.
        if (!_reallyExit && !sessionEnding && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            // After hiding, memory the window held is released, since the app keeps running in the
            // tray.
            Perf.Trim();
            Notify("WelveVo is still running in the notification area. Your hotkeys remain active.", ToolTipIcon.Info);
            if (!_tray.Visible) _statusLast.Text = "";
            return;
        }
        // The timers stop and pending usage stats are flushed before the hotkeys and tray icon are
        // disposed.
        _housekeeping.Stop();
        _stats?.Flush(DateTime.Now);
        AuditLog.Write("EXIT", e.CloseReason.ToString());
        _licenseTimer.Stop();
        _hotkeys.Dispose();
        // The tray icon is hidden before it is disposed.
        _tray.Visible = false;
        _tray.Dispose();
        base.OnFormClosing(e);
    }

    // ================================================================ ADMIN MODE

    private bool IsAdmin => _adminKey is not null;

    /// <summary>
    /// A value is given only when the licence allows playback and carries a non-empty admin public
    /// key; otherwise null.
    /// </summary>
    private string? AdminPublic => _license.AllowsPlayback && !string.IsNullOrEmpty(_license.Data?.AdminPublicKey) ? _license.Data!.AdminPublicKey : null;

    private IEnumerable<Macro> TemplateMacros() => _templates?.Library.AllMacros ?? Enumerable.Empty<Macro>();

    private bool IsTemplate(Macro m) => _templates?.Library.FolderOf(m.Id) is not null;

    /// <summary>
    /// The personal store is searched first, so an id present in both resolves to the personal
    /// macro.
    /// </summary>
    private Macro? FindMacro(Guid id) =>
        _store?.Library.Macros.FirstOrDefault(x => x.Id == id) ??
        TemplateMacros().FirstOrDefault(x => x.Id == id);

    // ================================================================ SHARED MACROS

    private TemplateFolder? ViewFolder => _viewFolder.HasValue ? _templates?.Library.Folders.FirstOrDefault(f => f.Id == _viewFolder) : null;

    /// <summary>
    /// When the store or the viewed folder is missing, a new empty list is returned, so changes
    /// made to it are not kept anywhere.
    /// </summary>
    private List<Macro> CurrentMacros() => _viewFolder.HasValue ? ViewFolder?.Macros ?? new() : _store?.Library.Macros ?? new();

    private static string UserSid()
    {
        // Falls back to the account name when the SID is unavailable or the lookup throws.
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
        catch { return Environment.UserName; }
    }

    /// <summary>
    /// The work is synchronous and the method returns a completed task. Settings must load before
    /// the theme and options are applied, and the template store and admin session must exist
    /// before ApplyAdminState and the first forced refresh.
    /// </summary>
    private Task InitSharedAsync(StorageLocation loc)
    {
        _userDir = loc.Directory;
        _settings = UserSettings.Load(_userDir);
        LoadOptionsFromSettings();
        // Honour a choice made on any machine.
        var pick = Theme.Resolve(_settings.Theme);
        if (pick != Theme.Mode) Theme.Apply(pick);
        // The saved local theme is overwritten only when it differs from the shared settings.
        if (Theme.ReadSaved() != _settings.Theme) Theme.WriteSaved(_settings.Theme);
        Theme.Changed += OnThemeChanged;
        _templates = new TemplateStore(_policy, _userDir);
        _startupHideLicence = _templates.PeekHideLicence(_license.Data?.AdminPublicKey);
        _adminPub = AdminPublic;
        _adminKey = AdminSession.Restore(_userDir, _adminPub);
        if (_policy.AllowUsageStats && _license.Data is not null)
            _stats = new UsageStats(_policy.SharedLibraryPath, UsageStats.UserId(_license.Data.LicenseId, UserSid()));
        ApplyAdminState();
        _ = RefreshTemplatesAsync(force: true);
        StartOnlineCheck();
        FirstRunLicenceAsync();
        // Hidden in the tray at logon: let the busy start-up settle, then hand back whatever
        // memory the form had claimed while it built its layout.
        if (!Visible)
        {
            // A one-shot timer: after 20 s it stops and disposes itself, and trims memory only if
            // the window is still hidden.
            var settle = new System.Windows.Forms.Timer { Interval = 20000 };
            settle.Tick += (_, _) => { settle.Stop(); settle.Dispose(); if (!Visible) Perf.Trim(); };
            settle.Start();
        }

        // Flushes usage stats and checks for shared-macro updates in the background, every
        // five minutes with up to 90 s of jitter, so a site of any size does not check at once.
        _housekeeping.Interval = 300_000 + Random.Shared.Next(0, 90_000);
        // Each tick runs housekeeping, whose interval falls between 300,000 and 389,999 ms, about
        // 5 to 6.5 minutes.
        _housekeeping.Tick += async (_, _) => await HousekeepingAsync();
        _housekeeping.Start();
        // Shared macros are also checked every 40 to 50 seconds, non-forced, alongside
        // housekeeping.
        _sharedCheck.Interval = 40_000 + Random.Shared.Next(0, 10_000);
        _sharedCheck.Tick += async (_, _) => await RefreshTemplatesAsync(force: false);
        _sharedCheck.Start();
        return Task.CompletedTask;
    }

    /// <summary>The background work that must not depend on which page is open.</summary>
    private async Task HousekeepingAsync()
    {
        try
        {
            // Copied to a local first so the background lambda uses the same instance that was
            // checked for null.
            var stats = _stats;
            if (stats is not null) await Task.Run(() => stats.Flush(DateTime.Now));
            await RefreshTemplatesAsync(force: false);
            // Check online while not yet activated, or once the last check is 20 hours old.
            if (_license.State == LicenseState.NotActivated ||
                (DateTime.UtcNow - _lastOnlineCheck).TotalHours >= 20) StartOnlineCheck();
        }
        catch { /* housekeeping must never surface */ }
    }

    private async Task RefreshTemplatesAsync(bool force)
    {
        // Timers, ShowMain and housekeeping all call this; the flag is set before the first await
        // on the UI thread, so overlapping calls simply return.
        if (_templates is null || _busyRefresh) return;
        _busyRefresh = true;
        try
        {
            // The key and the store are read on the UI thread before the background work starts.
            string? pub = AdminPublic;
            var store = _templates;
            bool changed = await Task.Run(() => store.Refresh(pub, force));
            // A forced refresh rebuilds the tree and hotkeys even when nothing changed, as at
            // start-up.
            if (changed || force) { RebuildTree(); RegisterHotkeys(); }
            // Once any shared revision has loaded, the start-up choice to hide the Licence page no
            // longer applies.
            if (store.Library.Revision > 0) _startupHideLicence = false;
            ApplyLicenceVisibility();
        }
        catch (Exception ex) { AuditLog.Write("TEMPLATES_ERROR", ex.Message); }
        finally { _busyRefresh = false; }
    }

    /// <summary>Renews this machine's licence against the online endpoint.</summary>
    private async void StartOnlineCheck()
    {
        // Falls back to a fresh licence check when none is loaded; no licence data, or no user
        // folder, means no check.
        var lic = _license.Data ?? LicenseManager.Check(_policy).Data;
        if (lic is null || _userDir is null) return;
        // Only one check runs at a time; the flag is cleared in the finally block.
        if (_checking) return;
        if (!lic.RequireOnline || string.IsNullOrWhiteSpace(lic.CheckUrl) || string.IsNullOrEmpty(lic.CustomerId)) return;
        _serverCode ??= Activation.CurrentServerCode();
        if (_serverCode is null) return;
        _checking = true;
        // Stamped before the delay, so housekeeping's 20-hour test counts from when this check
        // started.
        _lastOnlineCheck = DateTime.UtcNow;
        try
        {
            // The same decoded bytes go to both the cache load and the online check below.
            var spki = Convert.FromBase64String(
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvwqnGIt0ubsgyI4qbw+d93hh3rGRbc+WrWinqUPLb7nyiz/vqdN8UEh1yOO0hhJa4JToUN5OI8QBHoIzVomyCg==");
            string user = UsageStats.UserId(lic.CustomerId, UserSid());
            // The cache is keyed to the first five characters of the server code.
            string cache = Path.Combine(_userDir, "licence-check-" + _serverCode[..5] + ".json");
            // Adopt a cached reply when it is newer than the one already held.
            var stored = OnlineLicence.LoadCache(cache, spki, lic.CustomerId, _serverCode, user);
            // A cached reply replaces the held one only when it is newer by CheckedUtc.
            if (stored is not null && (_online is null || stored.CheckedUtc > _online.CheckedUtc))
            { _online = stored; RefreshLicense(); }
            // Skip the call while a valid reply is less than 20 hours old; otherwise wait a
            // random delay first, a longer one when the last reply is still valid.
            bool healthy = _online is { Status: "ok" } && DateTime.UtcNow < _online.ValidUntilUtc;
            if (healthy && (DateTime.UtcNow - _online!.CheckedUtc).TotalHours < 20) return;
            // A healthy reply waits 20 s to 10 min before calling; an unhealthy one waits at most
            // 4 s.
            await Task.Delay(healthy ? Random.Shared.Next(20_000, 600_000) : Random.Shared.Next(0, 4_000));

            // Report this build's version without any build metadata suffix.
            string ver = System.Windows.Forms.Application.ProductVersion.Split('+')[0];
            var fresh = await OnlineLicence.CheckAsync(lic.CheckUrl, lic, _serverCode, user, ver, spki, cache);
            // A failed or unverifiable reply keeps the previous _online value.
            if (fresh is null)
            {
                AuditLog.Write("LICENCE_ONLINE_FAILED", "no valid reply");
                return;
            }
            _online = fresh;
            // The reply may carry a newer licence file, which is handed over before the licence
            // state is refreshed.
            AdoptNewerLicence(fresh.LicenceFile, lic);
            AuditLog.Write("LICENCE_ONLINE", $"status={fresh.Status} servers={fresh.ServersUsed}/{fresh.MaxServers} seats={fresh.SeatsUsed}/{fresh.Seats}");
            RefreshLicense();
        }
        catch (Exception ex) { AuditLog.Write("LICENCE_ONLINE_FAILED", ex.GetType().Name); }
        finally { _checking = false; }
    }

    // ================================================================ LICENCE PAGE

    /// <summary>Paste-and-activate card shown at the top of the Licence page.</summary>
    private Control BuildKeyCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Top,
            Height = 214,
            Title = "Enter your licence key",
            Subtitle = "Paste the key from your purchase email. It is checked and saved automatically for this computer.",
        };
        var box = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            ColumnCount = 2,
            BackColor = Theme.Card,
        };
        // The text field takes all the remaining width and the button keeps its natural width.
        box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var activate = Theme.Btn("Activate", "\uE73E", ButtonVariant.Primary);
        _keyBox.Font = Theme.Mono;
        box.Controls.Add(new RoundField(_keyBox, 38) { Margin = new Padding(0, 0, 10, 0) }, 0, 0);
        box.Controls.Add(activate, 1, 0);
        _keyStatus.BackColor = Theme.Card;
        card.Controls.Add(_keyStatus);
        card.Controls.Add(box);
        activate.Click += async (_, _) => await ActivateKeyAsync();
        // Enter activates the key, and suppressing the key press stops it from also reaching the
        // text box.
        _keyBox.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ActivateKeyAsync(); } };
        return card;
    }
}
