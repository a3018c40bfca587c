using RO3.Recovery.Install;

namespace RO3.Recovery.Flow;

public enum LauncherFlowAction
{
    RefreshRelease,
    InstallAndVerify,
    UpdateAndVerify,
    VerifyExistingClient,
    VerifyInstalledClient,
    SelfUpdate,
}

/// <summary>
/// Runs the engine's actions off the UI thread and starts the game through the host. A failure
/// ends in the snapshot's <c>Failed</c> stage, not in an exception.
/// </summary>
public sealed class LauncherFlow
{
    private readonly RecoveryLauncherCoordinator _coordinator;
    private readonly ILauncherFlowHost _host;
    private readonly string _gameDirectory;
    private Func<Task>? _lastFailed;

    public LauncherFlow(RecoveryLauncherCoordinator coordinator, ILauncherFlowHost host, string gameDirectory)
    {
        _coordinator = coordinator;
        _host = host;
        _gameDirectory = gameDirectory;
    }

    public Task RunActionAsync(LauncherFlowAction action) => RunAsync(action switch
    {
        LauncherFlowAction.InstallAndVerify => () => _coordinator.InstallAsync(update: false, CancellationToken.None),
        LauncherFlowAction.UpdateAndVerify => () => _coordinator.InstallAsync(update: true, CancellationToken.None),
        LauncherFlowAction.VerifyExistingClient => () => _coordinator.AdoptAsync(CancellationToken.None),
        LauncherFlowAction.VerifyInstalledClient => () =>
        {
            _coordinator.VerifyInstalled();
            return Task.CompletedTask;
        },
        LauncherFlowAction.SelfUpdate => () => _coordinator.SelfUpdateAsync(CancellationToken.None),
        _ => () => _coordinator.RefreshReleaseAsync(CancellationToken.None),
    });

    public Task RequestManualRepairAsync() => RunAsync(() => _coordinator.RepairAsync(CancellationToken.None));

    /// <summary>Runs the last failed action again, else resolves the release; then verifies as a refresh does.</summary>
    public async Task RetryAsync()
    {
        await (_lastFailed is { } failed ? RunAsync(failed) : RunActionAsync(LauncherFlowAction.RefreshRelease)).ConfigureAwait(false);
        await VerifyWhenReadyAsync().ConfigureAwait(false);
    }

    /// <summary>Resolves the release; at Ready the session is verified fast, else in full.</summary>
    public async Task RefreshReleaseAsync()
    {
        await RunActionAsync(LauncherFlowAction.RefreshRelease).ConfigureAwait(false);
        await VerifyWhenReadyAsync().ConfigureAwait(false);
    }

    private async Task VerifyWhenReadyAsync()
    {
        if (_coordinator.Snapshot.Stage == "Ready" && !_coordinator.TryFastVerifyInstalledSession())
        {
            await RunActionAsync(LauncherFlowAction.VerifyInstalledClient).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts the installed client through the host (only at Ready and verified) and watches it
    /// for a few seconds: a non-zero early exit is a failure; otherwise the launcher steps aside.
    /// </summary>
    public async Task PlayAsync()
    {
        if (_coordinator.Snapshot.Stage != "Ready" || !_coordinator.IsCurrentSessionVerified)
        {
            return;
        }
        IDisposable? game;
        try
        {
            string executable = Path.Combine(_gameDirectory, RecoveryTransaction.ReadInstalledState(_gameDirectory).Executable);
            if (_host is IPreLaunchFlowHost preLaunch)
            {
                await preLaunch.PrepareLaunchAsync(_gameDirectory, CancellationToken.None).ConfigureAwait(false);
            }
            game = _host.StartGameProcess(executable, _gameDirectory);
        }
        catch (InvalidOperationException refusal)
        {
            _coordinator.Fail(refusal.Message);
            return;
        }
        if (game is null)
        {
            _coordinator.Fail("game_start_failed");
            return;
        }
        if (_host is IResidentLauncherFlowHost resident && resident.TryRetainGameProcess(game))
        {
            return;
        }
        if (game is ILaunchedGameProcess watched)
        {
            for (int waited = 0; waited < EarlyExitWatchMilliseconds && !watched.HasExited; waited += 250)
            {
                await Task.Delay(250).ConfigureAwait(false);
            }
            if (watched.HasExited && watched.ExitCode != 0)
            {
                int code = watched.ExitCode;
                game.Dispose();
                _coordinator.Fail("game_exited:" + code);
                return;
            }
        }
        game.Dispose();
        if (_host is ISharedInstanceLockProbe probe && probe.IsSharedInstanceLockHeld())
        {
            _host.Exit();
        }
    }

    private const int EarlyExitWatchMilliseconds = 5000;

    private async Task RunAsync(Func<Task> action)
    {
        await Task.Run(action).ConfigureAwait(false);
        _lastFailed = _coordinator.Snapshot.Stage == "Failed" ? action : null;
    }
}
