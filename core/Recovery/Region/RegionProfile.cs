/*
 * Loads the install's region from config.ini in the application's base directory on the first read
 * of Current, then caches it. Region=Asia in any letter case selects Asia, and any other or absent
 * value gives NA. The release server, notices URL, and legacy and retired hosts are fixed per
 * region, while queue status URLs and the SDK origin come from the file.
 */
namespace RO3.Recovery.Region;

/// <summary>
/// The install's region, read once from <c>Region=</c> in <c>config.ini</c> beside the launcher
/// (NA unless it says Asia), with the region's published endpoints.
/// </summary>
public sealed class RegionProfile
{
    /// <summary>
    /// Setting Current to null makes the next read load config.ini again.
    /// </summary>
    private static RegionProfile? _current;

    private RegionProfile(bool isAsia, IReadOnlyList<string> queueStatusUrls, string? sdkOrigin)
    {
        IsAsia = isAsia;
        QueueStatusUrls = queueStatusUrls;
        SdkOrigin = sdkOrigin;
    }

    internal static readonly RegionProfile NaDefaults = new(false, [], null);
    internal static readonly RegionProfile AsiaDefaults = new(true, [], null);

    public static RegionProfile Current
    {
        get => _current ??= Load(Path.Combine(AppContext.BaseDirectory, "config.ini"));
        internal set => _current = value;
    }

    public bool IsAsia { get; }
    public string LauncherExecutableName => "RO3Launcher.exe";
    public string FreshInstallDirectoryName => IsAsia ? "RO3 Asia" : "RO3";
    public IReadOnlyList<string> QueueStatusUrls { get; }
    internal string? SdkOrigin { get; }

    internal string ReleaseServer => IsAsia ? "https://patch.asia.example/" : "https://patch.na.example/";
    internal string NoticesUrl => ReleaseServer + "notices.json";
    internal string LegacyReleaseHost => IsAsia ? "legacy-patch.asia.example" : "legacy-patch.na.example";
    internal string? LegacySelfUpdateHost => IsAsia ? null : "legacy-update.na.example";
    internal IReadOnlyList<string> RetiredHosts => IsAsia ? ["retired.asia.example"] : [];

    internal static RegionProfile Load(string configPath)
    {
        string text = ConfigText.ReadFileOrEmpty(configPath);
        return new RegionProfile(
            string.Equals(ConfigText.Get(text, "Region"), "Asia", StringComparison.OrdinalIgnoreCase),
            ConfigText.All(text, "QueueStatusUrl"),
            ConfigText.Get(text, "SdkOrigin"));
    }
}
