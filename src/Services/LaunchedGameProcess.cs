/*
 * Adapts a Process for the exit-wait loop. It can also own one extra disposable, which is released
 * together with the process.
 */
using System;
using System.Diagnostics;
using RO3.Recovery.Flow;

namespace Ro3.Launcher.Services;

/// <summary>Wraps a launched game process as an <see cref="ILaunchedGameProcess"/> for the WaitForExit loop.</summary>
public sealed class LaunchedGameProcess : ILaunchedGameProcess
{
    private readonly Process _process;
    private readonly IDisposable? _extra;

    public LaunchedGameProcess(Process process, IDisposable? extra = null)
    {
        _process = process ?? throw new ArgumentNullException(nameof(process));
        _extra = extra;
    }

    public bool HasExited
    {
        get
        {
            // A process whose state can't be queried reads as still running, so the waiting loop
            // keeps going instead of throwing.
            try
            {
                return _process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (SystemException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Read this only after HasExited is true, because Process.ExitCode throws while the process is
    /// still running.
    /// </summary>
    public int ExitCode => _process.ExitCode;

    public void Dispose()
    {
        // The extra resource is released before the process handle.
        _extra?.Dispose();
        _process.Dispose();
    }
}
