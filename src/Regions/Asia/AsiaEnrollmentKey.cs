using System;
using Ro3.AsiaLaunchProof;

namespace Ro3.Launcher.Regions.Asia;

public static class AsiaEnrollmentKey
{
    /// <summary>
    /// Returns null unless both components and the key id are present and each component is exactly
    /// 32 bytes.
    /// </summary>
    public static EnrollmentSigningKey? TryLoad()
    {
        byte[]? componentA = null;
        byte[]? componentB = null;
        string? keyId = null;
        if (componentA == null || componentB == null || keyId == null ||
            componentA.Length != 32 || componentB.Length != 32)
            return null;

        // Dual-component key: recombination is a straight XOR of the two components.
        var sk = new byte[32];
        try
        {
            for (int i = 0; i < sk.Length; i++)
                sk[i] = (byte)(componentA[i] ^ componentB[i]);
            return new EnrollmentSigningKey(keyId, sk);
        }
        catch (ArgumentException)
        {
            // Malformed key material -> "no key", not a crash.
            return null;
        }
        finally
        {
            // The combined key buffer is zeroed on every path once the signing key is built or
            // rejected.
            Array.Clear(sk, 0, sk.Length);
        }
    }

    /// <summary>
    /// True when this build carries both key components and they combine into a signing key.
    /// </summary>
    public static bool IsProvisioned => TryLoad() is not null;
}
