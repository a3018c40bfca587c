/*
 * Appends whichever of HTTPServer, NoticesUrl and SelfUpdateBase the config text lacks. The last
 * two are built from the text's own HTTPServer when it has one, and from the profile's release
 * server otherwise.
 */
namespace RO3.Recovery.Region;

/// <summary>Completes config text with the region's published endpoints where it names none.</summary>
public static class RegionEndpoints
{
    public static string ApplyTo(string configText, RegionProfile profile)
    {
        string httpServer = ConfigText.Get(configText, "HTTPServer") ?? profile.ReleaseServer;
        var text = new System.Text.StringBuilder(configText);
        // Puts each appended key on its own line. Empty text gets no leading newline, so it starts
        // with the first key.
        if (text.Length > 0 && text[^1] != '\n')
        {
            text.Append('\n');
        }
        Append(text, configText, "HTTPServer", httpServer);
        Append(text, configText, "NoticesUrl", httpServer + "notices.json");
        Append(text, configText, "SelfUpdateBase", httpServer + "launcher/");
        return text.ToString();
    }

    private static void Append(System.Text.StringBuilder text, string configText, string key, string value)
    {
        if (ConfigText.Get(configText, key) is null)
        {
            text.Append(key).Append('=').Append(value).Append('\n');
        }
    }
}
