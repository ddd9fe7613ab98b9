/*
 * Edits one macro in a modal dialog, either as a text snippet typed from one text box or as a
 * keystroke macro built from a step list that can be recorded, added to, reordered and pruned. The
 * constructor builds the layout, loads the macro's fields into the controls and holds key steps in
 * a private list of cloned steps. While a KeyRecorder runs, its events append to that list, and
 * StopRecording then replaces the list with what Stop returns. OnSave copies the controls back
 * into Result and runs the policy check and then the trigger check. It closes with OK only when
 * both pass; trigger errors are also shown live as the hotkey or abbreviation changes.
 */
using System.Drawing;
using System.Windows.Forms;
using WelveVo.Core;
using WelveVo.Native;

namespace WelveVo.UI;

/// <summary>
/// Creates / edits a macro. Every keystroke capture for the current macro is tied to this
/// form's own lifetime, so nothing can stay captured after the dialog closes.
/// </summary>
internal sealed class MacroEditorForm : Form
{
    /// <summary>
    /// The macro passed in, edited in place; OnSave writes every field into it before validating.
    /// </summary>
    public Macro Result { get; }

    private readonly SecurityPolicy _policy;
    /// <summary>
    /// Called with a hotkey and the edited macro's Id; a non-null return is used as the name of the
    /// macro already holding that hotkey in the error message.
    /// </summary>
    private readonly Func<HotkeyBinding, Guid, string?> _conflict;
    /// <summary>
    /// Same role for abbreviations, called with the normalised text; when the caller passes none, a
    /// lambda returning null takes its place, so no abbreviation conflict is ever reported.
    /// </summary>
    private readonly Func<string, Guid, string?> _abbrevConflict;
    /// <summary>
    /// Working copy of the key steps; the list view, the editing buttons and the recorder all read
    /// or write it, and it reaches Result only through KeyRecorder.Normalise in OnSave.
    /// </summary>
    private readonly List<MacroStep> _steps;

