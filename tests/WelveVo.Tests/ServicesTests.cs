using System.Runtime.InteropServices;
using System.Text;
using WelveVo.Native;

namespace WelveVo.Tests;

/// <summary>The services MainForm leans on: text expansion, settings, shared templates, admin sign-in and usage stats.</summary>
[Collection("Keyboard stand-in")] // the stand-in's key state and hook chain are process-wide
public class ServicesTests
{
    /// <summary>
    /// Sends one key edge to Keyboard; Key and Type build presses and whole strings from it.
    /// </summary>
    static void Hold(int vk, bool down) => Keyboard.Key(vk, down);
    static void Key(int vk) { Hold(vk, true); Hold(vk, false); }
    /// <summary>
    /// Letters are sent as their upper-case character code, which is also their virtual-key code,
    /// and ';' as 0xBA, the OEM key that gives ';' unshifted and ':' with Shift.
    /// </summary>
    static void Type(string text) { foreach (char c in text) Key(c == ';' ? 0xBA : char.ToUpperInvariant(c)); }

    /// <summary>Runs posts at once, so Matched is seen as soon as the key is pressed.</summary>
    sealed class Inline : SynchronizationContext
    {
        /// <summary>
        /// Runs the callback at once on the posting thread, so Matched has fired before the next
        /// key is sent.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    [Fact]
    public void Typing_an_abbreviation_raises_Matched_with_the_count_to_erase()
    {
        var hits = new List<(Guid, int)>();
        bool allowed = true;
        var id = Guid.NewGuid();
        using var expander = new TextExpander(new Inline()) { ForegroundAllowed = () => allowed };
        expander.Matched += (m, erase) => hits.Add((m, erase));
        expander.SetAbbreviations(new[] { (";Sig", id) });

        Type("re;sig");
        // ";sig" ends inside "re;sig" and is matched regardless of case, so the event asks for its
        // four characters to be erased.
        Assert.Equal(new[] { (id, 4) }, hits);
        // Enter clears what has been typed so far, so the later "g" does not complete ";si".
        Type(";si"); Key((int)Keys.Enter); Type("g");          // Enter starts over
        Hold(NativeMethods.VK_LSHIFT, true); Key(0xBA); Hold(NativeMethods.VK_LSHIFT, false);
        Type("sig");                                          // ":sig" is not ";sig"
        // Each of the next two lines blocks matching in a different way: a ForegroundAllowed that
        // returns false, then Suspended set to true.
        allowed = false; Type(";sig"); allowed = true;
        expander.Suspended = true; Type(";sig"); expander.Suspended = false;
        // Only the first match counts; the six attempts that follow all fail.
        Assert.Single(hits);

        // Windows marks SendInput's keys injected; a hook in front of the expander marks them so.
        NativeMethods.LowLevelKeyboardProc inject = (n, w, l) =>
        {
            // Offset 8 of KBDLLHOOKSTRUCT is its flags field, after vkCode and scanCode.
            Marshal.WriteInt32(l, 8, (int)NativeMethods.LLKHF_INJECTED);
            return NativeMethods.CallNextHookEx(IntPtr.Zero, n, w, l);
        };
        // Installed after the expander's hook, so it runs first and flags every key as injected
        // before the expander sees it.
        var hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, inject, IntPtr.Zero, 0);
        Type(";sig");
        Assert.Single(hits);
        // Reinstalls the expander's hook in front of the marking hook, so the next keys reach it
        // unflagged.
        expander.Reattach();                                   // back in front: sees the real keys again
        Type(";SIG");
        NativeMethods.UnhookWindowsHookEx(hook);
        // Keeps the delegate reachable while the native hook can still call it.
        GC.KeepAlive(inject);
        Assert.Equal(2, hits.Count);
    }

    [Fact]
    public void Settings_round_trip_and_fall_back_to_defaults()
    {
        var dir = CoreTests.TempDir();
        // A folder with no settings file yields defaults.
        var fresh = UserSettings.Load(dir);
        Assert.Equal("System", fresh.Theme);
        Assert.True(fresh.CheatSheetEnabled);

        var folder = Guid.NewGuid();
        new UserSettings { Theme = "Dark", RemoteDesktopMode = true, CheatSheetHotkey = new() { Ctrl = true, Key = 'K' }, CollapsedFolders = { folder } }.Save(dir);
        var back = UserSettings.Load(dir);
        Assert.Equal("Dark", back.Theme);
        Assert.True(back.RemoteDesktopMode);
        Assert.Equal(new HotkeyBinding { Ctrl = true, Key = 'K' }, back.CheatSheetHotkey);
        Assert.Equal(folder, Assert.Single(back.CollapsedFolders));

        File.WriteAllText(Path.Combine(dir, "settings.json"), "{ not json");
        // A settings file that does not parse also falls back to defaults instead of throwing.
        Assert.Equal("System", UserSettings.Load(dir).Theme);
    }

