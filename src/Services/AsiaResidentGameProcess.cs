using System;
using System.Diagnostics;
using System.Threading;
using Ro3.AsiaLaunchProof;
using Ro3.Launcher.Platform;
using RO3.Recovery.Flow;

namespace Ro3.Launcher.Services;

/// <summary>
/// The Asia-takeover wrapper around a live client process: the published
/// <see cref="LaunchedGameProcess"/>, the login-proof session and the shield travel
/// together. <see cref="HasExited"/> and <see cref="ExitCode"/> stay the PROCESS's.
/// </summary>
public sealed class AsiaResidentGameProcess : ILaunchedGameProcess, IDisposable
{
	private readonly Process _process;
	private readonly LaunchedGameProcess _inner;
	private readonly ResidentLoginProofPipe? _session;
	private readonly AsiaShieldSupervisor? _shield;
	private int _retained;
	private int _disposed;

	public AsiaResidentGameProcess(
		Process process,
		LaunchedGameProcess inner,
		ResidentLoginProofPipe? session,
		AsiaShieldSupervisor? shield = null)
	{
		_process = process ?? throw new ArgumentNullException(nameof(process));
		_inner = inner ?? throw new ArgumentNullException(nameof(inner));
		// The wrapper exists only to keep a session or shield alive, so at least one is required.
		if (session is null && shield is null)
		{
			throw new ArgumentException("nothing to stay resident for");
		}
		_session = session;
		_shield = shield;
	}

	public bool HasExited => _inner.HasExited;
	public int ExitCode => _inner.ExitCode;

	public bool TryRetain(Action exit)
	{
		if (exit is null)
		{
			throw new ArgumentNullException(nameof(exit));
		}
		if (_disposed != 0 || HasExited)
		{
			return false;
		}
		// Without a shield, a login-proof session that has already ended leaves
		// nothing to stay resident for.
		if (_shield is null && _session!.Completion.IsCompleted)
		{
			return false;
		}
		// Checked last so a refusal above leaves retention available for a later call.
		if (Interlocked.Exchange(ref _retained, 1) != 0)
		{
			return false;
		}
		_ = ObserveAsync(exit);
		return true;
	}

	private async Task ObserveAsync(Action exit)
	{
		try
		{
			// With a shield, residency lasts until the client exits, even if the session ends
			// earlier.
			if (_shield is not null || _session is null)
			{
				await _process.WaitForExitAsync().ConfigureAwait(false);
				return;
			}
			// Without a shield, residency ends when either the client exits or the
			// login-proof session completes.
			await Task
				.WhenAny(_process.WaitForExitAsync(), _session.Completion)
				.ConfigureAwait(false);
		}
		catch (Exception)
		{
			// Nothing left to do but release.
		}
		finally
		{
			try
			{
				// Dispose runs before exit so resources are released even when Exit throws or
				// shuts down.
				Dispose();
			}
			finally
			{
				exit();
			}
		}
	}

	public void Dispose()
	{
		// Idempotent; the observer and the flow's own dispose may both reach here.
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
		{
			return;
		}
		// Nested finally blocks ensure the shield and inner process are disposed even if an
		// earlier dispose throws.
		try
		{
			_session?.Dispose();
		}
		finally
		{
			try
			{
				_shield?.Dispose();
			}
			finally
			{
				_inner.Dispose();
			}
		}
	}
}
