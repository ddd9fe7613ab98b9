/*
 * Watches which window is in front and, while it belongs to a process named in Clients, keeps a
 * global low-level keyboard hook installed and keeps reinstalling it so that registered shortcuts
 * are caught before the client sees them. SetHotkeys fills the key-and-modifier table that Hook
 * looks up. A matching key-down is consumed, its key-up is swallowed too, and Pressed is raised on
 * the UI context passed to the constructor. Start installs the foreground event hook and the first
 * keyboard hook, and Stop or Dispose removes both. Held-modifier state lives in a static field
 * shared by every instance in the process.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WelveVo.Native;

namespace WelveVo.Core;

/// <summary>
/// Low-level keyboard hook that catches registered shortcuts while a remote-desktop style client
/// is in the foreground. The hook callbacks are kept in fields so they stay alive while installed.
/// </summary>
public sealed class RdpBridge : IDisposable
{
    // -- PInvoke --

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        /// <summary>
        /// Field order mirrors the native layout (virtual-key code, scan code, flags, timestamp,
        /// then pointer-sized extra info), because Marshal.PtrToStructure reads the fields
        /// sequentially.
        /// </summary>
        public uint vk, scan, flags, time;
        public nint extra;
    }

    private delegate nint LowLevelProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, LowLevelProc fn, nint mod, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint h);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint h, int n, nint w, nint l);

    private delegate void WinEventProc(nint hook, uint ev, nint hwnd, int idObject, int idChild,
                                       uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint mod, WinEventProc fn,
                                               uint pid, uint tid, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint h);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    /// <summary>Held-modifier tracker for low-level hooks (process-global).</summary>
    private static int _mods;
    /// <summary>
    /// True when any modifier bit recorded by Hook from physical key events is set.
    /// </summary>
    public static bool ModifiersHeld => Volatile.Read(ref _mods) != 0;

    public static bool InRemoteSession => SystemInformation.TerminalServerSession;

    /// <summary>
    /// Maps a virtual-key code to its bit in _mods: ctrl 1, alt 2, shift 4, windows keys 8. Any
    /// other key gives 0, and Hook uses that 0 to tell ordinary keys from modifiers.
    /// </summary>
    private static int ModBit(int vk) => vk switch
    {
        VK_SHIFT or NativeMethods.VK_LSHIFT or NativeMethods.VK_RSHIFT => 4,      // shift
        VK_CONTROL or NativeMethods.VK_LCONTROL or NativeMethods.VK_RCONTROL => 1, // ctrl
        VK_MENU or NativeMethods.VK_LMENU or NativeMethods.VK_RMENU => 2,         // alt
        NativeMethods.VK_LWIN or NativeMethods.VK_RWIN => 8,                      // meta / windows-logo
        _ => 0
    };
    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
    /// <summary>
    /// A modifier counts as held if Hook recorded its physical key-down or GetAsyncKeyState reports
    /// it down; for example Mod(1, VK_CONTROL) is true while either left or right ctrl is pressed.
    /// </summary>
    private static bool Mod(int bit, int vk) => (Volatile.Read(ref _mods) & bit) != 0 || Down(vk);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string name);

    /// <summary>Well-known remote-game / desktop client executables (no .exe suffix, lowercase).</summary>
    public static readonly HashSet<string> Clients = new(StringComparer.OrdinalIgnoreCase)
    {
        "mstsc", "msrdc", "msrdcw", "rdclient", "windowsapp",   // RDP / cloud PC
        "windows365", "remotedesktopclient", "vmconnect",
        "wfica32", "cdviewer",                                 // Citrix
        "vmware-view", "vmware-remotemks",
        "parsecd",
    };

    /// <summary>Invoked before the keyboard hook is reinstalled; exceptions are ignored.</summary>
    public Action? BeforeReattach { get; set; }

    // -- instance state --

    public bool Enabled => _winHook != 0;

    private readonly LowLevelProc _proc;
    private readonly WinEventProc _winProc;
    private readonly SynchronizationContext _ui;
    private nint _hook, _winHook;
    /// <summary>
    /// Virtual-key code whose next physical key-up is consumed; -1 means none is pending.
    /// </summary>
    private int _swallowUp = -1;
    /// <summary>
    /// Last foreground window whose process was checked, so Hook only looks up the owning process
    /// again when the foreground changes.
    /// </summary>
    private nint _lastHwnd;
    private bool _clientFocused;
    /// <summary>
    /// Every 1.5 seconds reinstalls the keyboard hook while a client is focused and the foreground
    /// hook is active.
    /// </summary>
    private readonly System.Windows.Forms.Timer _keepFront = new() { Interval = 1500 };
    private Dictionary<(int key, bool ctrl, bool alt, bool shift), Guid> _keys = new();

    public event Action<Guid>? Pressed;

    public void SetHotkeys(
        IEnumerable<(HotkeyBinding shortcut, Guid id)> items)
    {
        // The new table is filled completely and then swapped in with one assignment, so Hook
        // reads either the old table or the new one, never a partly filled one; when two bindings
        // match, the later id wins.
        var map = new Dictionary<(int, bool, bool, bool), Guid>();
        foreach (var (b, id) in items)
            map[(b.Key, b.Ctrl, b.Alt, b.Shift)] = id;
        _keys = map;
    }

    public RdpBridge(SynchronizationContext ui)
    {
        _ui = ui;
        _proc = Hook;
        _winProc = OnForeground;
        _keepFront.Tick += (_, _) =>
        {
            if (_clientFocused && _winHook != 0) Attach();
        };
    }

    public void Start()
    {
        // Event 3 as both bounds limits the hook to foreground changes; flags 0 delivers
        // OnForeground out of context on this thread, which therefore needs a running message
        // loop.
        if (_winHook == 0) _winHook = SetWinEventHook(3, 3, 0, _winProc, 0, 0, 0); // FOREGROUND ONLY
        // No event fires for the window already in front, so focus state is seeded here.
        _clientFocused = IsClient(ProcessOf(GetForegroundWindow()));
        Attach();
        _keepFront.Start();
    }

    public void Stop()
    {
        _keepFront.Stop();
        if (_winHook != 0) { UnhookWinEvent(_winHook); _winHook = 0; }
        Detach();
    }

    private void Attach()
    {
        // Any exception from the callback is discarded so that reattaching always goes ahead.
        try { BeforeReattach?.Invoke(); }
        catch { }
        Detach();
        // Thread 0 makes the low-level keyboard hook global. Detaching first
        // means each call leaves exactly one hook installed, placed at the start of the hook chain
        // ahead of hooks added since.
        _hook = SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc, GetModuleHandle(null!), 0);
    }

    private void Detach()
    {
        if (_hook != 0) { UnhookWindowsHookEx(_hook); _hook = 0; }
    }

    /// <summary>
    /// The name is normalised by SecurityPolicy before lookup, and Clients itself ignores case.
    /// </summary>
    public static bool IsClient(string process) => Clients.Contains(SecurityPolicy.NormaliseProcess(process));

    private static string ProcessOf(nint hwnd)
    {
        try
        {
            // Any failure here, such as an exited process or a denied query, yields "", which is
            // not in Clients, so the window counts as non-client.
            GetWindowThreadProcessId(hwnd, out uint pid);
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName; // e.g. "mstsc", "vmconnect"
        }
        catch { return ""; }
    }

    private void OnForeground(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Recording the window lets Hook skip the process lookup until the foreground changes
        // again.
        _lastHwnd = hwnd;
        _clientFocused = IsClient(ProcessOf(hwnd));
        if (_clientFocused)
        {
            Attach();
            // A new burst timer starts on each focus event: ticks at about 250, 500 and 750 ms
            // each reattach while the client stays focused, the third tick stops and disposes the
            // timer, and a loss of focus stops it at the next tick without reattaching.
            var burstTimer = new System.Windows.Forms.Timer { Interval = 250 };
            int n = 0;
            burstTimer.Tick += (_, _) =>
            {
                if (++n >= 3 || !_clientFocused) { burstTimer.Stop(); burstTimer.Dispose(); }
                // Only while a client is still focused.
                if (_clientFocused && _winHook != 0) Attach();
            };
            burstTimer.Start();
        }
    }

    private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101;
    private const int WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    private const uint LLKHF_INJECTED = 0x10;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

    private nint Hook(int nCode, nint wParam, nint lParam)
    {
        try
        {
            if (nCode >= 0)
            {
                var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                int m = (int)wParam;
                int vk = (int)k.vk;
                bool injected = (k.flags & LLKHF_INJECTED) != 0;

                // Track held physical modifiers.
                int mb = ModBit(vk);
                // Only physical key events update the shared bits. Releasing either side clears
                // the bit, e.g. letting go of right ctrl while left is still down clears bit 1,
                // and Mod then falls back to GetAsyncKeyState.
                if (mb != 0 && !injected)
                {
                    if (m is WM_KEYDOWN or WM_SYSKEYDOWN) Interlocked.Or(ref _mods, mb);
                    else Interlocked.And(ref _mods, ~mb);
                }

                // Swallow the key-up of a shortcut that was handled on key-down.
                if (!injected && (m is WM_KEYUP or WM_SYSKEYUP) && vk == _swallowUp)
                {
                    // Cleared first so that only one key-up per handled shortcut is consumed.
                    _swallowUp = -1;
                    return 1;
                }

                if (!injected && (m is WM_KEYDOWN or WM_SYSKEYDOWN) && _keys.Count > 0)
                {
                    // Checked again here because the foreground event may not have arrived yet
                    // when the key is pressed.
                    nint fg = GetForegroundWindow();
                    if (fg != _lastHwnd)
                    {
                        _lastHwnd = fg;
                        _clientFocused = IsClient(ProcessOf(fg));
                    }
                    // Modifier keys never trigger a shortcut themselves. For Ctrl+Alt+K the lookup
                    // key is (0x4B, true, true, false).
                    if (_clientFocused && mb == 0
                        && _keys.TryGetValue((vk, Mod(1, VK_CONTROL), Mod(2, VK_MENU), Mod(4, VK_SHIFT)), out Guid id))
                    {
                        _swallowUp = vk;
                        // Posting runs handlers on the UI context after the callback returns, and
                        // returning 1 keeps the key-down from later hooks and from the focused
                        // client.
                        _ui.Post(_ => Pressed?.Invoke(id), null);
                        return 1;
                    }
                }
                // Keys that are not shortcuts pass on down the hook chain unchanged.
                return CallNextHookEx(_hook, nCode, wParam, lParam);
            }
        }
        catch { } // never let a managed exception escape the low-level hook into the message pump
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        // Stop unhooks both hooks before the keep-front timer is released.
        Stop();
        _keepFront.Dispose();
    }
}
