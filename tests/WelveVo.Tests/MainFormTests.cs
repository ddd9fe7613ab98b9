using System.Reflection;
using WelveVo.Licensing;
using WelveVo.UI;

namespace WelveVo.Tests;

/// <summary>
/// The main window as Program builds it, against a temporary data folder (APPDATA). Boxes and
/// dialogs are answered through Application.OpenForms, the way a person clicks them.
/// </summary>
public sealed class MainFormTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "welvevo-main-" + Guid.NewGuid().ToString("N"));
    private readonly string? _appData = Environment.GetEnvironmentVariable("APPDATA");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APPDATA", _appData);
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public void StartsOnSavedLibrary_GroupsAndFilters_UnlicensedAsksForLicence() => Ui(() =>
    {
        var (policy, file) = Library("a", Text("Signature", "Letters", "sig1"), Text("Address", "Letters", "addr9"), Text("Open notes", "Clinical", null, hotkey: 0x31));
        var form = Open(policy);
        var list = Get<ListView>(form, "_list");
        Assert.Equal(new[] { "Clinical", "Letters" }, list.Groups.Cast<ListViewGroup>().Select(g => g.Header).OrderBy(h => h));
        Assert.Equal(2, list.Groups.Cast<ListViewGroup>().Single(g => g.Header == "Letters").Items.Count);

        Get<SearchBox>(form, "_search").Box.Text = "sig";
        Assert.Equal("Signature", Assert.Single(list.Items.Cast<ListViewItem>()).Text);

        // No licence here: the window says so and every macro is switched off.
        Assert.Contains("NOT LICENSED", Get<Label>(form, "_licenseBadge").Text);
        Assert.True(Get<Label>(form, "_banner").Visible);
        Assert.Equal("Unlicensed", list.Items[0].SubItems[3].Text);

        var seen = Answer(("Licence required", "OK"));
        Click(Find<Button>(form, "New macro"));
        Assert.Equal(new[] { "Licence required" }, seen);
        Assert.True(Get<Dictionary<string, Control>>(form, "_pages")["licence"].Visible);
        Close(form);
        Assert.Equal(3, Load(policy, file).Count);
    });

    [Fact]
    public void DeleteRemovesMacroFromFileAfterYes() => Ui(() =>
    {
        var (policy, file) = Library("a", Text("Signature", "Letters", "sig1"), Text("Address", "Letters", "addr9"));
        var form = Open(policy);
        var list = Get<ListView>(form, "_list");
        list.Items.Cast<ListViewItem>().Single(i => i.Text == "Address").Selected = true;
        Answer(("WelveVo", "Yes"));
        Click(Find<Button>(form, "Delete"));
        Close(form);
        Assert.Equal("Signature", Assert.Single(Load(policy, file)).Name);
    });

    [Fact]
    public void ExportedFileImportsIntoAnotherLibrary_HotkeyClashComesInDisabled() => Ui(() =>
    {
        var (policyA, fileA) = Library("a", Text("Signature", "Letters", "sig1"), Text("Open notes", "Clinical", null, hotkey: 0x31));
        var a = Open(policyA);
        Click(Find<NavButton>(a, "Options"));
        Answer(("Export macros", "OK"), ("WelveVo", "OK"));
        Click(Find<Button>(a, "Export macros"));
        Close(a);
        var exported = Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(fileA)!, "Exchange"), "*.mhkx"));

        var (policyB, fileB) = Library("b", Text("Notes", "Clinical", null, hotkey: 0x31));
        var b = Open(policyB);
        var exchange = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(fileB)!, "Exchange")).FullName;
        File.Copy(exported, Path.Combine(exchange, Path.GetFileName(exported)));
        // Importing sits behind the licence check; the test begins behind it.
        typeof(MainForm).GetField("_license", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(b, new LicenseStatus(LicenseState.Valid, "Licensed for this test."));
        Click(Find<NavButton>(b, "Options"));
        var seen = Answer(("Import macros", "Import"), ("WelveVo", "OK"));
        Click(Find<Button>(b, "Import macros"));
        Close(b);

        Assert.Equal(new[] { "Import macros", "WelveVo" }, seen);
        var macros = Load(policyB, fileB);
        Assert.Equal(3, macros.Count);
        Assert.False(macros.Single(m => m.Name == "Open notes").Enabled);
        Assert.True(macros.Single(m => m.Name == "Signature").Enabled);
    });

    [Fact]
    public void ThemePickedInOptionsIsSavedInUserSettings() => Ui(() =>
    {
        var (policy, file) = Library("a");
        string saved = Theme.ReadSaved();
        var form = Open(policy);
        try
        {
            Click(Find<NavButton>(form, "Options"));
            Get<ComboBox>(form, "_themeBox").SelectedIndex = 2;
            Assert.Equal("Dark", UserSettings.Load(Path.GetDirectoryName(file)!).Theme);
        }
        finally
        {
            Close(form);
            Theme.WriteSaved(saved);
            Theme.Apply(Theme.Resolve(saved));
        }
    });

    // ---------------------------------------------------------------- helpers

    private static Macro Text(string name, string category, string? abbrev, int hotkey = 0) => new()
    {
        Name = name, Category = category, Kind = MacroKind.Text, Abbreviation = abbrev,
        Trigger = hotkey == 0 ? null : new HotkeyBinding { Ctrl = true, Alt = true, Key = hotkey },
        Steps = new() { new MacroStep { Type = StepType.Text, Text = name } },
    };

    /// <summary>Points APPDATA at a fresh folder and saves a library where the window will look for it.</summary>
    private (SecurityPolicy, string) Library(string name, params Macro[] macros)
    {
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(_root, name));
        var policy = SecurityPolicy.Load();
        policy.SharedLibraryPath = Path.Combine(_root, "shared");
        var dir = Environment.ExpandEnvironmentVariables(policy.DataPath);
        Directory.CreateDirectory(dir);
        var store = new MacroStore(Path.Combine(dir, "macros.dat"), policy);
        store.Library.Macros.AddRange(macros);
        store.Save();
        return (policy, store.FilePath);
    }

    private static List<Macro> Load(SecurityPolicy policy, string file)
    {
        var store = new MacroStore(file, policy);
        store.Load();
        return store.Library.Macros;
    }

    private static MainForm Open(SecurityPolicy policy)
    {
        var form = new MainForm(policy, false, MachineSettings.Load(), false);
        form.Show();
        // Ready once the store and shared folders are loaded and the buttons leave their busy state.
        try { Pump(() => Get<MacroStore?>(form, "_store") is not null && !form.UseWaitCursor); }
        catch (TimeoutException) { throw new TimeoutException($"store={Get<MacroStore?>(form, "_store")} wait={form.UseWaitCursor} status={Get<ToolStripStatusLabel>(form, "_statusStore").Text} banner={Get<Label>(form, "_banner").Text}"); }
        return form;
    }

    private static void Close(MainForm form)
    {
        typeof(MainForm).GetField("_reallyExit", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, true);
        form.Close();
        form.Dispose();
    }

    private static T Get<T>(MainForm form, string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    private static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().Single(c => c.Text.Replace("&", "") == text);

    private static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });

    /// <summary>
    /// Answers the next boxes in order, each by its title and the button a person would press;
    /// a timer does it from inside the box's own message loop. Returns the titles answered.
    /// </summary>
    private static List<string> Answer(params (string Title, string Button)[] answers)
    {
        var seen = new List<string>();
        var queue = new Queue<(string Title, string Button)>(answers);
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (queue.Count == 0) { timer.Stop(); return; }
            var (title, button) = queue.Peek();
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title && f is not MainForm);
            var b = box is null ? null : All(box).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == button);
            if (b is null) return;
            queue.Dequeue();
            seen.Add(title);
            Click(b);
        };
        timer.Start();
        return seen;
    }

    private static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The window did not get ready.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Runs the body on its own UI thread. Mono's WindowsFormsSynchronizationContext posts to the
    /// one thread that first made it, so this thread gets a context posting to its own control.
    /// </summary>
    private static void Ui(Action body)
    {
        Exception? error = null;
        bool auto = WindowsFormsSynchronizationContext.AutoInstall;
        var t = new Thread(() =>
        {
            using var marshal = new Control();
            _ = marshal.Handle;
            SynchronizationContext.SetSynchronizationContext(new ThreadContext(marshal));
            try { body(); } catch (Exception ex) { error = ex; }
        });
        WindowsFormsSynchronizationContext.AutoInstall = false;
        try
        {
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
        }
        finally { WindowsFormsSynchronizationContext.AutoInstall = auto; }
        if (error is not null) throw new Exception(error.Message, error);
    }

    private sealed class ThreadContext(Control marshal) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => marshal.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => marshal.Invoke(d, state);
    }
}
