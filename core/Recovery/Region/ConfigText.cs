namespace RO3.Recovery.Region;

/// <summary>
/// Reads <c>Key=Value</c> settings text: <c>#</c> or <c>;</c> starts a comment line, keys are
/// case-sensitive and values are trimmed.
/// </summary>
internal static class ConfigText
{
    internal static IEnumerable<(string Key, string Value)> Entries(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.Length == 0 || line[0] is '#' or ';' || eq <= 0)
            {
                continue;
            }
            yield return (line[..eq].Trim(), line[(eq + 1)..].Trim());
        }
    }

    /// <summary>The first non-empty value of <paramref name="key"/>, or null.</summary>
    internal static string? Get(string text, string key)
        => All(text, key).FirstOrDefault();

    internal static IReadOnlyList<string> All(string text, string key)
        => Entries(text).Where(e => e.Key == key && e.Value.Length > 0).Select(e => e.Value).ToList();

    internal static string ReadFileOrEmpty(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
