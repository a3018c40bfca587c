/*
 * Drives the recovery flow end to end against a ReleaseSite. Each test serves release files, runs
 * LauncherFlowAction steps through the flow from Flow(), and checks the coordinator's stage, error
 * code and the files left in the game folder. A fresh Flow() call stands for a new launcher
 * session over the same disk, as after a config change or a server restart. The last two tests
 * call PrimaryActionResolver and ErrorHelp directly, with no site.
 */
using Ro3.Launcher.Platform;
using RO3.Recovery.Engine;
using RO3.Recovery.Flow;
using RO3.Recovery.Install;

namespace Ro3.Launcher.Tests;

public sealed class EngineTests
{
    [Fact]
    public async Task InstallDownloadsWithProgressAndEndsReadyAndVerified()
    {
        using var site = new ReleaseSite();
        // The 8,000,000-byte file keeps the download running long enough for the loop below to
        // catch a Downloading snapshot.
        site.Serve("Data/big.pak", new string('x', 8_000_000));
        var (coordinator, flow) = site.Flow();
        await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
        Assert.Equal("ReadyToInstall", coordinator.Snapshot.Stage);

        var seen = new List<RecoveryLauncherSnapshot>();
        var install = flow.RunActionAsync(LauncherFlowAction.InstallAndVerify);
        // Samples the snapshot in a tight loop until the install task finishes, keeping every
        // stage it passes through.
        while (!install.IsCompleted)
        {
            seen.Add(coordinator.Snapshot);
        }
        await install;

        // The expected total is the big pak's 8,000,000 bytes plus 28 more, and some snapshot must
        // show bytes done and a current file.
        Assert.Contains(seen, s => s.Stage == "Downloading" && s.TotalBytes == 8_000_000 + 28 && s.DownloadedBytes > 0 && s.CurrentFile != null);
        Assert.Equal("Ready", coordinator.Snapshot.Stage);
        Assert.True(coordinator.IsCurrentSessionVerified);
        Assert.True(coordinator.Snapshot.CanRepair);
        Assert.Equal("alpha", site.GameFile("Data/a.pak"));
        Assert.Equal(1, RecoveryTransaction.ReadInstalledState(site.Game).ReleaseSequence);
        // A new session over the same folder passes the fast verify, so the full verify's result
        // lasts on disk.
        Assert.True(site.Flow().Coordinator.TryFastVerifyInstalledSession());
    }

    [Fact]
    public async Task UpdateFetchesOnlyTheChangedFiles()
    {
        using var site = new ReleaseSite();
        await site.InstalledAsync();
        // b.bin gets a 2020 write time; finding it unchanged after the update shows the file was
        // not rewritten.
        var untouched = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(site.Game, "CompiledData/b.bin"), untouched);
        site.Serve("Data/a.pak", "alpha two");
        site.Publish(2);

        var (coordinator, flow) = site.Flow();
        await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
        Assert.Equal("ReadyToUpdate", coordinator.Snapshot.Stage);
        await flow.RunActionAsync(LauncherFlowAction.UpdateAndVerify);

