using System.Runtime.InteropServices;
using System.Text;
using WelveVo.Native;

namespace WelveVo.Core;

/// <summary>
/// Watches typing through a low-level keyboard hook and reports when the text just typed ends
/// with one of the abbreviations. The hook is installed only while there are abbreviations and
/// expansion is not suspended, so an idle expander costs nothing.
/// </summary>
public sealed class TextExpander : IDisposable
{
    private const int VK_BACK = 0x08;

    private readonly SynchronizationContext _ui;
    // Kept in a field so the delegate stays alive while Windows holds it.
    private readonly NativeMethods.LowLevelKeyboardProc _proc;
    private IntPtr _hook;
    // Longest first, so the most specific abbreviation wins when two end the same text.
    private List<(string Abbrev, Guid Id)> _abbrevs = new();
    private int _longest;
    private bool _suspended;
    private readonly StringBuilder _typed = new();

    /// <summary>Asked on a match; expansion only happens when it says yes.</summary>
    public Func<bool> ForegroundAllowed { get; set; } = () => true;

    /// <summary>A match: the macro id and how many typed characters to erase. Raised on the UI context.</summary>
    public event Action<Guid, int>? Matched;

    /// <param name="ui">The context Matched is posted to, so playback starts on the UI thread.</param>
    public TextExpander(SynchronizationContext ui)
    {
        _ui = ui;
        _proc = Hook;
    }

    /// <summary>While true the hook is removed and nothing is matched.</summary>
    public bool Suspended
    {
        get => _suspended;
        set { _suspended = value; Update(); }
    }

    /// <summary>Replaces the abbreviation list; an empty list removes the hook.</summary>
    public void SetAbbreviations(IEnumerable<(string Abbrev, Guid Id)> items)
    {
        var list = items.Where(a => !string.IsNullOrEmpty(a.Abbrev)).OrderByDescending(a => a.Abbrev.Length).ToList();
        _longest = list.Count == 0 ? 0 : list[0].Abbrev.Length;
        _abbrevs = list;
        _typed.Clear();
        Update();
    }

    /// <summary>
    /// Puts the hook back at the front of the chain: a hook installed later (the Remote Desktop
    /// bridge) would otherwise see keys first and may swallow them.
    /// </summary>
    public void Reattach()
    {
        if (_hook != IntPtr.Zero) Attach();
    }

    private void Update()
    {
        if (!_suspended && _abbrevs.Count > 0) { if (_hook == IntPtr.Zero) Attach(); }
        else Detach();
    }

    private void Attach()
    {
        Detach();
        _typed.Clear();
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
    }

    private void Detach()
    {
        if (_hook == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private IntPtr Hook(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (nCode >= 0 && (int)wParam is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN)
            {
                var k = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
                // Injected input (our own playback among it) is not the person typing.
                if ((k.flags & NativeMethods.LLKHF_INJECTED) == 0) OnKey((int)k.vkCode);
            }
        }
        catch { } // a managed exception must never escape into the hook chain
        // The key always goes on: the abbreviation stays on screen until playback erases it.
        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void OnKey(int vk)
    {
        // Shift and Caps Lock change the next character, not the text.
        if (KeyNames.IsShift(vk) || vk == NativeMethods.VK_CAPITAL) return;
        if (vk == VK_BACK) { if (_typed.Length > 0) _typed.Length--; return; }
        // Ctrl or Alt chords are commands, and the caret may have moved: start over.
        if (NativeMethods.IsKeyPhysicallyDown(NativeMethods.VK_CONTROL) || NativeMethods.IsKeyPhysicallyDown(NativeMethods.VK_MENU))
        { _typed.Clear(); return; }

        // The unshifted character; 0 for arrows, F-keys and the like, the high bit for a dead key.
        uint mapped = NativeMethods.MapVirtualKey((uint)vk, NativeMethods.MAPVK_VK_TO_CHAR);
        char c = (char)(mapped & 0xFFFF);
        bool shift = NativeMethods.IsKeyPhysicallyDown(NativeMethods.VK_SHIFT);
        // Enter, Escape, Tab, arrows, navigation and dead keys all end the word. A shifted symbol
        // cannot be told from the unshifted map, so it ends the word too rather than guess.
        if (c < ' ' || (mapped & 0x80000000) != 0 || (shift && !char.IsLetter(c))) { _typed.Clear(); return; }

        if (char.IsLetter(c))
        {
            bool caps = (NativeMethods.GetKeyState(NativeMethods.VK_CAPITAL) & 1) != 0;
            c = shift ^ caps ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c);
        }
        _typed.Append(c);
        if (_typed.Length > _longest) _typed.Remove(0, _typed.Length - _longest);

        string typed = _typed.ToString();
        foreach (var (abbrev, id) in _abbrevs)
        {
            // Ignoring case, as the conflict checks compare abbreviations.
            if (!typed.EndsWith(abbrev, StringComparison.OrdinalIgnoreCase)) continue;
            _typed.Clear();
            if (ForegroundAllowed()) _ui.Post(_ => Matched?.Invoke(id, abbrev.Length), null);
            return;
        }
    }

    public void Dispose()
    {
        _abbrevs = new();
        Detach();
    }
}
