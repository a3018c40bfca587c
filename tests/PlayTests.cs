/*
 * Drives game launch and self-update through LauncherFlow against a ReleaseSite. Shell scripts
 * named ro3.exe act as the client, so real processes start, which needs /bin/sh and Unix file
 * modes. The test hosts record what the flow asks: ProcessHost starts the process and notes Exit,
 * and ResidentHost also keeps the process handle. The remaining tests cover the self-update
 * bootstrap, the launch proof pipe, and origin hints and the proof file written into a child
 * environment.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Ro3.Launcher.Platform;
using Ro3.Launcher.Services;
using RO3.Recovery.Flow;
using RO3.Recovery.Origins;
using RO3.Recovery.SelfUpdate;

namespace Ro3.Launcher.Tests;

public sealed class PlayTests
{
    [Fact]
    public async Task PlayStartsTheClientInItsFolderAndTheLauncherStepsAsideWhileItRuns()
    {
        using var site = new ReleaseSite();
        // The script writes its working directory and sleeps, so it is still running when the flow
        // checks it, and the test kills it by id at the end.
        site.Serve("ro3.exe", "#!/bin/sh\npwd > started.txt\nsleep 20\n");
        var host = new ProcessHost { LockHeld = true };
        var (coordinator, flow) = await site.InstalledAsync(host);
        // Start fails on the installed script unless it has the user-execute bit.
        Executable(Path.Combine(site.Game, "ro3.exe"));

        await flow.PlayAsync();

        // The flow asked the host to exit after the game started, and its stage is back at Ready.
        Assert.True(host.Exited);
        Assert.Equal("Ready", coordinator.Snapshot.Stage);
        Assert.Equal(site.Game, File.ReadAllText(Path.Combine(site.Game, "started.txt")).Trim());
        Process.GetProcessById(host.Pid).Kill();
    }

    [Fact]
    public async Task AnEarlyNonZeroExitFailsWithItsCode()
    {
        using var site = new ReleaseSite();
        // The script exits at once with code 3, so the flow reports that code and never asks the
        // host to exit.
        site.Serve("ro3.exe", "#!/bin/sh\nexit 3\n");
        var host = new ProcessHost { LockHeld = true };
        var (coordinator, flow) = await site.InstalledAsync(host);
        Executable(Path.Combine(site.Game, "ro3.exe"));

        await flow.PlayAsync();

        Assert.Equal("game_exited:3", coordinator.Snapshot.ErrorCode);
        Assert.False(host.Exited);
    }

    [Fact]
    public async Task AResidentHostKeepsTheGameAndNothingStartsBeforeReady()
    {
        using var site = new ReleaseSite();
        var host = new ResidentHost();
        // Before anything is installed the flow has no verified client, so Play starts nothing.
        var (_, unresolved) = site.Flow(host);
        await unresolved.PlayAsync();
        Assert.Null(host.Started);

        var (coordinator, flow) = await site.InstalledAsync(host);
        Executable(Path.Combine(site.Game, "ro3.exe"));
        var watch = Stopwatch.StartNew();
        await flow.PlayAsync();

        // Play returns well before the script's 20 s sleep ends, and the host retained the same
        // handle it returned from StartGameProcess.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
        Assert.Same(host.Handle, host.Retained);
        Assert.False(host.Started!.HasExited);
        host.Started.Kill();
    }

    [Fact]
    public async Task SelfUpdateStartsTheCheckedLauncherAndRefusesAWrongHash()
    {
        using var site = new ReleaseSite();
        string marker = site.Dir.File("applied.txt");
        // Version 9.0.0 is above the 2.3.0 that Flow builds with, so a release refresh moves to
        // ReadyToSelfUpdate.
        site.Publish(1, launcherVersion: "9.0.0");
        Directory.CreateDirectory(site.Dir.File("server/launcher"));
        // The served launcher script writes the arguments it was started with to the marker file.
        File.WriteAllText(site.Dir.File("server/launcher/RO3Launcher.exe"), $"#!/bin/sh\necho \"$@\" > '{marker}'\n");
        // The staged file keeps the mode it already has, so the downloaded script may run here.
        File.WriteAllText(site.LauncherPath + ".update.exe", "");
        Executable(site.LauncherPath + ".update.exe");
        int shutdowns = 0;
        // This is a static hook, so it is reset in finally to keep it from reaching other tests.
        RecoveryHostInfo.RequestShutdown = () => shutdowns++;
        try
        {
            var (coordinator, flow) = site.Flow();
            await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
            Assert.Equal("ReadyToSelfUpdate", coordinator.Snapshot.Stage);
            await flow.RunActionAsync(LauncherFlowAction.SelfUpdate);
            Assert.Equal(1, shutdowns);
            await Eventually(() => File.Exists(marker));
            Assert.Equal("--apply-self-update " + site.LauncherPath, File.ReadAllText(marker).Trim());

            // Appending changes the served bytes, so the hash no longer matches: the staged file
            // is deleted and no second shutdown is requested.
            File.AppendAllText(site.Dir.File("server/launcher/RO3Launcher.exe"), "# tampered\n");
            await flow.RunActionAsync(LauncherFlowAction.SelfUpdate);
            Assert.Equal("launcher_hash_mismatch", coordinator.Snapshot.ErrorCode);
            Assert.False(File.Exists(site.LauncherPath + ".update.exe"));
            Assert.Equal(1, shutdowns);
        }
        finally
        {
            RecoveryHostInfo.RequestShutdown = null;
        }
    }

    [Fact]
    public async Task ApplyingTheSelfUpdateReplacesTheTargetAndStartsIt()
    {
        using var dir = new TempDir();
        string marker = dir.File("restarted.txt");
        File.WriteAllText(dir.File("new.exe"), $"#!/bin/sh\ntouch '{marker}'\n");
        Executable(dir.File("new.exe"));
        File.WriteAllText(dir.File("RO3Launcher.exe"), "old");

        // Without the apply flag nothing happens and null is returned. With it the new file is
        // copied over the target, started, and 0 returned, while a target in a missing folder
        // gives 1.
        Assert.Null(RecoverySelfUpdateBootstrap.TryApplyFromCommandLine(["--selftest", dir.File("RO3Launcher.exe")], dir.File("new.exe")));
        Assert.Equal("old", File.ReadAllText(dir.File("RO3Launcher.exe")));
        Assert.Equal(0, RecoverySelfUpdateBootstrap.TryApplyFromCommandLine(["--apply-self-update", dir.File("RO3Launcher.exe")], dir.File("new.exe")));
        Assert.Equal(File.ReadAllText(dir.File("new.exe")), File.ReadAllText(dir.File("RO3Launcher.exe")));
        await Eventually(() => File.Exists(marker));
        Assert.Equal(1, RecoverySelfUpdateBootstrap.TryApplyFromCommandLine(["--apply-self-update", dir.File("none/x.exe")], dir.File("new.exe")));
    }

    [Fact]
    public void TheLaunchProofReachesTheChildThroughItsInheritedHandle()
    {
        using var proof = LaunchProof.CreateServer(out string handle);
        // bash reads one line from the file descriptor whose number arrives in the environment
        // variable and echoes it to stdout.
        var start = new ProcessStartInfo("/bin/bash", ["-c", "read -r line <&$" + LaunchProof.PipeHandleEnvVar + "; echo \"$line\""])
        {
            RedirectStandardOutput = true,
        };
        start.Environment[LaunchProof.PipeHandleEnvVar] = handle;
        using var child = Process.Start(start)!;
        // Send writes the child's pid and the time in Unix milliseconds as one JSON line.
        proof.Send(child.Id, DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123));

        Assert.Equal($"{{\"pid\":{child.Id},\"at\":1700000000123}}", child.StandardOutput.ReadLine());
    }

    [Fact]
    public void OriginHintsAndTheProofFileLandInTheGivenEnvironment()
    {
        using var site = new ReleaseSite(start: false);
        // Only the side effect matters: building the flow sets RecoveryOriginState.Current from
        // the config's AuthDomain and HTTPServer, with no server needed.
        site.Flow();
        var state = RecoveryOriginState.Current;
        var environment = new Dictionary<string, string?>();

        // Apply returns how many variables it set, here 2, and the CDN origin is the site URL
        // without its trailing slash.
        Assert.Equal(2, BootstrapOriginsHint.Apply(environment, state));
        Assert.Equal("login.127.0.0.1", environment["RO3_ORIGIN_AUTH"]);
        Assert.Equal(site.Url.TrimEnd('/'), environment["RO3_ORIGIN_CDN"]);
        Assert.Null(state!.GameHostsNote);

        string root = site.Dir.File("origins");
        // The proof is written as origins.json under the root, and its path is put in the
        // environment. A null state gives "none". Using the existing file as the root makes the
        // write fail, giving "failed:io" with the exception type name in the note.
        Assert.Equal("written", BootstrapOriginsProof.Apply(environment, state, root, DateTimeOffset.UnixEpoch, out _));
        Assert.Equal(Path.Combine(root, "origins.json"), environment["RO3_ORIGINS_PROOF"]);
        Assert.Contains("\"auth\":\"login.127.0.0.1\"", File.ReadAllText(environment["RO3_ORIGINS_PROOF"]!));
        Assert.Equal("none", BootstrapOriginsProof.Apply(environment, null, root, DateTimeOffset.UnixEpoch, out _));
        Assert.Equal("failed:io", BootstrapOriginsProof.Apply(environment, state, Path.Combine(root, "origins.json"), DateTimeOffset.UnixEpoch, out var note));
        Assert.Equal("IOException", note);
    }

    /// <summary>
    /// The user-execute bit is added on top of the existing mode, and no other bits change.
    /// </summary>
    private static void Executable(string path)
        => File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);

    internal static async Task Eventually(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about 5 s, then asserts once more so a condition that
        // just turned true still passes.
        for (int i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    /// <summary>Starts the game as a real process, the way the shell's host does.</summary>
    private class ProcessHost : ILauncherFlowHost, ISharedInstanceLockProbe
    {
        public bool LockHeld { get; init; }
        public bool Exited { get; private set; }
        public Process? Started { get; private set; }
        public int Pid { get; private set; }
        public IDisposable? Handle { get; private set; }

        /// <summary>
        /// Pid is kept apart from Started so the test can kill the game by id after the flow is
        /// done. Handle is null when no process started.
        /// </summary>
        public IDisposable? StartGameProcess(string executablePath, string workingDirectory)
        {
            Started = Process.Start(new ProcessStartInfo(executablePath) { WorkingDirectory = workingDirectory });
            Pid = Started?.Id ?? 0;
            return Handle = Started is null ? null : new LaunchedGameProcess(Started);
        }

        public void Exit() => Exited = true;

        public bool IsSharedInstanceLockHeld() => LockHeld;
    }

    private sealed class ResidentHost : ProcessHost, IResidentLauncherFlowHost
    {
        public IDisposable? Retained { get; private set; }

        public bool TryRetainGameProcess(IDisposable process)
        {
            // Every process offered is kept and reported as retained.
            Retained = process;
            return true;
        }
    }
}
