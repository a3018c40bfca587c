/*
 * Lets the self-update step claim the run: a returned code means exit with it, and null means
 * start normally. A thrown exception logs its type name and is treated as handled with exit code
 * 1.
 */
namespace Ro3.Launcher.Platform;

public readonly record struct SelfUpdateGateResult(bool Handled, int ExitCode);

/// <summary>Runs the self-update step of the command line before anything else starts.</summary>
public static class SelfUpdateGate
{
    public static SelfUpdateGateResult Evaluate(string[] args, Func<string[], string, int?> apply, string mainExePath)
    {
        try
        {
            return apply(args, mainExePath) is int code ? new(true, code) : new(false, 0);
        }
        catch (Exception error)
        {
            LauncherEventSink.TrackEvent("self_update_apply_failed:" + error.GetType().Name);
            return new(true, 1);
        }
    }
}
