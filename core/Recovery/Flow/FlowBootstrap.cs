/*
 * Reads config.ini beside the launcher and applies the region's endpoints. It then configures the
 * coordinator with the server, the self-update base, the version, the exe path and the game
 * folder. It also publishes the auth domain and the server's origin in
 * RecoveryOriginState.Current, and returns the coordinator with the chosen folder.
 */
using RO3.Recovery.Origins;
using RO3.Recovery.Region;

namespace RO3.Recovery.Flow;

public sealed record FlowBootstrapResult(RecoveryLauncherCoordinator Coordinator, string GameDirectory);

/// <summary>Configures the engine from <c>config.ini</c> beside the launcher.</summary>
public static class FlowBootstrap
{
    /// <param name="gameDirectory">The client folder the shell chose; null takes the region's fresh-install folder.</param>
    public static FlowBootstrapResult CreateConfigured(
        string launcherExePath, string launcherVersion, RecoveryLauncherCoordinator coordinator, string? gameDirectory)
    {
        // Resolving to a full path first gives a relative exe path a real directory.
        string launcherDir = Path.GetDirectoryName(Path.GetFullPath(launcherExePath))!;
        var profile = RegionProfile.Current;
        string config = RegionEndpoints.ApplyTo(ConfigText.ReadFileOrEmpty(Path.Combine(launcherDir, "config.ini")), profile);
        string directory = gameDirectory ?? ClientRootLocator.ResolveGameDirectory(launcherDir, profile.FreshInstallDirectoryName);
        // HTTPServer and SelfUpdateBase are taken as present once the region's endpoints are
        // applied.
        string server = ConfigText.Get(config, "HTTPServer")!;
        coordinator.Configure(server, ConfigText.Get(config, "SelfUpdateBase")!, launcherVersion, launcherExePath, directory);
        RecoveryOriginState.Current = new RecoveryOriginState(
            ConfigText.Get(config, "AuthDomain"),
            Uri.TryCreate(server, UriKind.Absolute, out var origin) ? origin.GetLeftPart(UriPartial.Authority) : null);
        return new FlowBootstrapResult(coordinator, directory);
    }
}
