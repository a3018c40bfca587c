/*
 * Exercises the notices and status features end to end: a feed published by a local site is
 * fetched into the cache, loaded with fallback to a baked copy and resolved per language. It also
 * covers maintenance gating of the primary button, queue status fetching and formatting, the
 * config migrations, and community links. Every test shares one cache file under the launcher's
 * base directory. The constructor creates its folder and Dispose deletes the file, so each test
 * starts with no cached feed. ReleaseSite serves files from its server folder over real HTTP on
 * loopback.
 */
using Ro3.Launcher.Platform;
using Ro3.Launcher.Platform.Notices;
using Ro3.Launcher.Platform.Queue;
using RO3.Recovery.Region;

namespace Ro3.Launcher.Tests;

public sealed class NoticesTests : IDisposable
{
    /// <summary>
    /// n1 has several languages but no Portuguese tag or body, n2 only a non-English title, and n3
    /// no title at all, so resolving must fall back and drop one. The second banner's link is one
    /// that HasLink rejects.
    /// </summary>
    private const string Feed = """
        {"notices":[
          {"id":"n1","kind":"update","date":"2026-12-01","color":"#112233","tag":{"en":"Update"},
           "title":{"en":"Patch","pt":"Atualização"},"body":{"en":"See [notes](https://example.org/n)"}},
          {"id":"n2","kind":"event","title":{"zh":"活动"}},
          {"id":"n3","body":{"en":"no title"}}],
         "banners":[{"id":"b1","image":"https://cdn.example/b1.png","link":"https://example.org/b1"},{"id":"b2","image":"https://cdn.example/b2.png","link":"javascript:x"}],
         "maintenance":{"start":"2026-12-13T01:00:00Z","end":"2026-12-13T03:00:00Z"},
         "links":{"discord":"https://discord.example/ro3","website":"ftp://nope","register":"https://example.org/join"}}
        """;

    /// <summary>
    /// Load reads this file first, and a successful RefreshPublishedAsync writes the published feed
    /// here.
    /// </summary>
    private static string Cache => Path.Combine(LauncherEnvironment.BaseDirectory, "cache", "notices.json");

    [Fact]
    public async Task APublishedFeedBecomesTheCacheAndADamagedCacheFallsBackToTheBakedCopy()
    {
        using var site = new ReleaseSite();
        File.WriteAllText(site.Dir.File("server/notices.json"), Feed);
        // The site's config.ini holds HTTPServer set to the site URL, so after the current
        // region's endpoints are applied the notices URL is that root plus notices.json.
        string url = NoticesProvider.DeriveNoticesUrl(RegionEndpoints.ApplyTo(File.ReadAllText(site.Dir.File("config.ini")), RegionProfile.Current));
        Assert.Equal(site.Url + "notices.json", url);
        // The derived URL comes first, followed by one fixed fallback.
        Assert.Equal([url, "https://patch.na.example/notices.json"], NoticesProvider.CandidateUrls(url));

        // The refresh writes the cache, so Load given only an empty JSON object still resolves the
        // published title.
        Assert.True(await NoticesProvider.RefreshPublishedAsync(url, LauncherEnvironment.BaseDirectory));
        Assert.Equal("Patch", NoticesProvider.Load("{}").Resolve("en")[0].Title);
        // A fetched file that is not a notices feed makes the refresh return false, and the next
        // assertion shows the cached feed is left byte for byte as it was.
        Assert.False(await NoticesProvider.RefreshPublishedAsync(site.Url + "files/Data/a.pak", LauncherEnvironment.BaseDirectory));
        Assert.Equal(Feed, File.ReadAllText(Cache));

        // A truncated cache cannot be parsed, so Load falls back to the baked text it was given,
        // and an empty baked text then yields no notices.
        File.WriteAllText(Cache, "{\"notices\":[");
        const string baked = "{\"notices\":[{\"title\":{\"en\":\"Baked\"}}]}";
        Assert.Equal("Baked", NoticesProvider.Load(baked).Resolve("en")[0].Title);
        Assert.Empty(NoticesProvider.Load("").Resolve("en"));
    }

