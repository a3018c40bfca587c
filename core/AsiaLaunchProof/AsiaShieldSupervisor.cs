using System.ComponentModel;
using System.Diagnostics;

namespace Ro3.AsiaLaunchProof;

/// <summary>Whether the shield runs for a launch, as one event line.</summary>
public sealed class ShieldOutcome
{
    private ShieldOutcome(bool isOn, string logLine)
    {
        IsOn = isOn;
        LogLine = logLine;
    }

    public bool IsOn { get; }
    public string LogLine { get; }

    public static ShieldOutcome On() => new(true, "asia_shield_on");

    public static ShieldOutcome Off(string reason) => new(false, "asia_shield_off:" + reason);
}

/// <summary>
/// Runs the client's protection program (<c>shield/shield.exe</c>) for one launch: started with
/// the client root, it is up once it prints <c>READY</c>.
/// </summary>
public sealed class AsiaShieldSupervisor : IDisposable
{
    private readonly string _root;
    private Process? _process;

    public AsiaShieldSupervisor(string root) => _root = root;

    internal TimeSpan ReadyTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <exception cref="InvalidOperationException"><c>asia_protection_starting:start_failed</c>, <c>:exited</c> or <c>:timeout</c>.</exception>
    public ShieldOutcome Start()
    {
        var start = new ProcessStartInfo(Path.Combine(_root, "shield", "shield.exe"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add("--client-root");
        start.ArgumentList.Add(_root);
        try
        {
            _process = Process.Start(start);
        }
        catch (Win32Exception)
        {
        }
        var process = _process ?? throw Refused("start_failed");
        var ready = Task.Run(() =>
        {
            string? line;
            while ((line = process.StandardOutput.ReadLine()) is not null)
            {
                if (line.Trim() == "READY")
                {
                    // Its later output is dropped, so a full pipe never blocks it mid-game.
                    _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                    return true;
                }
            }
            return false;
        });
        if (!ready.Wait(ReadyTimeout))
        {
            Stop();
            throw Refused("timeout");
        }
        if (!ready.Result)
        {
            Stop();
            throw Refused("exited");
        }
        return ShieldOutcome.On();
    }

    private static InvalidOperationException Refused(string reason) => new("asia_protection_starting:" + reason);

    private void Stop()
    {
        try
        {
            _process?.Kill(entireProcessTree: true);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            // Already gone.
        }
    }

    public void Dispose()
    {
        Stop();
        _process?.Dispose();
        _process = null;
    }
}
