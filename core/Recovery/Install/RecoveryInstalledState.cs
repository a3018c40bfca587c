using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RO3.Recovery.Install;

/// <summary>One file of a release: its path under the client root, size and SHA-256.</summary>
internal class ReleaseFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

internal sealed class InstalledFile : ReleaseFile
{
    /// <summary>The file's time as seen at the last full verify.</summary>
    public DateTime LastWriteUtc { get; set; }
}

/// <summary>The release server's <c>release.json</c>.</summary>
internal sealed class ReleaseManifest
{
    public long Sequence { get; set; }
    public string BuildId { get; set; } = string.Empty;
    public string Executable { get; set; } = string.Empty;
    public string LauncherVersion { get; set; } = string.Empty;
    public string LauncherSha256 { get; set; } = string.Empty;
    public List<ReleaseFile> Files { get; set; } = [];

    internal static ReleaseManifest Parse(string json)
    {
        var release = JsonSerializer.Deserialize<ReleaseManifest>(json, RecoveryJson.Options);
        if (release is null || release.Sequence < 1 || release.Executable.Length == 0 || release.Files.Count == 0)
        {
            throw new InvalidDataException("release_invalid");
        }
        return release;
    }

    /// <summary>The state this release leaves once installed.</summary>
    internal RecoveryInstalledState ToInstalledState() => new()
    {
        ReleaseSequence = Sequence,
        BuildId = BuildId,
        ContentSha256 = RecoveryJson.ContentSha256(Files),
        Executable = Executable,
        Files = Files.Select(f => new InstalledFile { Path = f.Path, Size = f.Size, Sha256 = f.Sha256 }).ToList(),
    };
}

/// <summary>The client's <c>.recovery/installed.json</c>: the release it holds and its files.</summary>
public sealed class RecoveryInstalledState
{
    public long ReleaseSequence { get; set; }
    public string BuildId { get; set; } = string.Empty;
    public string ContentSha256 { get; set; } = string.Empty;
    public string Executable { get; set; } = string.Empty;

    [JsonInclude]
    internal List<InstalledFile> Files { get; set; } = [];
}

internal static class RecoveryJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Lower-hex SHA-256 of the lines <c>path TAB size TAB sha256 LF</c>, sorted by path.</summary>
    internal static string ContentSha256(IEnumerable<ReleaseFile> files)
    {
        var lines = new StringBuilder();
        foreach (var file in files.OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            lines.Append(file.Path).Append('\t').Append(file.Size).Append('\t').Append(file.Sha256).Append('\n');
        }
        return Hex(SHA256.HashData(Encoding.UTF8.GetBytes(lines.ToString())));
    }

    internal static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>Lower-hex SHA-256 of a file, or null when it is not there.</summary>
    internal static string? FileSha256(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        using var stream = File.OpenRead(path);
        return Hex(SHA256.HashData(stream));
    }
}