        Assert.Equal("Ready", coordinator.Snapshot.Stage);
        Assert.Equal("alpha two", site.GameFile("Data/a.pak"));
        Assert.Equal(untouched, File.GetLastWriteTimeUtc(Path.Combine(site.Game, "CompiledData/b.bin")));
        Assert.Equal(2, RecoveryTransaction.ReadInstalledState(site.Game).ReleaseSequence);
    }

    [Fact]
    public async Task AClientWithoutInstalledStateIsAdoptedAndMended()
    {
        using var site = new ReleaseSite();
        // An older ro3.exe and a.pak with no installed state. Refresh can only offer a verify, and
        // it marks the base adoption pending.
        Directory.CreateDirectory(Path.Combine(site.Game, "Data"));
        File.WriteAllText(Path.Combine(site.Game, "ro3.exe"), "an older client");
        File.WriteAllText(Path.Combine(site.Game, "Data/a.pak"), "alpha");
        var (coordinator, flow) = site.Flow();

        await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
        Assert.Equal("ReadyToVerify", coordinator.Snapshot.Stage);
        Assert.True(coordinator.IsLegacyBaseAdoptionPending);
        await flow.RunActionAsync(LauncherFlowAction.VerifyExistingClient);

        Assert.Equal("Ready", coordinator.Snapshot.Stage);
        Assert.True(coordinator.IsCurrentSessionVerified);
        Assert.False(coordinator.IsLegacyBaseAdoptionPending);
        // Verifying fetched the missing b.bin and replaced ro3.exe with the release's script.
        Assert.Equal("beta", site.GameFile("CompiledData/b.bin"));
        Assert.StartsWith("#!/bin/sh", site.GameFile("ro3.exe"));
    }

    [Fact]
    public async Task ADamagedFileFailsTheFullVerifyAndRepairMendsIt()
    {
        using var site = new ReleaseSite();
        await site.InstalledAsync();
        // ALPHA has alpha's length, yet the fast verify already rejects the session.
        File.WriteAllText(Path.Combine(site.Game, "Data/a.pak"), "ALPHA");
        var (coordinator, flow) = site.Flow();
        Assert.False(coordinator.TryFastVerifyInstalledSession());

        await flow.RunActionAsync(LauncherFlowAction.VerifyInstalledClient);
        Assert.Equal("Failed", coordinator.Snapshot.Stage);
        // One damaged file gives verify_failed:1, and the failed verify still leaves Repair
        // available.
        Assert.Equal("verify_failed:1", coordinator.Snapshot.ErrorCode);
        Assert.True(coordinator.Snapshot.CanRepair);

        await flow.RequestManualRepairAsync();
        Assert.Equal("Ready", coordinator.Snapshot.Stage);
        Assert.True(coordinator.IsCurrentSessionVerified);
        Assert.Equal("alpha", site.GameFile("Data/a.pak"));
    }

    [Fact]
    public async Task AnUnreachableServerFailsAndRetrySucceedsOnceItAnswers()
    {
        // The site starts without serving, so the first refresh cannot reach a release.
        using var site = new ReleaseSite(start: false);
        var (coordinator, flow) = site.Flow();
        await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
        Assert.Equal("release_unreachable", coordinator.Snapshot.ErrorCode);
        Assert.True(coordinator.Snapshot.CanRetry);
        // Failed with this required action gives no primary action, and CanRetry offers the way
        // on.
        Assert.Equal(PrimaryActionKind.NoAction, PrimaryActionResolver.Resolve("Failed", coordinator.Snapshot.RequiredAction, false));

        site.Start();
        await flow.RetryAsync();
        Assert.Equal("ReadyToInstall", coordinator.Snapshot.Stage);

        // Installed before the server went down: the Retry that resolves to Ready verifies too.
        await flow.RunActionAsync(LauncherFlowAction.InstallAndVerify);
        site.Stop();
        (coordinator, flow) = site.Flow();
        await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
        Assert.Equal("release_unreachable", coordinator.Snapshot.ErrorCode);
        site.Start();
        await flow.RetryAsync();
        Assert.Equal("Ready", coordinator.Snapshot.Stage);
        Assert.True(coordinator.IsCurrentSessionVerified);
    }

    [Fact]
    public async Task AFailedApplyIsRolledBack()
    {
        using var site = new ReleaseSite();
        await site.InstalledAsync();
        site.Serve("CompiledData/b.bin", "beta two");
        site.Serve("Data/c.pak", "gamma");
        site.Publish(2);
        // A folder where the new file must go makes its move fail after b.bin was replaced.
        Directory.CreateDirectory(Path.Combine(site.Game, "Data/c.pak"));

        var (coordinator, flow) = site.Flow();
        await flow.RunActionAsync(LauncherFlowAction.UpdateAndVerify);

        Assert.Equal("apply_failed", coordinator.Snapshot.ErrorCode);
        Assert.Equal("restored", coordinator.Snapshot.RollbackResult);
        // The failed apply restores b.bin, keeps sequence 1 in installed state, and leaves Update
        // as the required action.
        Assert.Equal(RecoveryRequiredAction.Update, coordinator.Snapshot.RequiredAction);
        Assert.Equal("beta", site.GameFile("CompiledData/b.bin"));
        Assert.Equal(1, RecoveryTransaction.ReadInstalledState(site.Game).ReleaseSequence);

        // A folder where b.bin's backup must go: its original never leaves, so it is kept.
        Directory.Delete(Path.Combine(site.Game, "Data/c.pak"));
        Directory.CreateDirectory(Path.Combine(site.Game, ".recovery/backup/CompiledData/b.bin/x"));
        await flow.RunActionAsync(LauncherFlowAction.UpdateAndVerify);
        Assert.Equal("restored", coordinator.Snapshot.RollbackResult);
        Assert.Equal("beta", site.GameFile("CompiledData/b.bin"));
    }

    [Fact]
    public async Task AReleaseThatIsNotJsonIsInvalidAndANewerLauncherAsksForSelfUpdate()
    {
        using var site = new ReleaseSite();
        // A release naming launcher version 2.4.0 takes the flow to ReadyToSelfUpdate instead of
        // an install.
        site.Publish(1, launcherVersion: "2.4.0");
        var (coordinator, flow) = site.Flow();
        await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
        Assert.Equal("ReadyToSelfUpdate", coordinator.Snapshot.Stage);

        // HTTPServer now points into the site's files/Data/ folder, where the release read gets
        // the HTML text served as Data/release.json. A new flow picks up the changed config.
        File.WriteAllText(site.Dir.File("config.ini"), $"HTTPServer={site.Url}files/Data/");
        (coordinator, flow) = site.Flow();
        site.Serve("Data/release.json", "<html>");
        await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
        Assert.Equal("release_invalid", coordinator.Snapshot.ErrorCode);
    }

    [Fact]
    public void ThePrimaryActionFollowsTheStageAndWhatAFailureRequires()
    {
        // Working stages give Working, and each Ready stage maps to its own action, with
        // ReadyToUpdate giving Retry.
        Assert.Equal(PrimaryActionKind.Working, PrimaryActionResolver.Resolve("Downloading", RecoveryRequiredAction.None, false));
        Assert.Equal(PrimaryActionKind.Download, PrimaryActionResolver.Resolve("ReadyToInstall", RecoveryRequiredAction.None, false));
        Assert.Equal(PrimaryActionKind.Retry, PrimaryActionResolver.Resolve("ReadyToUpdate", RecoveryRequiredAction.None, false));
        Assert.Equal(PrimaryActionKind.Verify, PrimaryActionResolver.Resolve("ReadyToVerify", RecoveryRequiredAction.None, false));
        Assert.Equal(PrimaryActionKind.UpdateLauncher, PrimaryActionResolver.Resolve("ReadyToSelfUpdate", RecoveryRequiredAction.None, false));
        // Ready gives Play only when the last argument is true; otherwise it gives Working.
        Assert.Equal(PrimaryActionKind.Working, PrimaryActionResolver.Resolve("Ready", RecoveryRequiredAction.None, false));
        Assert.Equal(PrimaryActionKind.Play, PrimaryActionResolver.Resolve("Ready", RecoveryRequiredAction.None, true));
        // Failed follows the required action rather than the stage, while Idle gives NoAction even
        // with the flag set.
        Assert.Equal(PrimaryActionKind.Download, PrimaryActionResolver.Resolve("Failed", RecoveryRequiredAction.Install, false));
        Assert.Equal(PrimaryActionKind.Retry, PrimaryActionResolver.Resolve("Failed", RecoveryRequiredAction.Update, false));
        Assert.Equal(PrimaryActionKind.Verify, PrimaryActionResolver.Resolve("Failed", RecoveryRequiredAction.Verify, false));
        Assert.Equal(PrimaryActionKind.UpdateLauncher, PrimaryActionResolver.Resolve("Failed", RecoveryRequiredAction.SelfUpdate, false));
        Assert.Equal(PrimaryActionKind.NoAction, PrimaryActionResolver.Resolve("Idle", RecoveryRequiredAction.None, true));
    }

    [Fact]
    public void ErrorHelpPicksTheFamilyAndTakesTheCatalogueWhereItHasAnEntry()
    {
        // download_failed and release_unreachable both map to network. A leading "Error: " still
        // gives files, and null gives unknown.
        Assert.Equal("network", ErrorHelp.For("download_failed:Data/a.pak").Family);
        Assert.Equal("files", ErrorHelp.For("Error: verify_failed:2").Family);
        Assert.Equal("launcher", ErrorHelp.For("launcher_hash_mismatch").Family);
        Assert.Equal("game", ErrorHelp.For("game_exited:3").Family);
        Assert.Equal("protection", ErrorHelp.For("asia_protection_starting:timeout").Family);
        Assert.Equal("unknown", ErrorHelp.For(null).Family);

        // The localizer returns null for keys it lacks, and those fields keep the catalogue text.
        // Title and the second step take the localized ErrorHelp_network_ texts, with Step2 being
        // Steps[1].
        var entry = ErrorHelp.Localize(ErrorHelp.For("release_unreachable"),
            key => key is "ErrorHelp_network_Title" or "ErrorHelp_network_Step2" ? "[" + key + "]" : null);
        Assert.Equal("[ErrorHelp_network_Title]", entry.Title);
        Assert.Equal(ErrorHelp.For("release_unreachable").Cause, entry.Cause);
        Assert.Equal("[ErrorHelp_network_Step2]", entry.Steps[1]);
        Assert.Equal(ErrorHelp.For("release_unreachable").Steps[0], entry.Steps[0]);
    }
}
