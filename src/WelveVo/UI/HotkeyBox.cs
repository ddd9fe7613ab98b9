using System.Windows.Forms;
using WelveVo.Core;

namespace WelveVo.UI;

/// <summary>Read-only capture box: click it, press a key combination, and the box records it. Modifier keys
/// (Ctrl/Alt/Shift) alone are never accepted — a combination needs a "real" key.</summary>
internal sealed class HotkeyBox : TextBox
{
    private const string Prompt = "Click here, then press your hotkey (e.g. Ctrl + Alt + 1)";
    public event EventHandler? ValueChanged;

    public HotkeyBox()
    {
        ReadOnly = true;
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        ShortcutsEnabled = false;
        Font = Theme.Bold;
        Text = Prompt;
        ForeColor = Theme.Muted;
    }

    private HotkeyBinding? _value;
    /// <summary>Never reads from the TextBox — always returns the backing field.</summary>
    public HotkeyBinding? Value
    {
        get => _value;
        set
        {
            _value = value;
            Text = value?.ToString() ?? Prompt;
            ForeColor = value == null ? Theme.Muted : Theme.Text;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Plain Tab goes to the base so focus can still leave the box; Shift+Tab or Ctrl+Tab is
        // captured like any other combination.
        Keys key = keyData & Keys.KeyCode;
        Keys mods = keyData & Keys.Modifiers;

        if (key == Keys.Tab && mods == Keys.None) return base.ProcessCmdKey(ref msg, keyData);

        // Modifier-only: still waiting for the real key.
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LControlKey or Keys.RControlKey
                 or Keys.LShiftKey or Keys.RShiftKey or Keys.LMenu or Keys.RMenu or Keys.LWin or Keys.RWin)
        {
            // Shows a partial combination such as "Ctrl + Alt + …" without touching Value; OnLeave
            // puts the stored text back.
            var parts = new List<string>();
            if (mods.HasFlag(Keys.Control)) parts.Add("Ctrl");
            if (mods.HasFlag(Keys.Alt)) parts.Add("Alt");
            if (mods.HasFlag(Keys.Shift)) parts.Add("Shift");
            Text = string.Join(" + ", parts) + " + …";
            return true;
        }

        // Backspace/Delete/Escape with no modifiers = clear it.
        if (mods == Keys.None && key is Keys.Back or Keys.Delete or Keys.Escape)
        {
            Value = null;
            ValueChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // Every other key, Enter included, becomes the binding; returning true keeps the form from
        // acting on it.
        Value = new HotkeyBinding
        {
            Ctrl = mods.HasFlag(Keys.Control), Alt = mods.HasFlag(Keys.Alt), Shift = mods.HasFlag(Keys.Shift),
            Key = (int)key
        };
        ValueChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    protected override void OnLeave(EventArgs e)
    {
        base.OnLeave(e);
        Value = _value;   // redraw the text for the current value
    }
}
