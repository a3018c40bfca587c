using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Ro3.Launcher.Platform;

/// <summary>
/// The launcher's side of an inheritable anonymous pipe handed to the game: one JSON line tells
/// the game its own process id and when it was started.
/// </summary>
public sealed class LaunchProof : IDisposable
{
    public const string PipeHandleEnvVar = "RO3_LAUNCH_PROOF_PIPE";

    private readonly AnonymousPipeServerStream _server;

    private LaunchProof(AnonymousPipeServerStream server) => _server = server;

    public static LaunchProof CreateServer(out string clientHandle)
    {
        var server = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        clientHandle = server.GetClientHandleAsString();
        return new LaunchProof(server);
    }

    public void Send(int processId, DateTimeOffset at)
    {
        _server.Write(Encoding.UTF8.GetBytes($"{{\"pid\":{processId},\"at\":{at.ToUnixTimeMilliseconds()}}}\n"));
        _server.Flush();
        // The child holds its inherited copy of the client end; the local one is no longer needed.
        _server.DisposeLocalCopyOfClientHandle();
    }

    public void Dispose() => _server.Dispose();
}

public static class LaunchToken
{
    /// <summary><c>&lt;unix seconds&gt;.&lt;32 hex of SHA-256(lower-cased full path | seconds)&gt;</c>.</summary>
    public static string Issue(string workingDirectory, DateTimeOffset at)
    {
        long seconds = at.ToUnixTimeSeconds();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(workingDirectory).ToLowerInvariant() + "|" + seconds));
        return seconds + "." + Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }
}
