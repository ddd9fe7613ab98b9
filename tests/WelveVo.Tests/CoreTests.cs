/*
 * Exercises the rules the rest of the program relies on: SecurityPolicy checks on triggers,
 * abbreviations, macros and process lists; MacroStore's file header, encryption and read-only
 * fallback; signed template packages; key normalisation; summaries; data folder resolution; the
 * audit log; and text tokens. Tests that need a policy or store build their own. Where a test
 * touches process-wide state, such as the HKLM policy key or the audit log's static folder, it
 * restores or resets it. KeyMacro, Down and Up build the fixtures, and TempDir gives each test its
 * own folder.
 */
using System.Text.Json;
using Microsoft.Win32;
using WelveVo.Native;

// The stand-in's keyboard, APPDATA and HKLM are process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelveVo.Tests;

/// <summary>The rules the whole program rests on: policy, the macro file, templates and the small helpers.</summary>
public class CoreTests
{
    /// <summary>
    /// Ctrl+Alt+Q passes ValidateTrigger in the first test, so when a macro built here is refused,
    /// the cause lies in its steps.
    /// </summary>
    static Macro KeyMacro(params MacroStep[] steps) => new()
    {
        Name = "Paste", Trigger = new HotkeyBinding { Ctrl = true, Alt = true, Key = 'Q' }, Steps = steps.ToList(),
    };

    /// <summary>
    /// Steps hold raw Windows virtual-key codes: 0x11 is Ctrl, 0x10 Shift, 0x12 Alt and 0xA2 left
    /// Ctrl.
    /// </summary>
    static MacroStep Down(int vk) => new() { Type = StepType.KeyDown, VirtualKey = vk };
    static MacroStep Up(int vk) => new() { Type = StepType.KeyUp, VirtualKey = vk };

    /// <summary>
    /// Acceptance comes back as null and refusal as a message, so the assertions match on message
    /// fragments.
    /// </summary>
    [Fact]
    public void Triggers_refuse_standard_and_reserved_shortcuts()
    {
        var p = new SecurityPolicy();
        Assert.Null(p.ValidateTrigger(new HotkeyBinding { Ctrl = true, Alt = true, Key = 'Q' }));
        // F8 passes with no modifier, while Shift+Q on its own is refused for lacking Ctrl or Alt.
        Assert.Null(p.ValidateTrigger(new HotkeyBinding { Key = VirtualKeys.F8 }));
        Assert.Contains("Ctrl or Alt", p.ValidateTrigger(new HotkeyBinding { Shift = true, Key = 'Q' }));
        Assert.Contains("standard Windows shortcut", p.ValidateTrigger(new HotkeyBinding { Ctrl = true, Key = VirtualKeys.C }));
        Assert.Contains("reserved", p.ValidateTrigger(new HotkeyBinding { Alt = true, Key = VirtualKeys.Tab }));
        // A modifier such as Shift cannot be the main key, even with Ctrl held.
        Assert.Contains("main key", p.ValidateTrigger(new HotkeyBinding { Ctrl = true, Key = NativeMethods.VK_SHIFT }));
        Assert.Contains("blocked", p.ValidateTrigger(new HotkeyBinding { Ctrl = true, Key = VirtualKeys.Apps }));
    }

    [Fact]
    public void Abbreviations_need_a_symbol_when_short_and_no_spaces()
    {
        var p = new SecurityPolicy();
        // Four plain letters pass, but the two-letter "bp" needs a symbol. A single "/" is outside
        // the 2–20 length range.
        Assert.Null(p.ValidateAbbreviation(";sig"));
        Assert.Null(p.ValidateAbbreviation("addr"));
        Assert.Contains("symbol", p.ValidateAbbreviation("bp"));
        Assert.Contains("spaces", p.ValidateAbbreviation("/a b"));
        Assert.Contains("2–20", p.ValidateAbbreviation("/"));
    }

