using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WelveVo.Core;

/// <summary>Memory housekeeping for a program that mostly sits hidden in the tray.</summary>
public static class Perf
{
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);

    /// <summary>
    /// Collects, then hands the working set back to Windows: after a hidden start the pages the
    /// layout touched are not needed again until the window opens.
    /// </summary>
    public static void Trim()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // Only a saving: a platform without the call loses nothing.
        try { using var p = Process.GetCurrentProcess(); EmptyWorkingSet(p.Handle); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException) { }
    }
}
