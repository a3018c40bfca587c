/*
 * Drives a game client through release lookup, install, update, adoption, verification, repair and
 * launcher self-update, and publishes each step as a snapshot that callers read through Snapshot.
 * RefreshReleaseAsync fetches release.json and caches it in _release. InstallAsync, AdoptAsync and
 * SelfUpdateAsync reuse that cache until InvalidateReleaseResolution clears it. Every content
 * change goes through ApplyAsync: each listed file is downloaded into staging and hash-checked
 * before any file is moved into place, then the state is committed and the whole client is
 * rehashed. Expected network, file and parse errors end in a Failed snapshot; when the token is
 * cancelled those catches do not apply and the exception reaches the caller.
 */
using System.Diagnostics;
using RO3.Recovery.Engine;
using RO3.Recovery.Install;
using RO3.Recovery.Network;

namespace RO3.Recovery.Flow;

/// <summary>
/// The recovery engine: resolves the release, installs, updates, adopts, verifies and repairs
/// the client, and publishes each step as a <see cref="RecoveryLauncherSnapshot"/>.
/// </summary>
public sealed class RecoveryLauncherCoordinator
{
    /// <summary>
    /// _gate guards only the swap of _snapshot. Each publish builds a new snapshot object, so a
    /// reader always gets a whole replacement rather than a half-written one.
    /// </summary>
    private readonly object _gate = new();
    private RecoveryLauncherSnapshot _snapshot = new();
    /// <summary>
    /// These fields are volatile so values set inside async steps can be read from other threads
    /// without taking _gate.
    /// </summary>
    private volatile ReleaseManifest? _release;
    /// <summary>
    /// Set only by a passing fast check or a passing full verify; cleared by
    /// InvalidateReleaseResolution.
    /// </summary>
    private volatile bool _verified;
    /// <summary>
    /// Set by RefreshReleaseAsync when the executable exists but there is no installed state;
    /// cleared once a full verify passes.
    /// </summary>
    private volatile bool _adoptionPending;

    /// <summary>
    /// GameDirectory is the root that every relative release path is combined with. ReleaseServer
    /// and SelfUpdateBase are joined to file names by plain concatenation, so they must end in a
    /// slash.
    /// </summary>
    internal string ReleaseServer { get; private set; } = string.Empty;
    internal string SelfUpdateBase { get; private set; } = string.Empty;
    internal string LauncherVersion { get; private set; } = string.Empty;
    internal string LauncherPath { get; private set; } = string.Empty;
    internal string GameDirectory { get; private set; } = string.Empty;

    public RecoveryLauncherSnapshot Snapshot
    {
        get { lock (_gate) { return _snapshot; } }
    }

    public bool IsCurrentSessionVerified => _verified;

    /// <summary>A client was found without an installed state and waits to be adopted.</summary>
    public bool IsLegacyBaseAdoptionPending => _adoptionPending;

    internal void Configure(string releaseServer, string selfUpdateBase, string launcherVersion, string launcherPath, string gameDirectory)
    {
        ReleaseServer = releaseServer;
        SelfUpdateBase = selfUpdateBase;
        LauncherVersion = launcherVersion;
        LauncherPath = launcherPath;
        GameDirectory = gameDirectory;
    }

    /// <summary>Every installed file still has the size and time recorded at its last full verify.</summary>
    public bool TryFastVerifyInstalledSession()
    {
        // A missing or unreadable installed.json reads as null and fails this check. So does any
        // file whose existence, length or write time differs from the record, e.g. a recorded size
        // of 1,024 against 1,000 on disk. No file is hashed here.
        var state = RecoveryTransaction.TryReadInstalledState(GameDirectory);
        if (state is null || state.Files.Any(f =>
            new FileInfo(Path.Combine(GameDirectory, f.Path)) is var info
            && (!info.Exists || info.Length != f.Size || info.LastWriteTimeUtc != f.LastWriteUtc)))
        {
            return false;
        }
        // Only success latches the flag; a false result leaves _verified as it was.
        _verified = true;
        return true;
    }

