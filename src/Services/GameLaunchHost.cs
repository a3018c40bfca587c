using System;
using System.Diagnostics;
using System.Windows;
using Ro3.Launcher.Platform;
using RO3.Recovery.Flow;

namespace Ro3.Launcher.Services;

/// <summary>
/// Production host for the recovery/installer flow. Starts the game process with the
/// launch-proof pipe handle and a launch token in its environment. Exits by shutting the
/// WPF application down on its dispatcher.
/// </summary>
public sealed class GameLaunchHost : ILauncherFlowHost, ISharedInstanceLockProbe
{
    internal const string ProofAppFolder = "RO3Launcher";

    /// <summary>
    /// Returns null when the process could not be started; the proof pipe is disposed on every
    /// failure path.
    /// </summary>
    public IDisposable? StartGameProcess(string executablePath, string workingDirectory)
    {
        // Server end of the launch-proof pipe; the game finds its handle via the env var below.
        var proof = LaunchProof.CreateServer(out string handleValue);
        Process? process = null;
        try
        {
            // A launch token issued for the working directory.
            string launchToken = LaunchToken.Issue(workingDirectory, DateTimeOffset.UtcNow);
            var psi = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = false
            };

            // Both the pipe handle and the token go only to the child's environment, not to its
            // command line.
            psi.Environment[LaunchProof.PipeHandleEnvVar] = handleValue;
            psi.Environment["RO3_LAUNCH_TOKEN"] = launchToken;

            // Hand the game the recovery Origins hints, if the current recovery state has any.
            var bootstrapOrigins = RO3.Recovery.Origins.RecoveryOriginState.Current;
            // The hint count is put in the event name, so each distinct count is tracked as its
            // own event.
            int hintCount = RO3.Recovery.Origins.BootstrapOriginsHint.Apply(
                psi.Environment, bootstrapOrigins);
            if (hintCount > 0)
            {
                LauncherEventSink.TrackEvent("game_bootstrap_hint_" + hintCount, "{}");
            }

            if (bootstrapOrigins is not null && bootstrapOrigins.GameHostsNote is not null)
            {
                LauncherEventSink.TrackEvent(bootstrapOrigins.GameHostsNote, "{}");
            }

            string originsProofStep = RO3.Recovery.Origins.BootstrapOriginsProof.Apply(
                psi.Environment,
                bootstrapOrigins,
                RO3.Recovery.Origins.BootstrapOriginsProof.DefaultRoot(ProofAppFolder),
                DateTimeOffset.UtcNow,
                out string? originsProofNote);
            // "none" means no proof was applied; colons in the step name become underscores in the
            // event name.
            if (originsProofStep != "none")
            {
                LauncherEventSink.TrackEvent(
                    "game_bootstrap_proof_" + originsProofStep.Replace(':', '_'), "{}");
            }

            process = Process.Start(psi);
            if (process == null)
            {
                proof.Dispose();
                return null;
            }

            // Tell the child its own identity over the proof pipe.
            proof.Send(process.Id, DateTimeOffset.UtcNow);
            return new ProcessHandle(process, proof);
        }
        catch
        {
            proof.Dispose();
            process?.Dispose();
            // Rethrows after releasing the pipe and the process handle, so the caller still sees
            // the original exception.
            throw;
        }
    }

    public bool IsSharedInstanceLockHeld()
    {
        return SharedInstanceLock.IsHeld();
    }

    public void Exit()
    {
        if (Application.Current != null)
        {
            // Invoke blocks until shutdown is queued and lets Exit be called from a worker thread.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }

    /// <summary>
    /// Disposable handle for the spawned game process. Tracks lifetime so the recovery
    /// flow's <c>WaitForExit</c> sees the live process — not a fire-and-forget Task.
    /// </summary>
    private sealed class ProcessHandle : ILaunchedGameProcess
    {
        private readonly Process _process;
        private readonly LaunchProof _proof;

        public ProcessHandle(Process process, LaunchProof proof)
        {
            _process = process;
            _proof = proof;
        }

        public bool HasExited
        {
            get
            {
                if (_process == null)
                {
                    return false;
                }

                try
                {
                    return _process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                catch (SystemException)
                {
                    return false;
                }
            }
        }

        public int ExitCode => _process.ExitCode;

        public void Dispose()
        {
            // The proof pipe is released before the process handle.
            _proof?.Dispose();
            _process?.Dispose();
        }
    }
}