    [Fact]
    public void TextsFallBackToEnglishThenTheFirstGivenAndUntitledNoticesAreLeftOut()
    {
        File.WriteAllText(Cache, Feed);
        var feed = NoticesProvider.Load("");

        // For "pt", n1 takes the Portuguese title but the English tag and body, n2 takes its only
        // title, and n3 is dropped for having none, giving a count of 2.
        var pt = feed.Resolve("pt");
        Assert.Equal(2, pt.Count);
        Assert.Equal(new ResolvedNotice("Update", "Atualização", "See [notes](https://example.org/n)", "2026-12-01", "update", "#112233"), pt[0]);
        Assert.Equal("活动", pt[1].Title);
        Assert.Equal([true, false], feed.Banners.Select(b => b.HasLink));
        // The register link is returned only when it uses https, and the same link over http gives
        // null.
        Assert.Equal("https://example.org/join", ShellRegionPolicy.RegisterUrlFor(feed.Links));
        Assert.Null(ShellRegionPolicy.RegisterUrlFor(feed.Links with { Register = "http://example.org/join" }));
    }

    [Fact]
    public void MaintenanceHoldsPlayAndRepairAndPutsItsEndOnTheButton()
    {
        // The window counts as active at Start but not at End, and a null window is never active.
        var window = new MaintenanceWindow(DateTimeOffset.Parse("2026-12-13T01:00:00Z"), DateTimeOffset.Parse("2026-12-13T03:00:00Z"));
        var active = MaintenanceGate.Evaluate(window, window.Start);
        Assert.True(active.IsActive);
        Assert.False(MaintenanceGate.Evaluate(window, window.End).IsActive);
        Assert.False(MaintenanceGate.Evaluate(null, window.Start).IsActive);

        // Play during maintenance clears both flags, and its label is the heading, a newline, then
        // the format filled with End in local time. Download keeps the first flag true. The
        // default gate (outside maintenance) keeps both flags true and gives no label.
        var play = MaintenanceGate.Apply(PrimaryActionKind.Play, active, "Maintenance", window, "until {0:HH:mm}");
        Assert.Equal(new MaintenanceGateResult(false, false, "Maintenance\nuntil " + window.End.ToLocalTime().ToString("HH:mm")), play);
        Assert.Equal(new MaintenanceGateResult(true, false, null), MaintenanceGate.Apply(PrimaryActionKind.Download, active, "M", window, "{0}"));
        Assert.Equal(new MaintenanceGateResult(true, true, null), MaintenanceGate.Apply(PrimaryActionKind.Play, default, "M", window, "{0}"));
    }

    [Fact]
    public async Task QueueStatusIsFetchedPickedAndFormattedAndMissesBackOff()
    {
        using var site = new ReleaseSite();
        // Odin sits at position 12 with 130 s left, and Loki at position 40 with 30 s left.
        File.WriteAllText(site.Dir.File("server/queue.json"),
            """{"clusters":[{"name":"Odin","position":12,"etaSeconds":130,"full":false},{"name":"Loki","position":40,"etaSeconds":30,"full":false}]}""");
        var status = await QueueStatusFetcher.FetchAsync(site.Url + "queue.json");
        Assert.Null(await QueueStatusFetcher.FetchAsync(site.Url + "missing.json"));

        // Pick chooses Loki at position 40 over Odin at 12, even though Odin has the longer ETA.
        var longest = QueueStatusPresentation.Pick(status);
        Assert.Equal("Loki", longest!.Name);
        // Passing true prefixes the cluster name. 30 s is under a minute and gets the "< 1" text,
        // 130 s is formatted as 3 minutes, and a zero ETA uses the position-only format.
        Assert.Equal("Loki: #40 < 1 min", QueueStatusPresentation.Format(longest, true, "#{0} {1}", "full", "#{0}", "{0} min", "< 1 min"));
        Assert.Equal("#12 3 min", QueueStatusPresentation.Format(status!.Clusters[0], false, "#{0} {1}", "full", "#{0}", "{0} min", "< 1 min"));
        Assert.Equal("#5", QueueStatusPresentation.Format(new("A", 5, 0, false), false, "#{0} {1}", "full", "#{0}", "{0} min", "<1"));
        var full = new QueueStatus { Clusters = [.. status.Clusters, new QueueCluster("Thor", 0, 0, true)] };
        // Once a full cluster is added it is picked ahead of the queued ones and formatted with
        // the "full" text alone. An empty status picks null, and null formats as an empty string.
        Assert.Equal("full", QueueStatusPresentation.Format(QueueStatusPresentation.Pick(full), false, "", "full", "", "", ""));
        Assert.Null(QueueStatusPresentation.Pick(new QueueStatus()));
        Assert.Equal(string.Empty, QueueStatusPresentation.Format(null, false, "", "", "", "", ""));

        // Starting at 3 s, each miss doubles the delay (6, 12, 24, 48), the next double of 96 is
        // capped at 60, and a success resets it to 3.
        var schedule = new QueueStatusSchedule();
        Assert.Equal([3, 6, 12, 24, 48, 60, 60, 3],
            new[] { true, false, false, false, false, false, false, true }.Select(a => schedule.Next(a).TotalSeconds));
    }

