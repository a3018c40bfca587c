using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Ro3.AsiaLaunchProof;
using Ro3.Launcher.Platform;
using RO3.Recovery.Install;
using RO3.Recovery.Region;

namespace Ro3.Launcher.Services;

/// <summary>
/// The launcher's composition root for client-proven launches. It owns the local
/// install identity (loaded or created once per process), enrolls this install with
/// the server, and builds the resident login-proof session. Every step is fail-soft:
/// a refusal is recorded as an event and the launch goes on.
/// </summary>
public sealed class AsiaLaunchProofService
{
	/// <summary>
	/// Identity fields below are guarded by _gate and resolved only once.
	/// </summary>
	private readonly IdentityStore _store;
	private readonly EnrollmentSigningKey? _enrollmentKey;
	private readonly string _launcherVersion;
	private InstallIdentity? _identity;
	private string? _identityFailure;
	private bool _identityResolved;
	/// <summary>
	/// 0 or 1, flipped with Interlocked so only the first EnsureEnrolledAsync call runs.
	/// </summary>
	private int _enrollmentStarted;
	private readonly object _gate = new object();

	public bool IsEnrollmentKeyProvisioned => _enrollmentKey is not null;

	public string? EnrollmentKid => _enrollmentKey?.Kid;

	public AsiaLaunchProofService(
		IdentityStore store,
		EnrollmentSigningKey? enrollmentKey,
		string launcherVersion)
	{
		_store = store ?? throw new ArgumentNullException(nameof(store));
		_enrollmentKey = enrollmentKey;
		// Empty is rejected too, since the version goes into the enrollment body and receipt.
		if (string.IsNullOrEmpty(launcherVersion))
		{
			throw new ArgumentNullException(nameof(launcherVersion));
		}
		_launcherVersion = launcherVersion;
	}

	/// <summary>
	/// The install identity — loaded or created exactly once per process. Returns null
	/// with the reason on failure; later calls return that same result.
	/// </summary>
	public InstallIdentity? TryGetIdentity(out string? failure)
	{
		lock (_gate)
		{
			if (!_identityResolved)
			{
				// Set before the attempt so a throwing store is never retried; the failure is
				// cached.
				_identityResolved = true;
				try
				{
					string? midFailure = null;
					// midFailure is captured but not surfaced; the store's outcome string names
					// the event.
					_identity = _store.LoadOrCreate(
						() => MachineIdentity.TryComputeCurrent(out midFailure),
						() => DateTimeOffset.UtcNow,
						out string outcome);
					LauncherEventSink.TrackEvent($"asia_launch_identity_{outcome}", "{}");
				}
				catch (Exception error)
				{
					_identity = null;
					_identityFailure = Reason(error);
					LauncherEventSink.TrackEvent($"asia_launch_identity_unavailable:{_identityFailure}", "{}");
				}
			}
			failure = _identityFailure;
			return _identity;
		}
	}

	/// <summary>
	/// Launch-time enrollment of this install. Runs once per process. Fully
	/// fail-soft: every refusal or failure is one event line and nothing else.
	/// </summary>
	public async Task EnsureEnrolledAsync(string? clientRoot, CancellationToken token)
	{
		// A cancelled run also consumes the flag, so it re-arms only on a new process.
		if (Interlocked.Exchange(ref _enrollmentStarted, 1) != 0)
		{
			return;
		}
		try
		{
			if (_enrollmentKey is null)
			{
				LauncherEventSink.TrackEvent("asia_enroll_skipped:key_not_provisioned", "{}");
				return;
			}

			var identity = TryGetIdentity(out string? failure);
			if (identity is null)
			{
				LauncherEventSink.TrackEvent($"asia_enroll_skipped:{failure}", "{}");
				return;
			}

			// First call only informs the policy; a failure here is resolved again below with its
			// reason.
			var sdkOrigin = TryResolveSdkOrigin(clientRoot, out _);
			var check = EnrollmentPolicy.Decide(
				identity,
				_enrollmentKey.Kid,
				DateTimeOffset.UtcNow,
				sdkOrigin is not null ? sdkOrigin.GetLeftPart(UriPartial.Authority) : null);
			if (!check.Enroll)
			{
				LauncherEventSink.TrackEvent($"asia_enroll_skipped:{check.Reason}", "{}");
				return;
			}

			// clientRoot may be null here; ReadInstalledState's exception then becomes the failure
			// reason.
			var release = TryReadRelease(clientRoot!, out failure);
			if (release is null)
			{
				LauncherEventSink.TrackEvent($"asia_enroll_skipped:{failure}", "{}");
				return;
			}
			var origin = TryResolveSdkOrigin(clientRoot, out failure);
			if (origin is null)
			{
				LauncherEventSink.TrackEvent($"asia_enroll_skipped:{failure}", "{}");
				return;
			}

			var body = EnrollmentWire.Body(
				release,
				_launcherVersion,
				identity.Mid,
				identity.PublicKey,
				DateTimeOffset.UtcNow.ToUnixTimeSeconds());
			var signature = EnrollmentWire.Signature(_enrollmentKey, body);

			LauncherEventSink.TrackEvent($"asia_enroll_started:{check.Reason}", "{}");
			EnrollmentOutcome result;
			using (var client = new EnrollmentClient(origin))
			{
				result = await client.EnrollAsync(body, signature, token).ConfigureAwait(false);
			}
			// Attempt bookkeeping is saved under _gate so it never interleaves with identity
			// resolution.
			lock (_gate)
			{
				identity.EnrollmentAttempts++;
				identity.LastEnrollmentAttemptUtc = DateTimeOffset.UtcNow;
				// Empty string marks the last attempt as successful.
				identity.LastEnrollmentError = result.Success ? string.Empty : result.Reason;
				identity.LastEnrollmentOrigin = origin.GetLeftPart(UriPartial.Authority);
				if (result.Success)
				{
					identity.Enrollment = new EnrollmentReceipt(
						result.Status,
						_enrollmentKey.Kid,
						identity.PublicKeyBase64,
						release.Sequence,
						_launcherVersion,
						DateTimeOffset.UtcNow);
				}
				_store.Save(identity);
			}
			LauncherEventSink.TrackEvent(result.Success
				? $"asia_enroll_{result.Status}"
				: $"asia_enroll_failed:{result.Reason}", "{}");
		}
		catch (OperationCanceledException)
		{
			// The walk ended first (Cancel / Close): the attempt re-arms on the next
			// process start. Not a failure, not logged.
		}
		catch (Exception error)
		{
			LauncherEventSink.TrackEvent($"asia_enroll_failed:{Reason(error)}", "{}");
		}
	}

