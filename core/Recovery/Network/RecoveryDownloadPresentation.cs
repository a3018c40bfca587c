using System.Globalization;

namespace RO3.Recovery.Network;

/// <summary>Which transfer figures a stage shows, and how the speed reads.</summary>
public static class RecoveryDownloadPresentation
{
    public static bool ShowsSpeed(string stage) => stage is "Downloading" or "Repairing";

    public static bool ShowsRemainingTime(string stage) => ShowsSpeed(stage);

    public static bool ShowsByteCounter(string stage) => ShowsSpeed(stage);

    /// <summary>Decimal units: 12,345,678 bytes a second reads <c>DL 12.3 MB/s</c>.</summary>
    public static string Speed(long bytesPerSecond)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytesPerSecond);
        int unit = 0;
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        return "DL " + value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit] + "/s";
    }
}
