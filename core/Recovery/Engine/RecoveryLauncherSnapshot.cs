namespace RO3.Recovery.Engine;

/// <summary>What the primary button should offer again after a failure.</summary>
public enum RecoveryRequiredAction
{
    None,
    Install,
    Update,
    Verify,
    SelfUpdate,
}

/// <summary>One immutable reading of the engine, polled by the shell.</summary>
public sealed record RecoveryLauncherSnapshot
{
    public string Stage { get; init; } = "Idle";
    public double Progress { get; init; }
    public long DownloadedBytes { get; init; }
    public long TotalBytes { get; init; }
    public long BytesPerSecond { get; init; }
    /// <summary>The file in hand, or a phase text such as <c>Verifying: Data/a.pak</c>.</summary>
    public string? CurrentFile { get; init; }
    public string? ErrorCode { get; init; }
    /// <summary><c>not_required</c>, <c>restored</c> or <c>failed</c>.</summary>
    public string RollbackResult { get; init; } = "not_required";
    public bool CanRetry { get; init; }
    public bool CanRepair { get; init; }
    public RecoveryRequiredAction RequiredAction { get; init; }
}
