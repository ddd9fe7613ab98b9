/*
 * Shows a top-most, searchable list of macro shortcuts grouped by application. ShowSheet swaps in
 * a new list of (application, macro) pairs, clears the search box and rebuilds the ListView
 * through Fill, which also reruns on every keystroke in the search box. Escape, the close button
 * and losing focus all only hide the form. The same instance is therefore reused from one
 * ShowSheet call to the next.
 */
namespace WelveVo.UI;

using Core;
using System.Windows.Forms;

/// <summary>The shortcut map – what Keyboard Maestro calls the cheat sheet.</summary>
internal sealed class CheatSheetForm : Form
{
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HeaderStyle = ColumnHeaderStyle.None,
        BorderStyle = BorderStyle.None,
        MultiSelect = false,
        ShowGroups = true,
        Font = Theme.Base,
        AccessibleName = "Shortcuts"
    };

    private readonly SearchBox _search = new() { Dock = DockStyle.Top };
    /// <summary>
    /// This is replaced by reference on each ShowSheet and stays empty until the first call.
    /// </summary>
    private List<(string Application, Macro Macro)> _items;

    public CheatSheetForm()
    {
        _items = new();
        Text = "WelveVo – shortcut cheat sheet";
        Icon = Theme.AppIcon();
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 660);
        MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        KeyPreview = true;

        _list.Columns.Add("Shortcut", 250);
        _list.Columns.Add("Macro", 330);

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 14), BackColor = Theme.Card };
        panel.Controls.Add(_list);
        panel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10 });
        panel.Controls.Add(_search);
        Controls.Add(panel);
        Theme.StyleDialog(this, "Shortcut cheat sheet", "Type to search · Esc to close", "\uE765");

        _search.Box.TextChanged += (_, _) => Fill();
        _search.Box.AccessibleName = "Search shortcuts";

        // KeyPreview lets the form see keys before the focused control. Down from the search box
        // moves focus into the list and selects the first row.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { Hide(); e.Handled = true; }
            else if (e.KeyCode == Keys.Down && _search.Box.Focused && _list.Items.Count > 0)
            {
                _list.Focus();
                _list.Items[0].Selected = true;
            }
        };
        // Clicking anywhere outside the sheet hides it.
        Deactivate += (_, _) => Hide();
        FormClosing += (_, e) =>
        {
            // Only user closes are cancelled and turned into a hide. Other close reasons, such as
            // application exit, close the form normally.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };
    }

    public void ShowSheet(List<(string Application, Macro Macro)> items)
    {
        _items = items;
        _search.Box.Clear();
        Fill();
        Show();
        Activate();
        _search.Box.Focus();
    }

    /// <summary>
    /// Rebuilds all rows and groups between BeginUpdate and EndUpdate, so the list repaints once.
    /// The trimmed filter keeps an item when the macro name, the shortcut label or the application
    /// name contains it, ignoring case.
    /// </summary>
    private void Fill()
    {
        string filter = _search.Box.Text.Trim();
        _list.BeginUpdate();
        _list.Items.Clear();
        _list.Groups.Clear();

        var groups = new Dictionary<string, ListViewGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var (app, macro) in _items)
        {
            // The label joins the trigger's text and the abbreviation, skipping empty parts. For
            // example, "Ctrl+1" and ";sig" give "Ctrl+1   or   ;sig". When both are missing the
            // label is empty, and such a row only matches on name or application.
            string label = string.Join("   or   ",
                new[] { macro.Trigger?.ToString(), macro.Abbreviation }.Where(s => !string.IsNullOrEmpty(s)));

            if (filter.Length > 0 &&
                !macro.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) &&
                !label.Contains(filter, StringComparison.CurrentCultureIgnoreCase) &&
                !app.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
                continue;

            // Groups are keyed ignoring case, so "Outlook" and "outlook" share the group named by
            // whichever spelling comes first. Groups are created only for applications with at
            // least one matching item, in the order those items first appear.
            if (!groups.TryGetValue(app, out var group))
            {
                group = new ListViewGroup(app, app);
                groups[app] = group;
                _list.Groups.Add(group);
            }

            var row = new ListViewItem(label) { Group = group, Font = Theme.Bold };
            row.SubItems.Add(macro.Name);
            if (!string.IsNullOrEmpty(macro.Description)) row.ToolTipText = macro.Description;
            _list.Items.Add(row);
        }
        _list.ShowItemToolTips = true;
        _list.EndUpdate();
    }
}
