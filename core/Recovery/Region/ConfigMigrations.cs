namespace RO3.Recovery.Region;

/// <summary>Moves the NA release server off its legacy host.</summary>
public static class NaCdnHostMigration
{
    /// <returns>True when the file changed.</returns>
    public static bool TryMigrate(string configPath)
        => HostRewrite.ApplyToFile(configPath, "HTTPServer", RegionProfile.NaDefaults.LegacyReleaseHost, RegionProfile.NaDefaults.ReleaseServer) > 0;
}

/// <summary>Moves the NA self-update base off its legacy host.</summary>
public static class NaEndpointMigration
{
    public static string ApplySelfUpdateBase(string config)
    {
        HostRewrite.Apply(ref config, "SelfUpdateBase", RegionProfile.NaDefaults.LegacySelfUpdateHost!, RegionProfile.NaDefaults.ReleaseServer);
        return config;
    }
}

/// <summary>Moves every Asia endpoint off the legacy release host.</summary>
public static class AsiaCdnHostMigration
{
    /// <returns>How many lines changed.</returns>
    public static int TryMigrate(string configPath)
        => HostRewrite.ApplyToFile(configPath, null, RegionProfile.AsiaDefaults.LegacyReleaseHost, RegionProfile.AsiaDefaults.ReleaseServer);
}

/// <summary>Removes the lines that point at retired Asia hosts.</summary>
public static class AsiaConfigEndpointScrub
{
    /// <returns>How many lines were removed.</returns>
    public static int TryScrub(string configPath)
        => RegionProfile.AsiaDefaults.RetiredHosts.Sum(host => HostRewrite.ApplyToFile(configPath, null, host, null));
}

internal static class HostRewrite
{
    /// <summary>
    /// Each <c>Key=URL</c> line (of <paramref name="key"/>, or of any key when null) whose URL host is
    /// <paramref name="fromHost"/> moves to <paramref name="toBase"/>'s scheme and host with its path
    /// kept, or is removed when <paramref name="toBase"/> is null. Returns how many lines.
    /// </summary>
    internal static int Apply(ref string text, string? key, string fromHost, string? toBase)
    {
        var output = new List<string>();
        int count = 0;
        foreach (string line in text.Split('\n'))
        {
            var entry = ConfigText.Entries(line).FirstOrDefault();
            if (entry.Key is null || key is not null && entry.Key != key
                || !Uri.TryCreate(entry.Value, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Host, fromHost, StringComparison.OrdinalIgnoreCase))
            {
                output.Add(line);
                continue;
            }
            count++;
            if (toBase is not null)
            {
                output.Add(entry.Key + "=" + new Uri(toBase).GetLeftPart(UriPartial.Authority) + uri.PathAndQuery + (line.EndsWith('\r') ? "\r" : ""));
            }
        }
        text = string.Join('\n', output);
        return count;
    }

    /// <summary>The same on a file; an unreadable or unchanged file is left alone.</summary>
    internal static int ApplyToFile(string path, string? key, string fromHost, string? toBase)
    {
        try
        {
            string text = File.ReadAllText(path);
            int count = Apply(ref text, key, fromHost, toBase);
            if (count > 0)
            {
                File.WriteAllText(path, text);
            }
            return count;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
