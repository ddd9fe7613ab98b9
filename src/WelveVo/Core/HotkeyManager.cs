using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WelveVo.Native;

namespace WelveVo.Core;

/// <summary>System-wide hotkeys via <c>RegisterHotKey</c>. Needs a window handle to receive WM_HOTKEY.</summary>
public sealed class HotkeyManager : NativeWindow, IDisposable
{
    public event Action<Guid>? HotkeyPressed;

    private readonly Dictionary<int, Guid> _idToMacro = new();
    private int _nextId = 0x0100;

    public HotkeyManager()
    {
        // A hidden window is enough to receive WM_HOTKEY and never appears on screen.
        CreateHandle(new CreateParams { Caption = "WelveVo.Messages" });
    }

    public bool Register(Guid macroId, HotkeyBinding hk, out string? error)
    {
        int id = _nextId++;
        // IDs wrap within 0x0100–0xBFFF, the range RegisterHotKey allows for applications. An ID
        // is used up even when registration fails.
        if (_nextId > 0xBFFF) _nextId = 0x0100;
        // MOD_NOREPEAT makes holding the combination send one WM_HOTKEY instead of a stream.
        if (!NativeMethods.RegisterHotKey(Handle, id, hk.Modifiers | NativeMethods.MOD_NOREPEAT, (uint)hk.Key))
        {
            int err = Marshal.GetLastWin32Error();
            error = err == NativeMethods.ERROR_HOTKEY_ALREADY_REGISTERED
                ? "Hotkey already used by another program"
                : new Win32Exception(err).Message;
            return false;
        }
        _idToMacro[id] = macroId;
        error = null;
        return true;
    }

    public void UnregisterAll()
    {
        foreach (int id in _idToMacro.Keys) NativeMethods.UnregisterHotKey(Handle, id);
        _idToMacro.Clear();
    }

    protected override void WndProc(ref Message m)
    {
        // Only IDs this instance registered are handled; everything else goes to default
        // processing.
        if (m.Msg == NativeMethods.WM_HOTKEY && _idToMacro.TryGetValue(m.WParam.ToInt32(), out var id))
        {
            HotkeyPressed?.Invoke(id);
            return;
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        UnregisterAll();
        // Hotkeys belong to the handle, so they are unregistered before the window is destroyed.
        // Mono's X11 driver takes every window it destroys for a control's and throws
        // InvalidCastException for a plain NativeWindow; there the window goes with the process.
        if (Handle != IntPtr.Zero)
        {
            try { DestroyHandle(); }
            catch (InvalidCastException) { ReleaseHandle(); }
        }
    }
}
