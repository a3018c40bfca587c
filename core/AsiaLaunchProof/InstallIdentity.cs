/*
 * Keeps the per-install ECDSA P-256 key and its enrollment bookkeeping, and stores them for the
 * current user. IdentityStore.LoadOrCreate needs a machine id, such as one from MachineIdentity.
 * It unseals the file through IIdentityProtector (DPAPI on Windows), rebuilds the identity from
 * its Record, and keeps it only if the stored machine id matches; otherwise it makes a fresh key
 * and saves it at once. Callers change the enrollment fields on the identity and call Save to
 * store them.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Ro3.AsiaLaunchProof;

/// <summary>What the enrollment server confirmed for this install.</summary>
public sealed record EnrollmentReceipt(
    string Status, string Kid, string PublicKeyBase64, long ReleaseSequence, string LauncherVersion, DateTimeOffset At);

/// <summary>This install's own ECDSA P-256 key, bound to the machine it was made on, and its enrollment record.</summary>
public sealed class InstallIdentity
{
    private readonly byte[] _privateKey;

    /// <summary>
    /// The public key is derived from the PKCS#8 private key here, so an identity rebuilt from a
    /// record always pairs with its own key.
    /// </summary>
    private InstallIdentity(string mid, byte[] privateKey, DateTimeOffset createdUtc)
    {
        Mid = mid;
        _privateKey = privateKey;
        CreatedUtc = createdUtc;
        // An ECDsa created without a curve takes its curve from the imported PKCS#8 data.
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(privateKey, out _);
        PublicKey = key.ExportSubjectPublicKeyInfo();
    }

    public string Mid { get; }
    /// <summary>SubjectPublicKeyInfo of the install's key.</summary>
    public byte[] PublicKey { get; }
    public string PublicKeyBase64 => Convert.ToBase64String(PublicKey);
    /// <summary>
    /// EnrollmentPolicy turns this count into a 2^n-minute backoff while LastEnrollmentError is
    /// non-empty.
    /// </summary>
    public int EnrollmentAttempts { get; set; }
    public DateTimeOffset? LastEnrollmentAttemptUtc { get; set; }
    /// <summary>Empty after a successful attempt.</summary>
    public string? LastEnrollmentError { get; set; }
    public string? LastEnrollmentOrigin { get; set; }
    public EnrollmentReceipt? Enrollment { get; set; }
    internal DateTimeOffset CreatedUtc { get; }

    internal static InstallIdentity Create(string mid, DateTimeOffset now)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new InstallIdentity(mid, key.ExportPkcs8PrivateKey(), now);
    }

    /// <summary>
    /// The key is imported again for each signature, so no ECDsa object outlives the call. It signs
    /// the SHA-256 of the data.
    /// </summary>
    internal byte[] Sign(byte[] data)
    {
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(_privateKey, out _);
        return key.SignData(data, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// The record carries the private key as base64 PKCS#8, and Save seals it with the protector
    /// before writing.
    /// </summary>
    internal Record ToRecord() => new(Mid, Convert.ToBase64String(_privateKey), CreatedUtc, EnrollmentAttempts,
        LastEnrollmentAttemptUtc, LastEnrollmentError, LastEnrollmentOrigin, Enrollment);

    internal static InstallIdentity FromRecord(Record record) => new(record.Mid, Convert.FromBase64String(record.PrivateKey), record.CreatedUtc)
    {
        EnrollmentAttempts = record.EnrollmentAttempts,
        LastEnrollmentAttemptUtc = record.LastEnrollmentAttemptUtc,
        LastEnrollmentError = record.LastEnrollmentError,
        LastEnrollmentOrigin = record.LastEnrollmentOrigin,
        Enrollment = record.Enrollment,
    };

    internal sealed record Record(string Mid, string PrivateKey, DateTimeOffset CreatedUtc, int EnrollmentAttempts,
        DateTimeOffset? LastEnrollmentAttemptUtc, string? LastEnrollmentError, string? LastEnrollmentOrigin, EnrollmentReceipt? Enrollment);
}

/// <summary>Seals the identity file for this user.</summary>
public interface IIdentityProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}

[SupportedOSPlatform("windows")]
public sealed class DpapiCurrentUserProtector : IIdentityProtector
{
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}

/// <summary>The identity file: JSON, sealed as a whole by the protector.</summary>
public sealed class IdentityStore
{
    private readonly string _path;
    private readonly IIdentityProtector _protector;

    public IdentityStore(string path, IIdentityProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public static string DefaultPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RO3Launcher", "asia-identity.dat");

    /// <param name="outcome"><c>loaded</c>, <c>created</c>, <c>recreated_machine_changed</c> or <c>recreated_unreadable</c>.</param>
    public InstallIdentity LoadOrCreate(Func<string?> mid, Func<DateTimeOffset> now, out string outcome)
    {
        // Without a machine id it throws before touching the file, so nothing is created or
        // overwritten.
        string machine = mid() ?? throw new InvalidOperationException("machine_id_unavailable");
        outcome = "created";
        if (File.Exists(_path))
        {
            InstallIdentity? stored;
            try
            {
                // Any failure here counts as unreadable: unsealing under another user, bad JSON,
                // or a key that will not import in FromRecord.
                var record = JsonSerializer.Deserialize<InstallIdentity.Record>(_protector.Unprotect(File.ReadAllBytes(_path)));
                stored = record is null ? null : InstallIdentity.FromRecord(record);
            }
            catch (Exception)
            {
                stored = null;
            }
            // An identity made on another machine is dropped along with its receipt and attempt
            // counts, and the new one starts unenrolled.
            if (stored?.Mid == machine)
            {
                outcome = "loaded";
                return stored;
            }
            outcome = stored is null ? "recreated_unreadable" : "recreated_machine_changed";
        }
        // The new identity is saved before it is returned, replacing any unreadable or foreign
        // file.
        var identity = InstallIdentity.Create(machine, now());
        Save(identity);
        return identity;
    }

    public void Save(InstallIdentity identity)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Writing to .tmp and then moving it over the target means a failed write leaves the
        // previous file whole rather than truncated.
        File.WriteAllBytes(_path + ".tmp", _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(identity.ToRecord())));
        File.Move(_path + ".tmp", _path, overwrite: true);
    }
}

public static class MachineIdentity
{
    /// <summary>Lower-hex SHA-256 of the Windows MachineGuid (elsewhere /etc/machine-id); null with a reason when there is none.</summary>
    public static string? TryComputeCurrent(out string? failure)
    {
        failure = null;
        try
        {
            // The raw id is trimmed and hashed, so the stored mid is 64 lower-case hex characters
            // rather than the id itself.
            string? raw = OperatingSystem.IsWindows()
                ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.ReadAllText("/etc/machine-id");
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim()))).ToLowerInvariant();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        // An empty value or a caught read error ends here. Other exceptions propagate.
        failure = "machine_id_unavailable";
        return null;
    }
}
