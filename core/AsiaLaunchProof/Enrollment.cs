/*
 * Decides whether a launch should enroll this install with the SDK server, then builds and posts
 * the signed request. EnrollmentPolicy reads the attempt count, last error, last origin and
 * receipt kept on InstallIdentity. EnrollmentWire turns a ReleaseAuthority and the install's
 * public key into a JSON body, plus an HMAC header over those exact bytes, so the body must be
 * sent unchanged. EnrollmentClient sends both and turns each expected failure into an
 * EnrollmentOutcome reason instead of throwing.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ro3.AsiaLaunchProof;

public readonly record struct EnrollmentDecision(bool Enroll, string Reason);

/// <summary>Whether this launch enrolls the install, and why.</summary>
public static class EnrollmentPolicy
{
    /// <summary>
    /// The checks run in a fixed order: an unresolved origin refuses first, and backoff comes
    /// before the receipt checks, so even a first enrollment waits out a recorded failure.
    /// </summary>
    public static EnrollmentDecision Decide(InstallIdentity identity, string kid, DateTimeOffset now, string? sdkAuthority)
    {
        if (sdkAuthority is null)
        {
            return new(false, "sdk_origin_unresolved");
        }
        // A failed attempt waits 2^attempts minutes, at most a day, before the next.
        if (!string.IsNullOrEmpty(identity.LastEnrollmentError) && identity.LastEnrollmentAttemptUtc is { } last
            && now < last + TimeSpan.FromMinutes(Math.Min(Math.Pow(2, identity.EnrollmentAttempts), 24 * 60)))
        {
            // Example: after 3 failed attempts the wait is 2^3 = 8 minutes, and from 11 attempts
            // (2048 minutes) the 1440-minute cap applies. With no error or no attempt time there
            // is no wait.
            return new(false, "backoff");
        }
        if (identity.Enrollment is null)
        {
            return new(true, "first_enrollment");
        }
        if (identity.Enrollment.Kid != kid)
        {
            return new(true, "kid_rotated");
        }
        // With a receipt of this kid, a failed last attempt was one at a new origin: it is tried again.
        return identity.LastEnrollmentOrigin != sdkAuthority || !string.IsNullOrEmpty(identity.LastEnrollmentError)
            ? new(true, "origin_changed") : new(false, "already_enrolled");
    }
}

public static class EnrollmentWire
{
    /// <summary>
    /// The JSON property names are the identifiers as written here, so renaming one changes the
    /// wire format. The public key goes as base64 of its bytes.
    /// </summary>
    public static byte[] Body(ReleaseAuthority release, string launcherVersion, string mid, byte[] publicKey, long issuedAtUnix)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            mid,
            publicKey = Convert.ToBase64String(publicKey),
            releaseSequence = release.Sequence,
            buildId = release.BuildId,
            contentSha256 = release.ContentSha256,
            launcherVersion,
            issuedAt = issuedAtUnix,
        });

    /// <summary><c>&lt;kid&gt;:&lt;base64 HMAC-SHA256 of the body&gt;</c>.</summary>
    public static string Signature(EnrollmentSigningKey key, byte[] body)
        => key.Kid + ":" + Convert.ToBase64String(HMACSHA256.HashData(key.Key, body));
}

public sealed record EnrollmentOutcome(bool Success, string Status, string Reason);

/// <summary>Posts a signed enrollment to <c>&lt;origin&gt;/v1/enroll</c>.</summary>
public sealed class EnrollmentClient : IDisposable
{
    /// <summary>
    /// Each client owns its HttpClient and disposes it in Dispose. A request that runs past 15
    /// seconds surfaces as TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Uri _endpoint;

    /// <summary>
    /// The endpoint resolves relative to the origin. SdkOrigin.Parse yields origins ending in '/',
    /// so this gives &lt;origin&gt;/v1/enroll.
    /// </summary>
    public EnrollmentClient(Uri origin) => _endpoint = new Uri(origin, "v1/enroll");

    public async Task<EnrollmentOutcome> EnrollAsync(byte[] body, string signature, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Add("X-Enrollment-Signature", signature);
        try
        {
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Any non-2xx status becomes a reason such as http_503, and the body is not read.
                return new(false, string.Empty, "http_" + (int)response.StatusCode);
            }
            using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            // Success needs a non-empty string status in the reply. A missing or empty one counts
            // as an invalid reply.
            return reply.RootElement.TryGetProperty("status", out var status) && status.GetString() is { Length: > 0 } text
                ? new(true, text, string.Empty)
                : new(false, string.Empty, "reply_invalid");
        }
        catch (JsonException)
        {
            return new(false, string.Empty, "reply_invalid");
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            // A timeout or transport error becomes network only while the caller's token is not
            // cancelled. A cancellation the caller asked for propagates.
            return new(false, string.Empty, "network");
        }
    }

    public void Dispose() => _http.Dispose();
}
