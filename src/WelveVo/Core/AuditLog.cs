using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace WelveVo.Core;

/// <summary>
/// Append-only local audit trail. One file per month so a single file never grows without bound,
/// and old months are pruned. Records WHO did WHAT and WHEN — in the UTC timezone explicitly so the
/// timestamp is unambiguous — plus the Windows logon user and session ID, which is what you need on a
/// shared terminal server.
/// </summary>
public static class AuditLog
{
    private static string? _dir;
    private static readonly object Sync = new();

    /// <summary>
    /// Runs under the lock, so buffered lines reach the file before any line from a concurrent
    /// Write.
    /// </summary>
    public static void Initialise(string logDirectory)
    {
        lock (Sync)
        {
            _dir = logDirectory;
            foreach (string line in Pending) Append(line);
            Pending.Clear();
            PruneOldLogs();
        }
    }

    public static void Write(string evt, string detail = "")
    {
        // Resolve the session ID up front, outside the lock.
        int session = 0;
        try { session = Process.GetCurrentProcess().SessionId; } catch { }

        // Tab-separated; control characters in the detail are sanitised away.
        string line = string.Join('\t', DateTime.UtcNow.ToString("O"),
                                        $"{System.Environment.UserDomainName}\\{System.Environment.UserName}",
                                        System.Environment.MachineName,
                                        "S" + session,
                                        evt,
                                        Sanitise(detail));
        lock (Sync)
        {
            // Until Initialise, at most 200 lines are held in memory and later ones are dropped.
            if (_dir == null) { if (Pending.Count < 200) Pending.Add(line); return; }
            Append(line);
        }
    }

    private static readonly System.Collections.Generic.List<string> Pending = new();

    private static void Append(string line)
    {
        // The file name uses the current UTC month, so every line written in the same UTC month
        // lands in the same file.
        try { File.AppendAllText(Path.Combine(_dir!, "audit-" + DateTime.UtcNow.ToString("yyyyMM") + ".log"),
                                 line + Environment.NewLine, Encoding.UTF8); }
        catch { } // an audit failure must never break the app
    }

    /// <summary>Keep 13 months of records, drop anything older.</summary>
    private static void PruneOldLogs()
    {
        try
        {
            // Age is judged by last write time, not the month in the name, and pruning only runs
            // at Initialise.
            foreach (string f in Directory.GetFiles(_dir!, "audit-*.log"))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddMonths(-13)) File.Delete(f);
        }
        catch { }
    }

    private static string Sanitise(string s)
    {
        // Cap the length so a pathological value can't bloat the file, and drop control characters.
        var b = new StringBuilder(Math.Min(s.Length, 400));
        // Tabs and newlines are control characters too, so a detail can never add columns or split
        // a record across lines.
        foreach (char c in s.Take(400))
            b.Append(char.IsControl(c) ? ' ' : c);
        return b.ToString();
    }
}
