using System.Diagnostics;
using RO3.Recovery.Install;
using RO3.Recovery.Region;

namespace Ro3.AsiaLaunchProof;

/// <summary>A contract check: <c>Ok</c>, or the reason it refused.</summary>
public readonly record struct AsiaContractResult(bool Ok, string Reason);

/// <summary>What an Asia client folder must hold before the launcher starts it.</summary>
public static class AsiaLaunchContract
{
    private const string ShieldFolder = "shield/";

    public static AsiaContractResult CheckAll(string root)
    {
        if (!Directory.Exists(root))
        {
            return Refused("root_missing");
        }
        var state = RecoveryTransaction.TryReadInstalledState(root);
        if (state is null)
        {
            return Refused("installed_state");
        }
        return File.Exists(Path.Combine(root, state.Executable)) ? new(true, "ok") : Refused("client_missing");
    }

    /// <summary>The installed release lists files under <c>shield/</c>.</summary>
    public static bool HasShieldFiles(string root) => ShieldFiles(root).Any();

    /// <summary>Each shield file is there and matches its recorded SHA-256.</summary>
    public static AsiaContractResult CheckShieldFiles(string root)
    {
        foreach (var file in ShieldFiles(root))
        {
            string? hash = RecoveryJson.FileSha256(Path.Combine(root, file.Path));
            if (hash is null)
            {
                return Refused("missing:" + file.Path);
            }
            if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return Refused("hash:" + file.Path);
            }
        }
        return new(true, "ok");
    }

    /// <summary>The SDK origin that this Asia install's config admits.</summary>
    public static bool TryGetAdmittedSdkOrigin(string? root, out string origin)
    {
        var profile = RegionProfile.Current;
        origin = profile.SdkOrigin ?? string.Empty;
        return profile.IsAsia && !string.IsNullOrEmpty(root) && origin.Length > 0;
    }

    private static IEnumerable<InstalledFile> ShieldFiles(string root)
        => RecoveryTransaction.TryReadInstalledState(root)?.Files.Where(f => f.Path.StartsWith(ShieldFolder, StringComparison.OrdinalIgnoreCase)) ?? [];

    private static AsiaContractResult Refused(string reason) => new(false, reason);
}

public static class AsiaGameStarter
{
    /// <summary>Starts the installed executable in the client folder, without the shell.</summary>
    public static ProcessStartInfo BuildStartInfo(string root)
        => new(Path.GetFullPath(Path.Combine(root, RecoveryTransaction.ReadInstalledState(root).Executable)))
        {
            WorkingDirectory = root,
            UseShellExecute = false,
        };
}
