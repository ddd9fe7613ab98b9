namespace WelveVo.UI;

/// <summary>Small modal dialogs that ask for a single value, styled like the other dialogs.</summary>
internal static class Prompt
{
    /// <summary>
    /// Asks for one line of text, starting from <paramref name="initial"/>; <paramref name="masked"/>
    /// hides what is typed (codes). Returns null when the user cancels.
    /// </summary>
    public static string? Text(IWin32Window owner, string title, string subtitle, string label, string initial,
        int maxLength, bool masked, string glyph)
    {
        var box = new TextBox { Text = initial, MaxLength = maxLength, UseSystemPasswordChar = masked };
        using var dlg = Build(title, subtitle, label, box, glyph);
        // Read before the dialog (and the box with it) is disposed.
        return dlg.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }

    /// <summary>Asks to pick one of <paramref name="items"/>; returns its index, or -1 when cancelled.</summary>
    public static int Choose(IWin32Window owner, string title, string subtitle, string label, IReadOnlyList<string> items,
        string glyph)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (string item in items) combo.Items.Add(item);
        if (items.Count > 0) combo.SelectedIndex = 0;
        using var dlg = Build(title, subtitle, label, combo, glyph);
        return dlg.ShowDialog(owner) == DialogResult.OK ? combo.SelectedIndex : -1;
    }

    private static Form Build(string title, string subtitle, string label, Control input, string glyph)
    {
        var dlg = new Form
        {
            Text = title + " – WelveVo",
            Icon = Theme.AppIcon(),
            Font = Theme.Base,
            BackColor = Theme.Card,
            StartPosition = FormStartPosition.CenterParent,
            // Header 80 + padding 16 + one labelled field 76 + buttons 56.
            ClientSize = new Size(480, 228),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        };
        var ok = Theme.Btn("OK", "\uE73E", ButtonVariant.Primary); ok.DialogResult = DialogResult.OK;
        var cancel = Theme.Btn("Cancel", null, ButtonVariant.Secondary); cancel.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12), BackColor = Theme.Surface };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 0), BackColor = Theme.Card };
        body.Controls.Add(MacroEditorForm.Row(label, input));
        dlg.Controls.Add(body); dlg.Controls.Add(buttons);
        Theme.StyleDialog(dlg, title, subtitle, glyph);
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        return dlg;
    }
}
