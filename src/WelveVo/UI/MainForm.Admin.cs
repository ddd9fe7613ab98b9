/*
 * Handles licence activation and the administrator side of the shared template library on the main
 * form. A licence key comes from the text box or from a value the installer left in the registry.
 * The licence the server returns is saved, then the licence state is refreshed and the online
 * check restarts; a trial is requested only when no licence exists. The left-hand tree is rebuilt
 * from the loaded library, and opening a node sets _viewFolder, which the macros page and header
 * read. Admin sign-in produces an ECDsa key kept in _adminKey, and every shared change goes
 * through PublishChange, which reloads the library, edits a clone and publishes it signed with
 * that key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelveVo.Core;
using WelveVo.Licensing;

namespace WelveVo.UI
{
    // Shared-template administration: the administrator keeps the folder list on the left, normal
    // users see it read-only.
    sealed partial class MainForm
    {
        // ---------- activation ----------
        private async Task ActivateKeyAsync()
        {
            // Keys shorter than ten characters after normalising are rejected here, with a red
            // hint, before any server call.
            var key = LicenceClient.NormaliseKey(_keyBox.Text);
            if (key.Length < 10)
            {
                _keyStatus.ForeColor = Theme.Danger;
                _keyStatus.Text = "Enter the licence key exactly as it appears in your email.";
                return;
            }
            // The server code is computed once and cached; if it is still null the machine cannot
            // be identified and activation stops.
            if (_serverCode is null) _serverCode = Activation.CurrentServerCode();
            if (_serverCode is null) { _keyStatus.Text = "This computer could not be identified."; return; }

            _keyStatus.ForeColor = Theme.Muted; _keyStatus.Text = "Checking your key with Dorratix…"; UseWaitCursor = true;
            try
            {
                // The server response goes straight to LicenseManager.Save, whose return value is
                // only logged. Any failure from the request or the save lands in the catch, which
                // shows the exception message and logs only its type name.
                var how = LicenseManager.Save(await LicenceClient.ActivateKeyAsync(_policy.LicenceServerUrl, key, _serverCode));
                AuditLog.Write("LICENCE_KEY_ACTIVATED", "saved=" + how);
                _keyBox.Clear();

                // Clearing the cached online result before RefreshLicense and StartOnlineCheck
                // makes the new licence be judged afresh. The success text reads _license.Message
                // after the refresh, so it describes the licence just saved.
                _online = null;
                RefreshLicense();
                StartOnlineCheck();
                _keyStatus.ForeColor = Theme.Success;
                _keyStatus.Text = "✓ Licence saved. " + _license.Message;
            }
            catch (Exception ex)
            {
                _keyStatus.ForeColor = Theme.Danger;
                _keyStatus.Text = ex.Message;
                AuditLog.Write("LICENCE_KEY_FAILED", ex.GetType().Name);
            }
            finally { UseWaitCursor = false; }
        }

        /// <summary>
        /// Pending key first, then trial: TryTrialAsync acts only while the licence state is
        /// Missing, so a pending key that activates blocks the trial request.
        /// </summary>
        private async Task FirstRunLicenceAsync()
        {
            await TryPendingKeyAsync();
            await TryTrialAsync();
        }

        // If the installer left the key the customer typed while buying, activate it.
        private async Task TryPendingKeyAsync()
        {
            // Returns early when a non-trial licence already allows playback; a trial, or a
            // licence that does not allow playback, can still be replaced by a pending key.
            if (_license.AllowsPlayback && _license.Data?.Edition != "Trial") return;

            string pending = null;
            try
            {
                // Opens the 64-bit view of HKEY_LOCAL_MACHINE explicitly so the value is found
                // whatever the process bitness. Any failure, such as no access, is swallowed and
                // treated as no pending key.
                using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var key = hive.OpenSubKey("SOFTWARE\\Dorratix\\WelveVo");
                pending = key?.GetValue("PendingLicenceKey") as string;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(pending)) return;

            // The key goes through the text box so ActivateKeyAsync applies the same normalising,
            // length check and status messages as for a typed key.
            _keyBox.Text = pending;
            await ActivateKeyAsync();
        }

        private async Task TryTrialAsync()
        {
            // The flag is set before the network call, so a trial is asked for at most once per
            // form instance, even if the request fails.
            if (_trialTried || !_policy.AllowTrial || _license.State != LicenseState.Missing) return;
            _trialTried = true;
            if (_serverCode is null) _serverCode = Activation.CurrentServerCode();
            if (_serverCode is null) return;
            try
            {
                LicenseManager.Save(await LicenceClient.TrialAsync(_policy.LicenceServerUrl, _serverCode));
                AuditLog.Write("TRIAL_STARTED", "");
                RefreshLicense();
                StartOnlineCheck();
            }
            catch (Exception ex)
            {
                // A failed trial is only logged; the user sees no message and the state stays
                // Missing.
                AuditLog.Write("TRIAL_FAILED", ex.Message);
            }
        }

        // If the check found a newer licence on the server, store it silently.
        private void AdoptNewerLicence(string text, LicenseData current)
        {
            // VerifyAny returning null means the text did not verify, and it is ignored.
            if (string.IsNullOrWhiteSpace(text)) return;
            var newer = LicenseManager.VerifyAny(text, out _);
            // Adopts only a licence for the same customer with a different licence id and a
            // strictly later issue time. Example: same customer and a new id, but IssuedUtc equal
            // to the current one, is skipped.
            if (newer is null || newer.CustomerId != current.CustomerId || newer.LicenseId == current.LicenseId || newer.IssuedUtc <= current.IssuedUtc)
                return;
            try
            {
                LicenseManager.Save(text);
                AuditLog.Write("LICENCE_UPDATED", newer.LicenseId);
                // BeginInvoke queues RefreshLicense onto the form's UI thread, so this method can
                // be reached from another thread. A save failure is swallowed and the current
                // licence stays.
                BeginInvoke(new Action(RefreshLicense));
            }
            catch { }
        }

        private void OnThemeChanged()
        {
            // Recolours the status labels, reloads the licence display, then repaints the form and
            // all child controls, including the custom-drawn tree.
            _statusStore.ForeColor = _statusLast.ForeColor = Theme.Muted;
            RefreshLicense();
            Invalidate(true);
        }

        // ---------- templates tree ----------
        private void BuildTemplateTree(Panel host)
        {
            _tree.BackColor = Theme.Primary;
            _tree.ForeColor = Color.FromArgb(180, 196, 220);
            _tree.Font = Theme.Base;
            _treeTitle.BackColor = Theme.Primary;
            // DrawTreeNode handles DrawNode and paints rows with the same unselected text colour
            // set above.
            _tree.DrawNode += DrawTreeNode;
            _tree.AfterSelect += (_, e) => { if (e.Node != null) OpenTreeNode(e.Node); };
            _tree.NodeMouseClick += (_, e) =>
            {
                // Right-click selects the row, which through AfterSelect also opens it, so the
                // menu's folder actions apply to the row under the pointer.
                if (e.Button == MouseButtons.Right) { _tree.SelectedNode = e.Node; return; }
                // Clicking the arrow of a folder toggles it; clicking a selected row opens it.
                if (e.Node.Level == 0 && e.X < 46) { e.Node.Toggle(); return; }
                // A click on a row not yet selected opens it through AfterSelect. This line covers
                // re-clicking the already selected row, which raises no AfterSelect.
                if (e.Node.IsSelected) OpenTreeNode(e.Node);
            };
            _tree.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter && _tree.SelectedNode != null)
                {
                    OpenTreeNode(_tree.SelectedNode);
                    _list.Focus();          // Enter = "go in": straight to the keyboard selection
                    // Marking the key handled and suppressed stops the tree and form from also
                    // acting on Enter.
                    e.Handled = e.SuppressKeyPress = true;
                }
            };
            // Expanding or collapsing saves the set of collapsed folders; SaveCollapsed ignores
            // the events fired while RebuildTree repopulates the tree.
            _tree.AfterCollapse += (_, _) => SaveCollapsed();
            _tree.AfterExpand += (_, _) => SaveCollapsed();

            _tree.ContextMenuStrip = _manageMenu;
            host.Controls.Add(_tree);
            host.Controls.Add(_treeTitle);

            // Item references are kept so the Opening handler can enable and relabel them each
            // time the menu opens.
            var add = _manageMenu.Items.Add("Add folder…", null, (_, _) => AdminAddFolder());
            var ren = _manageMenu.Items.Add("Rename this folder…", null, (_, _) => AdminRenameFolder());
            var del = _manageMenu.Items.Add("Delete this folder…", null, (_, _) => AdminDeleteFolder());
            _manageMenu.Items.Add(new ToolStripSeparator());
            var sec = _manageMenu.Items.Add("Rename this section…", null, (_, _) => AdminRenameSection());
            var pub = _manageMenu.Items.Add("Publish selected macro as a template…", null, (_, _) => AdminPublishSelected());

            _manageMenu.Opening += (_, e) =>
            {
                // Cancelling for non-admins means the menu never appears for them. Add is limited
                // to MaxFolders, rename and delete need a folder in view, and publish needs My
                // macros in view (no folder), a selected macro and at least one folder.
                if (!IsAdmin) { e.Cancel = true; return; }
                int folders = _templates?.Library.Folders.Count ?? 0;
                add.Enabled = folders < TemplateLibrary.MaxFolders;
                ren.Enabled = del.Enabled = ViewFolder is not null;
                pub.Enabled = !_viewFolder.HasValue && Selected is not null && folders > 0;
                sec.Text = "Rename “" + (_templates?.Library.SectionName ?? "Templates") + "”…";
            };
        }

        private void RebuildTree()
        {
            // With no library loaded an empty one is used, so the tree shows the default heading
            // and the placeholder.
            var lib = _templates?.Library ?? new TemplateLibrary();
            string heading = string.IsNullOrWhiteSpace(lib.SectionName) ? "Templates" : lib.SectionName;
            _treeTitle.Text = heading.ToUpperInvariant();
            _tree.AccessibleName = heading;

            // A viewed folder whose Id is no longer in the library is dropped, falling back to My
            // macros.
            if (_viewFolder is { } vf && lib.Folders.All(f => f.Id != vf)) _viewFolder = null;

            // _suppressTree stops node.Expand and SelectedNode below from triggering SaveCollapsed
            // and OpenTreeNode during the rebuild. BeginUpdate holds off repainting until
            // EndUpdate.
            _suppressTree = true;
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            foreach (var folder in lib.Folders)
            {
                // Folder nodes carry the folder Id in Tag and template nodes the macro Id;
                // templates are sorted by name, ignoring case in the current culture.
                var node = new TreeNode(folder.Name) { Tag = folder.Id };
                foreach (var m in folder.Macros.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                    node.Nodes.Add(new TreeNode(m.Name) { Tag = m.Id });
                _tree.Nodes.Add(node);
                // A folder is expanded unless its Id is in the saved collapsed list, so new
                // folders start expanded.
                if (!_settings.CollapsedFolders.Contains(folder.Id)) node.Expand();
                if (_viewFolder is { } v && v == folder.Id) _tree.SelectedNode = node;
            }
            if (lib.Folders.Count == 0)
                _tree.Nodes.Add(new TreeNode(IsAdmin ? "Right-click here to add a folder" : "Nothing published yet"));
            _tree.EndUpdate();
            _suppressTree = false;
        }

        private void SaveCollapsed()
        {
            if (_suppressTree) return;
            // Only top-level nodes with a Guid tag count, so the placeholder is never saved; the
            // whole list is rewritten on each toggle.
            _settings.CollapsedFolders = _tree.Nodes.Cast<TreeNode>()
                .Where(n => n.Tag is Guid && !n.IsExpanded)
                .Select(n => (Guid)n.Tag).ToList();
            SaveSettings();
        }

        private void OpenTreeNode(TreeNode node)
        {
            if (_suppressTree || node.Tag is not Guid id) return;
            // A folder node opens itself; a template node opens its parent folder, falling back to
            // its own Id only if the parent has no Guid tag.
            var folderId = node.Level == 0 ? id : node.Parent?.Tag as Guid? ?? id;
            _viewFolder = folderId;
            ShowPage("macros");
            RefreshList();
            // Once the list is refreshed for that folder, a template node selects its matching
            // list item and scrolls it into view.
            if (node.Level == 1)
                foreach (ListViewItem item in _list.Items)
                    if (item.Tag is Macro m && m.Id == id) { item.Selected = true; item.EnsureVisible(); break; }
            UpdateButtons();
        }

        // ---------- custom-drawn tree rows: a quiet folder / template hierarchy ----------
        private void DrawTreeNode(object sender, DrawTreeNodeEventArgs e)
        {
            if (e.Node is null || e.Bounds.Height <= 0) return;
            var g = e.Graphics;
            Theme.Smooth(g);               // the custom-drawn rounded rows below need it too
            // Each row is painted across the full client width from x 0, not only its text bounds,
            // and cleared with the background first.
            var full = new Rectangle(0, e.Bounds.Y, _tree.ClientSize.Width, e.Bounds.Height);
            using (var background = new SolidBrush(Theme.Primary)) g.FillRectangle(background, full);

            bool section = e.Node.Tag is null;     // e.g. "Right-click here to add a folder"
            bool folder = e.Node.Level == 0;
            bool selected = e.Node.IsSelected && !section;

            if (selected)
            {
                // Selected rows get a rounded fill inset 10 px at each side and 2 px at top and
                // bottom, with a teal outline only while the tree has focus.
                var r = new RectangleF(10, full.Y + 2, full.Width - 20, full.Height - 4);
                using (var p = Theme.RoundPath(r, 7f))
                using (var b = new SolidBrush(Color.FromArgb(34, 60, 100)))
                {
                    g.FillPath(b, p);
                    if (_tree.Focused) using (var pen = new Pen(Theme.Teal, 1.6f)) g.DrawPath(pen, p);
                }
            }

            var textColour = section ? Color.FromArgb(110, 135, 170) : selected ? Color.White : Color.FromArgb(180, 196, 220);
            // Folders start at 22 with an 18 px arrow, put the icon at 42 and the text at 66 when
            // the icon font loads, or the text at 42 without it. Templates indent to 62. Text
            // width leaves 12 px on the right and ends with an ellipsis.
            int x = folder ? 22 : 62;
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            if (folder && !section)
            {
                TextRenderer.DrawText(g, e.Node.IsExpanded ? "▾" : "▸", Theme.Base, new Rectangle(x, full.Y, 18, full.Height), textColour, flags);
                x += 20;
                // Theme.Icons may return null, in which case the icon is skipped and the text
                // moves left.
                using var folderIcon = Theme.Icons(11f);
                if (folderIcon is not null)
                {
                    TextRenderer.DrawText(g, "\uE8B7", folderIcon, new Rectangle(x, full.Y, 22, full.Height), selected ? Theme.Teal : textColour, flags | TextFormatFlags.NoPadding);
                    x += 24;
                }
            }
            TextRenderer.DrawText(g, e.Node.Text, (folder && !section) ? Theme.Bold : section ? Theme.Small : Theme.Base,
                new Rectangle(x, full.Y, full.Width - x - 12, full.Height), textColour, flags);
        }

        // ---------- admin state ----------
        private void UpdateViewHeader()
        {
            var folder = ViewFolder;
            // With no folder in view the title reads My macros and the subtitle is left unchanged.
            if (_pageTitle is not null) _pageTitle.Text = folder?.Name ?? "My macros";
            if (folder != null)
            {
                // Pluralises on the count, e.g. 1 gives '1 shared template' and 3 gives '3 shared
                // templates'; the closing wording depends on whether the user is an administrator.
                _pageSubtitle.Text = $"{(_templates.Library.SectionName)} · {folder.Macros.Count} shared template{(folder.Macros.Count == 1 ? "" : "s")} · " +
                                    (IsAdmin ? "changes are published to everyone" : "read-only, published by your administrator");
            }
        }

        private bool RequireAdmin()
        {
            // Administrators get true; others get an explanation and false, so callers simply
            // return.
            if (IsAdmin) return true;
            Info("Only administrators can create or change shared templates.\r\n\r\nYou can copy a template to My macros and change your own copy.");
            return false;
        }

        private void RecheckAdmin()
        {
            if (_userDir == null) return;
            string pub = AdminPublic;
            // Nothing happens unless the admin public key differs from the one last used. An empty
            // key only reloads templates and leaves the current admin key in place.
            if (pub == _adminPub) return;
            if (string.IsNullOrEmpty(pub)) { RefreshTemplatesAsync(true); return; }

            // The old key is disposed and the saved session is restored against the new public
            // key. A null from Restore leaves the user signed out, and ApplyAdminState updates the
            // UI either way.
            _adminKey?.Dispose(); _adminKey = null;
            _adminKey = AdminSession.Restore(_userDir, _adminPub = pub);
            if (_adminKey != null) AuditLog.Write("ADMIN_RESTORED", "");
            ApplyAdminState();
            RefreshTemplatesAsync(true);
        }

        private void ApplyAdminState()
        {
            // Shows or hides admin-only controls, then moves a non-admin off the stats page if it
            // is showing.
            if (_navStats != null) _navStats.Visible = IsAdmin;
            _btnManage.Visible = IsAdmin;
            UpdateOptionsState();
            RebuildTree();
            UpdateButtons();
            if (!IsAdmin && _pages.TryGetValue("stats", out var s) && s.Visible) ShowPage("macros");
            ApplyLicenceVisibility();
        }

        private async void OnAdminButton()
        {
            if (_userDir == null) return;

            if (IsAdmin)
            {
                if (MessageBox.Show(this, "Stop being an administrator on this account?\r\n\r\nYou can enter the admin code again at any time.",
                    "WelveVo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Signing out clears the stored session for this user directory and disposes the
                // key held in memory.
                AdminSession.SignOut(_userDir);
                _adminKey?.Dispose(); _adminKey = null;
                AuditLog.Write("ADMIN_SIGNOUT", "");
                ApplyAdminState();
                return;
            }

            if (!RequireLicence("become an administrator")) return;

            // While locked out, the remaining time is rounded up to whole minutes, e.g. 90 seconds
            // shows as 2 minute(s).
            if (AdminSession.LockRemaining > TimeSpan.Zero)
            {
                Info($"Too many wrong codes. Try again in {Math.Ceiling(AdminSession.LockRemaining.TotalMinutes):N0} minute(s).");
                return;
            }
            string code = Prompt.Text(this, "Enter admin code", "The code supplied with your Dorratix licence, e.g. MH-XXXXX-XXXXX-XXXXX-XXXXX", "Admin code", "", 40, true, "\uE7EF");
            if (string.IsNullOrWhiteSpace(code)) return;

            // The directory and public key are copied to locals so the background SignIn does not
            // read form fields; _adminPub is updated at the same time.
            string dir = _userDir, pub = _adminPub = AdminPublic;
            UseWaitCursor = true;
            ECDsa key;
            // SignIn runs on the thread pool to keep the form responsive; a null key means the
            // code was wrong for this licence.
            try { key = await Task.Run(() => AdminSession.SignIn(code, dir, pub)); }
            finally { UseWaitCursor = false; }

            if (key is null)
            {
                AuditLog.Write("ADMIN_SIGNIN_FAILED", "");
                Info("That admin code is not correct for this licence.");
                return;
            }

            _adminKey = key;
            AuditLog.Write("ADMIN_SIGNIN", "");
            ApplyAdminState();
            Info("You are now an administrator.\r\n\r\nUse “Manage templates” on the My macros page (or right-click the templates list on the left) to add folders and publish templates. Usage stats are on the left-hand menu.");
        }

        // Apply a change to the freshly loaded library and republish it for everyone.
        private bool PublishChange(Action<TemplateLibrary> change, string what)
        {
            // Needs a held admin key, a loaded library and a valid licence; the first two fail
            // silently with false.
            if (_adminKey is null || _templates is null || !RequireLicence("publish templates")) return false;
            try
            {
                // Reloads from the shared location before editing, so the change lands on the
                // latest published revision. The change runs on a clone, so lambdas must find
                // folders by Id in the library they get. Any failure, including First finding no
                // folder with that Id, is caught, logged and shown with the shared folder path.
                _templates.Refresh(AdminPublic, true);
                var updated = _templates.Library.Clone();
                change(updated);
                _templates.Publish(updated, _adminKey);
                ApplyLicenceVisibility();
                AuditLog.Write("TEMPLATES_PUBLISHED", $"rev={updated.Revision} change={what}");
                _statusLast.Text = "Published to everyone at " + DateTime.Now.ToString("HH:mm:ss");
                RebuildTree();
                // Hotkeys are registered again because published templates can carry triggers.
                RegisterHotkeys();
                return true;
            }
            catch (Exception ex)
            {
                AuditLog.Write("TEMPLATES_PUBLISH_FAILED", ex.Message);
                MessageBox.Show(this, "The templates could not be published:\r\n\r\n" + ex.Message + "\r\n\r\nShared folder: " + _policy.SharedLibraryPath,
                    "WelveVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private void AdminAddFolder()
        {
            if (!RequireAdmin()) return;
            if ((_templates?.Library.Folders.Count ?? 0) >= TemplateLibrary.MaxFolders)
            {
                Info("You can have up to 5 folders.");
                return;
            }
            string name = Prompt.Text(this, "New folder", "Folders group your shared templates in the left-hand menu", "Folder name", "", TemplateLibrary.MaxNameLength, false, "\uE8B7");
            if (string.IsNullOrWhiteSpace(name)) return;

            var id = Guid.NewGuid();
            // The Id is made before publishing so the new folder can be put in view afterwards; if
            // publishing fails nothing changes locally.
            if (!PublishChange(lib => lib.Folders.Add(new TemplateFolder { Id = id, Name = name }), "add-folder")) return;
            _viewFolder = id;
            RebuildTree();
            ShowPage("macros");
            RefreshList();
        }

        private void AdminRenameFolder()
        {
            var folder = ViewFolder;
            if (folder is null || !RequireAdmin()) return;
            string name = Prompt.Text(this, "Rename folder", "Everyone sees the new name straight away", "Folder name", folder.Name, TemplateLibrary.MaxNameLength, false, "\uE8B7");
            // An empty or unchanged name publishes nothing.
            if (string.IsNullOrWhiteSpace(name) || name == folder.Name) return;
            var id = folder.Id;
            PublishChange(lib => lib.Folders.First(f => f.Id == id).Name = name, "rename-folder");
        }

        private void AdminDeleteFolder()
        {
            var folder = ViewFolder;
            if (folder is null || !RequireAdmin()) return;
            // Button2 makes No the default, so pressing Enter does not delete.
            if (MessageBox.Show(this, $"Delete the folder “{folder.Name}” and its {folder.Macros.Count} template(s) for everyone?",
                "WelveVo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            var id = folder.Id;
            // On success the view returns to My macros.
            if (PublishChange(lib => lib.Folders.RemoveAll(f => f.Id == id), "delete-folder"))
            { _viewFolder = null; ShowPage("macros"); RefreshList(); }
        }

        // Rename the left-hand section (e.g. "Templates" → "Practice Templates") for everyone.
        private void AdminRenameSection()
        {
            if (!RequireAdmin() || _templates == null) return;
            string name = Prompt.Text(this, "Rename section", "The heading shown above the folders in the left-hand menu, e.g. Practice Templates",
                                      "Section name", _templates.Library.SectionName, TemplateLibrary.MaxNameLength, false, "\uE70F");
            if (string.IsNullOrWhiteSpace(name)) return;
            PublishChange(lib => lib.SectionName = name, "rename-section");
        }

        private void AdminPublishSelected()
        {
            var macro = Selected;
            // Publishing works only from My macros (no folder in view), for admins with a loaded
            // library.
            if (macro is null || _viewFolder.HasValue || !RequireAdmin() || _templates == null) return;
            var folders = _templates.Library.Folders;
            if (folders.Count == 0) { Info("Add a folder first."); return; }
            // Choose returns an index into folders, or a negative value when cancelled.
            int f = Prompt.Choose(this, "Publish as a template", "“" + macro.Name + "” will be shared with everyone, read-only", "Folder", folders.Select(x => x.Name).ToList(), "\uE8B7");
            if (f < 0) return;

            var copy = macro.Clone();
            copy.Id = Guid.NewGuid();          // templates keep their own identity
            // The template is published enabled, with any validation error cleared.
            copy.Enabled = true;
            copy.ValidationError = null;
            // Trigger and abbreviation are both checked against every template; the fresh Id
            // matches no existing template, so the self-exclusion skips none.
            if (copy.Trigger != null && TemplateConflict(copy.Trigger, copy.Id) is { } clash)
            { Info($"{copy.Trigger} is already used by the template “{clash}”."); return; }
            if (copy.Abbreviation != null && TemplateAbbrevConflict(copy.Abbreviation, copy.Id) is { } abbrevClash)
            { Info(abbrevClash); return; }

            // The chosen folder is turned into its Id before publishing, because PublishChange
            // edits a reloaded clone.
            var folderId = folders[f].Id;
            if (PublishChange(lib => lib.Folders.First(x => x.Id == folderId).Macros.Add(copy), "publish-macro"))
                Info($"“{macro.Name}” is now a shared template in “{folders[f].Name}”.\r\n\r\nYour own copy still exists in My macros with the same shortcut; delete or change it if you no longer need it.");
        }

        /// <summary>
        /// Returns the name of the first other template with an equal trigger, or null.
        /// </summary>
        private string TemplateConflict(HotkeyBinding hk, Guid self)
            => TemplateMacros().FirstOrDefault(m => m.Id != self && hk.Equals(m.Trigger))?.Name;

        private string TemplateAbbrevConflict(string ab, Guid self)
        {
            // Abbreviations clash when either ends with the other, ignoring case, e.g. 'sig' and
            // 'BRsig'; templates without one are skipped.
            foreach (var m in TemplateMacros())
                if (m.Id != self && !string.IsNullOrEmpty(m.Abbreviation)
                    && (m.Abbreviation.EndsWith(ab, StringComparison.OrdinalIgnoreCase) || ab.EndsWith(m.Abbreviation, StringComparison.OrdinalIgnoreCase)))
                    return $"“{ab}” clashes with “{m.Abbreviation}” (template “{m.Name}”).";
            return null;
        }

        // ---------- editing a template (admin) ----------
        private void NewTemplate(MacroKind kind, string prefill)
        {
            // Only admins with a folder in view can add a template; that folder Id is passed on to
            // the editor.
            if (!RequireAdmin() || _viewFolder is not { } folderId) return;
            var m = new Macro { Kind = kind };
            // Prefilled text becomes a single sanitised Text step.
            if (prefill != null) m.Steps = new List<MacroStep> { new() { Type = StepType.Text, Text = TextTokens.Sanitise(prefill) } };
            EditTemplateCore(m, true, folderId);
        }

        private void EditTemplate()
        {
            if (Selected is not { } m || !RequireAdmin() || _viewFolder is not { } folderId) return;
            // The selected macro is cloned so the editor works on a copy; the flag passed is false
            // here and true in NewTemplate.
            EditTemplateCore(m.Clone(), false, folderId);
        }
    }
}
