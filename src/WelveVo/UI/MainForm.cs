/*
 * Main window of a macro hotkey tool. When its handle is first created it checks the licence,
 * finds the macro store, loads it, and registers hotkeys and typed abbreviations. Triggers then go
 * to the player, and each result updates the status bar, stats and audit log. RegisterHotkeys runs
 * after every load and licence refresh and recomputes each macro's RuntimeStatus, which
 * RefreshList, UpdateStats and the startup greeting then read. The fields _store, _license, _pause
 * and _expander are shared by all of these steps, and _store stays null until storage has been
 * resolved.
 */
using System.Text.Json;
using WelveVo.Core;
using WelveVo.Licensing;

namespace WelveVo.UI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// A form that starts hidden would never get a handle, so OnHandleCreated and the
    /// initialisation would never run. Creating the handle here and forcing value to false runs the
    /// start-up while the window stays invisible.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_startHidden && !IsHandleCreated)
        {
            CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// The _ready flag makes initialisation run only once, even if the handle is created again
    /// later. An override of an event-style method has to be async void.
    /// </summary>
    protected override async void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_ready) return;
        _ready = true;
        await InitialiseAsync();
    }

    private async Task InitialiseAsync()
    {
        // The licence is refreshed before the store exists, so _license is set by the time
        // LoadStore calls RegisterHotkeys. The RegisterHotkeys call inside RefreshLicense returns
        // early at this point, because _store is still null.
        RefreshLicense();
        _licenseTimer.Start();

        _statusStore.Text = "Locating your home drive…";
        StorageLocation? store;
        try
        {
            // The callback passes each progress message from the resolver to the status label.
            // CancellationToken.None means the lookup cannot be cancelled from here.
            store = await AppPaths.ResolveAsync(_policy, t =>
            {
                _statusStore.Text = t;
            }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A thrown exception is handled the same way as a null result: it leads to the
            // storage-unavailable banner below.
            store = null;
            AuditLog.Write("STORAGE_ERROR", ex.Message);
        }

        if (store is null)
        {
            _statusStore.Text = "Home drive not available – macros cannot be loaded.";
            ShowBanner($"Your home drive ({_policy.DataPath}) is not available, so your macros could not be loaded. Sign out and back in, or contact the IT Service Desk.", Theme.Danger);
            AuditLog.Write("STORAGE_UNAVAILABLE", _policy.DataPath);
            // Returning here leaves _store null. Later licence refreshes therefore register no
            // hotkeys, and UpdateStats would report the app as starting.
            return;
        }

        // The audit log only gets its directory once storage is known, so the earlier STORAGE_*
        // entries are written before this call.
        AuditLog.Initialise(store.LogDirectory);
        AuditLog.Write("START", $"v{Application.ProductVersion} store={store.Directory} fallback={store.IsFallback} policy={_policy.IsPolicyManaged}");

        _store = new MacroStore(store.MacroFile, _policy);
        LoadStore();

        _statusStore.Text = (store.IsFallback ? "⚠ Using roaming profile (H: unavailable): " : "Macros saved to: ") + store.Directory;

        // The user may only change the checkbox when neither the policy nor the machine manages
        // autostart. It shows as checked if any of the three sources enables it.
        _autoStart.Enabled = !_policy.ManagedAutostart && !AutoStart.IsMachineManaged();
        _autoStart.Checked = _policy.ManagedAutostart || AutoStart.IsMachineManaged() || AutoStart.IsEnabledForUser();
        if (!_autoStart.Enabled)
        {
            _autoStart.Text = "Starts automatically at sign-in";
            _autoStart.Description = "Managed by your IT team for all users – "
                + MachineSettings.Describe(_machine.StartMode).ToLowerInvariant() + ".";
        }

        _storeInfo.Text = (store.IsFallback ? "⚠ Home drive unavailable – using your roaming profile:\r\n" : "Saved to:\r\n") + store.Directory;

        await InitSharedAsync(store);

        // SetBusy(false) re-enables every button and then lets UpdateButtons apply the real
        // per-selection rules.
        SetBusy(false);
        UpdateStats();

        // If the app is starting with Windows at the user's own configured
        // startup type, greet them quietly – they won't have clicked anything,
        // and until they hover the tray they otherwise have no idea Dorratix
        // Hotkeys is running at all. Only for normal (user-configured)
        // startup, only if not silenced by the machine settings. Never shown
        // when launched deliberately.
        if (_fromStartup && _machine.StartMode == StartMode.Normal
            && _machine.ShowStartupNotification)
        {
            // This counts macros marked "Active" by the RegisterHotkeys pass that LoadStore
            // triggered above, so templates that registered successfully are included too.
            Notify($"WelveVo is running. {_store!.Library.Macros.Count(m => m.RuntimeStatus == "Active")} macro(s) ready.",
                ToolTipIcon.Info);
        }
    }

    private void LoadStore()
    {
        // The method does nothing before storage is resolved.
        if (_store is null) return;
        // Only InvalidDataException is caught. The banner reports it, and hotkeys are still
        // registered from whatever the library holds. Any other exception from Load propagates to
        // the caller.
        try { _store.Load(); }
        catch (InvalidDataException ex)
        {
            ShowBanner(ex.Message, Theme.Danger);
            AuditLog.Write("STORE_LOAD_FAILED", ex.Message);
        }
        RegisterHotkeys();
        RefreshList();
        // Macros with a ValidationError count as rejected. RegisterHotkeys has already marked them
        // "Blocked".
        var rejected = _store.Library.Macros.Count(m => m.ValidationError is not null);
        if (rejected > 0) AuditLog.Write("MACROS_REJECTED", $"{rejected} macro(s) failed security validation on load");
    }

    /// <summary>
    /// The macro file lives on the home drive, so two machines signed in as
    /// the same person both read and write it. We reload whenever the file on
    /// disk has changed elsewhere – but never while a dialog is open, since
    /// reloading would wipe what the user is typing.
    /// </summary>
    private void ReloadIfChangedElsewhere()
    {
        // Read-only stores are never reloaded. Any open owned dialog also postpones the reload
        // until a later call.
        if (_store is null || _store.IsReadOnly || OwnedForms.Length > 0) return;
        if (!_store.HasExternalChanges()) return;
        LoadStore();
        _statusLast.Text = "Reloaded changes made in another session.";
    }

    #region Licence

    /// <summary>
    /// Re-evaluates the licence, updates the badge, message and banner, and re-registers hotkeys so
    /// a change in playback permission takes effect at once.
    /// </summary>
    private void RefreshLicense()
    {
        var before = _license.State;
        var status = LicenseManager.Check(_policy);

        // The server code is computed once and cached. If it comes back null, the next refresh
        // tries again.
        _serverCode ??= Activation.CurrentServerCode();

        // Other activation files are only read when the licence data does not require online
        // checking. Otherwise an empty list is passed.
        var others = status.Data is { RequireOnline: false }
            ? Activation.ReadFiles(LicenseManager.ActivationFolders(status.Path))
            : new List<string>();
        // The evaluation uses the current UTC time and a constant Base64 value decoded to bytes on
        // every refresh.
        _license = Activation.Apply(status, _serverCode, others, _online, DateTime.UtcNow,
            Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBm6sN6gOVgwoCgh9P0nU+pjLabe3MIgYD+I72nkteBc9CFSs2eRWfkJ+ozL3Ucv1yykwqagKtKxb+kLNUXsXkw=="));

        _serverCodeLabel.Text = "Server code:  " + (_serverCode ?? "unavailable");
        RecheckAdmin();
        // An entry is written only when the state changes, so repeated refreshes do not flood the
        // audit log.
        if (before != _license.State)
            AuditLog.Write("LICENSE", $"{_license.State} id={_license.Data?.LicenseId} {_license.Message}");

        // The last arm covers every state not listed here, which all show as not licensed.
        var (badgeText, badgeColour) = _license.State switch
        {
            LicenseState.Valid => ("✔ LICENSED", Theme.Success),
            LicenseState.ExpiringSoon => ("⚠ EXPIRING SOON", Theme.Warning),
            LicenseState.GracePeriod => ("⚠ GRACE PERIOD", Theme.Warning),
            LicenseState.NotActivated => ("✖ SERVER NOT ACTIVATED", Theme.Danger),
            LicenseState.ServerLimit => ("✖ SERVER LIMIT REACHED", Theme.Danger),
            LicenseState.SeatsFull => ("✖ ALL SEATS IN USE", Theme.Danger),
            LicenseState.Revoked => ("✖ REVOKED", Theme.Danger),
            _ => ("✖ NOT LICENSED", Theme.Danger),
        };
        _licenseBadge.Text = badgeText;
        _licenseBadge.BackColor = badgeColour;
        _licenseBadge.Invalidate();
        // The "Licensed to" line is added only when licence data is present.
        _licMessage.Text = _license.Message + (_license.Data is { } d ? "\r\nLicensed to: " + d.Customer : "");

        // Any non-warning valid state hides the banner, unless the macros could not be loaded: that
        // storage or load banner stays.
        if (!_license.AllowsPlayback)
            ShowBanner(_license.Message + "  Macros are switched off.", Theme.Danger);
        else if (_license.IsWarning)
            ShowBanner(_license.Message, Theme.Warning);
        else if (_store is { IsReadOnly: false })
            _banner.Visible = false;

        // Re-registering makes every macro show "Unlicensed" as soon as playback stops being
        // allowed, and restores them when it is allowed again.
        RegisterHotkeys();
    }

    private void ShowLicense()
    {
        // The licence is refreshed first so the dialog shows the current state rather than the one
        // from the last timer tick.
        RefreshLicense();
        using var dlg = new LicenseForm(_license, _policy);
        dlg.ShowDialog(this);
    }

    #endregion

    private void ShowBanner(string text, Color colour)
    {
        _banner.Text = "⚠  " + text;
        // The background is the card colour blended 12% towards the accent colour, and the text
        // uses the full accent colour.
        _banner.BackColor = Theme.Blend(Theme.Card, colour, 0.12f);
        _banner.ForeColor = colour;
        _banner.Visible = true;
    }

    /// <summary>
    /// Applies the user's Remote Desktop mode setting: the player follows it,
    /// and the Remote Desktop keyboard bridge only runs while the mode is on
    /// and there are hotkeys for it to watch.
    /// </summary>
    private void ApplyRemoteDesktopMode(List<(HotkeyBinding Hk, Guid Id)> keys)
    {
        // Errors are logged rather than thrown, so a bridge failure does not stop RegisterHotkeys
        // from finishing.
        try
        {
            bool enabled = _settings.RemoteDesktopMode;
            _player.RemoteDesktopMode = enabled;
            // The bridge always receives the current bindings, even when the mode is off and the
            // bridge is stopped just after.
            _rdp.SetHotkeys(keys.Where(k => k.Hk is not null).Select(k => (k.Hk!, k.Id)));
            if (enabled && keys.Count > 0)
            {
                _rdp.Start();
                _expander?.Reattach();
            }
            else
                _rdp.Stop();
        }
        catch (Exception ex) { AuditLog.Write("RDP_MODE_ERROR", ex.Message); }
    }

    private void RegisterHotkeys()
    {
        // Clearing every registration first means repeated calls never leave stale or duplicate
        // hotkeys behind.
        _hotkeys.UnregisterAll();
        var typed = new List<(string Abbrev, Guid Id)>();
        var keys = new List<(HotkeyBinding Hk, Guid Id)>();
        // With no store, only the expander's abbreviation list is cleared. The bridge and the list
        // are not touched.
        if (_store is null) { _expander?.SetAbbreviations(typed); return; }

        // Saved macros first, then the bundled reference sheets. A template
        // only registers if the keys are still free – a user who wrote their
        // own binding for these keys is never shadowed by a reference sheet.
        var all = _store.Library.Macros.Concat(TemplateMacros()).ToList();

        foreach (var m in all)
        {
            // Status checks run in a fixed order: Blocked, then Disabled, Unlicensed and Paused.
            // For example, a disabled macro with a validation error shows "Blocked".
            m.RuntimeStatus = "";
            if (m.ValidationError is not null) { m.RuntimeStatus = "Blocked"; continue; }
            if (!m.Enabled) { m.RuntimeStatus = "Disabled"; continue; }
            if (!_license.AllowsPlayback) { m.RuntimeStatus = "Unlicensed"; continue; }
            if (_pause.Checked) { m.RuntimeStatus = "Paused"; continue; }

            bool expansionOK = _policy.AllowTextExpansion && !string.IsNullOrEmpty(m.Abbreviation);
            if (m.Trigger is null)
            {
                // A macro with no trigger is only "Active" when the policy allows expansion and it
                // has an abbreviation. Otherwise it cannot be started.
                m.RuntimeStatus = expansionOK ? "Active" : "No trigger";
                if (expansionOK) typed.Add((m.Abbreviation!, m.Id));
                continue;
            }
            // A failed registration is shown as "Conflict: " plus the reason. Its binding is still
            // passed to the Remote Desktop bridge below.
            m.RuntimeStatus = _hotkeys.Register(m.Id, m.Trigger, out var reason)
                ? "Active" : "Conflict: " + reason;
            if (expansionOK) typed.Add((m.Abbreviation!, m.Id));
            keys.Add((m.Trigger, m.Id));
        }

        // Remote Desktop mode: the registered bindings are also handed to the
        // low-level keyboard bridge (see RdpBridge).
        ApplyRemoteDesktopMode(keys);

        // Abbreviation expansion – intercepts keystrokes globally, so only
        // attempted if something will actually use it.
        try
        {
            // The expander is created lazily, the first time any abbreviation exists, and then
            // kept. Later passes only replace its list, which may be empty.
            if (_expander is null && typed.Count > 0)
            {
                // If the calling thread has no synchronisation context, a new Windows Forms one is
                // used for the expander's callbacks.
                _expander = new TextExpander(SynchronizationContext.Current
                    ?? new WindowsFormsSynchronizationContext());
                // Expansion only happens where the security policy allows the
                // foreground window.
                _expander.ForegroundAllowed = () => _policy.CheckForeground(out _, out _);
                // The returned task is discarded, so abbreviation matches run without being
                // awaited.
                _expander.Matched += (id, erase) => _ = OnHotkeyAsync(id, TriggerSource.Abbreviation, erase);
            }
            _expander?.SetAbbreviations(typed);
        }
        catch (Exception ex) { AuditLog.Write("EXPANDER_ERROR", ex.Message); }

        RegisterCheatSheet();
        RefreshList();
        // Paused takes priority over unlicensed in the tray tooltip.
        _tray.Text = _pause.Checked ? "WelveVo (paused)" : !_license.AllowsPlayback ? "WelveVo (not licensed)" : "WelveVo";
    }

    /// <summary>
    /// Plain hotkey presses have nothing to erase, so erase is passed as 0.
    /// </summary>
    private Task OnHotkeyAsync(Guid id) => OnHotkeyAsync(id, TriggerSource.Hotkey, 0);

    private async Task OnHotkeyAsync(Guid id, TriggerSource source, int erase)
    {
        // The cheat sheet opens before the licence and pause checks, so it works even when macros
        // are switched off.
        if (id == CheatSheetId) { ShowCheatSheet(); return; }

        var macro = FindMacro(id);
        if (macro is null) return;
        if (!_license.AllowsPlayback) { Notify("Macros are disabled: " + _license.Message, ToolTipIcon.Warning); return; }
        // Unlike the licence check, pausing blocks macros without a balloon.
        if (_pause.Checked) return;

        var result = await _player.PlayAsync(macro, source, erase);
        // Out-of-scope results only update the status line. They are not logged or counted.
        if (result.OutOfScope) { _statusLast.Text = result.Message; return; }   // goes elsewhere – no balloon
        if (result.Success)
        {
            _statusLast.Text = $"Ran “{macro.Name}” at {DateTime.Now:HH:mm:ss}";
            // _runs counts only successful runs in this session. Statistics are recorded only when
            // _stats exists.
            _runs++; _stats?.Record(macro, IsTemplate(macro), DateTime.Now); UpdateStats();
            AuditLog.Write("PLAY", $"macro=\"{macro.Name}\" id={macro.Id} via={source} target={result.TargetProcess}");
        }
        else
        {
            _statusLast.Text = "Blocked “" + macro.Name + "”: " + result.Message;
            AuditLog.Write("PLAY_BLOCKED", $"macro=\"{macro.Name}\" id={macro.Id} target={result.TargetProcess} reason={result.Message}");
            Notify("“" + macro.Name + "” did not run. " + result.Message, ToolTipIcon.Warning);
        }
    }

    private void Notify(string text, ToolTipIcon icon)
    {
        // Balloons need a visible tray icon, so the method does nothing otherwise.
        if (!_tray.Visible) return;
        _tray.BalloonTipTitle = "WelveVo";
        // The text is cut to 250 characters. The balloon asks for a 5000 ms display time.
        _tray.BalloonTipText = text.Length > 250 ? text[..250] : text;
        _tray.BalloonTipIcon = icon;
        _tray.ShowBalloonTip(5000);
    }

    #region List

    /// <summary>
    /// This is null when no item or more than one item is selected, so commands act only on a
    /// single macro.
    /// </summary>
    private Macro? Selected => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as Macro : null;

    private void RefreshList()
    {
        // The selected macro is remembered by Id so it can be selected again after the list is
        // rebuilt.
        var selected = Selected?.Id;
        _list.BeginUpdate();
        _list.Items.Clear();
        _list.Groups.Clear();
        // Group lookup ignores case, so "Admin" and "admin" share one group, named after whichever
        // spelling comes first in sort order.
        var groups = new Dictionary<string, ListViewGroup>(StringComparer.OrdinalIgnoreCase);
        var filter = _search.Box.Text.Trim();

        foreach (var m in CurrentMacros()
            .OrderBy(x => string.IsNullOrWhiteSpace(x.Category) ? "General" : x.Category, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // The search matches name, abbreviation, category, description or trigger text,
            // ignoring case. An empty filter keeps every macro.
            if (filter.Length > 0 && !(m.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || (m.Abbreviation ?? "").Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || (m.Category ?? "").Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || m.Description.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || (m.Trigger?.ToString() ?? "").Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
                continue;

            var cat = string.IsNullOrWhiteSpace(m.Category) ? "General" : m.Category;
            if (!groups.TryGetValue(cat, out var grp)) { grp = new ListViewGroup(cat, cat); groups[cat] = grp; _list.Groups.Add(grp); }
            var item = new ListViewItem(m.Name) { Tag = m, Group = grp };
            // The trigger text and the abbreviation are joined with " or ", and empty ones are
            // skipped. A macro with neither shows an empty cell.
            item.SubItems.Add(string.Join(" or ", new[] { m.Trigger?.ToString(), m.Abbreviation }.Where(x => !string.IsNullOrEmpty(x))));
            item.SubItems.Add(m.Kind == MacroKind.Text ? "Text snippet" : "Keystrokes");
            // "Blocked" takes priority over whatever RuntimeStatus holds.
            item.SubItems.Add(m.ValidationError is not null ? "Blocked" : m.RuntimeStatus);
            if (!string.IsNullOrEmpty(m.Description)) item.ToolTipText = m.Description;
            _list.Items.Add(item);
            if (m.Id == selected) item.Selected = true;
        }
        _list.ShowItemToolTips = true;
        _list.EndUpdate();
        // The empty-state panel also appears when the filter hides every macro.
        bool any = _list.Items.Count > 0;
        _list.Visible = any;
        _empty.Visible = !any;
        _empty.Invalidate();
        UpdateStats();
        UpdateButtons();
    }

    private void UpdateStats()
    {
        // The counts cover only the user's store library, not templates. With no store they are
        // all zero.
        var macros = _store?.Library.Macros ?? new();
        int active = macros.Count(m => m.RuntimeStatus == "Active");
        _statTotal.Value = macros.Count.ToString();
        _statActive.Value = active.ToString();
        _statAbbrev.Value = macros.Count(m => !string.IsNullOrEmpty(m.Abbreviation)).ToString();
        _statRuns.Value = _runs.ToString();
        // For example, one macro with one active shows "1 macro · 1 active".
        _pageSubtitle.Text = macros.Count == 0
            ? "Record keyboard shortcuts and assign them to a hotkey or abbreviation"
            : $"{macros.Count} macro{(macros.Count == 1 ? "" : "s")} · {active} active";
        (_sideStatus.Text, _sideStatus.ForeColor) = _store is null
            ? ("●  Starting…", Theme.Subtle)
            : !_license.AllowsPlayback ? ("●  Not licensed", Theme.Danger)
            : _pause.Checked ? ("❚❚  Paused", Theme.Warning)
            : ("●  Macros active", Theme.Teal);
        UpdateViewHeader();
        ApplyLicenceVisibility();
    }

    private void UpdateButtons()
    {
        // Viewing a folder is read-only unless the user is an admin, who edits
        // the shared copy directly; there "Duplicate" becomes "Copy to my macros".
        bool viewingFolder = _viewFolder is not null;
        bool canEdit = _store is not null && !_store.IsReadOnly;
        // Outside a folder view, editing just needs a writable store.
        bool canEditHere = viewingFolder ? IsAdmin : canEdit;   // admins edit the shared copy directly
        var m = Selected;
        _btnNew.Enabled = _btnText.Enabled = canEditHere;
        _btnEdit.Enabled = _btnDelete.Enabled = canEditHere && m is not null;
        // Duplicate or copy needs the user's own store to be writable, because the copy lands
        // there.
        _btnDup.Enabled = canEdit && m is not null;
        _btnDup.Text = viewingFolder ? "Copy to my macros" : "Duplicate";
        // Enable/Disable only means anything in the user's OWN library.
        _btnToggle.Enabled = !viewingFolder && canEdit && m is not null;
        // Test depends only on a valid selection and the licence, not on edit rights.
        _btnTest.Enabled = m is not null && m.ValidationError is null && _license.AllowsPlayback;
        _btnToggle.Text = m?.Enabled == false ? "Enable" : "Disable";
        _btnToggle.Glyph = m?.Enabled == false ? "\uE768" : "\uE769";
        _btnToggle.Invalidate();
    }

    private void SetBusy(bool busy)
    {
        UseWaitCursor = busy;
        // Every action button is disabled while busy. Clearing the flag hands control back to
        // UpdateButtons.
        foreach (var b in new[] { _btnNew, _btnText, _btnEdit, _btnTest, _btnDup, _btnToggle, _btnDelete })
            b.Enabled = !busy;
        if (!busy) UpdateButtons();
    }

    #endregion

    #region Editing

    private string? FindConflict(HotkeyBinding hk, Guid self)
    {
        var store = _store;
        if (store is null) return null;
        // Returns the name of the first other macro with an equal trigger, or null if there is
        // none. Excluding self lets a macro keep its own binding while it is edited. Templates are
        // not checked.
        return store.Library.Macros.FirstOrDefault(m => m.Id != self && hk.Equals(m.Trigger))?.Name;
    }

    /// <summary>
    /// Abbreviations are typed blind from every application, so an exact clash
    /// or a suffix of another abbreviation would fire the wrong macro half way
    /// through typing.
    /// </summary>
    private string? FindAbbrevConflict(string ab, Guid self)
    {
        // Matching ignores case and checks suffixes in both directions. For example, "sig" against
        // an existing "xsig" is reported as an overlap, and "SIG" against "sig" as an exact clash.
        foreach (var m in _store?.Library.Macros ?? new List<Macro>())
        {
            if (m.Id == self || string.IsNullOrEmpty(m.Abbreviation)) continue;
            if (string.Equals(m.Abbreviation, ab, StringComparison.OrdinalIgnoreCase))
                return $"“{ab}” is already used by “{m.Name}”.";
            if (m.Abbreviation.EndsWith(ab, StringComparison.OrdinalIgnoreCase)
             || ab.EndsWith(m.Abbreviation, StringComparison.OrdinalIgnoreCase))
                return $"“{ab}” overlaps with “{m.Abbreviation}” (“{m.Name}”) – one would trigger the other.";
        }
        return null;
    }

    /// <summary>
    /// Blank categories are dropped, and duplicates that differ only in case appear once.
    /// </summary>
    private IEnumerable<string> Categories() => (_store?.Library.Macros ?? new List<Macro>())
        .Select(m => m.Category).Where(c => !string.IsNullOrWhiteSpace(c))
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The conflict checks are passed as delegates, so the editor can validate against the live
    /// store while it is open.
    /// </summary>
    private MacroEditorForm Editor(Macro m, bool creating) => new(m, creating, _policy, FindConflict, FindAbbrevConflict, Categories());

    /// <summary>Minimise, count down, then run the selected macro once so the user can see it work.</summary>
    private async Task TestSelectedAsync()
    {
        var m = Selected;
        // The test stops unless RequireLicence agrees.
        if (m is null || !RequireLicence("run macros")) return;

        if (MessageBox.Show(this,
                "After you click OK, you have 3 seconds to click into the application where “" + m.Name + "” should type.\n\nPress Esc at any time to stop it.",
                "Test macro", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            return;

        // The window is minimised, then three one-second ticks give roughly 3 seconds before the
        // run, which is marked as a manual trigger.
        WindowState = FormWindowState.Minimized;
        for (int i = 3; i > 0; i--)
        {
            _statusLast.Text = $"Test run in {i}…";
            await Task.Delay(1000);
        }
        await OnHotkeyAsync(m.Id, TriggerSource.Manual, 0);
    }

    /// <summary>
    /// Exports go to an "Exchange" folder next to the macro store, created on
    /// demand. Null when there is no store or the folder cannot be created.
    /// </summary>
    private string? ExchangeFolder()
    {
        if (_store is null) return null;
        // The folder is a sibling of the macro file, named "Exchange".
        var dir = Path.Combine(Path.GetDirectoryName(_store.FilePath)!, "Exchange");
        // Any failure to create the folder yields null instead of throwing.
        try { Directory.CreateDirectory(dir); return dir; } catch { return null; }
    }

    private void ExportMacros()
    {
        if (_store is null || _store.Library.Macros.Count == 0)
        {
            Info("There are no macros to export yet."); return;
        }
        var dir = ExchangeFolder();
        if (dir is null) { Info("The exchange folder could not be created."); return; }

        // A single selection exports just that macro. No selection, or several, exports the whole
        // library.
        var all = Selected is { } one ? new List<Macro> { one } : _store.Library.Macros;
        if (MessageBox.Show(this,
                $"Export {(Selected is { } s ? "“" + s.Name + "”" : $"all {all.Count} macros")} to:\r\n{dir}\r\n\r\nExported files are NOT encrypted. Do not include patient-identifiable information.",
                "Export macros", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
        try
        {
            // Clones are serialised in a new library object instead of the store's own library.
            var doc = new MacroLibrary { Macros = all.Select(x => x.Clone()).ToList() };
            // File names carry a timestamp down to the second and the .mhkx extension.
            var file = Path.Combine(dir, $"WelveVo-{DateTime.Now:yyyyMMdd-HHmmss}.mhkx");
            File.WriteAllText(file, JsonSerializer.Serialize(doc, JsonDefaults.Options));
            AuditLog.Write("EXPORT", $"count={all.Count}");
            _statusLast.Text = $"Exported {all.Count} macro(s) to {file}";
            Info($"Exported {all.Count} macro(s) to:\r\n{file}");
        }
        catch (Exception ex) { Info("Export failed: " + ex.Message); }
    }

    #endregion
}