    [Fact]
    public void EachMigrationRewritesOrRemovesOnlyWhatItShould()
    {
        using var dir = new TempDir();
        string config = dir.File("config.ini");
        // Only the HTTPServer line's host is rewritten, and NoticesUrl on the same legacy host is
        // left alone. A second run finds nothing to change, and a missing file also returns false.
        File.WriteAllText(config, "HTTPServer=http://legacy-patch.na.example/ro3/\r\nNoticesUrl=http://legacy-patch.na.example/n.json\r\n");
        Assert.True(NaCdnHostMigration.TryMigrate(config));
        Assert.Equal("HTTPServer=https://patch.na.example/ro3/\r\nNoticesUrl=http://legacy-patch.na.example/n.json\r\n", File.ReadAllText(config));
        Assert.False(NaCdnHostMigration.TryMigrate(config));
        Assert.False(NaCdnHostMigration.TryMigrate(dir.File("missing.ini")));

        // Only the SelfUpdateBase value changes, and the comment line and the Website line on the
        // legacy host pass through untouched.
        Assert.Equal("# keep\nSelfUpdateBase=https://patch.na.example/launcher/\nWebsite=http://legacy-update.na.example/\n",
            NaEndpointMigration.ApplySelfUpdateBase("# keep\nSelfUpdateBase=http://legacy-update.na.example/launcher/\nWebsite=http://legacy-update.na.example/\n"));

        // The Asia migration returns the number of rewritten lines, here HTTPServer and NoticesUrl
        // for 2. The scrub then drops the QueueStatusUrl line for 1, and a second scrub finds
        // nothing.
        File.WriteAllText(config, "Region=Asia\nHTTPServer=https://legacy-patch.asia.example/a/\nNoticesUrl=https://legacy-patch.asia.example/n.json\nQueueStatusUrl=https://retired.asia.example/q\nAuthDomain=login.asia.example\n");
        Assert.Equal(2, AsiaCdnHostMigration.TryMigrate(config));
        Assert.Equal(1, AsiaConfigEndpointScrub.TryScrub(config));
        Assert.Equal("Region=Asia\nHTTPServer=https://patch.asia.example/a/\nNoticesUrl=https://patch.asia.example/n.json\nAuthDomain=login.asia.example\n",
            File.ReadAllText(config));
        Assert.Equal(0, AsiaConfigEndpointScrub.TryScrub(config));
    }

    [Fact]
    public void CommunityLinksPreferTheFeedAndFallBackToConfig()
    {
        using var dir = new TempDir();
        // The feed's website uses ftp and is ignored, so the config value wins and is shown by its
        // host name. The feed's community link beats the config's older one. The YouTube entry has
        // no value anywhere and stays hidden.
        File.WriteAllText(dir.File("config.ini"), "Website=https://www.ro3.example/home\nDiscord=https://discord.example/old\n");
        var links = CommunityLinks.Load(dir.Path, RegionProfile.Current,
            new LauncherLinks("ftp://nope", "https://discord.example/ro3", null, null, null));

        Assert.Equal(new CommunityLink("www.ro3.example", "https://www.ro3.example/home", true), links.Website);
        Assert.Equal("https://discord.example/ro3", links.Discord.Url);
        Assert.False(links.YouTube.Visible);
        // The window fills the footer once its applied signature (null at first) differs.
        var none = new LauncherLinks(null, null, null, null, null);
        Assert.NotNull(none.Signature);
        Assert.NotEqual(none.Signature, (none with { Discord = "https://discord.example/ro3" }).Signature);
    }

    /// <summary>
    /// Tests in this assembly run one at a time, so the shared cache file never sees two tests at
    /// once.
    /// </summary>
    public NoticesTests() => Directory.CreateDirectory(Path.GetDirectoryName(Cache)!);

    public void Dispose() => File.Delete(Cache);
}
