/*
 * Maps the engine's stage text, the failure's required action and the session's verified flag to
 * the kind of primary button. Stage names are compared exactly, and an unrecognised stage gives
 * NoAction.
 */
using RO3.Recovery.Engine;

namespace Ro3.Launcher.Platform;

public enum PrimaryActionKind
{
    NoAction,
    Working,
    Download,
    Retry,
    Verify,
    UpdateLauncher,
    Play,
}

/// <summary>What the primary button offers for an engine stage.</summary>
public static class PrimaryActionResolver
{
    /// <summary>
    /// Busy stages, shown as a Working button.
    /// </summary>
    private static readonly string[] WorkingStages =
        ["Resolving", "Downloading", "Applying", "Scanning", "Verifying", "Adopting", "Repairing", "SelfUpdating"];

    /// <summary>
    /// At Ready, an unverified session shows Working, so Play appears only after verification.
    /// Failed offers whatever RequiredAction names, and None gives NoAction.
    /// </summary>
    public static PrimaryActionKind Resolve(string stage, RecoveryRequiredAction required, bool sessionVerified) => stage switch
    {
        "ReadyToInstall" => PrimaryActionKind.Download,
        // Labelled "update": the action fetches the newer release.
        "ReadyToUpdate" => PrimaryActionKind.Retry,
        "ReadyToVerify" => PrimaryActionKind.Verify,
        "ReadyToSelfUpdate" => PrimaryActionKind.UpdateLauncher,
        "Ready" => sessionVerified ? PrimaryActionKind.Play : PrimaryActionKind.Working,
        "Failed" => required switch
        {
            RecoveryRequiredAction.Install => PrimaryActionKind.Download,
            RecoveryRequiredAction.Update => PrimaryActionKind.Retry,
            RecoveryRequiredAction.Verify => PrimaryActionKind.Verify,
            RecoveryRequiredAction.SelfUpdate => PrimaryActionKind.UpdateLauncher,
            _ => PrimaryActionKind.NoAction,
        },
        _ => WorkingStages.Contains(stage) ? PrimaryActionKind.Working : PrimaryActionKind.NoAction,
    };
}
