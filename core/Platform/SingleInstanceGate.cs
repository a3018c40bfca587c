using System.Security.Cryptography;
using System.Text;

namespace Ro3.Launcher.Platform;

/// <summary>One running launcher per install folder, held by a named mutex.</summary>
public static class SingleInstanceGate
{
    public static Mutex Acquire(string baseDir, out bool ownsPrimary)
        => new Mutex(true, MutexName(baseDir), out ownsPrimary);

    internal static string MutexName(string baseDir)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(baseDir).ToLowerInvariant()));
        return @"Local\RO3Launcher-" + Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }
}

public static class SharedInstanceLock
{
    /// <summary>Whether a launcher for this install folder is running.</summary>
    public static bool IsHeld()
    {
        if (!Mutex.TryOpenExisting(SingleInstanceGate.MutexName(LauncherEnvironment.BaseDirectory), out var mutex))
        {
            return false;
        }
        mutex.Dispose();
        return true;
    }
}
