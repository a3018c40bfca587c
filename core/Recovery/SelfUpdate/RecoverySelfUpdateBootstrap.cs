using System.Diagnostics;
using Ro3.Launcher.Platform;

namespace RO3.Recovery.SelfUpdate;

/// <summary>
/// The second half of a self-update, run by the downloaded launcher: once the old launcher has
/// closed, copy this executable over it and start it.
/// </summary>
public static class RecoverySelfUpdateBootstrap
{
    private const string ApplyArgument = "--apply-self-update";

    /// <returns>Null unless the arguments ask for the update; then 0 when the updated launcher started, else 1.</returns>
    public static int? TryApplyFromCommandLine(string[] args, string mainExePath)
    {
        if (args is not [ApplyArgument, var target])
        {
            return null;
        }
        try
        {
            var waited = Stopwatch.StartNew();
            while (SharedInstanceLock.IsHeld() && waited.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(250);
            }
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(mainExePath, target, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 5)
                {
                    // The old launcher may still hold its file for a moment.
                    Thread.Sleep(500);
                }
            }
            using var started = Process.Start(new ProcessStartInfo(target) { UseShellExecute = false });
            return started is null ? 1 : 0;
        }
        catch (Exception error)
        {
            LauncherEventSink.TrackEvent("self_update_apply_failed:" + error.GetType().Name);
            return 1;
        }
    }
}
