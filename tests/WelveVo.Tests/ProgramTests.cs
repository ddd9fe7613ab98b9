using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using WelveVo.Licensing;
using WelveVo.UI;
using static WelveVo.Tests.WindowDriver;

namespace WelveVo.Tests;

/// <summary>
/// WelveVo.exe started as a person starts it (its own HKLM under MONO_REGISTRY_PATH, its own
/// APPDATA), seen through the X display it shares with the tests; and the window's macro file
/// changing under it.
/// </summary>
[Collection("HKLM")]
public sealed class ProgramTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "welvevo-prog-" + Guid.NewGuid().ToString("N"));
    readonly string? _appData = Environment.GetEnvironmentVariable("APPDATA");
    Process? _app;

    public void Dispose()
    {
        if (_app is { HasExited: false }) { _app.Kill(); _app.WaitForExit(); }
        _app?.Dispose();
        Environment.SetEnvironmentVariable("APPDATA", _appData);
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public void ServerCode_ShowsItsBoxAndCopiesTheCodeOfThisMachineGuid()
    {
        const string guid = "6f1c2a9e-0b7d-4e43-9a51-3c8e2f7d1b60";
        string expected;
        using (var crypto = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            var saved = crypto.GetValue("MachineGuid");
            crypto.SetValue("MachineGuid", guid);
            expected = Activation.CurrentServerCode()!;
            if (saved is null) crypto.DeleteValue("MachineGuid"); else crypto.SetValue("MachineGuid", saved);
        }

        var p = Start("--server-code", @"microsoft\cryptography", ("MachineGuid", "string", guid));
        WaitFor(p, () => Windows().Any(w => w.Title == "WelveVo – server code" && w.Viewable));
        // Under X the clipboard is served by the process that set it, for as long as its box is open.
        string? copied = null;
        Ui(() => copied = Clipboard.GetText());
        Assert.Equal(expected, copied);
    }

    [Fact]
    public void Startup_WithStartModeTray_StaysInTheTrayAndGreetsUnlessTheNotificationIsOff()
    {
        var before = Windows().Select(w => w.Id).ToList();
        var p = Start("--startup", @"dorratix\welvevo", ("StartMode", "string", "Tray"));
        WaitFor(p, () => Windows().Any(w => w.Title.StartsWith("WelveVo is running.") && w.Viewable && !before.Contains(w.Id)));
        // The greeting comes after the first Show, so a window that was going to appear is mapped by now.
        var main = Assert.Single(Windows(), w => w.Title == "WelveVo" && !before.Contains(w.Id));
        Assert.False(main.Viewable);
        p.Kill();
        p.WaitForExit();
        string logs = Path.Combine(_root, "appdata", "Dorratix", "WelveVo", "Logs");
        Directory.Delete(logs, true);

        // The installer's "Startup notification" switch off: the same start, and no balloon.
        before = Windows().Select(w => w.Id).ToList();
        p = Start("--startup", @"dorratix\welvevo", ("StartMode", "string", "Tray"), ("ShowStartupNotification", "int", "0"));
        WaitFor(p, () => Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => File.ReadAllText(f).Contains("\tSTART\t")));
        // A greeting follows START within a fraction of a second.
        for (int i = 0; i < 30; i++, Thread.Sleep(100))
            Assert.DoesNotContain(Windows(), w => w.Title.StartsWith("WelveVo is running.") && !before.Contains(w.Id));
    }

    [Fact]
    public void AnotherSessionsSaveIsReloadedWhenTheWindowIsActivated() => Ui(() =>
    {
        var (policy, file) = Library(_root, "a", Text("Signature", "", null));
        var form = Open(policy);
        var other = new MacroStore(file, policy);
        other.Load();
        other.Library.Macros.Add(Text("Address", "", null));
        other.Save();

        // Mono raises Activated only through a window manager, which Xvfb has none of: raise it as focus would.
        typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { EventArgs.Empty });
        Pump(() => Get<ListView>(form, "_list").Items.Count == 2);
        Assert.Equal("Reloaded changes made in another session.", Get<ToolStripStatusLabel>(form, "_statusLast").Text);
        Close(form);
    });

    [Fact]
    public void AFileThatFailsToLoadLeavesTheWindowReadOnlyAndTheFileUntouched() => Ui(() =>
    {
        var (policy, file) = Library(_root, "a");
        var bytes = "MHK1"u8.ToArray().Concat(new byte[] { 1, 9, 9, 9 }).ToArray();
        File.WriteAllBytes(file, bytes);
        var form = Open(policy);
        var banner = Get<Label>(form, "_banner");
        Assert.True(banner.Visible);
        Assert.Contains("Your file has NOT been changed.", banner.Text);
        Assert.False(Get<Control>(form, "_btnNew").Enabled);
        Assert.False(Get<Control>(form, "_btnText").Enabled);
        Close(form);
        Assert.Equal(bytes, File.ReadAllBytes(file));
    });

    [Fact]
    public void RunningApps_LeavesOutShellsItselfAndWhatPolicyBlocks()
    {
        var policy = new SecurityPolicy();
        Assert.True(RunningApps.IsExcluded(@"C:\Program Files\WelveVo\WelveVo.EXE", policy));
        Assert.True(RunningApps.IsExcluded("ApplicationFrameHost", policy));   // shell, not on the blocked list
        Assert.True(RunningApps.IsExcluded("certutil.exe", policy));            // blocked, not on the shell list
        Assert.True(RunningApps.IsExcluded(" ", policy));
        Assert.False(RunningApps.IsExcluded("notepad.exe", policy));
    }

    /// <summary>Starts WelveVo.exe with the values of one HKLM key written in Mono's registry files of its own.</summary>
    Process Start(string args, string keyPath, params (string Name, string Type, string Value)[] values)
    {
        var key = Directory.CreateDirectory(Path.Combine(_root, "registry", "LocalMachine", "software", keyPath));
        File.WriteAllText(Path.Combine(key.FullName, "values.xml"),
            "<values>" + string.Concat(values.Select(v => $"<value name=\"{v.Name}\" type=\"{v.Type}\">{v.Value}</value>")) + "</values>");
        // A first-run trial request, should one be made, goes to a closed port on this machine.
        var policy = Directory.CreateDirectory(Path.Combine(_root, "registry", "LocalMachine", "software", "policies", "dorratix", "welvevo"));
        File.WriteAllText(Path.Combine(policy.FullName, "values.xml"),
            "<values><value name=\"LicenceServerUrl\" type=\"string\">https://127.0.0.1:9/</value></values>");
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelveVo.exe")}\" {args}") { UseShellExecute = false };
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "registry");
        psi.EnvironmentVariables["APPDATA"] = Path.Combine(_root, "appdata");
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return _app = Process.Start(psi)!;
    }

    static void WaitFor(Process p, Func<bool> done)
    {
        for (int i = 0; !done(); i++)
        {
            if (p.HasExited || i > 300) throw new TimeoutException("WelveVo.exe did not get there.");
            Thread.Sleep(100);
        }
    }

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);
    [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr d);
    [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr kids, out int n);
    [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr name);
    [DllImport("libX11.so.6")] static extern int XGetWindowAttributes(IntPtr d, IntPtr w, byte[] attributes);

    /// <summary>Every named top-level window on the display and whether it is on screen (map_state IsViewable, x86-64 layout).</summary>
    static List<(IntPtr Id, string Title, bool Viewable)> Windows()
    {
        _ = SystemInformation.WorkingArea; // installs Mono's X error handler: a window closing meanwhile is not fatal
        var d = XOpenDisplay(IntPtr.Zero);
        XQueryTree(d, XDefaultRootWindow(d), out _, out _, out var kids, out int n);
        var list = new List<(IntPtr, string, bool)>();
        for (int i = 0; i < n; i++)
        {
            var w = Marshal.ReadIntPtr(kids, i * IntPtr.Size);
            var attributes = new byte[256];
            if (XFetchName(d, w, out var name) != 0 && XGetWindowAttributes(d, w, attributes) != 0)
                list.Add((w, Marshal.PtrToStringAnsi(name), BitConverter.ToInt32(attributes, 92) == 2));
        }
        XCloseDisplay(d);
        return list;
    }
}