	/// <summary>
	/// Builds the login-proof session for this launch, bound to this client root's
	/// release identity and to the enrollment kid. Returns null when it is
	/// unavailable — no key, the identity refused, the release unreadable or the SDK
	/// endpoint not resolvable — and names why. Null changes nothing about the launch.
	/// </summary>
	public ResidentLoginProofPipe? TryCreateSession(string? clientRoot, out string? disabledReason)
	{
		disabledReason = null;
		if (_enrollmentKey is null)
		{
			disabledReason = "key_not_provisioned";
			return null;
		}
		var identity = TryGetIdentity(out var failure);
		if (identity is null)
		{
			disabledReason = failure;
			return null;
		}
		var release = TryReadRelease(clientRoot!, out failure);
		if (release is null)
		{
			disabledReason = failure;
			return null;
		}
		var origin = TryResolveSdkOrigin(clientRoot, out failure);
		if (origin is null)
		{
			disabledReason = failure;
			return null;
		}
		try
		{
			var issuer = new LoginProofIssuer(
				release,
				_enrollmentKey.Kid,
				identity,
				new ChallengeClient(origin));
			// Session events go to the same sink with an empty JSON payload, like every other
			// event here.
			Action<string> record = eventName => LauncherEventSink.TrackEvent(eventName, "{}");
			return new ResidentLoginProofPipe(issuer, record);
		}
		catch (Exception error)
		{
			disabledReason = Reason(error);
			return null;
		}
	}

	public static ReleaseAuthority? TryReadRelease(string clientRoot, out string? failure)
	{
		failure = null;
		RecoveryInstalledState installed;
		try
		{
			installed = RecoveryTransaction.ReadInstalledState(clientRoot);
		}
		catch (Exception error)
		{
			failure = $"installed_state:{Reason(error)}";
			return null;
		}
		try
		{
			// ReleaseAuthority's constructor validates the claims; an ArgumentException is
			// reported as a claims failure.
			return new ReleaseAuthority(installed.ReleaseSequence, installed.BuildId, installed.ContentSha256);
		}
		catch (ArgumentException error)
		{
			failure = $"installed_state_claims:{Reason(error)}";
			return null;
		}
	}

	/// <summary>
	/// The SDK host admitted for this install's region. Shared by the login-proof
	/// session and enrollment so the two can never disagree about it.
	/// </summary>
	public static Uri? TryResolveSdkOrigin(string? clientRoot, out string? failure)
	{
		failure = null;
		if (!AsiaLaunchContract.TryGetAdmittedSdkOrigin(clientRoot, out string origin))
		{
			failure = "region_profile_unrecognised";
			return null;
		}
		try
		{
			// Only ArgumentException maps to sdk_origin_invalid; other exceptions propagate.
			return SdkOrigin.Parse(origin);
		}
		catch (ArgumentException)
		{
			failure = "sdk_origin_invalid";
			return null;
		}
	}

	/// <summary>
	/// A short reason for an event line: the exception message when it is already a
	/// short lower-case token, otherwise the exception's type name.
	/// </summary>
	internal static string Reason(Exception? error)
	{
		string? message = error?.Message;
		// Messages over 64 chars or with any other character fall back to the type name, so free
		// text never lands in an event line.
		if (!string.IsNullOrEmpty(message) && message.Length <= 64)
		{
			bool isToken = true;
			foreach (char c in message)
			{
				// Allowed: a-z, 0-9 and _ : . - ; one upper-case letter or space rejects the whole
				// message.
				if (c is (< 'a' or > 'z') and (< '0' or > '9') and not ('_' or ':' or '.' or '-'))
				{
					isToken = false;
					break;
				}
			}
			if (isToken)
			{
				return message;
			}
		}
		return error is null ? "unknown" : error.GetType().Name;
	}
}
