using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ro3.AsiaLaunchProof;
using Ro3.Launcher.Platform;
using RO3.Recovery.Flow;
using RO3.Recovery.Install;
using RO3.Recovery.Region;

namespace Ro3.Launcher.Services;

/// <summary>
/// The standalone launcher's <see cref="ILauncherFlowHost"/> for Asia installs. It
/// prepares the shield before launch, starts the client with the launch-proof and
/// login-proof channels, and keeps the client observed after the launcher exits.
/// It also implements the flow's optional host contracts
/// (<see cref="ISharedInstanceLockProbe"/>, <see cref="IResidentLauncherFlowHost"/>,
/// <see cref="IPreLaunchFlowHost"/>).
/// </summary>
public sealed class AsiaGameLaunchHost : ILauncherFlowHost, ISharedInstanceLockProbe, IResidentLauncherFlowHost, IPreLaunchFlowHost
{
	/// <summary>
	/// Null when no proof service is wired; launches then carry only the launch-proof channel.
	/// </summary>
	private readonly AsiaLaunchProofService? _loginProof;

	/// <summary>Fires once a game process has been taken over to stay resident (see
	/// <see cref="TryRetainGameProcess"/>). May be <c>null</c>: retention still happens,
	/// callers that don't wire this get no callback.</summary>
	private readonly Action? _onResident;

	/// <summary>Shield prepared before launch; handed to the next
	/// <see cref="StartGameProcess"/> call.</summary>
	private readonly object _shieldGate = new object();
	/// <summary>
	/// Both fields are written and cleared together under _shieldGate; a non-null outcome with a
	/// null shield means the shield was refused or disabled.
	/// </summary>
	private AsiaShieldSupervisor? _pendingShield;
	private ShieldOutcome? _pendingOutcome;

	public AsiaGameLaunchHost() : this(null, null) { }

	/// <summary>
	/// Either argument may be null; the parameterless constructor passes null for both.
	/// </summary>
	public AsiaGameLaunchHost(AsiaLaunchProofService? loginProof, Action? onResident)
	{
		_loginProof = loginProof;
		_onResident = onResident;
	}

	public async Task PrepareLaunchAsync(string gameRoot, CancellationToken cancellationToken)
	{
		// Never leave a previous decision pinned to an earlier run.
		DiscardPendingShield();
		// Normalised the same way as in StartGameProcess so both sides check the same root string.
		string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
		if (!AsiaLaunchContract.CheckAll(root).Ok)
		{
			// An install that fails the launch contract gets no shield; the launch
			// itself refuses it later in the flow.
			return;
		}

		// Start the shield off the calling thread.
		var prepared = await Task.Run(() =>
		{
			// Runs on a pool thread; the out parameter is returned as a tuple because lambdas
			// can't carry it back.
			var outcome = StartShield(root, out var shield);
			return (outcome, shield);
		}).ConfigureAwait(false);
		// A concurrent DiscardPendingShield between the await and this lock could be overwritten
		// here; the stored pair is always this run's result.
		lock (_shieldGate)
		{
			_pendingShield = prepared.shield;
			_pendingOutcome = prepared.outcome;
		}
	}

	/// <summary>
	/// On every refusal the shield is null and the outcome is Off; only a passing file check builds
	/// a supervisor, which the caller then owns.
	/// </summary>
	private static ShieldOutcome StartShield(string root, out AsiaShieldSupervisor? shield)
	{
		shield = null;
		if (!AsiaLaunchContract.HasShieldFiles(root))
		{
			return Logged(ShieldOutcome.Off("missing"));
		}
		var contract = AsiaLaunchContract.CheckShieldFiles(root);
		if (!contract.Ok)
		{
			LauncherEventSink.TrackEvent("shield_files_refused:" + contract.Reason, "{}");
			// Keeps only the reason's prefix before the first colon; for "hash:foo" the code
			// becomes "code shield_files_hash". A colon at index 0 or none gives "refused".
			int colon = contract.Reason.IndexOf(':');
			return Logged(ShieldOutcome.Off(
				"code shield_files_" + (colon > 0 ? contract.Reason[..colon] : "refused")));
		}
		shield = new AsiaShieldSupervisor(root);
		return shield.Start();
	}

	private static ShieldOutcome Logged(ShieldOutcome outcome)
	{
		LauncherEventSink.TrackEvent(outcome.LogLine, "{}");
		return outcome;
	}

	/// <summary>
	/// The stale shield is disposed outside the lock so a slow dispose never blocks other callers.
	/// </summary>
	private void DiscardPendingShield()
	{
		AsiaShieldSupervisor? stale;
		lock (_shieldGate)
		{
			stale = _pendingShield;
			_pendingShield = null;
			_pendingOutcome = null;
		}
		stale?.Dispose();
	}

