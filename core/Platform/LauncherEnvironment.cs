namespace Ro3.Launcher.Platform;

/// <summary>Where the launcher runs from.</summary>
public static class LauncherEnvironment
{
    public static string BaseDirectory => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    public static string ExecutablePath => Environment.ProcessPath ?? string.Empty;
}

public static class LauncherClock
{
    public static DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

public static class LauncherVersion
{
    public static string ToSemanticVersion(Version? version)
        => version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
}

public static class RecoveryHostInfo
{
    /// <summary>Set by the shell; the self-update step calls it once the new launcher has started.</summary>
    public static Action? RequestShutdown { get; set; }
}
