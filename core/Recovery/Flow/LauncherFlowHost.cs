namespace RO3.Recovery.Flow;

/// <summary>What the shell does for the flow: start the game and close the launcher.</summary>
public interface ILauncherFlowHost
{
    /// <summary>The started game's handle, or null when nothing started.</summary>
    IDisposable? StartGameProcess(string executablePath, string workingDirectory);

    void Exit();
}

/// <summary>A host that can tell whether a launcher holds the install's single-instance lock.</summary>
public interface ISharedInstanceLockProbe
{
    bool IsSharedInstanceLockHeld();
}

/// <summary>A host that may keep watching the game after the flow lets go of it.</summary>
public interface IResidentLauncherFlowHost
{
    bool TryRetainGameProcess(IDisposable process);
}

/// <summary>A host with a step to run before each launch.</summary>
public interface IPreLaunchFlowHost
{
    Task PrepareLaunchAsync(string gameRoot, CancellationToken cancellationToken);
}

/// <summary>A started game process as the flow watches it.</summary>
public interface ILaunchedGameProcess : IDisposable
{
    bool HasExited { get; }

    int ExitCode { get; }
}
