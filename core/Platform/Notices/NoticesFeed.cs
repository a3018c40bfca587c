/*
 * Parses the notices JSON into a private Feed shape. Banners, the maintenance window and the links
 * are exposed as parsed, while notice texts are resolved per language on demand. TryParse returns
 * null for malformed JSON or a JSON null, which lets callers fall back to another source. Missing
 * collections default to empty, and missing links default to all null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ro3.Launcher.Platform.Notices;

/// <summary>A notice in one language.</summary>
public sealed record ResolvedNotice(string? Tag, string Title, string Body, string? Date, string Kind, string? AppearanceColor);

public sealed record BannerEntry(
    string Id,
    [property: JsonPropertyName("image")] string ImageUrl,
    [property: JsonPropertyName("link")] string? LinkUrl)
{
    /// <summary>
    /// Only an absolute http or https link counts, so a relative or null link gives false.
    /// </summary>
    public bool HasLink => WebLink.IsAbsoluteHttp(LinkUrl);
}

public sealed record MaintenanceWindow(DateTimeOffset Start, DateTimeOffset End);

/// <summary>The feed's links; <see cref="Signature"/> changes whenever one of them does.</summary>
public sealed record LauncherLinks(string? Website, string? Discord, string? Facebook, string? YouTube, string? Register)
{
    /// <summary>
    /// Null links join as empty text, so the result changes whenever any single link changes and
    /// can be compared between feeds.
    /// </summary>
    public string Signature => string.Join("\n", Website, Discord, Facebook, YouTube, Register);
}

/// <summary>
/// The operators' notices feed: notices with texts per language, banners, a maintenance window and
/// the launcher's links.
/// </summary>
public sealed class NoticesFeed
{
    /// <summary>
    /// Web defaults bind camelCase names case-insensitively, so "notices" fills Notices.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly Feed _feed;

    private NoticesFeed(Feed feed) => _feed = feed;

    /// <summary>
    /// The last fallback: no notices, banners, maintenance window or links.
    /// </summary>
    internal static NoticesFeed Empty { get; } = new(new Feed());

    public IReadOnlyList<BannerEntry> Banners => _feed.Banners;
    public MaintenanceWindow? Maintenance => _feed.Maintenance;
    public LauncherLinks Links => _feed.Links;

    /// <summary>Each text in <paramref name="language"/>, else English, else the first given; notices without a title are left out.</summary>
    public IReadOnlyList<ResolvedNotice> Resolve(string language)
        => _feed.Notices
            .Select(n => (Notice: n, Title: Pick(n.Title, language)))
            .Where(n => !string.IsNullOrEmpty(n.Title))
            .Select(n => new ResolvedNotice(
                Pick(n.Notice.Tag, language), n.Title!, Pick(n.Notice.Body, language) ?? string.Empty, n.Notice.Date, n.Notice.Kind ?? string.Empty, n.Notice.Color))
            .ToList();

    /// <summary>
    /// Example: for {"pt":"Olá","de":"Hallo"} and "zh", neither zh nor en exists, so the first
    /// value the dictionary enumerates is returned. A null or empty map gives null, which drops a
    /// notice when it is the title.
    /// </summary>
    private static string? Pick(Dictionary<string, string>? texts, string language)
        => texts is null || texts.Count == 0 ? null : texts.GetValueOrDefault(language) ?? texts.GetValueOrDefault("en") ?? texts.Values.First();

    /// <summary>The feed in <paramref name="json"/>, or null when it is not one.</summary>
    internal static NoticesFeed? TryParse(string json)
    {
        try
        {
            // A JSON literal null deserialises to null and also yields null.
            return JsonSerializer.Deserialize<Feed>(json, Options) is { } feed ? new NoticesFeed(feed) : null;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught; other exceptions reach the caller.
            return null;
        }
    }

    private sealed class Feed
    {
        public List<Notice> Notices { get; set; } = [];
        public List<BannerEntry> Banners { get; set; } = [];
        public MaintenanceWindow? Maintenance { get; set; }
        public LauncherLinks Links { get; set; } = new(null, null, null, null, null);
    }

    private sealed class Notice
    {
        public string? Kind { get; set; }
        public string? Date { get; set; }
        public string? Color { get; set; }
        /// <summary>
        /// Each text map goes from a language code to that language's text.
        /// </summary>
        public Dictionary<string, string>? Tag { get; set; }
        public Dictionary<string, string>? Title { get; set; }
        public Dictionary<string, string>? Body { get; set; }
    }
}

internal static class WebLink
{
    internal static bool IsAbsoluteHttp(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