    public void InvalidateReleaseResolution()
    {
        // Clearing the cache makes the next Install, Adopt or SelfUpdate fetch release.json again.
        _release = null;
        _verified = false;
        Settle("Idle");
    }

    internal async Task RefreshReleaseAsync(CancellationToken token)
    {
        Publish(new() { Stage = "Resolving" });
        // Always fetches afresh and ignores the cache. A null result means FetchReleaseAsync has
        // already published Failed.
        var release = await FetchReleaseAsync(token).ConfigureAwait(false);
        if (release is null)
        {
            return;
        }
        // Self-update outranks every other state. Both versions must parse, so a bare "1" skips
        // this check. "1.2" against "1.10" compares 2 < 10 and offers the self-update.
        if (Version.TryParse(LauncherVersion, out var running) && Version.TryParse(release.LauncherVersion, out var published)
            && running < published)
        {
            Settle("ReadyToSelfUpdate");
            return;
        }
        if (RecoveryTransaction.TryReadInstalledState(GameDirectory) is { } state)
        {
            // A recorded sequence equal to or above the release's counts as Ready; e.g. installed
            // 7 against release 8 offers an update. Ready here does not mark the session verified.
            Settle(state.ReleaseSequence < release.Sequence ? "ReadyToUpdate" : "Ready");
            return;
        }
        // With no installed state, finding the release's executable on disk means an existing
        // unmanaged client to adopt rather than a fresh install.
        _adoptionPending = File.Exists(Path.Combine(GameDirectory, release.Executable));
        Settle(_adoptionPending ? "ReadyToVerify" : "ReadyToInstall");
    }

    internal async Task InstallAsync(bool update, CancellationToken token)
    {
        var required = update ? RecoveryRequiredAction.Update : RecoveryRequiredAction.Install;
        var release = _release ?? await FetchReleaseAsync(token).ConfigureAwait(false);
        if (release is null)
        {
            return;
        }
        // An update skips files whose path and hash already match the record; e.g. with a.pak
        // unchanged and b.pak new, only b.pak downloads. A fresh install takes every file. The
        // target state still lists every release file, so the final verify hashes all of them.
        var installed = update ? RecoveryTransaction.TryReadInstalledState(GameDirectory) : null;
        var files = release.Files
            .Where(f => installed is null || !installed.Files.Any(i => i.Path == f.Path && SameHash(i.Sha256, f.Sha256)))
            .ToList();
        await ApplyAsync(release.ToInstalledState(), files, "Downloading", required, token).ConfigureAwait(false);
    }

    /// <summary>Takes over a client found without an installed state, fetching what differs.</summary>
    internal async Task AdoptAsync(CancellationToken token)
    {
        var release = _release ?? await FetchReleaseAsync(token).ConfigureAwait(false);
        if (release is null)
        {
            return;
        }
        // Adoption compares the release with the files actually on disk, not with a record;
        // missing files hash to null and count as differing.
        var differing = Damaged(release.Files, "Adopting");
        await ApplyAsync(release.ToInstalledState(), differing, "Downloading", RecoveryRequiredAction.Verify, token).ConfigureAwait(false);
    }

    internal void VerifyInstalled()
    {
        if (RecoveryTransaction.TryReadInstalledState(GameDirectory) is not { } state)
        {
            Fail("not_installed");
            return;
        }
        // Runs a full synchronous hash of every recorded file against installed.json.
        VerifyAndSettle(state, RecoveryRequiredAction.None);
    }

    internal async Task RepairAsync(CancellationToken token)
    {
        if (RecoveryTransaction.TryReadInstalledState(GameDirectory) is not { } state)
        {
            Fail("not_installed");
            return;
        }
        // Repair goes by the installed record's own hashes, not the release, so it restores the
        // recorded build. When nothing is damaged, the apply is empty and simply recommits and
        // reverifies.
        var damaged = Damaged(state.Files, "Scanning");
        await ApplyAsync(state, damaged, "Repairing", RecoveryRequiredAction.None, token).ConfigureAwait(false);
    }

