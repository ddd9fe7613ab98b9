using System.Reflection;
using System.Text;
using WelveVo.Licensing;
using WelveVo.Native;
using WelveVo.UI;
using static WelveVo.Tests.WindowDriver;

namespace WelveVo.Tests;

/// <summary>
/// The main window's jobs that need a licence, the keyboard or an administrator: each begins
/// behind the licence check by giving the window the state a licensed start leaves. Keys come
/// from the stand-in for user32; what the window types is read back from its input log.
/// </summary>
[Collection("Keyboard stand-in")] // the stand-in's key state, hotkeys and foreground are process-wide
public sealed class WindowJobTests : IClassFixture<FakeApps>, IDisposable
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly string _root = Path.Combine(Path.GetTempPath(), "welvevo-jobs-" + Guid.NewGuid().ToString("N"));
    readonly string? _appData = Environment.GetEnvironmentVariable("APPDATA");
    readonly string _log = Path.GetTempFileName();

    readonly FakeApps _apps;

    public WindowJobTests(FakeApps apps)
    {
        _apps = apps;
        Environment.SetEnvironmentVariable("WELVEVO_INPUT_LOG", _log);
        Keyboard.SetForeground(apps.Notepad.Id);
    }

    public void Dispose()
    {
        Keyboard.SetForeground(0);
        Environment.SetEnvironmentVariable("WELVEVO_INPUT_LOG", null);
        Environment.SetEnvironmentVariable("APPDATA", _appData);
        File.Delete(_log);
        try { Directory.Delete(_root, true); } catch { }
    }

    // "hi" typed: no Shift needed.
    static readonly string[] Hi = { "key vk=0x48 down scan=0x23", "key vk=0x48 up scan=0x23", "key vk=0x49 down scan=0x17", "key vk=0x49 up scan=0x17" };

    string[] Log() => File.ReadAllLines(_log);

    [Fact]
    public void HotkeyTypesMacroIntoForegroundApp_PauseSwitchSilencesIt() => Window(Library(_root, "a", Text("hi", "Letters", null, hotkey: 'K')).Item1, form =>
    {
        Licensed(form);
        Assert.True(PressHotkey('K'));
        Ran(form);
        Assert.Equal(Hi, Log());
        Assert.Equal("1", Get<StatCard>(form, "_statRuns").Value);

        // Options › Pause all macros: the hotkey is released and nothing is typed.
        File.WriteAllText(_log, "");
        Click(Find<NavButton>(form, "Options"));
        Click(Find<ToggleSwitch>(form, "Pause all macros"));
        Assert.Equal("Paused", Get<ListView>(form, "_list").Items[0].SubItems[3].Text);
        Assert.False(PressHotkey('K'));
        Click(Find<ToggleSwitch>(form, "Pause all macros"));
        Assert.True(PressHotkey('K'));
        Pump(() => Log().Length == 4);
    });

    [Fact]
    public void RemoteDesktopModeCatchesTheHotkeyWhileAClientIsInFront() => Window(Library(_root, "a", Text("hi", "Letters", null, hotkey: 'K')).Item1, form =>
    {
        Licensed(form);
        Keyboard.SetForeground(_apps.Mstsc.Id);
        Click(Find<NavButton>(form, "Options"));
        Click(Find<ToggleSwitch>(form, "Remote Desktop mode"));
        // The bridge's hook takes the shortcut before the client would, and the macro runs.
        Keyboard.Chord(true, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
        Assert.True(Keyboard.Key('K', true));
        Keyboard.Key('K', false);
        Keyboard.Chord(false, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
        Ran(form);
        Assert.Equal(Hi, Log());
        Assert.True(Get<MacroPlayer>(form, "_player").RemoteDesktopMode);
    });

    [Fact]
    public void TypedAbbreviationIsErasedThenReplacedByTheText() => Window(Library(_root, "a", Text("hi", "Letters", "sig1")).Item1, form =>
    {
        Licensed(form);
        foreach (char c in "SIG1") { Keyboard.Key(c, true); Keyboard.Key(c, false); }
        Ran(form);
        var bs = new[] { "key vk=0x08 down scan=0x0e", "key vk=0x08 up scan=0x0e" };
        Assert.Equal(Enumerable.Repeat(bs, 4).SelectMany(x => x).Concat(Hi), Log());
    });

    [Fact]
    public void TestButtonCountsDownThenRunsSelectedMacroOnce() => Window(Library(_root, "a", Text("hi", "Letters", null, hotkey: 'K')).Item1, form =>
    {
        Licensed(form);
        Get<ListView>(form, "_list").Items[0].Selected = true;
        var seen = Answer(("Test macro", "OK"));
        var test = Find<Button>(form, "Test");
        Assert.True(test.Enabled);                          // Click below would not look
        Click(test);
        var (first, typedAtOnce) = (Status(form), Log().Length > 0);
        Ran(form);      // waited for before any assert: the countdown posts back
        Assert.Equal(new[] { "Test macro" }, seen);
        Assert.Equal("Test run in 3…", first);
        Assert.False(typedAtOnce);
        Assert.Equal(Hi, Log());
    });

    [Fact]
    public void F1CheatSheetIsSearchable_CtrlN_CtrlF_F6()
    {
        var off = Text("Off", "Letters", "off1");
        off.Enabled = false;                                  // switched-off macros are not listed
        Window(Library(_root, "a", Text("hi", "Letters", null, hotkey: 'K'), Text("Address", "Clinical", "addr9"), off).Item1, form =>
        {
            Assert.True(Key(form, Keys.F1));
            using var cheat = Get<CheatSheetForm>(form, "_cheat");
            var rows = Get<ListView>(cheat, "_list");
            Assert.True(cheat.Visible);
            Assert.Equal(new[] { "addr9|Address", "Ctrl + Alt + K|hi" },
                rows.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text));
            Get<SearchBox>(cheat, "_search").Box.Text = "ctrl";
            Assert.Equal("hi", Assert.Single(rows.Items.Cast<ListViewItem>()).SubItems[1].Text);

            // Ctrl+N opens the editor for a new keystroke macro (behind the licence check).
            Licensed(form);
            var seen = Answer(("New keystroke macro – WelveVo", "Cancel"));
            Assert.True(Key(form, Keys.Control | Keys.N));
            Assert.Equal(new[] { "New keystroke macro – WelveVo" }, seen);

            // Ctrl+F goes back to My macros and puts the caret in the search box; F6 moves to the menu, then between it and the list.
            Click(Find<NavButton>(form, "Options"));
            Assert.True(Key(form, Keys.Control | Keys.F));
            Assert.True(Get<Dictionary<string, Control>>(form, "_pages")["macros"].Visible);
            Assert.True(Get<SearchBox>(form, "_search").Box.Focused);
            var (menu, list) = (Get<List<NavButton>>(form, "_nav")[0], Get<ListView>(form, "_list"));
            foreach (var zone in new Control[] { menu, list, menu })
            {
                Assert.True(Key(form, Keys.F6));
                Assert.True(zone.Focused);
            }
        });
    }

    [Fact]
    public void AdminCodeSignsIn_WrongCodeRefused_PublishedTemplateShowsInTree()
    {
        var (policy, _) = Library(_root, "a", Text("hi", "Letters", null, hotkey: 'K'));
        Window(policy, form =>
        {
            Admin(form, policy);
            var tree = Get<TreeView>(form, "_tree");
            Assert.Equal("Right-click here to add a folder", tree.Nodes[0].Text);
            var menu = Get<ContextMenuStrip>(form, "_manageMenu").Items.Cast<ToolStripItem>();
            Reply("New folder", "Practice");
            menu.Single(i => i.Text == "Add folder…").PerformClick();
            Click(Find<NavButton>(form, "My macros"));
            Get<ListView>(form, "_list").Items[0].Selected = true;
            var seen = Answer(("Publish as a template – WelveVo", "OK"), ("WelveVo", "OK"));
            menu.Single(i => i.Text.StartsWith("Publish selected")).PerformClick();

            Assert.Equal(new[] { "Publish as a template – WelveVo", "WelveVo" }, seen);
            Assert.Equal("Practice", tree.Nodes[0].Text);
            Assert.Equal("hi", Assert.Single(tree.Nodes[0].Nodes.Cast<TreeNode>()).Text);
            Assert.True(File.Exists(Path.Combine(policy.SharedLibraryPath, "templates.mhkt")));
        });
    }

    [Fact]
    public void RecordedRunIsFlushedAndShownOnUsageStatsPage()
    {
        var (policy, _) = Library(_root, "a", Text("hi", "Letters", null, hotkey: 'K'));
        Window(policy, form =>
        {
            Admin(form, policy);
            Assert.True(PressHotkey('K'));
            Ran(form);
            Assert.Empty(Directory.GetFiles(Path.Combine(policy.SharedLibraryPath, "Stats"))); // kept until flushed
            Click(Find<NavButton>(form, "Usage stats"));
            Pump(() => Get<StatCard>(form, "_sRuns").Value == "1");
            Assert.Single(Directory.GetFiles(Path.Combine(policy.SharedLibraryPath, "Stats")));
            Assert.Contains("1 runs in the last 30 days by 1 people", Get<Panel>(form, "_chart").AccessibleName);
        });
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>Opens the window on a UI thread and always closes it, so a failure leaves no hotkey or hook behind for the next test.</summary>
    static void Window(SecurityPolicy policy, Action<MainForm> body) => Ui(() =>
    {
        var form = Open(policy);
        try { body(form); } finally { Close(form); }
    });

    static string Status(MainForm form) => Get<ToolStripStatusLabel>(form, "_statusLast").Text;

    static void Ran(MainForm form)
    {
        try { Pump(() => Status(form).StartsWith("Ran “hi”")); }
        catch (TimeoutException) { throw new TimeoutException("Not run; status: " + Status(form)); }
    }

    /// <summary>
    /// What a licensed start leaves (no licence here can be valid): the licence state, the usage
    /// counter InitSharedAsync makes for a licence, then what RefreshLicense does after its check.
    /// </summary>
    static void Licensed(MainForm form, LicenseData? data = null)
    {
        // A template refresh re-registers every hotkey under new ids when it ends, and a press in
        // flight then is dropped, so each is let finish.
        void Settle() => Pump(() => !Get<bool>(form, "_busyRefresh"));
        Settle();
        typeof(MainForm).GetField("_license", Private)!.SetValue(form, new LicenseStatus(LicenseState.Valid, "Licensed for this test.", data));
        if (data is not null)
            typeof(MainForm).GetField("_stats", Private)!.SetValue(form,
                new UsageStats(Get<SecurityPolicy>(form, "_policy").SharedLibraryPath, UsageStats.UserId(data.LicenseId, Environment.UserName)));
        typeof(MainForm).GetMethod("RecheckAdmin", Private)!.Invoke(form, null);
        Settle();
        typeof(MainForm).GetMethod("RegisterHotkeys", Private)!.Invoke(form, null);
    }

    /// <summary>A licence carrying the admin key of a code; signs in through Options, a wrong code first.</summary>
    static void Admin(MainForm form, SecurityPolicy policy)
    {
        // The shared folder as the installer makes it.
        Directory.CreateDirectory(Path.Combine(policy.SharedLibraryPath, "Stats"));
        using (var key = AdminKey.FromSecret(Encoding.UTF8.GetBytes("MH-ABCDE-FGHJK-LMNPQ-RSTUV")))
            Licensed(form, new LicenseData { LicenseId = "LIC-T", Seats = 5, AdminPublicKey = key.PublicKeyBase64 });
        // Other tests may leave sign-in locked after wrong codes (it locks for five minutes).
        typeof(AdminSession).GetField("_lockedUntilUtc", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);
        Click(Find<NavButton>(form, "Options"));
        var button = Find<Button>(form, "Enter admin code");
        Assert.True(button.Enabled);                        // the licence carries an admin key
        foreach (var code in new[] { "MH-ABCDE-FGHJK-LMNPQ-RSTUW", " mh-abcde-fghjk-lmnpq-rstuv" })   // wrong, then right as typed
        {
            Assert.Null(Get<object?>(form, "_adminKey"));
            Reply("Enter admin code", code);
            var seen = Answer(("WelveVo", "OK"));              // "not correct", then "You are now an administrator"
            Click(button);
            Pump(() => seen.Count == 1);
        }
        Assert.NotNull(Get<object?>(form, "_adminKey"));
        Assert.Equal("Stop being an administrator", button.Text);
        Assert.True(Find<NavButton>(form, "Usage stats").Visible);
    }

    /// <summary>Fills the text field of the prompt titled <paramref name="title"/> and presses OK.</summary>
    static void Reply(string title, string text)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title + " – WelveVo");
            if (dlg is null) return;
            timer.Stop();
            All(dlg).OfType<TextBox>().Single().Text = text;
            Click(Find<Button>(dlg, "OK"));
        };
        timer.Start();
    }

    /// <summary>A key the window gets while it has focus, through its own shortcut handling.</summary>
    static bool Key(MainForm form, Keys keys)
    {
        var msg = Message.Create(form.Handle, 0x0100, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero);
        return (bool)typeof(MainForm).GetMethod("ProcessCmdKey", Private)!.Invoke(form, new object[] { msg, keys })!;
    }

    /// <summary>Ctrl+Alt+<paramref name="vk"/> pressed; the WM_HOTKEY Windows would post goes through Mono's queue (as in InputTests).</summary>
    static bool PressHotkey(int vk)
    {
        Keyboard.Chord(true, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
        var (hwnd, id) = Keyboard.Press(vk);
        Keyboard.Key(vk, false);
        Keyboard.Chord(false, NativeMethods.VK_LCONTROL, NativeMethods.VK_LMENU);
        if (hwnd == IntPtr.Zero) return false;
        Keyboard.PostHotkey(hwnd, id);
        return true;
    }
}
