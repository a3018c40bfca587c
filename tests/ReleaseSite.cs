/*
 * Builds a temporary launcher layout and serves it over loopback HTTP. The constructor writes the
 * client files under server/client, a sequence 1 release.ini, and config.ini pointing at the site
 * URL and auth domain, then starts the server unless told not to. Flow and InstalledAsync build
 * the coordinator and flow from that layout. Dispose stops the server before deleting the folder
 * it serves.
 */
using System.Net;
using System.Net.Sockets;
using RO3.Recovery.Flow;
using StandIn;


namespace Ro3.Launcher.Tests;

/// <summary>
/// A launcher folder with its config.ini, a client folder, and a release served on 127.0.0.1 by
/// the stand-in server from <c>server/</c>.
/// </summary>
internal sealed class ReleaseSite : IDisposable
{
    private StandInServer? _server;

    public ReleaseSite(bool start = true)
    {
        // Property initializers run before this body, so Dir and Port already exist here.
        Serve("ro3.exe", "#!/bin/sh\nsleep 20\n");
        Serve("Data/a.pak", "alpha");
        Serve("CompiledData/b.bin", "beta");
        Publish(1);
        // Flow reads this config, so its HTTPServer and AuthDomain decide where releases come from
        // and which origins are recorded.
        File.WriteAllText(Dir.File("config.ini"), $"HTTPServer={Url}\nAuthDomain=login.127.0.0.1\n");
        if (start)
        {
            Start();
        }
    }

    public TempDir Dir { get; } = new();
    public int Port { get; } = FreePort();
    public string Url => $"http://127.0.0.1:{Port}/";
    public string Game => Dir.File("game");
    public string LauncherPath => Dir.File("RO3Launcher.exe");

    public void Start() => _server = new StandInServer(Dir.File("server"), Port);

    public void Stop() => _server?.Dispose();

    public void Serve(string path, string content)
    {
        string file = Dir.File("server/client/" + path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    public void Publish(int sequence, string launcherVersion = "2.3.0")
    {
        Directory.CreateDirectory(Dir.File("server"));
        // buildId is derived from the sequence, for example 1.1.0 for sequence 1. The default
        // launcherVersion equals the version Flow passes, so no self-update is offered unless a
        // test sets a higher one.
        File.WriteAllText(Dir.File("server/release.ini"),
            $"sequence={sequence}\nbuildId=1.{sequence}.0\nexecutable=ro3.exe\nlauncherVersion={launcherVersion}\n");
    }

    public string GameFile(string path) => File.ReadAllText(Path.Combine(Game, path));

    /// <summary>The engine and flow as MainWindow builds them.</summary>
    public (RecoveryLauncherCoordinator Coordinator, LauncherFlow Flow) Flow(ILauncherFlowHost? host = null)
    {
        var boot = FlowBootstrap.CreateConfigured(LauncherPath, "2.3.0", new RecoveryLauncherCoordinator(), Game);
        // Without a host, NoGameHost is used and starting the game yields no process.
        return (boot.Coordinator, new LauncherFlow(boot.Coordinator, host ?? new NoGameHost(), boot.GameDirectory));
    }

    /// <summary>Installs the served release and checks it ended verified.</summary>
    public async Task<(RecoveryLauncherCoordinator Coordinator, LauncherFlow Flow)> InstalledAsync(ILauncherFlowHost? host = null)
    {
        var (coordinator, flow) = Flow(host);
        await flow.RunActionAsync(LauncherFlowAction.InstallAndVerify);
        Assert.True(coordinator.IsCurrentSessionVerified);
        return (coordinator, flow);
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port, and the listener is stopped so the server can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // The server is stopped before its folder is removed.
        _server?.Dispose();
        Dir.Dispose();
    }

    private sealed class NoGameHost : ILauncherFlowHost
    {
        public IDisposable? StartGameProcess(string executablePath, string workingDirectory) => null;

        public void Exit()
        {
        }
    }
}