    internal async Task SelfUpdateAsync(CancellationToken token)
    {
        var release = _release ?? await FetchReleaseAsync(token).ConfigureAwait(false);
        if (release is null)
        {
            return;
        }
        Publish(new() { Stage = "SelfUpdating" });
        string name = RO3.Recovery.Region.RegionProfile.Current.LauncherExecutableName;
        // The new launcher is staged beside the running one and is started only if its hash
        // matches release.LauncherSha256.
        string staged = LauncherPath + ".update.exe";
        string hash;
        try
        {
            hash = await RecoveryDownloader.DownloadAsync(SelfUpdateBase + name, staged, _ => { }, token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException && !token.IsCancellationRequested)
        {
            Fail("download_failed:" + name, RecoveryRequiredAction.SelfUpdate);
            return;
        }
        if (!SameHash(hash, release.LauncherSha256))
        {
            File.Delete(staged);
            Fail("launcher_hash_mismatch", RecoveryRequiredAction.SelfUpdate);
            return;
        }
        try
        {
            var args = Ro3.Launcher.Platform.CommandLineQuoting.Join(["--apply-self-update", LauncherPath]);
            // A null from Process.Start is turned into the same failure as a start error.
            // Disposing the Process only releases the handle; the started launcher keeps running.
            using var started = Process.Start(new ProcessStartInfo(staged, args) { UseShellExecute = false })
                ?? throw new InvalidOperationException();
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Fail("self_update_start_failed", RecoveryRequiredAction.SelfUpdate);
            return;
        }
        // Shutdown is requested only after the new process has started. When no handler is set,
        // nothing happens and this launcher stays open.
        Ro3.Launcher.Platform.RecoveryHostInfo.RequestShutdown?.Invoke();
    }

    /// <summary>Ends the running step in <c>Failed</c>; the snapshot names what to offer again.</summary>
    internal void Fail(string code, RecoveryRequiredAction required = RecoveryRequiredAction.None, string rollback = "not_required")
        => Publish(new()
        {
            Stage = "Failed",
            ErrorCode = code,
            RollbackResult = rollback,
            CanRetry = true,
            CanRepair = File.Exists(RecoveryTransaction.StatePath(GameDirectory)),
            RequiredAction = required,
        });

    /// <summary>
    /// CanRepair follows whether installed.json exists, so a client that was never installed is not
    /// offered repair.
    /// </summary>
    private void Settle(string stage)
        => Publish(new() { Stage = stage, CanRepair = File.Exists(RecoveryTransaction.StatePath(GameDirectory)) });

    private void Publish(RecoveryLauncherSnapshot snapshot)
    {
        lock (_gate)
        {
            _snapshot = snapshot;
        }
    }

    private async Task<ReleaseManifest?> FetchReleaseAsync(CancellationToken token)
    {
        string json;
        try
        {
            json = await RecoveryDownloader.GetStringAsync(ReleaseServer + "release.json", token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            Fail("release_unreachable");
            return null;
        }
        try
        {
            // Every successful fetch refreshes the _release cache as a side effect. Parse throws
            // release_invalid for a sequence below 1, an empty executable or an empty file list.
            return _release = ReleaseManifest.Parse(json);
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidDataException)
        {
            Fail("release_invalid");
            return null;
        }
    }

    /// <summary>Downloads, applies and records <paramref name="files"/>, then verifies the whole client.</summary>
    private async Task ApplyAsync(
        RecoveryInstalledState target, IReadOnlyList<ReleaseFile> files, string downloadStage, RecoveryRequiredAction required, CancellationToken token)
    {
        // All files are downloaded and checked before anything in the client changes, so a
        // download failure leaves the installed files untouched.
        if (!await DownloadAsync(files, downloadStage, required, token).ConfigureAwait(false))
        {
            return;
        }
        // The callback reports the index of the file about to move, e.g. 4 files publish 0, 0.25,
        // 0.5 and 0.75; the Finalizing snapshot then reports 1. With an empty list the callback
        // never runs.
        string? rollback = RecoveryTransaction.Apply(GameDirectory, files.Select(f => f.Path).ToList(), i => Publish(new()
        {
            Stage = "Applying",
            CurrentFile = "Applying: " + files[i].Path,
            Progress = (double)i / files.Count,
        }));
        if (rollback is not null)
        {
            // rollback carries "restored" or "failed", so the snapshot tells whether the previous
            // files were put back.
            Fail("apply_failed", required, rollback);
            return;
        }
        Publish(new() { Stage = "Applying", CurrentFile = "Finalizing: installed.json", Progress = 1 });
        // Commit writes the target state and deletes staging and backup before the full verify. So
        // even when the verify fails, installed.json describes the new release and CanRepair is
        // true.
        RecoveryTransaction.Commit(GameDirectory, target);
        VerifyAndSettle(target, required);
    }

    private async Task<bool> DownloadAsync(IReadOnlyList<ReleaseFile> files, string stage, RecoveryRequiredAction required, CancellationToken token)
    {
        // The total is built from the manifest's declared sizes, not from response lengths.
        long total = files.Sum(f => f.Size);
        long done = 0;
        var clock = Stopwatch.StartNew();
        foreach (var file in files)
        {
            // Each path segment is escaped on its own so the slashes survive, e.g. data/my
            // file.pak becomes files/data/my%20file.pak.
            string url = ReleaseServer + "files/" + string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
            long before = done;
            string hash;
            try
            {
                hash = await RecoveryDownloader.DownloadAsync(url, RecoveryTransaction.StagingPath(GameDirectory, file.Path), written =>
                {
                    // Progress is cumulative across files. With 300 bytes in total and a finished
                    // 100-byte first file, 50 bytes into the second gives 150/300 = 0.5. Math.Min
                    // caps progress at 1, and the 0.001-second floor keeps the first speed sample
                    // finite.
                    done = before + written;
                    Publish(new()
                    {
                        Stage = stage,
                        CurrentFile = file.Path,
                        DownloadedBytes = done,
                        TotalBytes = total,
                        Progress = total > 0 ? Math.Min(1, (double)done / total) : 0,
                        BytesPerSecond = (long)(done / Math.Max(0.001, clock.Elapsed.TotalSeconds)),
                    });
                }, token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException && !token.IsCancellationRequested)
            {
                Fail("download_failed:" + file.Path, required);
                return false;
            }
            if (!SameHash(hash, file.Sha256))
            {
                Fail("hash_mismatch:" + file.Path, required);
                return false;
            }
            // After a good file, the running count is set to that file's declared size, so later
            // files start from the manifest figures.
            done = before + file.Size;
        }
        return true;
    }

    /// <summary>The files whose content on disk is missing or differs from its recorded hash.</summary>
    private List<ReleaseFile> Damaged(IReadOnlyList<ReleaseFile> files, string stage)
    {
        var damaged = new List<ReleaseFile>();
        for (int i = 0; i < files.Count; i++)
        {
            Publish(new() { Stage = stage, CurrentFile = "Verifying: " + files[i].Path, Progress = (double)i / files.Count });
            // FileSha256 gives null for a missing file, which never matches. Every file is read
            // and hashed in full, which makes this the slow path.
            if (!SameHash(RecoveryJson.FileSha256(Path.Combine(GameDirectory, files[i].Path)), files[i].Sha256))
            {
                damaged.Add(files[i]);
            }
        }
        return damaged;
    }

    /// <summary>Hashes every installed file; a pass records each file's time and latches the session verified.</summary>
    private void VerifyAndSettle(RecoveryInstalledState state, RecoveryRequiredAction required)
    {
        int damaged = Damaged(state.Files, "Verifying").Count;
        if (damaged > 0)
        {
            Fail("verify_failed:" + damaged, required);
            return;
        }
        foreach (var file in state.Files)
        {
            // Write times are recorded only after every hash has matched. These are the times
            // TryFastVerifyInstalledSession later compares against.
            file.LastWriteUtc = File.GetLastWriteTimeUtc(Path.Combine(GameDirectory, file.Path));
        }
        RecoveryTransaction.WriteInstalledState(GameDirectory, state);
        _verified = true;
        _adoptionPending = false;
        Settle("Ready");
    }

    /// <summary>
    /// Case is ignored, so upper- and lower-hex hashes match; a null hash never matches.
    /// </summary>
    private static bool SameHash(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
