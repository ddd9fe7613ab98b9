using System.Reflection;
using WelveVo.UI;

namespace WelveVo.Tests;

/// <summary>
/// Drives windows as a person would: finds controls by their text, clicks them, and answers boxes
/// through Application.OpenForms; each test body runs on a UI thread of its own.
/// </summary>
internal static class WindowDriver
{
    internal static T Get<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    internal static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    internal static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().Single(c => c.Text.Replace("&", "") == text);

    internal static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });

    /// <summary>
    /// Answers the next boxes in order, each by its title and the button a person would press;
    /// a timer does it from inside the box's own message loop. Returns the titles answered.
    /// </summary>
    internal static List<string> Answer(params (string Title, string Button)[] answers)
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

    internal static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The window did not get ready.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>A text snippet typing its own name, with an optional abbreviation and Ctrl+Alt hotkey.</summary>
    internal static Macro Text(string name, string category, string? abbrev, int hotkey = 0) => new()
    {
        Name = name, Category = category, Kind = MacroKind.Text, Abbreviation = abbrev,
        Trigger = hotkey == 0 ? null : new HotkeyBinding { Ctrl = true, Alt = true, Key = hotkey },
        Steps = new() { new MacroStep { Type = StepType.Text, Text = name } },
    };

    /// <summary>Points APPDATA at a fresh folder under <paramref name="root"/> and saves a library where the window will look for it.</summary>
    internal static (SecurityPolicy, string) Library(string root, string name, params Macro[] macros)
    {
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(root, name));
        var policy = SecurityPolicy.Load();
        policy.SharedLibraryPath = Path.Combine(root, "shared");
        // The window's first-run trial request goes to a closed port on this machine, never out.
        typeof(SecurityPolicy).GetProperty(nameof(SecurityPolicy.LicenceServerUrl))!.SetValue(policy, "https://127.0.0.1:9/");
        var dir = Environment.ExpandEnvironmentVariables(policy.DataPath);
        Directory.CreateDirectory(dir);
        var store = new MacroStore(Path.Combine(dir, "macros.dat"), policy);
        store.Library.Macros.AddRange(macros);
        store.Save();
        return (policy, store.FilePath);
    }

    internal static List<Macro> Load(SecurityPolicy policy, string file)
    {
        var store = new MacroStore(file, policy);
        store.Load();
        return store.Library.Macros;
    }

    internal static MainForm Open(SecurityPolicy policy)
    {
        var form = new MainForm(policy, false, MachineSettings.Load(), false);
        form.Show();
        // Ready once the store and shared folders are loaded and the buttons leave their busy state.
        try { Pump(() => Get<MacroStore?>(form, "_store") is not null && !form.UseWaitCursor); }
        catch (TimeoutException) { throw new TimeoutException($"store={Get<MacroStore?>(form, "_store")} wait={form.UseWaitCursor} status={Get<ToolStripStatusLabel>(form, "_statusStore").Text} banner={Get<Label>(form, "_banner").Text}"); }
        return form;
    }

    internal static void Close(MainForm form)
    {
        typeof(MainForm).GetField("_reallyExit", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, true);
        form.Close();
        form.Dispose();
    }

    /// <summary>
    /// Runs the body on its own UI thread. Mono's WindowsFormsSynchronizationContext posts to the
    /// one thread that first made it, so this thread gets a context posting to its own control.
    /// </summary>
    internal static void Ui(Action body)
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
