/*
 * Serves login proofs to the running game over a named pipe. ChallengeClient fetches a fresh nonce
 * from the SDK server. LoginProofIssuer binds that nonce to the machine id, release sequence,
 * content hash and kid, and signs the text with the install's key. ResidentLoginProofPipe answers
 * each line the game sends with one proof. Announce must put the pipe name into the game's
 * environment before the process starts, and Attach must be called with the started process;
 * Completion finishes when serving ends.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Ro3.AsiaLaunchProof;

/// <summary>Asks the SDK server for a login-proof nonce at <c>&lt;origin&gt;/v1/login-proof/challenge</c>.</summary>
public sealed class ChallengeClient
{
    /// <summary>
    /// This field is static, so every ChallengeClient shares one HttpClient.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Uri _endpoint;

    public ChallengeClient(Uri origin) => _endpoint = new Uri(origin, "v1/login-proof/challenge");

    internal async Task<string> RequestNonceAsync(CancellationToken token)
    {
        using var response = await Http.PostAsync(_endpoint, new StringContent("{}", Encoding.UTF8, "application/json"), token).ConfigureAwait(false);
        // A non-2xx reply throws HttpRequestException, and GetProperty throws when nonce is
        // absent. The pipe turns any such failure into an empty reply line.
        response.EnsureSuccessStatusCode();
        using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        return reply.RootElement.GetProperty("nonce").GetString() ?? throw new InvalidDataException("nonce_missing");
    }
}

/// <summary>
/// Issues login proofs: base64url(<c>nonce.mid.sequence.contentSha256.kid</c>) + <c>.</c> +
/// base64url(the install key's ECDSA signature of those claims).
/// </summary>
public sealed class LoginProofIssuer
{
    private readonly ReleaseAuthority _release;
    private readonly string _kid;
    private readonly InstallIdentity _identity;
    private readonly ChallengeClient _challenge;

    public LoginProofIssuer(ReleaseAuthority release, string kid, InstallIdentity identity, ChallengeClient challenge)
    {
        _release = release;
        _kid = kid;
        _identity = identity;
        _challenge = challenge;
    }

    internal async Task<string> IssueAsync(CancellationToken token)
    {
        string nonce = await _challenge.RequestNonceAsync(token).ConfigureAwait(false);
        byte[] claims = Encoding.UTF8.GetBytes($"{nonce}.{_identity.Mid}.{_release.Sequence}.{_release.ContentSha256}.{_kid}");
        // Base64url output contains no '.', so the single dot between the two encoded parts splits
        // them unambiguously, even when the claims themselves contain dots.
        return Base64Url.EncodeToString(claims) + "." + Base64Url.EncodeToString(_identity.Sign(claims));
    }
}

/// <summary>
/// A named pipe the game asks for login proofs on: each request line gets one proof line back.
/// It lives until the game disconnects or exits, or it is disposed.
/// </summary>
public sealed class ResidentLoginProofPipe : IDisposable
{
    private const string PipeEnvVar = "RO3_ASIA_LOGIN_PROOF_PIPE";
    private readonly LoginProofIssuer _issuer;
    private readonly Action<string> _record;
    /// <summary>
    /// Each instance gets a fresh random name, so two sessions never share a pipe.
    /// </summary>
    private readonly string _name = "ro3-login-proof-" + Guid.NewGuid().ToString("N");
    private readonly NamedPipeServerStream _pipe;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline on the
    /// serving loop or inside Dispose.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ResidentLoginProofPipe(LoginProofIssuer issuer, Action<string> record)
    {
        _issuer = issuer;
        _record = record;
        // Only one server instance is allowed, so a single client can connect.
        _pipe = new NamedPipeServerStream(_name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    public Task Completion => _completion.Task;

    /// <summary>
    /// This must be set on the start info before the game starts, because the game finds the pipe
    /// by this variable.
    /// </summary>
    public void Announce(ProcessStartInfo startInfo) => startInfo.Environment[PipeEnvVar] = _name;

    /// <summary>
    /// The task is not awaited: ServeAsync catches each exception it expects, and Completion
    /// reports when serving ends.
    /// </summary>
    public void Attach(Process process) => _ = ServeAsync(process);

    private async Task ServeAsync(Process process)
    {
        var token = _stop.Token;
        try
        {
            var connected = _pipe.WaitForConnectionAsync(token);
            // If the game exits before it connects, serving ends without reading anything.
            if (await Task.WhenAny(connected, process.WaitForExitAsync(token)).ConfigureAwait(false) != connected)
            {
                return;
            }
            await connected.ConfigureAwait(false);
            using var reader = new StreamReader(_pipe, leaveOpen: true);
            using var writer = new StreamWriter(_pipe, leaveOpen: true) { AutoFlush = true };
            // The request text is not inspected: each line gets one proof, and a null read means
            // the game closed its end.
            while (await reader.ReadLineAsync(token).ConfigureAwait(false) is not null)
            {
                // On failure the empty string is still written, so the game gets exactly one reply
                // line per request.
                string proof = string.Empty;
                try
                {
                    proof = await _issuer.IssueAsync(token).ConfigureAwait(false);
                    _record("asia_login_proof_issued");
                }
                catch (Exception error) when (!token.IsCancellationRequested)
                {
                    _record("asia_login_proof_failed:" + error.GetType().Name);
                }
                await writer.WriteLineAsync(proof.AsMemory(), token).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // The game went away or the session was closed.
        }
        finally
        {
            // Completion is set however serving ends, and TrySetResult tolerates Dispose having
            // set it already.
            _completion.TrySetResult();
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _pipe.Dispose();
        _completion.TrySetResult();
    }
}