    [Fact]
    public void Macros_are_checked_for_chords_keys_text_and_limits()
    {
        var p = new SecurityPolicy();
        // Ctrl down, V down, V up, Ctrl up is a plain paste chord and passes.
        Assert.Null(p.ValidateMacro(KeyMacro(Down(0x11), Down('V'), Up('V'), Up(0x11))));
        // Ctrl and Alt are held when Delete goes down, which makes the security-screen chord.
        Assert.Contains("security screen", p.ValidateMacro(KeyMacro(Down(0x11), Down(0x12), Down(VirtualKeys.Delete))));
        // Left Ctrl (0xA2) with Escape is still caught as the Start menu chord, so side-specific
        // modifier codes count as well.
        Assert.Contains("Start menu", p.ValidateMacro(KeyMacro(Down(0xA2), Down(VirtualKeys.Escape))));
        Assert.Contains("VBA", p.ValidateMacro(KeyMacro(Down(0x12), Down(VirtualKeys.F11))));
        Assert.Contains("blocked for security", p.ValidateMacro(KeyMacro(Down(VirtualKeys.LWin))));
        Assert.Contains("Record some keystrokes", p.ValidateMacro(KeyMacro()));
        // Steps alone are not enough: with neither Trigger nor Abbreviation set, the macro is
        // refused.
        Assert.Contains("hotkey or an abbreviation", p.ValidateMacro(new Macro { Name = "x", Steps = { Down('A') } }));

        // The BEL character makes this text refused. The same step is then reused for the length
        // and step-type checks.
        var text = new Macro { Name = "t", Kind = MacroKind.Text, Abbreviation = ";t", Steps = { new() { Type = StepType.Text, Text = "a\u0007" } } };
        Assert.Contains("control characters", p.ValidateMacro(text));
        // The text is one character over the policy's own MaxTextLength, so the test follows
        // whatever limit the policy sets.
        text.Steps[0].Text = new string('x', p.MaxTextLength + 1);
        Assert.Contains("too long", p.ValidateMacro(text));
        text.Steps = new() { Down('A') };
        Assert.Contains("cannot contain key presses", p.ValidateMacro(text));
        // Four 10-second delays add up to 40s, which is over the 30s playback limit.
        var slow = KeyMacro(Enumerable.Range(0, 4).Select(_ => new MacroStep { Type = StepType.Delay, DelayMs = 10000 }).ToArray());
        Assert.Contains("30s limit", p.ValidateMacro(slow));
        // The abbreviation is set so that only the repeat count of 51 can cause the refusal.
        Assert.Contains("Repeat count", p.ValidateMacro(new Macro { Name = "r", Abbreviation = ";r", RepeatCount = 51, Steps = { Down('A') } }));
        var scoped = KeyMacro(Down('A'), Up('A'));
        scoped.OnlyInApps.Add("WINWORD.EXE");
        Assert.Null(p.ValidateMacro(scoped));
        // Validation leaves the scope list as it was and does not rewrite its entries.
        Assert.Equal(new[] { "WINWORD.EXE" }, scoped.OnlyInApps);     // the scope is kept, and checked
        // A single blocked name in the scope makes the whole macro fail.
        scoped.OnlyInApps.Add("cmd");
        Assert.Contains("blocked application", p.ValidateMacro(scoped));
    }

