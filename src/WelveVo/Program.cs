/*
 * Runs the app as one instance per session. A named mutex tells whether this process is the first.
 * A later launch only signals a named auto-reset event and exits with 0. The first instance either
 * handles --server-code by showing and copying an activation code, or loads policy, settings and
 * theme, builds the main form and runs the message loop. A thread-pool wait on the same event
 * brings the main form forward each time a later launch signals it.
 */
using WelveVo.Core;
using WelveVo.UI;
using WelveVo.Licensing;

namespace WelveVo;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // isFirst is false when another process in this session already holds the name. The using
        // keeps the mutex alive until Main returns, which keeps later launches out.
        using var mutex = new Mutex(true, @"Local\Dorratix.WelveVo.SingleInstance", out bool isFirst);

        if (!isFirst)
        {
            // This is null if the first instance has not yet created its event, which it does only
            // after building the form. In that case the later launch exits without showing
            // anything.
            using var existing = TryOpenShowEvent();
            existing?.Set();
            return 0;
        }

        if (args.Any(a => a.Equals("--server-code", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            string code = Activation.CurrentServerCode() ?? "unavailable";
            // Clipboard access can throw, for example while another process holds the clipboard.
            // The dialog still shows the code either way.
            try { Clipboard.SetText(code); } catch { }
            MessageBox.Show(
                $"Server code for {Environment.MachineName}:\r\n\r\n{code}\r\n\r\n" +
                "It has been copied to the clipboard. Send it to Dorratix to activate this server.",
                "WelveVo – server code", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        bool startup = args.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase));

        ApplicationConfiguration.Initialize();
        // With CatchException, UI-thread exceptions go to ThreadException, which logs them and
        // warns instead of ending the process. Exceptions on other threads reach
        // UnhandledException, which only logs.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            AuditLog.Write("ERROR", e.Exception.GetType().Name + ": " + e.Exception.Message);
            MessageBox.Show("WelveVo hit an unexpected problem and recovered:\r\n\r\n" + e.Exception.Message,
                "WelveVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AuditLog.Write("FATAL", e.ExceptionObject?.ToString() ?? "");
        var policy = SecurityPolicy.Load();
        var settings = MachineSettings.Load();
        // A --startup launch hides to the tray unless the saved start mode is Window. For example,
        // --startup with StartMode.Window gives false.
        bool hideToTray = startup && settings.StartMode != StartMode.Window;

        Theme.Apply(Theme.Resolve(Theme.ReadSaved()));
        // In remote sessions ReduceMotion is on, so ToggleSwitch jumps instead of animating.
        Theme.ReduceMotion = SystemInformation.TerminalServerSession;
        var form = new MainForm(policy, hideToTray, settings, startup);

        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Dorratix.WelveVo.Show");
        // The callback runs on a pool thread, so BeginInvoke marshals ShowMain onto the UI thread.
        // Because executeOnlyOnce is false, every signal is handled. Failures such as a disposed
        // form are swallowed.
        var wait = ThreadPool.RegisterWaitForSingleObject(show, (_, _) =>
        {
            try { form.BeginInvoke(new Action(form.ShowMain)); } catch { }
        }, null, Timeout.Infinite, executeOnlyOnce: false);

        Application.Run(form);
        // Unregistering after the loop ends stops callbacks from reaching the closed form.
        wait.Unregister(null);
        return 0;
    }

    private static EventWaitHandle? TryOpenShowEvent()
    {
        try { return EventWaitHandle.OpenExisting(@"Local\Dorratix.WelveVo.Show"); }
        catch { return null; }
    }
}
