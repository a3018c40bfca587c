/*
 * Tests the Asia launch path against a temporary folder, which xUnit gives each test through a new
 * instance. AsiaInstall writes a config.ini with Region=Asia and an SdkOrigin, makes that the
 * current region profile, and records the client's files in installed state. The enrollment and
 * login proof tests talk to a local TestEndpoint and read outcomes from the last line of the
 * events log. RegionProfile.Current is static, so the constructor saves it and Dispose restores
 * it. The shield and game tests start sleep and /bin/sh scripts, so they need a Unix-like system.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Ro3.AsiaLaunchProof;
using Ro3.Launcher.Platform;
using Ro3.Launcher.Regions.Asia;
using Ro3.Launcher.Services;
using RO3.Recovery.Install;
using RO3.Recovery.Region;

namespace Ro3.Launcher.Tests;

public sealed class AsiaTests : IDisposable
{
    /// <summary>
    /// The content hash written into installed state; the login proof test expects it back inside
    /// the signed claims.
    /// </summary>
    private static readonly string Sha = new('c', 64);
    private readonly TempDir _dir = new();
    /// <summary>
    /// Read when the instance is built, which loads a profile if none is cached; Dispose puts it
    /// back because AsiaInstall replaces the static Current.
    /// </summary>
    private readonly RegionProfile _previousRegion = RegionProfile.Current;
    /// <summary>
    /// Key id kid-test with bytes 1 through 32; the enrollment test recomputes the request
    /// signature from these bytes.
    /// </summary>
    private readonly EnrollmentSigningKey _key = new("kid-test", Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());

    private string Root => _dir.File("client");

    /// <summary>
    /// Each read makes a new store over the same identity.dat, so a later store sees only what an
    /// earlier one saved to the file.
    /// </summary>
    private IdentityStore Store => new(_dir.File("identity.dat"), new PlainProtector());

    /// <summary>An Asia install whose config admits the SDK server on <paramref name="port"/>, with an installed client.</summary>
    private void AsiaInstall(int port, params (string Path, string Content)[] files)
    {
        File.WriteAllText(_dir.File("config.ini"), $"Region=Asia\nSdkOrigin=http://127.0.0.1:{port}\n");
        // Loads directly rather than clearing the cache, so the profile comes from this test's
        // config.ini and not from the one beside the test binaries.
        RegionProfile.Current = RegionProfile.Load(_dir.File("config.ini"));
        var state = new RecoveryInstalledState { ReleaseSequence = 3, BuildId = "1.3.0", ContentSha256 = Sha, Executable = "ro3.exe" };
        // ro3.exe always comes first, so every install has its client. Each recorded size is the
        // content's character count, which matches its byte count for ASCII text like these.
        foreach (var (path, content) in files.Prepend(("ro3.exe", "client")))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, path))!);
            File.WriteAllText(Path.Combine(Root, path), content);
            state.Files.Add(new InstalledFile { Path = path, Size = content.Length, Sha256 = RecoveryJson.FileSha256(Path.Combine(Root, path))! });
        }
        RecoveryTransaction.WriteInstalledState(Root, state);
    }

    /// <summary>
    /// Returns the second tab-separated field of the last line of events.log, the event name the
    /// tests compare.
    /// </summary>
    private static string LastEvent()
        => File.ReadLines(Path.Combine(LauncherEnvironment.BaseDirectory, "logs", "events.log")).Last().Split('\t')[1];

    [Fact]
    public async Task EnrollmentWithATestKeySavesAReceiptAndASecondRunSkips()
    {
        using var server = new TestEndpoint(_ => (200, "{\"status\":\"enrolled\"}"));
        AsiaInstall(server.Port);

        await new AsiaLaunchProofService(Store, _key, "2.3.0").EnsureEnrolledAsync(Root, CancellationToken.None);

        var (path, signature, body) = Assert.Single(server.Requests);
        Assert.Equal("/v1/enroll", path);
        // The signature is the key id, a colon, and the Base64 HMAC-SHA256 of the exact body bytes
        // under the test key.
        Assert.Equal("kid-test:" + Convert.ToBase64String(HMACSHA256.HashData(_key.Key, body)), signature);
        // The outcome loaded shows that enrollment left a saved identity behind.
        var identity = Store.LoadOrCreate(() => MachineIdentity.TryComputeCurrent(out _), () => DateTimeOffset.UtcNow, out string outcome);
        Assert.Equal("loaded", outcome);
        // The receipt carries status, key id, the identity's public key, sequence 3 from installed
        // state and launcher version 2.3.0. At is taken from the stored receipt because the test
        // does not fix the clock.
        Assert.Equal(new EnrollmentReceipt("enrolled", "kid-test", identity.PublicKeyBase64, 3, "2.3.0", identity.Enrollment!.At), identity.Enrollment);
        Assert.Equal("asia_enroll_enrolled", LastEvent());

        // A second service over the same store finds the receipt and sends nothing, so the server
        // still holds one request.
        await new AsiaLaunchProofService(Store, _key, "2.3.0").EnsureEnrolledAsync(Root, CancellationToken.None);
        Assert.Equal("asia_enroll_skipped:already_enrolled", LastEvent());
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task WithoutAKeyEnrollmentAndLoginProofsAreSkipped()
    {
        // Port 1 only fills the config. TryLoad is expected to find no provisioned key, so both
        // enrollment and session creation report key_not_provisioned.
        AsiaInstall(1);
        var service = new AsiaLaunchProofService(Store, AsiaEnrollmentKey.TryLoad(), "2.3.0");

        await service.EnsureEnrolledAsync(Root, CancellationToken.None);

        Assert.Equal("asia_enroll_skipped:key_not_provisioned", LastEvent());
        Assert.Null(service.TryCreateSession(Root, out string? reason));
        Assert.Equal("key_not_provisioned", reason);
    }

    [Fact]
    public async Task ALoginProofSessionAnswersARequestWithAProofOfTheInstallKey()
    {
        using var server = new TestEndpoint(_ => (200, "{\"nonce\":\"n-123\"}"));
        AsiaInstall(server.Port);
        var service = new AsiaLaunchProofService(Store, _key, "2.3.0");
        using var session = service.TryCreateSession(Root, out _)!;
        var start = new ProcessStartInfo("sleep", "30");
        // Announce runs before Process.Start because the start info's environment reaches the
        // child only at start; it adds the pipe name read below.
        session.Announce(start);
        using var game = Process.Start(start)!;
        session.Attach(game);

        // Acts as the game: connect to the announced pipe, send the line proof, and read back
        // claims and signature as two Base64Url parts joined by a dot.
        using (var pipe = new NamedPipeClientStream(".", start.Environment["RO3_ASIA_LOGIN_PROOF_PIPE"]!, PipeDirection.InOut))
        {
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine("proof");
            string[] proof = new StreamReader(pipe).ReadLine()!.Split('.');

            var identity = service.TryGetIdentity(out _)!;
            byte[] claims = Base64Url.DecodeFromChars(proof[0]);
            // Claims join the nonce from the server reply, the identity's Mid, sequence 3, the
            // content hash and the key id with dots.
            Assert.Equal($"n-123.{identity.Mid}.3.{Sha}.kid-test", Encoding.UTF8.GetString(claims));
            using var key = ECDsa.Create();
            // The signature must verify as ECDSA over SHA-256 with the identity's public key,
            // imported as SubjectPublicKeyInfo.
            key.ImportSubjectPublicKeyInfo(identity.PublicKey, out _);
            Assert.True(key.VerifyData(claims, Base64Url.DecodeFromChars(proof[1]), HashAlgorithmName.SHA256));
        }
        // The session must complete within five seconds of the answered proof; the sleep process
        // is then killed.
        await session.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        game.Kill();
    }

    [Fact]
    public async Task AResidentProcessIsRetainedOnceAndReleasedWhenItExits()
    {
        AsiaInstall(1);
        var service = new AsiaLaunchProofService(Store, _key, "2.3.0");
        var session = service.TryCreateSession(Root, out _)!;
        var game = Process.Start("sleep", "30");
        session.Attach(game);
        var resident = new AsiaResidentGameProcess(game, new LaunchedGameProcess(game), session);
        var released = new TaskCompletionSource();

        // Only the first TryRetain succeeds; the second returns false.
        Assert.True(resident.TryRetain(() => released.TrySetResult()));
        Assert.False(resident.TryRetain(() => { }));
        // Kills the game through a separate Process found by id. The first retain's callback must
        // then run within five seconds, and the session must be complete.
        Process.GetProcessById(game.Id).Kill();

        await released.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(session.Completion.IsCompleted);
    }

    [Fact]
    public void TheLaunchContractRefusesWhatIsMissingAndChecksTheShieldFiles()
    {
        // CheckAll reports root_missing when there is no folder, then installed_state when the
        // folder has no installed state.
        Assert.Equal("root_missing", AsiaLaunchContract.CheckAll(Root).Reason);
        Directory.CreateDirectory(Root);
        Assert.Equal("installed_state", AsiaLaunchContract.CheckAll(Root).Reason);
        // With both shield files recorded, every check passes and the start info points at the
        // client in the root.
        AsiaInstall(1, ("shield/shield.exe", "shield"), ("shield/rules.dat", "rules"));
        Assert.True(AsiaLaunchContract.CheckAll(Root).Ok);
        Assert.True(AsiaLaunchContract.HasShieldFiles(Root));
        Assert.True(AsiaLaunchContract.CheckShieldFiles(Root).Ok);
        Assert.Equal(Path.Combine(Root, "ro3.exe"), AsiaGameStarter.BuildStartInfo(Root).FileName);
        Assert.True(AsiaLaunchContract.TryGetAdmittedSdkOrigin(Root, out string origin));
        Assert.Equal("http://127.0.0.1:1", origin);

        // RULES has the same length as rules, so only the hash differs, and the reason is hash:
        // followed by the path.
        File.WriteAllText(Path.Combine(Root, "shield/rules.dat"), "RULES");
        Assert.Equal("hash:shield/rules.dat", AsiaLaunchContract.CheckShieldFiles(Root).Reason);
        // With shield.exe gone as well, the missing file is reported ahead of the rules.dat hash
        // mismatch.
        File.Delete(Path.Combine(Root, "shield/shield.exe"));
        Assert.Equal("missing:shield/shield.exe", AsiaLaunchContract.CheckShieldFiles(Root).Reason);
        // CheckAll reports client_missing even though the shield files are also wrong.
        File.Delete(Path.Combine(Root, "ro3.exe"));
        Assert.Equal("client_missing", AsiaLaunchContract.CheckAll(Root).Reason);
    }

    [Fact]
    public void TheShieldIsOnOnlyOnceItSaysReadyAndEachRefusalIsWorded()
    {
        var shield = new AsiaShieldSupervisor(Root) { ReadyTimeout = TimeSpan.FromSeconds(1) };
        // No shield.exe exists yet, so Start fails with start_failed.
        Assert.Equal("asia_protection_starting:start_failed", Assert.Throws<InvalidOperationException>(shield.Start).Message);

        // Each script becomes shield.exe in turn. Success returns a result whose LogLine is the
        // outcome, and a refusal throws with the outcome as its message.
        foreach (var (script, outcome) in new[]
        {
            // Past READY it writes more than a pipe holds; it gets on only while its output is read.
            ("echo starting\necho READY\nhead -c 1000000 /dev/zero\ntouch \"$2/drained\"\nexec sleep 30", "asia_shield_on"),
            ("echo nope", "asia_protection_starting:exited"),
            ("exec sleep 30", "asia_protection_starting:timeout"),
        })
        {
            Directory.CreateDirectory(Path.Combine(Root, "shield"));
            File.WriteAllText(Path.Combine(Root, "shield/shield.exe"), "#!/bin/sh\n" + script + "\n");
            File.SetUnixFileMode(Path.Combine(Root, "shield/shield.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using var supervisor = new AsiaShieldSupervisor(Root) { ReadyTimeout = TimeSpan.FromSeconds(1) };
            try
            {
                Assert.Equal(outcome, supervisor.Start().LogLine);
                // The drained file appears only after head has written everything, so it shows the
                // supervisor kept reading past READY. $2 must be the client root for the file to
                // land there.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(Root, "drained")), 5000));
            }
            catch (InvalidOperationException refusal)
            {
                Assert.Equal(outcome, refusal.Message);
            }
        }

        // loc returns the key itself for keys it lacks. Describe takes the reason-specific text
        // where it exists and otherwise falls back to Protection_Starting, as the exited case
        // shows.
        Func<string, string> loc = key => key == "Protection_Starting_timeout" ? "too slow" : key == "Protection_Starting" ? "starting" : key;
        Assert.Equal("too slow", AsiaProtectionRefusal.Describe("asia_protection_starting:timeout", loc));
        Assert.Equal("starting", AsiaProtectionRefusal.Describe("asia_protection_starting:exited", loc));
    }

    [Fact]
    public void TheIdentityStoreLoadsRecreatesOrRefuses()
    {
        var now = DateTimeOffset.UtcNow;
        // The same first-callback value reloads the same key; another value gives a new key and
        // recreated_machine_changed. A non-JSON file gives recreated_unreadable, and null throws
        // machine_id_unavailable.
        var created = Store.LoadOrCreate(() => "machine-a", () => now, out string outcome);
        Assert.Equal("created", outcome);
        Assert.Equal(created.PublicKeyBase64, Store.LoadOrCreate(() => "machine-a", () => now, out outcome).PublicKeyBase64);
        Assert.Equal("loaded", outcome);
        Assert.NotEqual(created.PublicKeyBase64, Store.LoadOrCreate(() => "machine-b", () => now, out outcome).PublicKeyBase64);
        Assert.Equal("recreated_machine_changed", outcome);
        File.WriteAllText(_dir.File("identity.dat"), "not json");
        Store.LoadOrCreate(() => "machine-b", () => now, out outcome);
        Assert.Equal("recreated_unreadable", outcome);
        Assert.Equal("machine_id_unavailable",
            Assert.Throws<InvalidOperationException>(() => Store.LoadOrCreate(() => null, () => now, out _)).Message);
    }

    [Fact]
    public void TheEnrollmentPolicyNamesItsReason()
    {
        var now = DateTimeOffset.UtcNow;
        var identity = Store.LoadOrCreate(() => "machine-a", () => now, out _);
        // Without an SDK origin nothing is sent; with one and no receipt, the reason is
        // first_enrollment.
        Assert.Equal(new EnrollmentDecision(false, "sdk_origin_unresolved"), EnrollmentPolicy.Decide(identity, "k1", now, null));
        Assert.Equal(new EnrollmentDecision(true, "first_enrollment"), EnrollmentPolicy.Decide(identity, "k1", now, "http://a"));

        // Three failed attempts, the last seven minutes ago, are still in back-off. Two minutes
        // later, nine after that attempt, enrollment is allowed again.
        identity.EnrollmentAttempts = 3;
        identity.LastEnrollmentAttemptUtc = now.AddMinutes(-7);
        identity.LastEnrollmentError = "http_500";
        Assert.Equal("backoff", EnrollmentPolicy.Decide(identity, "k1", now, "http://a").Reason);
        Assert.Equal("first_enrollment", EnrollmentPolicy.Decide(identity, "k1", now.AddMinutes(2), "http://a").Reason);

        identity.LastEnrollmentError = string.Empty;
        identity.LastEnrollmentOrigin = "http://a";
        identity.Enrollment = new EnrollmentReceipt("enrolled", "k1", identity.PublicKeyBase64, 3, "2.3.0", now);
        Assert.Equal(new EnrollmentDecision(false, "already_enrolled"), EnrollmentPolicy.Decide(identity, "k1", now, "http://a"));
        Assert.Equal(new EnrollmentDecision(true, "kid_rotated"), EnrollmentPolicy.Decide(identity, "k2", now, "http://a"));
        Assert.Equal(new EnrollmentDecision(true, "origin_changed"), EnrollmentPolicy.Decide(identity, "k1", now, "http://b"));

        // That attempt at the new origin failed: it is tried again once its back-off has passed.
        identity.LastEnrollmentAttemptUtc = now;
        identity.LastEnrollmentError = "network";
        identity.LastEnrollmentOrigin = "http://b";
        Assert.Equal("backoff", EnrollmentPolicy.Decide(identity, "k1", now, "http://b").Reason);
        Assert.Equal(new EnrollmentDecision(true, "origin_changed"), EnrollmentPolicy.Decide(identity, "k1", now.AddDays(1), "http://b"));
    }

    public void Dispose()
    {
        // Restores the region profile saved at construction, then deletes the folder.
        RegionProfile.Current = _previousRegion;
        _dir.Dispose();
    }

    private sealed class PlainProtector : IIdentityProtector
    {
        /// <summary>
        /// Passes bytes through unchanged, so identity.dat holds exactly what the store serialized.
        /// </summary>
        public byte[] Protect(byte[] data) => data;

        public byte[] Unprotect(byte[] data) => data;
    }
}
