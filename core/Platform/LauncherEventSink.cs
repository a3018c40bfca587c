namespace Ro3.Launcher.Platform;

/// <summary>Appends one line per event to <c>logs/events.log</c> beside the launcher.</summary>
public static class LauncherEventSink
{
    private static readonly object Gate = new();

    public static void TrackEvent(string name, string payload = "{}")
    {
        try
        {
            lock (Gate)
            {
                string folder = Path.Combine(LauncherEnvironment.BaseDirectory, "logs");
                Directory.CreateDirectory(folder);
                File.AppendAllText(
                    Path.Combine(folder, "events.log"),
                    LauncherClock.UtcNow.ToString("O") + "\t" + name + "\t" + payload + "\n");
            }
        }
        catch (Exception)
        {
            // Telemetry never breaks the launcher.
        }
    }
}
