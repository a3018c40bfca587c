/*
 * Checks the values that enrollment and login proofs are built from: a release's sequence, build
 * id and content hash, the SDK origin, and the enrollment signing key. Each constructor or parser
 * throws ArgumentException with a short code rather than hold an invalid value.
 */
namespace Ro3.AsiaLaunchProof;

/// <summary>The installed release's claims that enrollment and login proofs carry.</summary>
public sealed class ReleaseAuthority
{
    public ReleaseAuthority(long sequence, string buildId, string contentSha256)
    {
        if (sequence < 1)
        {
            throw new ArgumentException("release_sequence_invalid");
        }
        if (string.IsNullOrEmpty(buildId))
        {
            throw new ArgumentException("build_id_missing");
        }
        // Only 64 lower-case hex characters pass; an upper-case hash is refused, not lower-cased.
        if (contentSha256 is not { Length: 64 } || contentSha256.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new ArgumentException("content_sha256_invalid");
        }
        Sequence = sequence;
        BuildId = buildId;
        ContentSha256 = contentSha256;
    }

    public long Sequence { get; }
    public string BuildId { get; }
    public string ContentSha256 { get; }
}

/// <summary>
/// An origin passes with or without a trailing '/', since both parse with AbsolutePath '/'; any
/// further path, query or fragment is refused. The result always ends with '/', so relative
/// endpoint names append to it.
/// </summary>
public static class SdkOrigin
{
    /// <summary>An absolute http(s) origin (scheme, host and port only).</summary>
    public static Uri Parse(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0
                ? new Uri(uri.GetLeftPart(UriPartial.Authority) + "/")
                : throw new ArgumentException("sdk_origin_invalid");
}

/// <summary>The HMAC-SHA256 key that signs enrollment requests, under its key id.</summary>
public sealed class EnrollmentSigningKey
{
    public EnrollmentSigningKey(string kid, byte[] key)
    {
        if (string.IsNullOrEmpty(kid) || key is not { Length: 32 })
        {
            throw new ArgumentException("enrollment_key_invalid");
        }
        Kid = kid;
        // The key is cloned, so later changes to the caller's array do not alter the signing key.
        Key = (byte[])key.Clone();
    }

    public string Kid { get; }
    internal byte[] Key { get; }
}
