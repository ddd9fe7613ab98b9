/*
 * Drives the program's keyboard-facing classes through libwin32stub.so, the native library that
 * takes user32's place here. Keyboard feeds key presses and releases into the low-level hooks and
 * sets which process is in front. FakeApps puts real processes with chosen names behind those
 * pids. InputTests checks what MacroPlayer, HotkeyManager, KeyRecorder and RdpBridge do in
 * response. Each test gets a fresh temporary file named in WELVEVO_INPUT_LOG, where every injected
 * event is written as one line, such as "key vk=0x41 down scan=0x1e" or "unicode U+00E9 down".
 * Each test starts with Notepad in front, and the constructor and Dispose set and reset that
 * process-wide state around it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using WelveVo.Native;

namespace WelveVo.Tests;

/// <summary>
/// The person at the keyboard, through the stand-in for user32 (stubs/win32): keys pressed and
/// released run the low-level hooks, and a process is brought to the front. What the program
/// injects is read back from the stand-in's input log.
/// </summary>
static class Keyboard
{
    /// <summary>
    /// Returns nonzero when a hook swallowed the key. When the press matches a registered hotkey,
    /// the out parameters carry that hotkey's window and id; otherwise both are zero.
    /// </summary>
    [DllImport("libwin32stub.so")]
    static extern int stub_key(int vk, int down, out IntPtr hotkeyHwnd, out int hotkeyId);

    /// <summary>
    /// A pid of 0 leaves no process in front, which the player reports as "No application is
    /// active."
    /// </summary>
    [DllImport("libwin32stub.so", EntryPoint = "stub_set_foreground")]
    public static extern void SetForeground(int pid);

    /// <summary>True when a hook swallowed the key.</summary>
    public static bool Key(int vk, bool down) => stub_key(vk, down ? 1 : 0, out _, out _) != 0;

    /// <summary>Presses a key and gives the window and id of the hotkey it raised (zero for none).</summary>
    public static (IntPtr Hwnd, int Id) Press(int vk)
    {
        stub_key(vk, 1, out var hwnd, out var id);
        return (hwnd, id);
    }

    /// <summary>
    /// Presses the keys in the given order and releases them in reverse. So Chord(true, Ctrl, Alt)
    /// followed by Chord(false, Ctrl, Alt) gives Ctrl down, Alt down, Alt up, Ctrl up. Whether each
    /// key was swallowed is not reported.
    /// </summary>
    public static void Chord(bool down, params int[] vks)
    {
        foreach (var vk in down ? vks : Enumerable.Reverse(vks)) Key(vk, down);
    }

    /// <summary>
    /// Windows posts WM_HOTKEY to the window; here the same message goes through Mono's own
    /// message queue for that window, and the pump delivers it to HotkeyManager.WndProc.
    /// </summary>
    public static void PostHotkey(IntPtr hwnd, int id)
    {
        // Msg and XplatUI are not public in Mono's System.Windows.Forms, so the message enum and
        // the non-public static PostMessage overload are both found by reflection. The hotkey id
        // travels in wParam, as with WM_HOTKEY. The message is only queued: the caller must pump
        // (Application.DoEvents) before it reaches the window.
        var swf = typeof(Control).Assembly;
        var msgType = swf.GetType("System.Windows.Forms.Msg")!;
        swf.GetType("System.Windows.Forms.XplatUI")!
            .GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic, null,
                new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null)!
            .Invoke(null, new[] { hwnd, Enum.ToObject(msgType, NativeMethods.WM_HOTKEY), new IntPtr(id), IntPtr.Zero });
    }
}

/// <summary>Running processes whose names the policy allows, blocks, or knows as a Remote Desktop client.</summary>
public sealed class FakeApps : IDisposable
{
    /// <summary>
    /// All three processes start when the fixture is built, in this order. Each is a copy of sleep,
    /// so it is a real process with the wanted name and pid.
    /// </summary>
    public readonly Process Notepad = Start("notepad"), Cmd = Start("cmd"), Mstsc = Start("mstsc");

    /// <summary>
    /// One folder per test process id, so two test runs on one machine never overwrite each other's
    /// executables.
    /// </summary>
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "welvevo-apps-" + Process.GetCurrentProcess().Id);

    static Process Start(string name)
    {
        Directory.CreateDirectory(Dir);
        var path = Path.Combine(Dir, name);
        // A copy of sleep under the wanted name: the process name comes from the executable.
        Process.Start("cp", $"/bin/sleep {path}").WaitForExit();
        // The argument 600 makes each process wait ten minutes unless Dispose kills it first.
        return Process.Start(path, "600");
    }

    public void Dispose()
    {
        // The process is killed before Dispose, because Dispose only releases the Process handle
        // and leaves the process running. Only after that is the folder with the three copies
        // deleted.
        foreach (var p in new[] { Notepad, Cmd, Mstsc }) { p.Kill(); p.Dispose(); }
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// xUnit builds a new InputTests for every test but shares one FakeApps across them, so the
/// constructor and Dispose bracket each test.
/// </summary>
public sealed class InputTests : IClassFixture<FakeApps>, IDisposable
{
    readonly FakeApps _apps;
    /// <summary>
    /// Tests truncate this file with WriteAllText("") between phases, so each phase asserts only
    /// its own events.
    /// </summary>
    readonly string _log = Path.GetTempFileName();

    public InputTests(FakeApps apps)
    {
        _apps = apps;
        // Set before any player runs, so everything injected during this test is written to this
        // test's own log.
        Environment.SetEnvironmentVariable("WELVEVO_INPUT_LOG", _log);
        Keyboard.SetForeground(apps.Notepad.Id);
    }

    public void Dispose()
    {
        // Resetting to 0 keeps a foreground pid set by one test from carrying over into the next.
        Keyboard.SetForeground(0);
        Environment.SetEnvironmentVariable("WELVEVO_INPUT_LOG", null);
        File.Delete(_log);
    }

    string[] Log() => File.ReadAllLines(_log);

    /// <summary>
    /// Every macro built here has the same name and the Ctrl+Alt+K trigger; only the kind and the
    /// steps differ.
    /// </summary>
    static Macro Make(MacroKind kind, params MacroStep[] steps) => new()
    {
        Name = "Test", Kind = kind, Trigger = new HotkeyBinding { Ctrl = true, Alt = true, Key = 'K' }, Steps = steps.ToList(),
    };

    static MacroStep Step(StepType t, int vk = 0, string? text = null, int delay = 0) =>
        new() { Type = t, VirtualKey = vk, Text = text, DelayMs = delay };

    [Fact]
    public async Task Player_types_keys_and_text_into_the_foreground_application()
    {
        var player = new MacroPlayer(new SecurityPolicy());
        // Shift is pressed and never released: the player releases it at the end.
        var keys = Make(MacroKind.KeySequence, Step(StepType.KeyDown, 0xA0), Step(StepType.KeyDown, 'A'), Step(StepType.KeyUp, 'A'));
        // With RepeatCount 2 the expected log is the three lines twice, then one left Shift (0xa0)
        // up: seven lines. Shift is released once at the very end, not after each pass.
        keys.RepeatCount = 2;
        var r = await player.PlayAsync(keys);
        Assert.True(r.Success, r.Message);
        Assert.Equal("notepad", r.TargetProcess);
        var a = new[] { "key vk=0xa0 down scan=0x2a", "key vk=0x41 down scan=0x1e", "key vk=0x41 up scan=0x1e" };
        Assert.Equal(a.Concat(a).Append("key vk=0xa0 up scan=0x2a"), Log());

        File.WriteAllText(_log, "");
        // H is typed as Shift plus the H key. é has no key here, so it is sent as a Unicode input.
        // The \r\n pair produces a single Enter (0x0d).
        Assert.True((await player.PlayAsync(Make(MacroKind.Text, Step(StepType.Text, text: "Hé\r\n")))).Success);
        Assert.Equal(new[]
        {
            "key vk=0xa0 down scan=0x2a", "key vk=0x48 down scan=0x23", "key vk=0x48 up scan=0x23", "key vk=0xa0 up scan=0x2a",
            "unicode U+00E9 down", "unicode U+00E9 up",
            "key vk=0x0d down scan=0x1c", "key vk=0x0d up scan=0x1c",
        }, Log());

        // With Caps Lock on, a small letter needs Shift.
        File.WriteAllText(_log, "");
        // One press and release of VK_CAPITAL toggles Caps Lock. The finally block toggles it back
        // so that later tests see it off.
        Keyboard.Key(NativeMethods.VK_CAPITAL, true); Keyboard.Key(NativeMethods.VK_CAPITAL, false);
        try { Assert.True((await player.PlayAsync(Make(MacroKind.Text, Step(StepType.Text, text: "h")))).Success); }
        finally { Keyboard.Key(NativeMethods.VK_CAPITAL, true); Keyboard.Key(NativeMethods.VK_CAPITAL, false); }
        Assert.Equal("key vk=0xa0 down scan=0x2a", Log()[0]);
    }

    [Fact]
    public async Task Player_refuses_blocked_or_missing_targets_and_a_second_run()
    {
        var player = new MacroPlayer(new SecurityPolicy());
        // The 400 ms delay keeps this macro busy long enough for the overlapping second call at
        // the end of the test.
        var m = Make(MacroKind.KeySequence, Step(StepType.Delay, delay: 400), Step(StepType.KeyDown, 'A'), Step(StepType.KeyUp, 'A'));

        // Cmd is a name the policy blocks. The run fails before typing anything, and both
        // TargetProcess and the message name the process.
        Keyboard.SetForeground(_apps.Cmd.Id);
        var r = await player.PlayAsync(m);
        Assert.False(r.Success);
        Assert.Equal("cmd", r.TargetProcess);
        Assert.Contains("not allowed to type into “cmd”", r.Message);

        Keyboard.SetForeground(0);
        Assert.Equal("No application is active.", (await player.PlayAsync(m)).Message);

        Keyboard.SetForeground(_apps.Notepad.Id);
        var wordOnly = Make(MacroKind.Text, Step(StepType.Text, text: "in word"));
        // Only WINWORD.EXE is in scope, so with Notepad in front the run is reported as OutOfScope
        // rather than refused by policy. The empty log shows that none of the three refusals typed
        // anything.
        wordOnly.OnlyInApps = new List<string> { "WINWORD.EXE" };
        r = await player.PlayAsync(wordOnly);
        Assert.False(r.Success);
        Assert.True(r.OutOfScope);
        Assert.Contains("only set to run in", r.Message);
        Assert.Empty(Log());

        // The first run is not awaited yet. While it waits in its delay the second call is turned
        // away; afterwards the first run finishes and IsBusy is cleared.
        var first = player.PlayAsync(m);
        Assert.Equal("Another macro is still running.", (await player.PlayAsync(m)).Message);
        Assert.True((await first).Success);
        Assert.False(player.IsBusy);
    }

    [Fact]
    public async Task Player_stops_on_Esc_and_when_focus_moves_to_a_blocked_application()
    {
        var player = new MacroPlayer(new SecurityPolicy());
        var m = Make(MacroKind.KeySequence, Step(StepType.Delay, delay: 500), Step(StepType.KeyDown, 'A'), Step(StepType.KeyUp, 'A'));

        var run = player.PlayAsync(m);
        // Esc arrives while the run is still in its 500 ms delay, so A is never typed, as the
        // empty log then shows. Esc is released in finally so the keyboard state stays clean.
        Keyboard.Key(NativeMethods.VK_ESCAPE, true);
        try { Assert.Equal("Stopped: you pressed Esc.", (await run).Message); }
        finally { Keyboard.Key(NativeMethods.VK_ESCAPE, false); }

        Assert.Empty(Log());
        // B goes down first and has no matching key-up step, so the macro is holding B when it is
        // stopped.
        m.Steps.Insert(0, Step(StepType.KeyDown, 'B'));
        run = player.PlayAsync(m);
        // Once B is typed into notepad, playback waits in its delay step.
        Assert.True(SpinWait.SpinUntil(() => Log().Length > 0, 5000));
        // Focus moves to the blocked Cmd process while the run is waiting in its delay.
        Keyboard.SetForeground(_apps.Cmd.Id);
        Assert.StartsWith("Stopped: focus moved. Macros are not allowed", (await run).Message);
        // B was held by the macro, so it is released on the way out; A is never typed.
        Assert.Equal(new[] { "key vk=0x42 down scan=0x30", "key vk=0x42 up scan=0x30" }, Log());
    }

    [Fact]
    public void Hotkeys_register_report_conflicts_and_raise_HotkeyPressed()
    {
        using var hotkeys = new HotkeyManager();
        var pressed = new List<Guid>();
        hotkeys.HotkeyPressed += pressed.Add;
        var id = Guid.NewGuid();
        var ctrlAltK = new HotkeyBinding { Ctrl = true, Alt = true, Key = 'K' };

        Assert.True(hotkeys.Register(id, ctrlAltK, out var error));
        Assert.Null(error);
        // A second registration of the same chord fails with this text even though the one holding
        // it is this same manager.
        Assert.False(hotkeys.Register(Guid.NewGuid(), ctrlAltK, out error));
        Assert.Equal("Hotkey already used by another program", error);

        Keyboard.Chord(true, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
        var (hwnd, hotkeyId) = Keyboard.Press('K');
        Keyboard.Key('K', false);
        Keyboard.Chord(false, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
        // For the registered chord, the library reports the manager's own window handle.
        Assert.Equal(hotkeys.Handle, hwnd);

        // The library only reports which hotkey fired. The message is posted here, and DoEvents
        // delivers it, raising HotkeyPressed with the registered Guid.
        Keyboard.PostHotkey(hwnd, hotkeyId);
        Application.DoEvents();
        Assert.Equal(new[] { id }, pressed);

        // Once unregistered, the keys raise nothing.
        hotkeys.UnregisterAll();
        Keyboard.Chord(true, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
        // A zero window means the press matched no hotkey.
        Assert.Equal(IntPtr.Zero, Keyboard.Press('K').Hwnd);
        Keyboard.Key('K', false);
        Keyboard.Chord(false, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
    }

    [Fact]
    public void Recorder_records_keys_with_gaps_swallows_blocked_keys_and_stops_at_its_limit()
    {
        // With maxSteps 3, the fourth step (B up) is still kept, LimitReached fires once, and C is
        // not recorded. The result has four steps.
        using var rec = new KeyRecorder(maxSteps: 3);
        var warnings = new List<string>();
        int limits = 0;
        rec.Warning += warnings.Add;
        rec.LimitReached += () => limits++;
        rec.Start();

        Assert.True(Keyboard.Key('A', true));            // swallowed: it never reaches the application
        // The 60 ms pause becomes A up's DelayMs, which is checked below to be between 50 and
        // 5000.
        Thread.Sleep(60);
        Keyboard.Key('A', false);
        // Left Win is swallowed as well, but it produces a warning instead of a step.
        Assert.True(Keyboard.Key(VirtualKeys.LWin, true));
        Keyboard.Key(VirtualKeys.LWin, false);
        Keyboard.Key('B', true);
        Keyboard.Key('B', false);                         // the fourth step is past the limit
        Keyboard.Key('C', true);
        Keyboard.Key('C', false);
        var steps = rec.Stop();

        Assert.Equal(new[] { "Left Win is blocked for security and was not recorded." }, warnings);
        Assert.Equal(1, limits);
        Assert.Equal(new[] { (StepType.KeyDown, 'A'), (StepType.KeyUp, 'A'), (StepType.KeyDown, 'B'), (StepType.KeyUp, 'B') },
            steps.Select(s => (s.Type, (char)s.VirtualKey)));
        Assert.InRange(steps[1].DelayMs, 50, 5000);
        Assert.False(rec.IsRecording);
        // False after Stop shows the hook has been removed.
        Assert.False(Keyboard.Key('A', true));           // unhooked: keys reach the application again
        Keyboard.Key('A', false);
    }

    /// <summary>A context whose posted work runs when the test pumps it.</summary>
    sealed class PumpedContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object?)> _work = new();
        /// <summary>
        /// Post only queues the callback under the lock; nothing runs until the test calls Pump.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { lock (_work) _work.Enqueue((d, state)); }
        public void Pump()
        {
            while (true)
            {
                (SendOrPostCallback d, object? s) w;
                // The lock is held just long enough to take one item. A callback that posts more
                // work therefore does not block, and its work runs within the same Pump call.
                lock (_work) { if (_work.Count == 0) return; w = _work.Dequeue(); }
                w.d(w.s);
            }
        }
    }

    [Fact]
    public void Rdp_bridge_catches_shortcuts_only_while_a_client_is_in_front()
    {
        // The bridge gets this context, and the helper pumps it after every chord, so anything the
        // bridge posted has run before the asserts.
        var ui = new PumpedContext();
        using var bridge = new RdpBridge(ui);
        var pressed = new List<Guid>();
        bridge.Pressed += pressed.Add;
        var id = Guid.NewGuid();
        bridge.SetHotkeys(new[] { (new HotkeyBinding { Ctrl = true, Alt = true, Key = 'M' }, id) });
        bridge.Start();

        // Returns whether the hook swallowed M, the key that completes Ctrl+Alt+M.
        bool PressCtrlAltM()
        {
            Keyboard.Chord(true, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
            bool swallowed = Keyboard.Key('M', true);
            Keyboard.Key('M', false);
            Keyboard.Chord(false, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
            ui.Pump();
            return swallowed;
        }

        Assert.False(PressCtrlAltM());                   // notepad is in front
        Assert.Empty(pressed);

        // Mstsc is the process name the policy knows as a Remote Desktop client. With it in front,
        // the chord is swallowed and Pressed is raised once with its id, and ModifiersHeld is
        // false once Ctrl and Alt are up.
        Keyboard.SetForeground(_apps.Mstsc.Id);
        Assert.True(PressCtrlAltM());
        Assert.Equal(new[] { id }, pressed);
        Assert.False(RdpBridge.ModifiersHeld);

        // After Stop, the chord passes through and Pressed is not raised again, so there is still
        // only one entry.
        bridge.Stop();
        Assert.False(PressCtrlAltM());
        Assert.Single(pressed);
    }
}
