/*
 * Loads settings.ini into typed properties while keeping the raw lines, and on save writes the
 * five owned keys back where they stand and passes every other line through. When a key repeats,
 * the last occurrence gives the loaded value. SeedFromUnityPlayerPrefs fills Language and
 * MinimizeMode only for keys the file lacked, and turns a stored game folder into a migration
 * candidate. That candidate is later accepted into GameDir or rejected, and both clear it. The
 * seeded flag is persisted as UnityPrefsSeeded, so seeding stays once-only across runs only if
 * Save follows.
 */
using System.Globalization;
using System.Text;
using Microsoft.Win32;
using RO3.Recovery.Region;

namespace Ro3.Launcher.Platform;

/// <summary>
/// The launcher's own <c>settings.ini</c>. Saving rewrites the keys this class owns where they
/// stand and keeps every other line as it was.
/// </summary>
public sealed class LauncherSettings
{
    private const string FileName = "settings.ini";
    /// <summary>
    /// The lines as read, replayed by Save so that unowned keys, comments and blank lines survive.
    /// </summary>
    private readonly List<string> _lines;
    /// <summary>
    /// Keys present at load time, so registry seeding never overrides a value the file already
    /// stores. Save does not update it.
    /// </summary>
    private readonly HashSet<string> _keysInFile;
    /// <summary>
    /// Written as UnityPrefsSeeded=1 or 0. It is set before the registry is read, so a failed read
    /// still counts as seeded.
    /// </summary>
    private bool _unityPrefsSeeded;

    private LauncherSettings(List<string> lines)
    {
        _lines = lines;
        var values = ConfigText.Entries(string.Join('\n', lines)).ToList();
        _keysInFile = values.Select(e => e.Key).ToHashSet();
        // The last entry with the key wins, so a file holding GameDir twice loads the second
        // value.
        string? Value(string key) => values.LastOrDefault(e => e.Key == key).Value;
        // A missing or non-numeric Language falls back to the region's default settings index.
        LanguageIndex = int.TryParse(Value("Language"), out var language) ? language : ShellRegionPolicy.DefaultLanguageIndex;
        MinimizeMode = int.TryParse(Value("MinimizeMode"), out var minimize) ? minimize : 0;
        GameDir = Value("GameDir") ?? string.Empty;
        // An empty value counts as no candidate.
        MigrationCandidate = Value("MigrationCandidate") is { Length: > 0 } candidate ? candidate : null;
        _unityPrefsSeeded = Value("UnityPrefsSeeded") == "1";
    }

    public int LanguageIndex { get; set; }
    public string LanguageCode => ShellRegionPolicy.LanguageCodeForSettingsIndex(LanguageIndex);
    /// <summary>1 sends the close box to the tray.</summary>
    public int MinimizeMode { get; set; }
    public string GameDir { get; private set; }
    public bool HasNativeGameDir => !string.IsNullOrEmpty(GameDir);
    public string? MigrationCandidate { get; private set; }

    public static LauncherSettings Load(string baseDir)
    {
        try
        {
            string path = Path.Combine(baseDir, FileName);
            // A missing file gives an empty line list, so every property takes its default.
            return new LauncherSettings(File.Exists(path) ? File.ReadAllLines(path).ToList() : []);
        }
        catch (Exception)
        {
            // Any read failure is treated as empty settings. A later Save then writes a file
            // holding only the owned keys.
            return new LauncherSettings([]);
        }
    }

    public void Save(string baseDir)
    {
        // Each owned key with its current value. Removing an entry when its line is written means
        // only the first occurrence is rewritten.
        var values = new Dictionary<string, string>
        {
            ["Language"] = LanguageIndex.ToString(CultureInfo.InvariantCulture),
            ["MinimizeMode"] = MinimizeMode.ToString(CultureInfo.InvariantCulture),
            ["GameDir"] = GameDir,
            ["MigrationCandidate"] = MigrationCandidate ?? string.Empty,
            ["UnityPrefsSeeded"] = _unityPrefsSeeded ? "1" : "0",
        };
        var output = new StringBuilder();
        foreach (string line in _lines)
        {
            // A line for which ConfigText yields no entry gives a null key and is copied
            // unchanged.
            string? key = ConfigText.Entries(line).FirstOrDefault().Key;
            // Example: with Language=1 on two lines, the first becomes Language=<current> and
            // leaves the dictionary, and the second is owned but no longer found, so it is
            // dropped.
            if (key is not null && values.Remove(key, out var value))
            {
                output.Append(key).Append('=').Append(value).Append('\n');
            }
            else if (key is null || !IsOwned(key))
            {
                // A line this class does not own stays as it was; a repeated owned key is dropped.
                output.Append(line).Append('\n');
            }
        }
        // Owned keys the file never had are appended at the end; an empty file gets all five.
        foreach (var (key, value) in values)
        {
            output.Append(key).Append('=').Append(value).Append('\n');
        }
        // Overwrites settings.ini in place; unlike Load, failures here are not caught.
        File.WriteAllText(Path.Combine(baseDir, FileName), output.ToString());
    }

    private static bool IsOwned(string key)
        => key is "Language" or "MinimizeMode" or "GameDir" or "MigrationCandidate" or "UnityPrefsSeeded";

    public void AcceptMigrationCandidate(string path)
    {
        GameDir = path;
        MigrationCandidate = null;
    }

    public void RejectMigrationCandidate() => MigrationCandidate = null;

    /// <summary>
    /// Once per settings file, on Windows, takes the earlier Unity launcher's PlayerPrefs
    /// (<c>HKCU\Software\&lt;company&gt;\&lt;product&gt;</c>, each stored as <c>&lt;name&gt;_h&lt;hash&gt;</c>)
    /// for keys this file lacks; its game folder becomes a migration candidate.
    /// </summary>
    public void SeedFromUnityPlayerPrefs(string company, string product)
    {
        // Skips the work if seeding already ran for this file, or if the system is not Windows,
        // where the registry is unavailable.
        if (_unityPrefsSeeded || !OperatingSystem.IsWindows())
        {
            return;
        }
        _unityPrefsSeeded = true;
        try
        {
            // A missing key leaves every setting unchanged.
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\{company}\{product}");
            if (key is null)
            {
                return;
            }
            foreach (string name in key.GetValueNames())
            {
                object? value = key.GetValue(name);
                // Names end in a hash after _h, so they are matched by prefix. A value of another
                // registry type is ignored.
                if (name.StartsWith("Language_h", StringComparison.Ordinal) && value is int language && !_keysInFile.Contains("Language"))
                {
                    LanguageIndex = language;
                }
                else if (name.StartsWith("MinimizeMode_h", StringComparison.Ordinal) && value is int minimize && !_keysInFile.Contains("MinimizeMode"))
                {
                    MinimizeMode = minimize;
                }
                else if (name.StartsWith("GameDir_h", StringComparison.Ordinal) && value is byte[] bytes)
                {
                    // The value is stored as bytes; it is decoded as UTF-8 and cut at the first
                    // NUL character.
                    string path = Encoding.UTF8.GetString(bytes).Split('\0')[0];
                    // GameDir itself is untouched, and an empty path keeps any earlier candidate.
                    MigrationCandidate = path.Length > 0 ? path : MigrationCandidate;
                }
            }
        }
        catch (Exception)
        {
            // Unreadable PlayerPrefs leave the defaults.
        }
    }
}
