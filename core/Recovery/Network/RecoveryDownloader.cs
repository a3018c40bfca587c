/*
 * Fetches text and files from the release server through one shared HttpClient with a 30-second
 * timeout. Downloads are hashed while they stream, so callers can compare the SHA-256 without
 * reading the file again. A timeout surfaces as TaskCanceledException, which callers handle apart
 * from their own cancellation.
 */
using System.Security.Cryptography;
using RO3.Recovery.Install;

namespace RO3.Recovery.Network;

/// <summary>HTTP access to the release server.</summary>
internal static class RecoveryDownloader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static async Task<string> GetStringAsync(string url, CancellationToken token)
        => await Http.GetStringAsync(url, token).ConfigureAwait(false);

    /// <summary>
    /// Streams <paramref name="url"/> into <paramref name="path"/>, reporting the bytes written so
    /// far, and returns the lower-hex SHA-256 of what was written.
    /// </summary>
    internal static async Task<string> DownloadAsync(string url, string path, Action<long> written, CancellationToken token)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the body streams instead
        // of being buffered. A non-success status throws HttpRequestException before any file is
        // created.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // FileMode.Create truncates any file already at the staging path.
        await using var target = new FileStream(path, FileMode.Create, FileAccess.Write);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            // The hash covers exactly the bytes written to disk, and the callback gets the running
            // total after each chunk.
            hash.AppendData(buffer, 0, read);
            total += read;
            written(total);
        }
        return RecoveryJson.Hex(hash.GetHashAndReset());
    }
}
