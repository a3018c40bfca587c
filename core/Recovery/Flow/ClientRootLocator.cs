namespace RO3.Recovery.Flow;

/// <summary>Where the game client lives.</summary>
public static class ClientRootLocator
{
    /// <summary>The folder holds the client executable and its <c>Data</c> and <c>CompiledData</c> folders.</summary>
    public static bool IsResolvedGameDirectoryValid(string dir, string executableName)
        => !string.IsNullOrEmpty(dir)
            && File.Exists(Path.Combine(dir, executableName))
            && Directory.Exists(Path.Combine(dir, "Data"))
            && Directory.Exists(Path.Combine(dir, "CompiledData"));

    public static string ResolveGameDirectory(string launcherDir, string folderName)
        => Path.GetFullPath(Path.Combine(launcherDir, folderName));
}