    [Fact]
    public void Published_templates_reach_other_stores_and_forgeries_are_refused()
    {
        var policy = new SecurityPolicy { SharedLibraryPath = CoreTests.TempDir() };
        using var admin = AdminKey.FromSecret("MH-AAAAA-BBBBB-CCCCC-DDDDD"u8.ToArray());
        using var stranger = AdminKey.FromSecret("someone else"u8.ToArray());
        string pub = admin.PublicKeyBase64, userDir = CoreTests.TempDir();
        var macro = new Macro { Name = "Thanks", Kind = MacroKind.Text, Abbreviation = ";ty", Steps = { new() { Type = StepType.Text, Text = "Thank you" } } };

        var mine = new TemplateStore(policy, CoreTests.TempDir());
        var lib = new TemplateLibrary { HideLicencePage = true, Folders = { new TemplateFolder { Name = "Replies", Macros = { macro } } } };
        mine.Publish(lib, admin);
        // Publishing raises the revision, here from 0 to 1.
        Assert.Equal(1, lib.Revision);

        var theirs = new TemplateStore(policy, userDir);
        // A second store reading the same shared folder loads the published library; true means
        // its content changed.
        Assert.True(theirs.Refresh(pub, force: false));
        Assert.Equal("Thanks", Assert.Single(theirs.Library.AllMacros).Name);
        Assert.False(theirs.Refresh(pub, force: false));      // unchanged since the last read
        // A fresh store reads the HideLicencePage flag without a prior Refresh.
        Assert.True(new TemplateStore(policy, userDir).PeekHideLicence(pub));

        // Edits go to a copy, so theirs.Library keeps revision 1 until the copy is published as
        // revision 2.
        var next = theirs.Library.Clone();
        next.Folders[0].Name = "Customer replies";
        theirs.Publish(next, admin);
        Assert.True(mine.Refresh(pub, force: false));
        Assert.Equal(2, mine.Library.Revision);

        // With a key that did not sign the file, a forced refresh still reports a change and
        // leaves the library empty.
        Assert.True(mine.Refresh(stranger.PublicKeyBase64, force: true));
        Assert.Empty(mine.Library.Folders);

        var file = Directory.GetFiles(policy.SharedLibraryPath).Single();
        File.WriteAllText(file, TemplateCodec.Pack(new TemplateLibrary { SectionName = "Forged", Revision = 9 }, stranger));
        Assert.True(theirs.Refresh(pub, force: false));
        // The file now carries a stranger's signature, so revision 9 is refused and the library
        // drops back to an empty one at revision 0.
        Assert.Equal(0, theirs.Library.Revision);
    }

    [Fact]
    public void Admin_code_signs_in_restores_signs_out_and_locks_after_wrong_codes()
    {
        const string code = "MH-ABCDE-FGHJK-LMNPQ-RSTUV";
        using var licensed = AdminKey.FromSecret(Encoding.UTF8.GetBytes(code));
        using var other = AdminKey.FromSecret("MH-00000"u8.ToArray());
        string pub = licensed.PublicKeyBase64, dir = CoreTests.TempDir();

        // The leading space and lower case still match the code.
        using var key = AdminSession.SignIn(" mh-abcde-fghjk-lmnpq-rstuv", dir, pub);   // as typed
        Assert.Equal(pub, key?.PublicKeyBase64);
        Assert.Equal(pub, AdminSession.Restore(dir, pub)?.PublicKeyBase64);
        Assert.Null(AdminSession.Restore(dir, other.PublicKeyBase64));             // the licence's key changed
        AdminSession.SignOut(dir);
        Assert.Null(AdminSession.Restore(dir, pub));

        // Five wrong codes in a row start the lockout.
        for (int i = 0; i < 5; i++) Assert.Null(AdminSession.SignIn("MH-ABCDE-FGHJK-LMNPQ-RSTUW", dir, pub));
        Assert.True(AdminSession.LockRemaining > TimeSpan.Zero);
        Assert.Null(AdminSession.SignIn(code, dir, pub));                          // locked, even for the right code
    }

    [Fact]
    public void Two_users_runs_add_up_over_the_range_and_older_days_fall_out()
    {
        var shared = CoreTests.TempDir();
        var today = new DateTime(2026, 3, 9);
        // 1440 characters at four a second: six minutes saved a run.
        var template = new Macro { Kind = MacroKind.Text, Steps = { new() { Type = StepType.Text, Text = new string('x', 1440) } } };
        var a = new UsageStats(shared, UsageStats.UserId("LIC-1", "S-1-5-21-1001"));
        var b = new UsageStats(shared, UsageStats.UserId("LIC-1", "S-1-5-21-1002"));

        // The true/false argument only affects TemplateRuns; the false run still counts towards
        // Runs, hours and days.
        a.Record(template, true, today);
        // Flushing with no Stats folder keeps the record in memory, and the flush at 146 writes it
        // along with the new one.
        a.Flush(today);                                        // no Stats folder yet: kept for later
        Directory.CreateDirectory(Path.Combine(shared, "Stats"));
        a.Record(template, true, today.AddDays(-30));
        a.Flush(today);
        a.Record(template, false, today.AddDays(-29));
        a.Flush(today);
        b.Record(template, true, today.AddDays(-1));
        b.Flush(today);

        // The 30 days are 2026-02-08 to 2026-03-09, so the run at -30 is left out. That leaves
        // three runs: today and -29 from a, -1 from b. At 6 minutes each that is 18 minutes, or
        // 0.3 hours.
        var s = UsageStats.Aggregate(shared, 30, today);
        Assert.Equal(3, s.Runs);
        Assert.Equal(2, s.ActiveUsers);
        Assert.Equal(0.3, s.HoursSaved, 6);
        // Only today's and b's runs were recorded with true.
        Assert.Equal(2, s.TemplateRuns[template.Id.ToString("N")]);
        Assert.Equal(30, s.RunsByDay.Count);
        Assert.Equal(new[] { "2026-02-08", "2026-03-09" }, new[] { s.RunsByDay.Keys.First(), s.RunsByDay.Keys.Last() });
        Assert.Equal(new[] { 1, 0, 1, 1 }, new[] { s.RunsByDay["2026-02-08"], s.RunsByDay["2026-03-01"], s.RunsByDay["2026-03-08"], s.RunsByDay["2026-03-09"] });
        // One file per user.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(shared, "Stats")).Length);
    }
}
