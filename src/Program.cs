/*
 * Starts the launcher: registers code-page encodings, handles Asia-region elevation, and lets a
 * command-line self-update end the process early with its own exit code. It then takes a
 * single-instance mutex keyed on the base directory, and focuses the existing instance instead
 * when another process owns it.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using Ro3.Launcher.Platform;
using RO3.Recovery.SelfUpdate;
using Ro3.Launcher.Services;

namespace Ro3.Launcher;

/// <summary>
/// Manual <see cref="Main"/> entry: registers the code-page encoding provider, applies a pending self-update
/// from the command line, and enforces a single running instance before starting the application.
/// </summary>
public static class Program
{
    /// <summary>
    /// Kept static so the mutex stays referenced while the app runs.
    /// </summary>
    private static Mutex? _instanceMutex;

    [STAThread]
    public static int Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        if (RO3.Recovery.Region.RegionProfile.Current.IsAsia)
        {
            // True means an elevated relaunch took over, so this process exits with 0.
            if (AsiaElevation.RelaunchElevatedIfNeeded(args))
                return 0;
            args = AsiaElevation.StripMarker(args);
        }
        // Empty when there are no command-line elements.
        var mainExePath = Environment.GetCommandLineArgs().Length != 0
            ? Environment.GetCommandLineArgs()[0]
            : string.Empty;
        var selfUpdateGate = SelfUpdateGate.Evaluate(
            args,
            RecoverySelfUpdateBootstrap.TryApplyFromCommandLine,
            mainExePath);
        if (selfUpdateGate.Handled)
            return selfUpdateGate.ExitCode;

        var baseDir = LauncherEnvironment.BaseDirectory;
        _instanceMutex = SingleInstanceGate.Acquire(baseDir, out var ownsPrimary);
        if (!ownsPrimary)
        {
            ExistingInstanceFocus.TryFocus(baseDir, LauncherEnvironment.ExecutablePath);
            return 0;
        }

        var app = new App();
        app.InitializeComponent();
        // The WPF app's exit code becomes the process exit code.
        return app.Run();
    }
}
