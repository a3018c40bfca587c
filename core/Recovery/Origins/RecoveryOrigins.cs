using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RO3.Recovery.Origins;

/// <summary>The hosts this install's config admits, handed to the game at launch.</summary>
public sealed class RecoveryOriginState
{
    internal RecoveryOriginState(string? authDomain, string? cdnOrigin)
    {
        AuthDomain = authDomain;
        CdnOrigin = cdnOrigin;
    }

    /// <summary>Null until the engine is configured.</summary>
    public static RecoveryOriginState? Current { get; internal set; }

    public string? AuthDomain { get; }
    public string? CdnOrigin { get; }
    public string? GameHostsNote => AuthDomain is null ? "game_hosts_auth_domain_missing" : null;
}

public static class BootstrapOriginsHint
{
    /// <summary>Sets <c>RO3_ORIGIN_AUTH</c> and <c>RO3_ORIGIN_CDN</c> for the values present; returns how many.</summary>
    public static int Apply(IDictionary<string, string?> environment, RecoveryOriginState? state)
    {
        int count = 0;
        foreach (var (name, value) in new[] { ("RO3_ORIGIN_AUTH", state?.AuthDomain), ("RO3_ORIGIN_CDN", state?.CdnOrigin) })
        {
            if (!string.IsNullOrEmpty(value))
            {
                environment[name] = value;
                count++;
            }
        }
        return count;
    }
}

public static class BootstrapOriginsProof
{
    public static string DefaultRoot(string appFolder)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolder, "origins");

    /// <summary>
    /// Writes <c>origins.json</c> (the origins, when they were issued, and the SHA-256 of those
    /// three) under <paramref name="root"/> and points <c>RO3_ORIGINS_PROOF</c> at it.
    /// </summary>
    /// <returns><c>none</c> without state, <c>written</c>, or <c>failed:io</c> with the note naming the exception.</returns>
    public static string Apply(
        IDictionary<string, string?> environment, RecoveryOriginState? state, string root, DateTimeOffset now, out string? note)
    {
        note = null;
        if (state is null)
        {
            return "none";
        }
        try
        {
            string issuedAt = now.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            string digest = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(state.AuthDomain + "|" + state.CdnOrigin + "|" + issuedAt))).ToLowerInvariant();
            string path = Path.Combine(root, "origins.json");
            Directory.CreateDirectory(root);
            File.WriteAllText(path, JsonSerializer.Serialize(new { auth = state.AuthDomain, cdn = state.CdnOrigin, issuedAt, sha256 = digest }));
            environment["RO3_ORIGINS_PROOF"] = path;
            return "written";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            note = error.GetType().Name;
            return "failed:io";
        }
    }
}
