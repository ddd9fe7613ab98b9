using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WelveVo.Native;

namespace WelveVo.Core;

/// <summary>
/// Records keys as they are pressed and released, with the real gap between them.
/// Because it captures the actual sequence, chords, multi-key shortcuts and isolated single keys
/// are all handled the same way — nothing is inferred or guessed.
///
/// Security: keys rejected by the security policy are swallowed at the hook, so they can never
/// appear in a recording.
/// </summary>
public sealed class KeyRecorder : IDisposable
{
    public event Action<MacroStep>? StepRecorded;
    public event Action<string>? Warning;
    public event Action? LimitReached;

    private readonly NativeMethods.LowLevelKeyboardProc _proc;
    private readonly int _maxSteps;
    private readonly Stopwatch _clock = new();

    private IntPtr _hook = IntPtr.Zero;
    private readonly List<MacroStep> _steps = new();
    private long _last;

    public KeyRecorder(int maxSteps)
    {
        _maxSteps = maxSteps;
        // The delegate is kept in a field so the garbage collector cannot reclaim it while the
        // native hook still calls it.
        _proc = HookCallback;
    }

    public bool IsRecording => _hook != IntPtr.Zero;

    public void Start()
    {
        // A second Start while recording keeps the existing steps.
        if (IsRecording) return;
        _steps.Clear();
        _last = 0;
        _clock.Restart();
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc,
                    NativeMethods.GetModuleHandle(null), 0);
        // If the hook fails, the steps are already cleared and IsRecording stays false.
        if (_hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not start recording.");
    }

    public List<MacroStep> Stop()
    {
        if (_hook != IntPtr.Zero) { NativeMethods.UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
        _clock.Stop();
        // Returns a normalised copy, so it is also valid to call without Start or twice.
        return Normalise(_steps);
    }

    /// <summary>
    /// Drops releases of keys that were never pressed, and closes off any key that was left pressed
    /// at the end of the sequence — replaying a macro in which a modifier was held down and never
    /// released would leave that modifier held for everything typed afterwards.
    /// </summary>
    public static List<MacroStep> Normalise(IEnumerable<MacroStep> steps)
    {
        var output = new List<MacroStep>();
        var pressed = new List<int>();

        foreach (var step in steps)
        {
            if (step.Type == StepType.KeyUp)
            {
                // Drops releases of keys that were already down when recording began.
                if (!pressed.Contains(step.VirtualKey)) continue;
                pressed.Remove(step.VirtualKey);
            }
            else if (step.Type == StepType.KeyDown && !pressed.Contains(step.VirtualKey))
                pressed.Add(step.VirtualKey);
            // Auto-repeat KeyDowns are all kept, but the key is tracked as pressed only once.
            output.Add(step.Clone());
        }

        // Closing releases go in reverse press order with zero delay; for example, Ctrl then Shift
        // left down gives Shift up, then Ctrl up.
        for (int i = pressed.Count - 1; i >= 0; i--)
            output.Add(new MacroStep { Type = StepType.KeyUp, VirtualKey = pressed[i] });

        return output;
    }

    /// <summary>
    /// The hook runs on the thread that installed it, which needs a message loop for callbacks to
    /// arrive.
    /// </summary>
    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // A negative nCode must be passed on untouched.
        if (nCode < 0) return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

        var ev = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
        // Injected input, including synthesized playback, passes through and is not recorded.
        if ((ev.flags & NativeMethods.LLKHF_INJECTED) != 0) return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

        int msg = (int)wParam;
        bool down = msg is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN;
        bool up = msg is NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP;
        if (!down && !up) return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

        int vk = (int)ev.vkCode;

        // Refuse dangerous keys. Swallow them so they never reach the program being recorded.
        if (SecurityPolicy.ValidateKey(vk) != null)
        {
            if (down) Warning?.Invoke($"{KeyNames.Name(vk)} is blocked for security and was not recorded.");
            return (IntPtr)1;
        }

        // At the limit every further key is swallowed until Stop, and LimitReached fires on each
        // key down.
        if (_steps.Count >= _maxSteps)
        {
            if (down) LimitReached?.Invoke();
            return (IntPtr)1;
        }

        long now = _clock.ElapsedMilliseconds;
        // The first step has no delay, and gaps are capped at 5000 ms, so a 12-second pause
        // records as 5000.
        var step = new MacroStep
        {
            Type = down ? StepType.KeyDown : StepType.KeyUp,
            VirtualKey = vk,
            Extended = (ev.flags & NativeMethods.LLKHF_EXTENDED) != 0,
            DelayMs = _steps.Count == 0 ? 0 : (int)Math.Min(now - _last, 5000),
        };
        _last = now;
        _steps.Add(step);
        StepRecorded?.Invoke(step);

        return (IntPtr)1; // swallow the key so it doesn't also reach the program
    }

    public void Dispose() => Stop();
}
