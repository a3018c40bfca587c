/*
 * Restarts the launcher with administrator rights through the shell's runas verb when the current
 * process lacks them. The marker argument is appended to the relaunch and checked on entry, so an
 * elevated copy that still does not report admin rights never relaunches again. StripMarker drops
 * the marker so callers can handle the remaining arguments.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Ro3.Launcher.Platform;

namespace Ro3.Launcher;

// Relaunches the process elevated, with a one-shot marker argument so it never loops.
internal static class AsiaElevation
{
    internal const string ElevatedMarker = "--ro3-elevation-requested";

    internal static string[] StripMarker(string[]? args)
        => args is null ? Array.Empty<string>() : args.Where(a => a != ElevatedMarker).ToArray();

    internal static bool RelaunchElevatedIfNeeded(string[] args)
    {
        if (IsElevated()) return false;
        if (args is not null && args.Contains(ElevatedMarker)) return false;
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;

        // UseShellExecute must be true for the runas verb to raise the UAC prompt; the working
        // directory is carried over so relative paths resolve the same.
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Environment.CurrentDirectory,
            Arguments = CommandLineQuoting.Join((args ?? Array.Empty<string>()).Concat(new[] { ElevatedMarker })),
        };
        // Returns true only when the shell reports a started elevated copy.
        try { return Process.Start(psi) is not null; }
        // UAC cancel/declined => no elevated copy; keep the non-elevated run.
        catch (Win32Exception) { return false; }
    }

    private static bool IsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; } // non-Windows / locked-down token: don't loop
    }
}
