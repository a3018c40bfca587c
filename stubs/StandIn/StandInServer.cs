// Stand-in for the release, notices and queue servers, which can't be had here. It serves a
// folder on 127.0.0.1: release.json computed from <folder>/client/ and <folder>/release.ini,
// files/<path>, launcher/RO3Launcher.exe, and the folder's notices.json and queue.json as they are.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace StandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public StandInServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => Answer(context));
            }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            byte[]? body = path switch
            {
                "release.json" => JsonSerializer.SerializeToUtf8Bytes(Release()),
                "launcher/RO3Launcher.exe" => Read(Path.Combine(_folder, "launcher", "RO3Launcher.exe")),
                "notices.json" or "queue.json" => Read(Path.Combine(_folder, path)),
                _ when path.StartsWith("files/", StringComparison.Ordinal) => Read(Path.Combine(_folder, "client", path[6..])),
                _ => null,
            };
            response.StatusCode = body is null ? 404 : 200;
            response.OutputStream.Write(body ?? []);
        }
        catch (Exception error) when (error is IOException or HttpListenerException)
        {
            response.StatusCode = 500;
        }
    }

    private static byte[]? Read(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;

    private Dictionary<string, object> Release()
    {
        var ini = File.ReadAllLines(Path.Combine(_folder, "release.ini"))
            .Select(line => line.Split('=', 2))
            .Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        string client = Path.Combine(_folder, "client");
        var files = Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .Select(file => new Dictionary<string, object>
            {
                ["path"] = Path.GetRelativePath(client, file).Replace('\\', '/'),
                ["size"] = new FileInfo(file).Length,
                ["sha256"] = Sha256(file)!,
            })
            .ToList();
        return new()
        {
            ["sequence"] = long.Parse(ini["sequence"]),
            ["buildId"] = ini["buildId"],
            ["executable"] = ini["executable"],
            ["launcherVersion"] = ini["launcherVersion"],
            ["launcherSha256"] = Sha256(Path.Combine(_folder, "launcher", "RO3Launcher.exe")) ?? string.Empty,
            ["files"] = files,
        };
    }

    private static string? Sha256(string path)
        => File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant() : null;

    public void Dispose() => _listener.Close();
}