    [Fact]
    public void Blocked_applications_win_over_the_allowed_list_read_from_policy()
    {
        var p = new SecurityPolicy();
        // Matching ignores the folder, the case and the .EXE suffix, so this full path still
        // resolves to cmd.
        Assert.False(p.IsProcessAllowed(@"C:\Windows\System32\CMD.EXE", out var why));
        Assert.Contains("cmd", why);
        Assert.True(p.IsProcessAllowed("notepad.exe", out _));

        // Each value is saved first, so the finally block can put the key back exactly as it was.
        bool existed = Registry.LocalMachine.OpenSubKey(SecurityPolicy.PolicyKeyPath) != null;
        var names = new[] { "AllowedProcesses", "BlockedProcesses", "MaxMacros", "AllowTextMacros", "LicenceServerUrl" };
        var saved = names.ToDictionary(n => n, n => Registry.LocalMachine.OpenSubKey(SecurityPolicy.PolicyKeyPath)?.GetValue(n));
        using (var k = Registry.LocalMachine.CreateSubKey(SecurityPolicy.PolicyKeyPath))
        {
            // The allowed list is one string split on semicolons and commas, with mixed case and
            // an optional .exe. The blocked list is a multi-string.
            k.SetValue("AllowedProcesses", "winword; Notepad.exe, cmd");
            k.SetValue("BlockedProcesses", new[] { "outlook" }, RegistryValueKind.MultiString);
            // Loading raises a MaxMacros of 0 to 1, as asserted below.
            k.SetValue("MaxMacros", 0, RegistryValueKind.DWord);
            k.SetValue("AllowTextMacros", 0, RegistryValueKind.DWord);
            // The address is plain http; Load reports it with https, as asserted below.
            k.SetValue("LicenceServerUrl", "http://plain.example/");
        }
        try
        {
            var managed = SecurityPolicy.Load();
            Assert.True(managed.IsPolicyManaged);
            // Notepad matches "Notepad.exe" in the list. Excel is not listed, so it gets the IT
            // message. Cmd stays refused even though it is in the allowed list.
            Assert.True(managed.IsProcessAllowed("notepad", out _));
            Assert.False(managed.IsProcessAllowed("excel", out why));
            Assert.Contains("approved by IT", why);
            Assert.False(managed.IsProcessAllowed("cmd", out _));
            Assert.False(managed.IsProcessAllowed("outlook", out _));
            Assert.Equal(1, managed.MaxMacros);
            Assert.False(managed.AllowTextMacros);
            Assert.StartsWith("https://", managed.LicenceServerUrl);
        }
        finally
        {
            // The key goes back as it was, so a running licence stand-in keeps its LicenceServerUrl.
            if (!existed) Registry.LocalMachine.DeleteSubKeyTree(SecurityPolicy.PolicyKeyPath, false);
            else using (var k = Registry.LocalMachine.CreateSubKey(SecurityPolicy.PolicyKeyPath))
                foreach (var n in names)
                    if (saved[n] is { } v) k.SetValue(n, v); else k.DeleteValue(n, false);
        }
    }

