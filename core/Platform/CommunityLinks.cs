/*
 * Builds the four footer links once, from the launcher feed and config.ini. Load reads config.ini
 * and passes its text through RegionEndpoints.ApplyTo with the region profile. The constructor
 * then runs one shared rule for each link key.
 */
using Ro3.Launcher.Platform.Notices;
using RO3.Recovery.Region;

namespace Ro3.Launcher.Platform;

public sealed record CommunityLink(string Label, string Url, bool Visible);

/// <summary>The footer links: the feed's, else config.ini's; hidden when neither names one.</summary>
public sealed class CommunityLinks
{
    private CommunityLinks(Func<string, string?, CommunityLink> link, LauncherLinks feed)
    {
        Website = link("Website", feed.Website);
        Discord = link("Discord", feed.Discord);
        Facebook = link("Facebook", feed.Facebook);
        YouTube = link("YouTube", feed.YouTube);
    }

    public CommunityLink Website { get; }
    public CommunityLink Discord { get; }
    public CommunityLink Facebook { get; }
    public CommunityLink YouTube { get; }

    public static CommunityLinks Load(string baseDir, RegionProfile profile, LauncherLinks feed)
    {
        string config = RegionEndpoints.ApplyTo(ConfigText.ReadFileOrEmpty(Path.Combine(baseDir, "config.ini")), profile);
        return new CommunityLinks((key, fromFeed) =>
        {
            // A feed value counts only when WebLink.IsAbsoluteHttp accepts it; otherwise the
            // config.ini entry with the same key is used.
            string? url = WebLink.IsAbsoluteHttp(fromFeed) ? fromFeed : ConfigText.Get(config, key);
            if (url is null)
            {
                // With neither source, the link keeps an empty URL and stays hidden.
                return new CommunityLink(key, string.Empty, false);
            }
            // The website reads as its host; the others by name.
            string label = key == "Website" && Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : key;
            return new CommunityLink(label, url, true);
        }, feed);
    }
}
