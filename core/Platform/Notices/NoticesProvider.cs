using System.Reflection;
using RO3.Recovery.Region;

namespace Ro3.Launcher.Platform.Notices;

/// <summary>Where the feed comes from: the published copy, cached under <c>cache/</c>, or the one baked into the launcher.</summary>
public static class NoticesProvider
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static string CachePath(string baseDir) => Path.Combine(baseDir, "cache", "notices.json");

    /// <summary>The embedded resource ending <c>notices.json</c>, or empty.</summary>
    public static string ReadBaked(Assembly assembly)
    {
        string? name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("notices.json", StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            return string.Empty;
        }
        using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }

    /// <summary>The cached feed, else the baked one, else an empty feed.</summary>
    public static NoticesFeed Load(string baked)
        => NoticesFeed.TryParse(ConfigText.ReadFileOrEmpty(CachePath(LauncherEnvironment.BaseDirectory)))
            ?? NoticesFeed.TryParse(baked)
            ?? NoticesFeed.Empty;

    public static string DeriveNoticesUrl(string config)
        => ConfigText.Get(config, "NoticesUrl")
            ?? (ConfigText.Get(config, "HTTPServer") is { } server ? server + "notices.json" : string.Empty);

    public static string DefaultPublishedUrl => RegionProfile.Current.NoticesUrl;

    /// <summary>The url, then the region's published one.</summary>
    public static IEnumerable<string> CandidateUrls(string url) => new[] { url, DefaultPublishedUrl }.Distinct();

    /// <summary>Fetches the feed; a valid one becomes the cache, written whole and then moved into place.</summary>
    public static async Task<bool> RefreshPublishedAsync(string url, string baseDir)
    {
        try
        {
            string json = await Http.GetStringAsync(url).ConfigureAwait(false);
            if (NoticesFeed.TryParse(json) is null)
            {
                return false;
            }
            string cache = CachePath(baseDir);
            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            await File.WriteAllTextAsync(cache + ".tmp", json).ConfigureAwait(false);
            File.Move(cache + ".tmp", cache, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException
            or UnauthorizedAccessException or InvalidOperationException or UriFormatException)
        {
            return false;
        }
    }
}