    [Fact]
    public void Store_saves_encrypted_and_loads_back_and_sees_another_writer()
    {
        var dir = TempDir();
        var file = Path.Combine(dir, "macros.dat");
        var store = new MacroStore(file, new SecurityPolicy());
        store.Load();
        store.Library.Macros.Add(KeyMacro(Down('A'), Up('A')));
        store.Save();

        // The file begins with the ASCII magic MHK1 and a flag byte. The flag is 1 here; the next
        // test shows a 0 flag with plain JSON being refused.
        var bytes = File.ReadAllBytes(file);
        Assert.Equal("MHK1", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(1, bytes[4]);
        // The macro name must not appear anywhere in the bytes read as text.
        Assert.DoesNotContain("Paste", System.Text.Encoding.UTF8.GetString(bytes));

        // A second store on the same file acts as another writer.
        var other = new MacroStore(file, new SecurityPolicy());
        other.Load();
        Assert.Equal("Paste", Assert.Single(other.Library.Macros).Name);
        // Right after its own save and the other's load, the first store reports no outside
        // change.
        Assert.False(store.HasExternalChanges());
        // Clearing the other store's library only changes memory, so the timestamp below is the
        // only thing that changes on disk.
        other.Library.Macros.Clear();
        // A write time five minutes older still counts as a change, so any difference is noticed,
        // not only a newer time.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-5));
        Assert.True(store.HasExternalChanges());
    }

    [Fact]
    public void Store_refuses_a_plain_file_or_a_corrupt_one_and_stays_read_only()
    {
        var dir = TempDir();
        var plain = Path.Combine(dir, "plain.dat");
        // The header is well formed but the flag is 0 and the body is plain JSON, which the policy
        // refuses because it requires encryption.
        File.WriteAllBytes(plain, "MHK1"u8.ToArray().Append((byte)0).Concat(JsonSerializer.SerializeToUtf8Bytes(new MacroLibrary())).ToArray());
        var store = new MacroStore(plain, new SecurityPolicy());
        Assert.Throws<InvalidDataException>(store.Load);
        Assert.True(store.IsReadOnly);
        Assert.Contains("requires encryption", store.ReadOnlyReason);
        // A store that failed to load keeps a reason and throws on Save instead of overwriting the
        // file.
        Assert.Throws<InvalidOperationException>(store.Save);

        var corrupt = Path.Combine(dir, "corrupt.dat");
        // The flag says encrypted, but the three bytes after it cannot be decrypted.
        File.WriteAllBytes(corrupt, "MHK1"u8.ToArray().Append((byte)1).Concat(new byte[] { 1, 2, 3 }).ToArray());
        store = new MacroStore(corrupt, new SecurityPolicy());
        Assert.Throws<InvalidDataException>(store.Load);
        Assert.True(store.IsReadOnly);
        // The three bytes after the 5-byte header are unchanged, so the failed load left the file
        // alone.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(corrupt).Skip(5));
    }

    [Fact]
    public void Templates_unpack_only_with_the_signing_admins_key()
    {
        // Two keys made from different secrets; only the signer's public key opens the package.
        using var admin = AdminKey.FromSecret("admin one"u8.ToArray());
        using var other = AdminKey.FromSecret("admin two"u8.ToArray());
        var lib = new TemplateLibrary { SectionName = "Sales", Folders = { new TemplateFolder { Name = "Replies", Macros = { KeyMacro(Down('A'), Up('A')) } } } };
        var text = TemplateCodec.Pack(lib, admin);
        var policy = new SecurityPolicy();

        var back = TemplateCodec.Unpack(text, admin.PublicKeyBase64, policy, out var error);
        Assert.Null(error);
        // Unpacking flattens the folders into AllMacros and sets each macro's Category to its
        // folder name.
        Assert.Equal("Replies", Assert.Single(back!.AllMacros).Category);

        Assert.Null(TemplateCodec.Unpack(text, other.PublicKeyBase64, policy, out error));
        Assert.Contains("signature invalid", error);
        // With no administrator key configured, unpacking is refused outright.
        Assert.Null(TemplateCodec.Unpack(text, null, policy, out error));
        Assert.Contains("administrator key", error);

        // The package is a JSON object whose Payload is base64-encoded JSON. Changing the section
        // name inside and re-encoding it keeps the envelope valid but breaks the signature.
        var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(text)!;
        var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(envelope["Payload"]));
        envelope["Payload"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json.Replace("Sales", "Salez")));
        Assert.Null(TemplateCodec.Unpack(JsonSerializer.Serialize(envelope), admin.PublicKeyBase64, policy, out error));
        Assert.Contains("signature invalid", error);
    }

    [Fact]
    public void Normalise_drops_stray_releases_and_closes_held_keys_in_reverse()
    {
        // The leading X release has no matching press and is dropped. Ctrl and Shift are still
        // held after A, so their releases are added Shift first, then Ctrl: 17, 16, 65, 65, 16,
        // 17.
        var steps = KeyRecorder.Normalise(new[] { Up('X'), Down(0x11), Down(0x10), Down('A'), Up('A') });
        Assert.Equal(new[] { "KeyDown:17", "KeyDown:16", "KeyDown:65", "KeyUp:65", "KeyUp:16", "KeyUp:17" },
                     steps.Select(s => $"{s.Type}:{s.VirtualKey}"));
    }

    [Fact]
    public void Summary_names_chords_and_cuts_long_text()
    {
        // Left Ctrl wrapped around C down and up becomes one "Ctrl+C" chord, and the delay is
        // shown as a pause in ms.
        Assert.Equal("Ctrl+C, [pause 200ms]", KeyMacro(Down(0xA2), Down('C'), Up('C'), Up(0xA2), new MacroStep { Type = StepType.Delay, DelayMs = 200 }).Summary());
        var text = new Macro { Kind = MacroKind.Text, Steps = { new() { Type = StepType.Text, Text = "Dear\r\nSir" } } };
        // CRLF becomes " ↵ " and the text is wrapped in quotes. With a limit of 6, the opening
        // quote, four letters and the ellipsis fill it, so no closing quote is added.
        Assert.Equal("“Dear ↵ Sir”", text.Summary());
        Assert.Equal("“Dear…", text.Summary(6));
    }

    [Fact]
    public async Task AppPaths_uses_the_policy_folder_or_falls_back_to_AppData()
    {
        var dir = Path.Combine(TempDir(), "data");
        var policy = new SecurityPolicy();
        // Reflection writes DataPath on a fresh policy so the test can choose the folder.
        typeof(SecurityPolicy).GetProperty(nameof(SecurityPolicy.DataPath))!.SetValue(policy, dir);
        var loc = await AppPaths.ResolveAsync(policy, _ => { }, CancellationToken.None);
        Assert.Equal(dir, loc!.Directory);
        Assert.False(loc.IsFallback);
        // Resolving also creates the log folder.
        Assert.True(Directory.Exists(loc.LogDirectory));

        // A folder under /proc cannot be created. DriveWaitSeconds of 0 keeps the test from
        // waiting for it, so the result is the fallback folder ending in WelveVo.
        typeof(SecurityPolicy).GetProperty(nameof(SecurityPolicy.DataPath))!.SetValue(policy, "/proc/nope/data");
        typeof(SecurityPolicy).GetProperty(nameof(SecurityPolicy.DriveWaitSeconds))!.SetValue(policy, 0);
        loc = await AppPaths.ResolveAsync(policy, _ => { }, CancellationToken.None);
        Assert.True(loc!.IsFallback);
        Assert.EndsWith("WelveVo", loc.Directory);
    }

    [Fact]
    public void AuditLog_holds_lines_until_initialised_and_strips_control_characters()
    {
        var dir = TempDir();
        // The log is process-wide: a window test may have initialised it already.
        typeof(AuditLog).GetField("_dir", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        // This line is written before Initialise, yet it is asserted to reach the file, so lines
        // written early are held until then.
        AuditLog.Write("EARLY", "before");
        AuditLog.Initialise(dir);
        // The tab becomes one space and CR and LF a space each, so the message cannot add columns
        // or lines.
        AuditLog.Write("SAVE", "two\tcolumns\r\nlines");
        var lines = File.ReadAllLines(Directory.GetFiles(dir, "audit-*.log").Single());
        Assert.Contains(lines, l => l.Contains("\tEARLY\tbefore"));
        Assert.Contains(lines, l => l.EndsWith("\tSAVE\ttwo columns  lines"));
    }

    [Fact]
    public void TextTokens_expand_at_playback_and_keep_unknown_braces()
    {
        var now = new DateTime(2026, 3, 9, 14, 5, 0);
        int reads = 0;
        var text = TextTokens.Expand("{DAY} {date} {clipboard}{clipboard} {nope}", now, () => { reads++; return "x\u0001y"; });
        Assert.Equal($"Monday {now.ToShortDateString()} xyxy {{nope}}", text);
        Assert.Equal(1, reads);
        // Sanitise keeps CR, LF and tab but drops NUL.
        Assert.Equal("a\r\n\tb", TextTokens.Sanitise("a\r\n\t\u0000b"));
    }

    internal static string TempDir()
    {
        // A GUID name gives each call its own folder under the temp path.
        var dir = Path.Combine(Path.GetTempPath(), "welvevo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
