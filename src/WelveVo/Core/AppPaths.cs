/*
 * Finds a writable data folder. The policy's path is retried every two seconds until the policy's
 * wait runs out. If the policy allows it, a WelveVo folder under the user's roaming AppData is
 * then tried once, and null means neither folder worked.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WelveVo.Core;

public static class AppPaths
{
    public static async Task<StorageLocation?> ResolveAsync(SecurityPolicy policy,
                                                            Action<string> progress, CancellationToken ct)
    {
        string primary = System.Environment.ExpandEnvironmentVariables(policy.DataPath);
        // A zero wait still gets one attempt, because the deadline is checked only after a failed
        // try.
        DateTime deadline = DateTime.UtcNow.AddSeconds(policy.DriveWaitSeconds);
        bool announced = false;

        while (true)
        {
            if (await Task.Run(() => TryPrepare(primary), ct))
                return new StorageLocation(primary, false);
            if (DateTime.UtcNow >= deadline) break;
            // The progress message is sent once, on the first failed try that still has time left.
            if (!announced) { progress.Invoke($"Waiting for your macro folder ({primary})…"); announced = true; }
            // Cancelling ct ends the wait with an OperationCanceledException rather than a null
            // result.
            await Task.Delay(2000, ct);
        }

        if (policy.AllowAppDataFallback)
        {
            string fallback = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                                           "WelveVo");
            // The true flag tells the caller that the AppData fallback, not the configured path,
            // is in use.
            if (await Task.Run(() => TryPrepare(fallback), ct))
                return new StorageLocation(fallback, true);
        }
        return null;
    }

    /// <summary>True when the directory exists/can be created and is fully usable right now.</summary>
    private static bool TryPrepare(string dir)
    {
        try
        {
            // A relative path resolves against the current directory here.
            dir = Path.GetFullPath(dir);
            string? root = Path.GetPathRoot(dir);
            // A missing drive or an unreachable share root returns false before anything is
            // created.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return false;
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(dir, "Logs"));
            // A write test catches read-only / disconnected drives that CreateDirectory alone can miss.
            string test = Path.Combine(dir, ".write-test");
            File.WriteAllText(test, "ok");
            File.Delete(test);
            return true;
        }
        catch { return false; }
    }
}
