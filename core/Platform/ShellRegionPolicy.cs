/*
 * Holds the fixed language table and derives each region's offer: Asia gets Chinese then English,
 * other regions English then Portuguese. Settings store a language as an index, and lookups fall
 * back to the region's first offered language. The remaining members are fixed captions and flags
 * that are on only outside Asia.
 */
using Ro3.Launcher.Platform.Notices;
using RO3.Recovery.Region;

namespace Ro3.Launcher.Platform;

/// <summary>What the shell shows and does per region: languages, captions and region-only features.</summary>
public static class ShellRegionPolicy
{
    /// <summary>
    /// SettingsIndex is the number stored as Language in settings.ini.
    /// </summary>
    private sealed record LanguageEntry(string Code, string Name, string Badge, int SettingsIndex, string? FontFallback);

    private static readonly LanguageEntry[] AllLanguages =
    [
        new("en", "English", "EN-US", 0, null),
        new("pt", "Português", "PT-BR", 1, null),
        new("zh", "简体中文", "ZH-CN", 2, "Microsoft YaHei UI"),
    ];

    /// <summary>
    /// Order matters: the first entry is the region's default.
    /// </summary>
    private static IEnumerable<LanguageEntry> Offered
        => (RegionProfile.Current.IsAsia ? new[] { "zh", "en" } : new[] { "en", "pt" })
            .Select(code => AllLanguages.First(l => l.Code == code));

    private static bool IsNa => !RegionProfile.Current.IsAsia;

    public static IReadOnlyList<string> LanguageDisplayNames => Offered.Select(l => l.Name).ToList();

    public static string DisplayNameForLanguageCode(string code)
        => AllLanguages.FirstOrDefault(l => l.Code == code)?.Name ?? code;

    public static bool TryGetLanguageCode(string displayName, out string code)
    {
        // Only offered languages match, so "Português" in the Asia region gives false and an empty
        // code.
        code = Offered.FirstOrDefault(l => l.Name == displayName)?.Code ?? string.Empty;
        return code.Length > 0;
    }

    /// <summary>
    /// Searches every language, not only those offered.
    /// </summary>
    public static string LanguageBadge(string displayName)
        => AllLanguages.FirstOrDefault(l => l.Name == displayName)?.Badge ?? string.Empty;

    /// <summary>
    /// An unknown code maps to the region's first offered language: "fr" gives 0 outside Asia and 2
    /// in Asia.
    /// </summary>
    public static int SettingsIndexForLanguageCode(string code)
        => (AllLanguages.FirstOrDefault(l => l.Code == code) ?? Offered.First()).SettingsIndex;

    /// <summary>The offered language stored under a settings index; the region's first otherwise.</summary>
    internal static string LanguageCodeForSettingsIndex(int index)
        => (Offered.FirstOrDefault(l => l.SettingsIndex == index) ?? Offered.First()).Code;

    internal static int DefaultLanguageIndex => Offered.First().SettingsIndex;

    public static string? FontFallbackForLanguageCode(string code)
        => AllLanguages.FirstOrDefault(l => l.Code == code)?.FontFallback;

    public static string DialogCaption => "RO3 Launcher";
    public static string LauncherProcessName => "RO3Launcher";
    public static bool ShouldSeedUnityPlayerPrefs => IsNa;
    public static bool ShouldMigrateCdnHost => IsNa;
    public static bool ShowsErrorHelp => IsNa;
    public static bool ShowsNoticesLeadDivider => IsNa;

    public static double PrimaryActionLabelFontSize(bool maintenance) => maintenance ? 22 : 20;

    /// <summary>The feed's register link when it is an absolute https address.</summary>
    public static string? RegisterUrlFor(LauncherLinks links)
        => Uri.TryCreate(links.Register, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? links.Register : null;
}