	/// <summary>
	/// The handed-over pair is cleared before use, so a prepared shield serves at most one launch.
	/// </summary>
	public IDisposable StartGameProcess(string executablePath, string workingDirectory)
	{
		// Take the shield prepared for this launch.
		var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workingDirectory));
		AsiaShieldSupervisor? shield;
		ShieldOutcome? shieldOutcome;
		lock (_shieldGate)
		{
			shield = _pendingShield;
			shieldOutcome = _pendingOutcome;
			_pendingShield = null;
			_pendingOutcome = null;
		}
		// A shield not handed to a resident process (including on any refusal below)
		// is disposed here.
		try
		{
			// Passed by ref so the callee can null it once ownership moves to the resident
			// wrapper; the finally then disposes only what stayed here.
			return StartGameProcess(executablePath, full, ref shield, shieldOutcome);
		}
		finally
		{
			shield?.Dispose();
		}
	}

	/// <summary>
	/// Returns null when Process.Start starts nothing; throws on a contract failure or entry-point
	/// mismatch.
	/// </summary>
	private IDisposable? StartGameProcess(
		string executablePath, string root, ref AsiaShieldSupervisor? shield, ShieldOutcome? shieldOutcome)
	{
		// The launch contract is checked again right before the process starts.
		var result = AsiaLaunchContract.CheckAll(root);
		if (!result.Ok)
		{
			throw new InvalidOperationException($"asia_launch_contract_failed:{result.Reason}");
		}

		var startInfo = AsiaGameStarter.BuildStartInfo(root);
		// The caller's path must be the exact executable the contract builds; case is ignored to
		// match Windows paths.
		if (!string.Equals(
				Path.GetFullPath(executablePath),
				startInfo.FileName,
				StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException("asia_launch_contract_failed:entry_point_mismatch");
		}

		// No prepared decision (StartGameProcess driven directly): start the shield now.
		shieldOutcome ??= StartShield(root, out shield);
		// Cleared first so an inherited parent value never claims a shield that is not running.
		startInfo.Environment.Remove("RO3_SHIELD_READY");
		if (shieldOutcome is { IsOn: true } && shield is not null)
		{
			startInfo.Environment["RO3_SHIELD_READY"] = "1";
		}
		else
		{
			// A disabled or refused shield is released now rather than kept.
			shield?.Dispose();
			shield = null;
		}

		// A stale handle value must never be inherited as though new.
		startInfo.Environment.Remove("RO3_ASIA_LOGIN_PROOF_PIPE");
		ResidentLoginProofPipe? login = null;
		if (_loginProof is not null)
		{
			login = _loginProof.TryCreateSession(root, out var loginFailure);
			if (login is null)
			{
				// A refusal never blocks the launch; the reason is recorded.
				LauncherEventSink.TrackEvent($"asia_login_proof_disabled:{loginFailure}", "{}");
			}
		}

		// The server is disposed on every path that does not hand it to LaunchedGameProcess.
		var server = LaunchProof.CreateServer(out string clientHandle);
		Process? process = null;
		try
		{
			startInfo.Environment[LaunchProof.PipeHandleEnvVar] = clientHandle;
			login?.Announce(startInfo);
			process = Process.Start(startInfo);
			if (process is null)
			{
				server.Dispose();
				login?.Dispose();
				return null;
			}
			// Sent only after start because the proof carries the child's process id.
			server.Send(process.Id, DateTimeOffset.UtcNow);
			var launchedBase = new LaunchedGameProcess(process, server);
			if (login is not null)
			{
				try
				{
					login.Attach(process);
				}
				catch (Exception error)
				{
					LauncherEventSink.TrackEvent(
						$"asia_login_proof_disabled:attach:{AsiaLaunchProofService.Reason(error)}", "{}");
					login.Dispose();
					login = null;
				}
			}
			// Nothing to keep alive, so the plain wrapper is returned and no residency is
			// possible.
			if (login is null && shield is null)
			{
				return launchedBase;
			}
			// The shield and the login-proof session travel inside this wrapper, so
			// being kept resident keeps them alive.
			var resident = new AsiaResidentGameProcess(process, launchedBase, login, shield);
			// Ownership moved into the wrapper; clearing stops the outer finally from disposing
			// it.
			shield = null;
			return resident;
		}
		catch
		{
			server.Dispose();
			login?.Dispose();
			process?.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Takes over the client process's observation so the client stays running after
	/// this launcher exits. Returns <c>false</c> (caller falls back to closing the
	/// launcher) when the process is not a resident Asia process or refuses retention.
	/// </summary>
	public bool TryRetainGameProcess(IDisposable process)
	{
		// Only resident wrappers can be retained; a plain LaunchedGameProcess always returns
		// false.
		if (process is not AsiaResidentGameProcess resident
			|| !resident.TryRetain(Exit))
		{
			return false;
		}
		_onResident?.Invoke();
		return true;
	}

	/// <summary>
	/// Whether the per-user single-instance lock is held (a launcher process is
	/// running).
	/// </summary>
	public bool IsSharedInstanceLockHeld() => SharedInstanceLock.IsHeld();

	public void Exit()
	{
		if (Application.Current is not null)
		{
			// Shutdown must run on the UI thread; Exit is also called from the observer's pool
			// thread.
			Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
		}
	}
}
