using System.Runtime.InteropServices;
using WelveVo.Core;
using WelveVo.Licensing;

namespace WelveVo.UI;

internal sealed partial class MainForm : Form
{
    private async Task RefreshStatsAsync()
    {
        if (!IsAdmin) return;
        var stats = _stats;
        var dir = _policy.SharedLibraryPath;
        try
        {
            // Flush and aggregation run off the UI thread; only the label and list updates below
            // touch controls, after the await resumes on the UI context.
            var summary = await Task.Run(() =>
            {
                // Pending counts are written first so the 30-day totals include this session's
                // runs.
                stats?.Flush(DateTime.Now);
                return UsageStats.Aggregate(dir, 30, DateTime.Today);
            });
            _summary = summary;
            _sRuns.Value = summary.Runs.ToString("N0");
            // Below one hour the figure switches to minutes, e.g. 0.4 h shows as "24 min".
            _sHours.Value = summary.HoursSaved >= 1 ? $"{summary.HoursSaved:N1} h" : $"{summary.HoursSaved * 60:N0} min";
            // Live seat counts from the online licence win when it reports seats; otherwise active
            // users are shown against the stored licence seat count, or 0.
            _sUsers.Value = _online is { Seats: > 0 }
                ? $"{_online.SeatsUsed} / {_online.Seats}"
                : $"{summary.ActiveUsers} / {(_license.Data?.Seats ?? 0)}";
            if (_online is { MaxServers: > 0 })
                _sUsers.Label = $"People / licensed seats · servers {_online.ServersUsed}/{_online.MaxServers}";
            _sTemplates.Value = TemplateMacros().Count().ToString();
            _topList.BeginUpdate();
            _topList.Items.Clear();
            foreach (var (id, count) in summary.TemplateRuns.OrderByDescending(x => x.Value).Take(50))
            {
                // Stats key templates by Guid in "N" form (32 hex digits, no dashes); runs for
                // templates no longer in the library are skipped.
                var m = TemplateMacros().FirstOrDefault(x => x.Id.ToString("N") == id);
                if (m == null) continue;
                var li = new ListViewItem(m.Name);
                li.SubItems.Add(_templates?.Library.FolderOf(m.Id)?.Name ?? "");
                li.SubItems.Add(count.ToString("N0"));
                _topList.Items.Add(li);
            }
            _topList.EndUpdate();
            _chart.AccessibleName = $"Macros run per day. {summary.Runs:N0} runs in the last 30 days by {summary.ActiveUsers} people.";
            _chart.Invalidate();
        }
        catch (Exception ex) { AuditLog.Write("STATS_ERROR", ex.Message); }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Keyboard shortcuts (work regardless of focus).
        switch (keyData)
        {
            // Returning true swallows the key so the focused control never sees it.
            case Keys.Control | Keys.N:
                NewMacro(MacroKind.KeySequence); return true;
            case Keys.Control | Keys.T:
                // The shortcut is consumed even when text macros are disallowed, so Ctrl+T does
                // nothing rather than reaching the control.
                if (_policy.AllowTextMacros) NewMacro(MacroKind.Text);
                return true;
            case Keys.Control | Keys.F:
                ShowPage("macros"); _search.Box.Focus(); return true;
            case Keys.F1:
                ShowCheatSheet(); return true;
            case Keys.F2:
                // F2 only edits from the list; elsewhere it falls through to normal handling.
                if (_list.Focused) { EditSelected(); return true; }
                break;
            case Keys.F6:
                // Zone cycling: sidebar -> list -> sidebar
                if (_list.ContainsFocus || (ActiveControl != null && !_nav.Contains(ActiveControl) && ActiveControl != _tree))
                    _nav[0].Focus();
                else if (_list.Visible)
                    _list.Focus();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static readonly Guid CheatSheetId = new("7c0f3c0e-5a51-4b7e-9a39-6d1f0c1e8a11");

    void OnHotkeyPressed(Guid id) => _ = OnHotkeyAsync(id);

    void OnTriggerFired(Guid id) => _ = OnHotkeyAsync(id);

    void OnLicenseChanged(object? sender, EventArgs e) => RefreshLicense();

    void OnLibraryChanged(object? sender, EventArgs e) => ReloadIfChangedElsewhere();
}