    private readonly TextBox _name = new TextBox { Dock = DockStyle.Fill, MaxLength = 80 };
    private readonly TextBox _desc = new TextBox { Dock = DockStyle.Fill, MaxLength = 500 };
    private readonly HotkeyBox _hotkey = new HotkeyBox { Dock = DockStyle.Fill };
    private readonly CheckBox _enabled = new CheckBox { Text = "Enabled", AutoSize = true, Checked = true };
    private readonly CheckBox _timing = new CheckBox
    {
        Text = "Replay with my recorded timing (otherwise fast and consistent)",
        AutoSize = true
    };
    private readonly ListView _list = new ListView
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        BorderStyle = BorderStyle.FixedSingle,
        HeaderStyle = ColumnHeaderStyle.Nonclickable
    };
    private readonly TextBox _text = new TextBox
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        AcceptsReturn = true,
        AcceptsTab = true,
        ScrollBars = ScrollBars.Vertical,
        Font = Theme.Mono
    };
    /// <summary>
    /// One line for validation, policy and snip messages; AutoEllipsis cuts long text to the width
    /// of the button row's first column.
    /// </summary>
    private readonly Label _error = new Label
    {
        Dock = DockStyle.Fill,
        ForeColor = Theme.Danger,
        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        AutoEllipsis = true
    };
    private readonly Label _recState = new Label
    {
        AutoSize = true,
        ForeColor = Theme.Muted,
        Margin = new Padding(8, 8, 0, 0)
    };
    private readonly Label _count = new Label { AutoSize = true, ForeColor = Theme.Muted };
    /// <summary>
    /// Length of the step InsertPause adds: 50 to 10000 ms in steps of 50, starting at 500.
    /// </summary>
    private readonly NumericUpDown _pauseMs = new NumericUpDown
    {
        Minimum = 50,
        Maximum = 10000,
        Increment = 50,
        Value = 500,
        Width = 70,
        Margin = new Padding(0, 5, 4, 0)
    };
    private readonly TextBox _abbrev = new TextBox
    {
        Dock = DockStyle.Fill,
        MaxLength = 20
    };
    private readonly ComboBox _category = new ComboBox { Dock = DockStyle.Fill, MaxLength = 40 };
    /// <summary>
    /// The upper bound is replaced by the policy's MaxRepeat in the constructor, before the macro's
    /// count is loaded.
    /// </summary>
    private readonly NumericUpDown _repeat = new NumericUpDown
    {
        Minimum = 1,
        Maximum = 50,
        Value = 1,
        Width = 60,
        Margin = new Padding(4, 3, 16, 0)
    };
    private readonly CheckBox _paste = new CheckBox
    {
        Text = "Paste via clipboard (fastest in Remote Desktop)",
        AutoSize = true,
        Margin = new Padding(0, 6, 0, 0)
    };
    /// <summary>
    /// Acts as both Start and Stop; its click handler chooses by the recorder's IsRecording, and
    /// StartRecording and StopRecording swap its text and colours.
    /// </summary>
    private readonly Button _record = Theme.MakeButton("●  Record", true);
    /// <summary>
    /// Set by StartRecording, disposed and cleared by StopRecording and on closing; each editing
    /// action checks IsRecording and does nothing during a recording, because the recorder appends
    /// to the step list at the same time.
    /// </summary>
    private KeyRecorder? _recorder;
    /// <summary>
    /// Height of one labelled row, used for the Row panel and for each Grid row: the 22-pixel label
    /// plus the 44-pixel field holder is 66, leaving 10 pixels of spacing.
    /// </summary>
    private const int RowH = 76;

    public MacroEditorForm(Macro macro, bool isNew, SecurityPolicy policy,
        Func<HotkeyBinding, Guid, string?> conflict,
        Func<string, Guid, string?>? abbrevConflict = null,
        IEnumerable<string>? categories = null)
    {
        Result = macro;
        _policy = policy;
        _conflict = conflict;
        _abbrevConflict = abbrevConflict ?? ((_, _) => null);
        _category.DropDownStyle = ComboBoxStyle.DropDown;
        // Category suggestions are the caller's list plus "General", de-duplicated ignoring case
        // (first spelling kept) and sorted; "Letters" and "letters" give "General", "Letters".
        _category.Items.AddRange((categories ?? Array.Empty<string>()).Append("General").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray());
        // A new list of clones means reordering, removing and clearing steps never touch
        // macro.Steps; Result.Steps is only replaced in OnSave.
        _steps = macro.Steps.Select(s => s.Clone()).ToList();

        bool isText = macro.Kind == MacroKind.Text;
        Text = (isNew ? "New " : "Edit ") + (isText ? "text snippet" : "keystroke macro") + " – WelveVo";
        Icon = Theme.AppIcon();
        Font = Theme.Base;
        BackColor = Theme.Card;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(860, 860);
        Size = new Size(960, 940);
        MinimizeBox = false;
        ShowInTaskbar = false;
        KeyPreview = false;
        BackColor = Theme.Background;

        var root = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22, 18, 22, 8),
            BackColor = Theme.Background,
            AutoScroll = false
        };
        _hotkey.ReadOnly = true;
        // Details card: a two-row grid with Name and Category side by side and Description
        // spanning both columns beneath.
        var details = new SectionCard { Text = "Details", Glyph = "\uE70F", Dock = DockStyle.Top, Height = 222 };
        var detailsGrid = Grid(2);
        detailsGrid.Controls.Add(Row("Name", _name), 0, 0);
        detailsGrid.Controls.Add(Row("Category", _category, "Group macros into folders, e.g. Letters"), 1, 0);
        var dr = Row("Description (optional)", _desc);
        detailsGrid.Controls.Add(dr, 0, 1); detailsGrid.SetColumnSpan(dr, 2);
        details.Controls.Add(detailsGrid);

        var how = new SectionCard { Text = "How it runs", Glyph = "\uE765", Dock = DockStyle.Top, Height = 194 };
        var howGrid = Grid(1);
        // Controls.Add takes column then row, so hotkey and abbreviation sit side by side in the
        // single row.
        howGrid.Controls.Add(Row("Hotkey", _hotkey, "Click, then press your shortcut, e.g. Ctrl + Alt + 1"), 0, 0);
        howGrid.Controls.Add(Row("Abbreviation", _abbrev, "Type this anywhere and it is replaced by the macro"), 1, 0);
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            WrapContents = false,
            BackColor = Theme.Card,
            Padding = new Padding(0, 4, 0, 0)
        };
        _enabled.ForeColor = _paste.ForeColor = Theme.Text;
        _enabled.BackColor = _paste.BackColor = Theme.Card;
        _enabled.Margin = new Padding(0, 8, 20, 0);
        actions.Controls.Add(_enabled);
        actions.Controls.Add(new Label { Text = "Repeat", AutoSize = true, Margin = new Padding(0, 9, 8, 0), ForeColor = Theme.Muted, BackColor = Theme.Card });
        actions.Controls.Add(new RoundField(_repeat, 34) { Dock = DockStyle.None, Width = 86, Margin = new Padding(0, 0, 20, 0) });
        // The clipboard option is shown only for text snippets; OnSave also forces PasteText off
        // for key macros.
        if (isText)
        {
            _paste.Margin = new Padding(0, 8, 0, 0);
            actions.Controls.Add(_paste);
        }
        how.Controls.Add(howGrid);
        how.Controls.Add(actions);

        _paste.Text = "Paste via clipboard (fastest for long text)";
        _paste.Enabled = _policy.AllowClipboardPaste;
        _abbrev.Enabled = _policy.AllowTextExpansion;
        // Must run before the repeat count is loaded below, since the clamp there reads this
        // maximum; with MaxRepeat 10, a stored count of 25 shows as 10.
        _repeat.Maximum = _policy.MaxRepeat;

        var body = new SectionCard
        {
            Dock = DockStyle.Fill,
            Text = isText ? "Text to type" : "Keystrokes",
            Glyph = isText ? "\uE8D2" : "\uE7C8"
        };
        // Only one body is built, so for snippets the step list stays empty and for key macros the
        // text box is never placed.
        if (isText) BuildTextArea(body); else BuildKeysArea(body);
        // Swaps the text box for a rounded wrapper at the same child index; dock layout follows
        // child order, so keeping the index keeps the box filling the space between toolbar and
        // counter.
        if (isText && _text.Parent is Control parent)
        {
            int idx = parent.Controls.GetChildIndex(_text);
            var field = new RoundField(_text, 200);
            parent.Controls.Remove(_text);
            parent.Controls.Add(field);
            parent.Controls.SetChildIndex(field, idx);
            field.Dock = DockStyle.Fill;
        }
        var buttons = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 62,
            ColumnCount = 3,
            BackColor = Theme.Background,
            Padding = new Padding(0, 10, 0, 6)
        };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var ok = Theme.Btn("Save macro", "\uE73E", ButtonVariant.Primary);
        var cancel = Theme.Btn("Cancel", null, ButtonVariant.Secondary);
        cancel.DialogResult = DialogResult.Cancel;
        ok.Anchor = cancel.Anchor = AnchorStyles.Right;
        ok.Click += (_, _) => OnSave();

        _error.BackColor = Theme.Background;
        buttons.Controls.Add(_error, 0, 0);
        buttons.Controls.Add(cancel, 1, 0);
        buttons.Controls.Add(ok, 2, 0);

        // The Fill body is added first so it is docked last and gets only what the Top and Bottom
        // panels leave; details, added after how, is docked before it and ends up above it.
        root.Controls.Add(body);
        root.Controls.Add(how);
        root.Controls.Add(details);
        root.Controls.Add(buttons);
        Controls.Add(root);
        Theme.StyleDialog(this, (isNew ? "New " : "Edit ") + (isText ? "text snippet" : "keystroke macro"),
            isText ? "Type your text once – insert it anywhere with a hotkey or abbreviation" : "Record your keystrokes, then choose how to trigger them",
            isText ? "\uE8D2" : "\uE765");
        // Cancel goes through CancelButton and never runs OnSave; a save that failed validation has
        // already written to Result, so callers hand in a copy.
        CancelButton = cancel;

        _name.Text = macro.Name;
        _desc.Text = macro.Description;
        _hotkey.Value = macro.Trigger;
        _enabled.Checked = macro.Enabled;
        _timing.Checked = macro.UseRecordedTiming;
        _abbrev.Text = macro.Abbreviation ?? "";
        _category.Text = string.IsNullOrWhiteSpace(macro.Category) ? "General" : macro.Category;
        // The clamp keeps a stored count outside the control's range from being assigned; a count
        // of 0 loads as 1.
        _repeat.Value = Math.Clamp(macro.RepeatCount, 1, (int)_repeat.Maximum);
        // Paste stays off when the policy forbids clipboard paste, even if the macro had it on.
        _paste.Checked = macro.PasteText && _policy.AllowClipboardPaste;

        // Attached only after the fields are loaded, so loading runs no trigger check and the
        // stored ValidationError set below stays visible until the hotkey or abbreviation changes.
        _abbrev.TextChanged += (_, _) => ShowTriggerError();
        _hotkey.ValueChanged += (_, _) => ShowTriggerError();

        if (isText)
            _text.Text = macro.Steps.FirstOrDefault(s => s.Type == StepType.Text)?.Text ?? "";

        RefreshSteps();
        if (macro.ValidationError != null) _error.Text = macro.ValidationError;

        Shown += (_, _) =>
        {
            // Clears the selection the editable combo gets on showing, then puts the caret at the
            // end of the name.
            _category.SelectionLength = 0;
            _name.Focus(); _name.SelectionStart = _name.TextLength;
        };
        Deactivate += (_, _) =>
        {
            // Recording does not continue once another window takes activation; the note replaces
            // the usual step-count message.
            if (_recorder?.IsRecording == true) StopRecording("Recording stopped because the window lost focus.");
        };
    }

    private void BuildTextArea(GroupBox g)
    {
        // Typing is limited to the policy's text length, the same limit the counter below shows.
        _text.MaxLength = _policy.MaxTextLength;
        _text.Font = Theme.Mono;
        var info = new Label { Dock = DockStyle.Bottom, Height = 26, ForeColor = Theme.Muted, Font = Theme.Base, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        // The live count replaces the initial "0 / N characters" text only when TextChanged fires;
        // loading an empty snippet into the empty box raises none, so that initial text stays.
        _text.TextChanged += (_, _) =>
            info.Text = $"{_text.TextLength:N0} / {_policy.MaxTextLength:N0} characters • typed exactly as written (new lines become Enter)";

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Font = Theme.Base,
            WrapContents = false
        };
        var vars = Theme.MakeButton("Insert variable ▾", false);
        var menu = new ContextMenuStrip();
        // Each menu entry puts its token at the caret, replacing any selected text.
        foreach (var (tok, desc) in TextTokens.Help)
        {
            menu.Items.Add($"{tok}    – {desc}", null, (_, _) =>
            {
                _text.SelectedText = tok; _text.Focus();
            });
        }
        vars.Click += (_, _) => menu.Show(vars, new Point(0, vars.Height));

        var snip = Theme.Btn("Snip text from screen", "\uE91B", ButtonVariant.Primary);
        snip.Visible = _policy.AllowScreenCapture;
        snip.Click += async (_, _) =>
        {
            try
            {
                string? snipped = await ScreenSnip.CaptureTextAsync(this);
                if (snipped == null) return;               // cancelled
                // An empty result means the capture ran but found no text; only the error label
                // changes.
                if (snipped.Length == 0)
                {
                    _error.Text = "No text was found in that area. Try snipping a larger area.";
                    return;
                }
                // Snipped text starts on a new line unless the box is empty or already ends with a
                // line break.
                if (_text.TextLength > 0 && !_text.Text.EndsWith("\n")) _text.AppendText(Environment.NewLine);
                _text.AppendText(snipped);
                _error.Text = "";
                _text.Focus();
            }
            catch (Exception ex)
            {
                // Exceptions are caught inside the async handler; the label gets only the
                // message's first line, the message box all of it.
                _error.Text = ex.Message.Split('\n')[0];
                MessageBox.Show(this, ex.Message, "Snip text", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };

        toolbar.Controls.Add(snip);
        toolbar.Controls.Add(vars);
        toolbar.Controls.Add(new Label
        {
            Text = "Snip any on-screen text straight into this box. Check it before saving.",
            AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(8, 10, 0, 0)
        });
        g.Controls.Add(_text);
        g.Controls.Add(toolbar);
        g.Controls.Add(info);
        info.Text = $"0 / {_policy.MaxTextLength:N0} characters";
    }

    private void BuildKeysArea(GroupBox g)
    {
        _list.Font = Theme.Base;
        // The # column shows 1-based step numbers; Delay shows each step's DelayMs.
        _list.Columns.Add("#", 45);
        _list.Columns.Add("Action", 110);
        _list.Columns.Add("Key", 220);
        _list.Columns.Add("Delay (ms)", 90, HorizontalAlignment.Right);

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Font = Theme.Base,
            WrapContents = false,
            AutoScroll = true
        };

        var clearStep = Theme.MakeButton("Clear", false);
        var removeStep = Theme.MakeButton("Remove step", false);
        var pause = Theme.MakeButton("Insert pause", false);
        var addKey = Theme.MakeButton("+ Key", false);
        var addText = Theme.MakeButton("+ Text", false);
        var up = Theme.MakeButton("▲", false); var down = Theme.MakeButton("▼", false);
        up.Width = down.Width = 40;
        addKey.Click += (_, _) => AddKeystroke();
        addText.Click += (_, _) => AddTextStep();
        up.Click += (_, _) => MoveSelected(-1);
        down.Click += (_, _) => MoveSelected(1);
        var tip = new ToolTip();
        tip.SetToolTip(addKey, "Add a key or shortcut (e.g. Ctrl+Home) without recording");
        tip.SetToolTip(addText, "Add a block of text to type at this point");
        tip.SetToolTip(up, "Move step up");
        tip.SetToolTip(down, "Move step down");

        // One button toggles: a click during a recording stops it, otherwise starts a new one.
        _record.Click += (_, _) => { if (_recorder?.IsRecording == true) StopRecording(); else StartRecording(); };
        clearStep.Click += (_, _) => { if (_recorder?.IsRecording == true) return; _steps.Clear(); RefreshSteps(); };
        removeStep.Click += (_, _) => RemoveSelected();
        pause.Click += (_, _) => InsertPause();

        // StartRecording checks the same policy flag, so a disabled button is not the only
        // barrier.
        _record.Enabled = _policy.AllowRecording;

        toolbar.Controls.AddRange(new Control[]
        {
            _record, addKey, addText, removeStep, clearStep,
            up, down, pause, _pauseMs,
            new Label { Text = "ms", AutoSize = true, Margin = new Padding(0, 9, 0, 0) }
        });

        var specialBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 54,
            Font = Theme.Base,
            FlowDirection = FlowDirection.TopDown
        };
        _recState.Text = _policy.AllowRecording
            ? "Press Record, then type your shortcut. Keys are captured, not sent to other apps. Click Stop when done."
            : "Recording is disabled by your IT policy.";
        specialBar.Controls.Add(_recState);
        specialBar.Controls.Add(_timing);

        // As with the root panel, the Fill list is added first so it takes what the toolbar and
        // the bottom bar leave.
        g.Controls.Add(_list);
        g.Controls.Add(toolbar);
        g.Controls.Add(specialBar);

        _list.KeyDown += (_, e) =>
        {
            // Delete in the list goes through RemoveSelected, so the same recording guard and
            // normalisation apply.
            if (e.KeyCode == Keys.Delete) RemoveSelected();
        };
    }

    private void StartRecording()
    {
        if (!_policy.AllowRecording) return;
        // Any earlier recorder is disposed before a new one is made with the policy's step limit.
        _recorder?.Dispose();
        _recorder = new KeyRecorder(_policy.MaxStepsPerMacro);
        // Each captured step is appended to both _steps and the list at once, so the list grows
        // live without a full RefreshSteps.
        _recorder.StepRecorded += s =>
        {
            _steps.Add(s);
            AddItem(s, _steps.Count);
            _list.EnsureVisible(_list.Items.Count - 1);
        };
        _recorder.Warning += w => _recState.Text = "⚠ " + w;
        // BeginInvoke posts StopRecording to the form's message loop rather than running it inside
        // the recorder's own event, so Stop and Dispose happen after that handler returns.
        _recorder.LimitReached += () => BeginInvoke(new Action(() =>
            StopRecording($"Stopped: maximum of {_policy.MaxStepsPerMacro} steps reached.")));

        // A recording replaces the existing steps rather than extending them.
        _steps.Clear();
        RefreshSteps();
        // If Start throws, the reason shows and the button keeps its Record look.
        try { _recorder.Start(); }
        catch (Exception ex) { _recState.Text = "Could not start recording: " + ex.Message; return; }
        _record.Text = "■  Stop recording";
        _record.BackColor = Theme.Danger;
        _record.FlatAppearance.BorderColor = Theme.Danger;
        _recState.ForeColor = Theme.Danger;
        _recState.Text = "● RECORDING – type your keystrokes now. They are NOT being sent to any application. Click Stop when finished.";
    }

    private void StopRecording(string? note = null)
    {
        // Does nothing when there is no recorder.
        if (_recorder == null) return;
        // The live-appended steps are discarded and replaced by what Stop returns, so the list
        // ends up matching the recorder's own result.
        var captured = _recorder.Stop();
        _recorder.Dispose();
        _recorder = null;
        _steps.Clear();
        _steps.AddRange(captured);
        RefreshSteps();
        _record.Text = "●  Record";
        _record.BackColor = Theme.Accent;
        _record.FlatAppearance.BorderColor = Theme.Accent;
        _recState.ForeColor = Theme.Muted;
        _recState.Text = note ?? $"Recorded {_steps.Count} steps. Review below, then Save.";
    }

    private void RemoveSelected()
    {
        if (_recorder?.IsRecording == true || _list.SelectedIndices.Count == 0) return;
        // Removes from the highest index down so earlier removals do not shift later ones; rows 1
        // and 3 selected remove 3, then 1. Normalise then reprocesses the remaining steps before
        // the list is rebuilt.
        foreach (int i in _list.SelectedIndices.Cast<int>().OrderByDescending(i => i)) _steps.RemoveAt(i);
        var normalized = KeyRecorder.Normalise(_steps);
        _steps.Clear();
        _steps.AddRange(normalized);
        RefreshSteps();
    }

    private void InsertPause()
    {
        if (_recorder?.IsRecording == true) return;
        // The pause goes right after the first selected row, or at the end when none is selected;
        // rows 2 and 5 selected insert it at 3.
        int at = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] + 1 : _steps.Count;
        _steps.Insert(at, new MacroStep { Type = StepType.Delay, DelayMs = (int)_pauseMs.Value });
        RefreshSteps();
    }

    private int InsertIndex()
    {
        // Insert point for added keys and text: after the last entry in SelectedIndices, or the
        // end when nothing is selected; rows 2 and 5 selected give 6.
        if (_list.SelectedIndices.Count <= 0) return _steps.Count;
        var selected = _list.SelectedIndices;
        return selected[selected.Count - 1] + 1;
    }

    private void AddKeystroke()
    {
        if (_recorder?.IsRecording == true) return;
        using var dlg = new Form
        {
            Text = "Add keystroke",
            Icon = Theme.AppIcon(),
            Font = Theme.Base,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(460, 190),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        };
        var box = new HotkeyBox { Dock = DockStyle.Top };
        var note = new Label
        {
            Dock = DockStyle.Top, Height = 30,
            Text = "Click the box and press the key or shortcut to add (e.g. Ctrl + Home, Tab, F2).",
            ForeColor = Theme.Muted
        };
        var ok = Theme.MakeButton("Add", true);
        ok.DialogResult = DialogResult.OK;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft };
        panel.Controls.Add(ok);

        dlg.Controls.Add(box); dlg.Controls.Add(note); dlg.Controls.Add(panel);
        dlg.Padding = new Padding(14);
        dlg.AcceptButton = ok;

        // Nothing is added when the dialog closes other than by Add or the box holds no shortcut.
        if (dlg.ShowDialog(this) != DialogResult.OK || box.Value == null) return;
        var value = box.Value;
        // The main key must pass the policy's key rule before any steps are built.
        string? keyErr = SecurityPolicy.ValidateKey(value.Key);
        if (keyErr != null) { _error.Text = keyErr; return; }

        var added = new List<MacroStep>();
        var held = new List<int>();
        // Left-hand modifier virtual keys (Ctrl, Alt, Shift).
        if (value.Ctrl) held.Add(NativeMethods.VK_LCONTROL);
        if (value.Alt) held.Add(NativeMethods.VK_LMENU);
        if (value.Shift) held.Add(NativeMethods.VK_LSHIFT);
        // Ctrl+Shift+Home becomes LControl down, LShift down, Home down, Home up, LShift up,
        // LControl up: modifiers are released in reverse order of pressing.
        foreach (int k in held) added.Add(new MacroStep { Type = StepType.KeyDown, VirtualKey = k });
        added.Add(new MacroStep { Type = StepType.KeyDown, VirtualKey = value.Key });
        added.Add(new MacroStep { Type = StepType.KeyUp, VirtualKey = value.Key });
        for (int i = held.Count - 1; i >= 0; i--) added.Add(new MacroStep { Type = StepType.KeyUp, VirtualKey = held[i] });

        // Validate the whole result before committing.
        var probe = new Macro { Name = "probe", Kind = MacroKind.KeySequence, Abbreviation = "/probe", Steps = added };
        var policyError = _policy.ValidateMacro(probe);
        if (policyError != null && !policyError.Contains("abbreviation", StringComparison.OrdinalIgnoreCase))
        {
            _error.Text = policyError;
            return;
        }
        // The new steps go in as one block at the insert point.
        _steps.InsertRange(InsertIndex(), added);
        _error.Text = "";
        RefreshSteps();
    }

    private void AddTextStep()
    {
        if (_recorder?.IsRecording == true) return;
        using var dlg = new Form
        {
            Text = "Add text", Icon = Theme.AppIcon(), Font = Theme.Base, StartPosition = FormStartPosition.CenterParent,
            Size = new Size(520, 320), MinimizeBox = false, ShowInTaskbar = false
        };
        var box = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true,
            Font = Theme.Mono, ScrollBars = ScrollBars.Vertical, MaxLength = _policy.MaxTextLength
        };
        var ok = Theme.MakeButton("Add", true);
        ok.DialogResult = DialogResult.OK;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft };
        panel.Controls.Add(ok);
        dlg.Controls.Add(box); dlg.Controls.Add(panel);
        dlg.Padding = new Padding(12);
        // Empty text or a non-OK close adds nothing; the text-typing policy is checked only after
        // the dialog, and the text passes through TextTokens.Sanitise before it is stored.
        if (dlg.ShowDialog(this) != DialogResult.OK || box.TextLength == 0) return;
        if (!_policy.AllowTextMacros) { _error.Text = "Typing text is disabled by your IT policy."; return; }
        _steps.Insert(InsertIndex(), new MacroStep { Type = StepType.Text, Text = TextTokens.Sanitise(box.Text) });
        RefreshSteps();
    }

    private void MoveSelected(int dir)
    {
        // Moves only when exactly one row is selected.
        if (_recorder?.IsRecording == true || _list.SelectedIndices.Count != 1) return;
        int i = _list.SelectedIndices[0], j = i + dir;
        // j is the row to swap with; the first row moved up gives j = -1, so nothing changes.
        if (j < 0 || j >= _steps.Count) return;
        (_steps[i], _steps[j]) = (_steps[j], _steps[i]);
        // Rebuilding the list drops the selection, so the moved row is reselected at j and
        // scrolled into view.
        RefreshSteps();
        _list.Items[j].Selected = true; _list.Items[j].EnsureVisible();
    }

    private void RefreshSteps()
    {
        if (Result.Kind == MacroKind.Text) return;          // text macros use the text box instead
        // BeginUpdate defers repainting until all items are re-added; rows are numbered from 1.
        _list.BeginUpdate();
        _list.Items.Clear();
        for (int i = 0; i < _steps.Count; i++) AddItem(_steps[i], i + 1);
        _list.EndUpdate();
    }

    private void AddItem(MacroStep s, int n)
    {
        // Key steps show the key name and pauses their length; any other type is shown as typed
        // text with CR removed and each LF shown as ↵, so a step always fits on one row.
        var (action, detail) = s.Type switch
        {
            StepType.KeyDown => ("↓ Press", KeyNames.Name(s.VirtualKey)),
            StepType.KeyUp => ("↑ Release", KeyNames.Name(s.VirtualKey)),
            StepType.Delay => ("⏸ Pause", $"{s.DelayMs} ms"),
            _ => ("✎ Type", (s.Text ?? "").Replace("\r", "").Replace("\n", " ↵ "))
        };
        var item = new ListViewItem(n.ToString());
        item.SubItems.Add(action);
        item.SubItems.Add(detail);
        item.SubItems.Add(s.DelayMs.ToString());
        // Releases are greyed so the presses stand out.
        if (s.Type == StepType.KeyUp) item.ForeColor = Theme.Muted;
        _list.Items.Add(item);
    }

    // --- save / validate ---
    private string? TriggerError()
    {
        // Checks run in order and the first failure is returned: at least one trigger, then the
        // abbreviation's policy rule and only if that passes its conflict callback, then the
        // hotkey's policy rule and conflict. An empty abbreviation with a hotkey set goes straight
        // to the hotkey checks.
        string abbreviation = _abbrev.Text.Trim();
        if (_hotkey.Value == null && abbreviation.Length == 0)
            return "Choose a hotkey and/or an abbreviation for this macro.";
        if (abbreviation.Length > 0)
        {
            string normalised = Abbreviations.Normalise(abbreviation);
            string? abbrevError = _policy.ValidateAbbreviation(normalised)
                ?? _abbrevConflict(normalised, Result.Id);
            if (abbrevError != null) return abbrevError;
        }
        if (_hotkey.Value == null) return null;
        string? triggerError = _policy.ValidateTrigger(_hotkey.Value);
        if (triggerError != null) return triggerError;
        string? usedBy = _conflict(_hotkey.Value, Result.Id);
        return usedBy == null ? null : $"{_hotkey.Value} is already used by “{usedBy}”.";
    }

    /// <summary>
    /// A blank result also clears any other message, such as a snip error, whenever the hotkey or
    /// abbreviation changes.
    /// </summary>
    private void ShowTriggerError() => _error.Text = TriggerError() ?? "";

    private void OnSave()
    {
        // Stopping first puts the recorder's captured steps into _steps before they are normalised
        // below.
        if (_recorder?.IsRecording == true) StopRecording();
        Result.Name = _name.Text.Trim();
        Result.Description = _desc.Text.Trim();
        Result.Trigger = _hotkey.Value;
        Result.Enabled = _enabled.Checked;
        // A blank abbreviation is saved as null; otherwise the normalised form is stored, the same
        // form TriggerError checks.
        Result.Abbreviation = string.IsNullOrWhiteSpace(_abbrev.Text) ? null : Abbreviations.Normalise(_abbrev.Text);
        Result.Category = string.IsNullOrWhiteSpace(_category.Text) ? "General" : _category.Text.Trim();
        Result.RepeatCount = (int)_repeat.Value;
        // Paste is saved only for text snippets.
        Result.PasteText = Result.Kind == MacroKind.Text && _paste.Checked;

        if (Result.Kind == MacroKind.Text)
        {
            // The snippet is saved as exactly one Text step holding the box contents as typed.
            Result.Steps = new List<MacroStep> { new MacroStep { Type = StepType.Text, Text = _text.Text } };
        }
        else
        {
            Result.Steps = KeyRecorder.Normalise(_steps);
            // Recorded timing is written only for key macros; a snippet keeps its earlier value.
            Result.UseRecordedTiming = _timing.Checked;
        }

        // A policy error takes precedence and the trigger check runs only when the policy passes;
        // on failure the dialog stays open with the message.
        var problem = _policy.ValidateMacro(Result) ?? TriggerError();
        if (problem != null) { _error.Text = problem; return; }
        Result.ValidationError = null;
        // The timestamp is set and any stored ValidationError cleared only when the save succeeds.
        Result.ModifiedUtc = DateTime.UtcNow;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Runs on every way of closing, Cancel and the close after a save included; Stop is not
        // called here, so _steps is not replaced from the recorder.
        _recorder?.Dispose();
        _recorder = null;
        base.OnFormClosing(e);
    }

    // --- layout helpers ---
    internal static Control Row(string label, Control c, string? hint = null)
    {
        // Two rows: a quiet label above, the input below. This avoids a label column and
        // the input pane fighting for the same horizontal space.
        var cell = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 14, 0),
            BackColor = Theme.Card,
            Height = RowH
        };
        var lbl = new Label
        {
            Text = label.ToUpperInvariant(),
            Dock = DockStyle.Top,
            Height = 22,
            Font = Theme.SmallBold,
            ForeColor = Theme.Muted,
            BackColor = Theme.Card
        };
        // The input sits in a 40-high rounded field inside a 44-high holder, and the label text
        // becomes its AccessibleName.
        var field = new RoundField(c, 40);
        c.AccessibleName = label;
        var holder = new Panel
        {
            Dock = DockStyle.Top,
            Height = 44,
            BackColor = Theme.Card,
            Padding = new Padding(0, 0, 0, 2)
        };
        field.Dock = DockStyle.Fill;
        holder.Controls.Add(field);
        cell.Controls.Add(holder);
        // Both panels dock Top; the label, added last, is docked first and so sits above the
        // holder.
        cell.Controls.Add(lbl);
        if (hint != null) new ToolTip().SetToolTip(c, hint); // hover tooltip, no extra label
        return cell;
    }

    internal static TableLayoutPanel Grid(int rows)
    {
        // Two equal columns and rows of fixed RowH height; Grid(2) is 152 pixels of rows.
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows, BackColor = Theme.Card };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (int i = 0; i < rows; i++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, RowH));
        return t;
    }
}
