/*
 * Drives MacroEditorForm through its real controls. Each test runs inside WindowDriver's Ui and
 * reaches controls by caption with Find or by private field name with Get. Keys go through
 * Keyboard, so the recorder's hook sees them as it would live keystrokes. Child dialogs opened
 * with ShowDialog block the test, so When and Fill act on them from a timer that fires inside
 * their modal loop; each is set up before the click that opens the dialog. The tests cover
 * recording and editing a keystroke macro, the message shown for each refused input, a text
 * snippet with a variable, and reading screen text into a snippet.
 */
using System.Reflection;
using WelveVo.Native;
using WelveVo.UI;
using static WelveVo.Tests.WindowDriver;

namespace WelveVo.Tests;

/// <summary>The macro editor as MainForm opens it; keys go through the win32 stand-in, whose hooks run on this thread.</summary>
[Collection("Keyboard stand-in")] // the stand-in's key state and hook chain are process-wide
public class EditorTests
{
    /// <summary>
    /// Returns whether a hook swallowed the key-down; while recording, true means the key was
    /// captured and not passed on.
    /// </summary>
    static bool Tap(int vk) { bool swallowed = Keyboard.Key(vk, true); Keyboard.Key(vk, false); return swallowed; }

    /// <summary>
    /// Invokes a private instance method, so the tests can send keys and mouse events the way the
    /// form receives them.
    /// </summary>
    static object? Call(object o, string method, params object[] args) =>
        o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);

    /// <summary>A key combination pressed while the hotkey box has focus.</summary>
    static void Press(HotkeyBox box, Keys keys) => Call(box, "ProcessCmdKey", new Message(), keys);

    /// <summary>
    /// Show, not ShowDialog, keeps the form open while the test goes on. By default no hotkey
    /// conflict is reported, and "Letters" is the only category offered.
    /// </summary>
    static MacroEditorForm Open(Macro m, Func<HotkeyBinding, Guid, string?>? conflict = null, Func<string, Guid, string?>? abbrev = null)
    {
        var form = new MacroEditorForm(m, true, new SecurityPolicy(), conflict ?? ((_, _) => null), abbrev, new[] { "Letters" });
        form.Show();
        return form;
    }

    /// <summary>Acts on the next window that matches, from inside its modal loop.</summary>
    static void When(Func<Form, bool> match, Action<Form> act)
    {
        // The timer polls because the dialog only exists once the following click opens it. It
        // stops before acting, so act runs once.
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f)) is not { } f) return;
            t.Stop(); act(f);
        };
        t.Start();
    }

    /// <summary>
    /// Finds the dialog by its title, fills it, then presses its Add button.
    /// </summary>
    static void Fill(string title, Action<Form> fill) => When(f => f.Text == title, f => { fill(f); Click(Find<Button>(f, "Add")); });

    /// <summary>
    /// Selects exactly the given rows and clears the rest; passing no rows clears the selection.
    /// </summary>
    static void Select(ListView list, params int[] rows)
    {
        foreach (ListViewItem i in list.Items) i.Selected = rows.Contains(i.Index);
    }

    [Fact]
    public void Keystroke_macro_is_recorded_edited_and_saved() => Ui(() =>
    {
        var m = new Macro { Kind = MacroKind.KeySequence };
        var form = Open(m);
        var list = Get<ListView>(form, "_list");

        Click(Find<Button>(form, "●  Record"));
        // True: the recorder swallowed the key instead of sending it on.
        Assert.True(Tap('A'));                                 // captured, not sent on
        Tap(VirtualKeys.LWin);
        Tap('B');
        // Left Win is refused while recording and leaves no step behind.
        Assert.Equal("⚠ Left Win is blocked for security and was not recorded.", Get<Label>(form, "_recState").Text);
        Click(Find<Button>(form, "■  Stop recording"));
        // Four steps: A down, A up, B down, B up.
        Assert.Equal("Recorded 4 steps. Review below, then Save.", Get<Label>(form, "_recState").Text);
        // After stopping, the key passes through, so the hook has been removed.
        Assert.False(Tap('A'));                                // the hook is gone

        Get<NumericUpDown>(form, "_pauseMs").Value = 300;
        // Row 1 is A up, and the 300 ms pause is inserted after the selected row.
        Select(list, 1);
        Click(Find<Button>(form, "Insert pause"));             // after A up
        Select(list, 2);
        // Row 2 is now the pause; moving it down places it after B down.
        Click(Find<Button>(form, "▼"));                        // after B down
        Select(list);
        // With no row selected, the Ctrl+Home chord is appended and recorded as left Ctrl (A2)
        // around Home (24).
        Fill("Add keystroke", f => Press(All(f).OfType<HotkeyBox>().Single(), Keys.Control | Keys.Home));
        Click(Find<Button>(form, "+ Key"));
        // The BEL character is stripped, leaving the text step "Hi".
        Fill("Add text", f => All(f).OfType<TextBox>().Single().Text = "Hi\a");
        Click(Find<Button>(form, "+ Text"));
        Select(list, 0);
        // Removing A down also removes the A up that would be left without a press, so the result
        // starts with B down (42).
        Click(Find<Button>(form, "Remove step"));              // A down goes, and its lone release with it

        Get<TextBox>(form, "_name").Text = "Open notes";
        // The category and abbreviation are trimmed on save, as the result below shows.
        Get<ComboBox>(form, "_category").Text = " Clinical ";
        Get<TextBox>(form, "_desc").Text = "Opens the notes";
        Get<TextBox>(form, "_abbrev").Text = " ;on";
        Press(Get<HotkeyBox>(form, "_hotkey"), Keys.Control | Keys.Alt | Keys.D1);
        Get<NumericUpDown>(form, "_repeat").Value = 3;
        Get<CheckBox>(form, "_timing").Checked = true;
        Find<CheckBox>(form, "Enabled").Checked = false;
        Click(Find<Button>(form, "Save macro"));

        Assert.Equal(DialogResult.OK, form.DialogResult);
        var r = form.Result;
        Assert.Equal(("Open notes", "Clinical", "Opens the notes", ";on", "Ctrl + Alt + 1", 3, true, false),
            (r.Name, r.Category, r.Description, r.Abbreviation, r.Trigger?.ToString(), r.RepeatCount, r.UseRecordedTiming, r.Enabled));
        Assert.Equal(new[] { "KeyDown 42", "Delay 300", "KeyUp 42", "KeyDown A2", "KeyDown 24", "KeyUp 24", "KeyUp A2", "Text Hi" },
            r.Steps.Select(s => s.Type + " " + (s.Type == StepType.Delay ? s.DelayMs.ToString() : s.Text ?? s.VirtualKey.ToString("X"))));
    });

    [Fact]
    public void Refused_keys_triggers_and_saves_say_why() => Ui(() =>
    {
        var m = new Macro { Kind = MacroKind.KeySequence, Steps = { new() { Type = StepType.Delay } } };
        // The conflict check reports Ctrl+Alt+1 as taken only for this macro's own Id, and the
        // abbreviation check reports ;sig as taken.
        var form = Open(m, (hk, self) => hk.Key == '1' && self == m.Id ? "Open notes" : null,
            (ab, _) => ab == ";sig" ? "“;sig” is already used by “Signature”." : null);
        var error = Get<Label>(form, "_error");
        var hotkey = Get<HotkeyBox>(form, "_hotkey");

        Fill("Add keystroke", f => Press(All(f).OfType<HotkeyBox>().Single(), Keys.Alt | Keys.Home));
        Click(Find<Button>(form, "+ Key"));
        // The blocked chord is refused with its reason, and the list still holds only the starting
        // delay step.
        Assert.Equal("Alt+Home (Remote Desktop Start menu) is blocked.", error.Text);
        Assert.Single(Get<ListView>(form, "_list").Items);

        Click(Find<Button>(form, "Save macro"));
        Assert.Equal("Give the macro a name.", error.Text);
        Get<TextBox>(form, "_name").Text = "Notes";
        Press(hotkey, Keys.Control | Keys.C);
        Assert.Equal("Ctrl + C is a standard Windows shortcut and cannot be used.", error.Text);
        Press(hotkey, Keys.Control | Keys.Alt | Keys.D1);
        Assert.Equal("Ctrl + Alt + 1 is already used by “Open notes”.", error.Text);
        // The abbreviation is checked with its spaces removed, and its message replaces the hotkey
        // conflict shown before.
        Get<TextBox>(form, "_abbrev").Text = "; sig";          // checked as typed without spaces, before the hotkey
        Assert.Equal("“;sig” is already used by “Signature”.", error.Text);
        Get<TextBox>(form, "_abbrev").Text = "";
        // Escape empties the hotkey, leaving the macro with neither trigger.
        Press(hotkey, Keys.Escape);
        Assert.Equal("Choose a hotkey and/or an abbreviation for this macro.", error.Text);

        Press(hotkey, Keys.Control | Keys.Alt | Keys.D2);
        Assert.Equal("", error.Text);
        // A free hotkey clears the error. Clear then removes every step, so saving is refused and
        // the form stays open.
        Click(Find<Button>(form, "Clear"));
        Click(Find<Button>(form, "Save macro"));
        Assert.Equal("Record some keystrokes first.", error.Text);
        Assert.True(form.Visible);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        form.Close();
    });

    [Fact]
    public void Text_snippet_takes_a_variable_and_paste_option_and_saves_one_text_step() => Ui(() =>
    {
        var form = Open(new Macro { Kind = MacroKind.Text, OnlyInApps = { "winword" } });
        var text = Get<TextBox>(form, "_text");
        // Two spaces with the caret at 5, between them, so inserting {date} gives "Dear {date}
        // at".
        text.Text = "Dear  at";
        text.SelectionStart = 5;
        Click(Find<Button>(form, "Insert variable ▾"));
        // The variable menu is not a field on the form, so the one visible ContextMenuStrip is
        // found through ToolStripManager's private list.
        var menu = ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null))
            .Select(w => w.Target).OfType<ContextMenuStrip>().Single(c => c.Visible);
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith("{date}")).PerformClick();

        Get<TextBox>(form, "_name").Text = "Letter";
        Get<TextBox>(form, "_abbrev").Text = ";dear";
        Find<CheckBox>(form, "Paste via clipboard (fastest for long text)").Checked = true;
        Click(Find<Button>(form, "Save macro"));

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("Text Dear {date} at", string.Join(",", form.Result.Steps.Select(s => $"{s.Type} {s.Text}")));
        Assert.True(form.Result.PasteText);
        // The app scope passed in comes back unchanged.
        Assert.Equal(new[] { "winword" }, form.Result.OnlyInApps);   // the form does not edit the scope
    });

    [Fact]
    public void Snipped_screen_text_is_read_into_the_snippet() => Ui(() =>
    {
        var form = Open(new Macro { Kind = MacroKind.Text });
        var text = Get<TextBox>(form, "_text");
        text.Text = "Ref:";
        // A borderless, topmost white window shows large black text at a fixed place on screen.
        using var shown = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(40, 40, 460, 110), TopMost = true, BackColor = Color.White };
        shown.Controls.Add(new Label { Text = "WELVEVO 42", Dock = DockStyle.Fill, ForeColor = Color.Black, Font = new Font(FontFamily.GenericSansSerif, 36) });
        shown.Show();
        // DoEvents lets the window paint before the screen is captured.
        Application.DoEvents();

        When(f => f is ScreenSnip, snip =>
        {
            // The drag runs from (45,45) to (495,145), 5 pixels inside each edge of the shown
            // window.
            foreach (var (name, x, y) in new[] { ("OnMouseDown", 45, 45), ("OnMouseMove", 495, 145), ("OnMouseUp", 495, 145) })
                Call(snip, name, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        });
        // Answers a "Snip text" message box with OK.
        Answer(("Snip text", "OK"));                            // only if the snip fails
        Click(Find<Button>(form, "Snip text from screen"));
        // Pumps messages until either the text changes or an error appears, since recognition
        // finishes after the click returns.
        Pump(() => text.Text != "Ref:" || Get<Label>(form, "_error").Text != "");

        // The recognised text goes on a new line after the existing text.
        Assert.Equal("Ref:" + Environment.NewLine + "WELVEVO 42", text.Text);
        Assert.Equal("", Get<Label>(form, "_error").Text);
        form.Close();
    });
}
