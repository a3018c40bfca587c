/*
 * Starts the WPF launcher: it installs a shutdown hook for recovery code and a UI-thread exception
 * handler, loads settings from the base directory, and applies the language and its fonts. It then
 * creates, configures and shows the main window. A --selftest argument replaces the engine start
 * with a timing write and an exit; otherwise the window's engine start runs last. Any failure
 * before a main window exists shows a message box and ends the process with exit code 1.
 */
using System;
using System.Linq;
using System.Windows;
using Ro3.Launcher.Platform;
using Ro3.Launcher.Services;

namespace Ro3.Launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Routes shutdown through the dispatcher so code on any thread can end the app; it
            // does nothing once Current is null.
            RecoveryHostInfo.RequestShutdown = () =>
            {
                if (Current != null)
                {
                    Current.Dispatcher.Invoke(() => Current.Shutdown());
                }
            };
            // Catch-all: any UI-thread exception is shown as an error instead
            // of a silent hang. Without a main window, exit.
            DispatcherUnhandledException += (sender, args) =>
            {
                // This check fails both before a window is assigned and when MainWindow is some
                // other type, so errors during startup end the process.
                if (MainWindow is not MainWindow window)
                {
                    FailFastDuringStartup(args.Exception);
                    return;
                }

                try
                {
                    window.ViewModel.ShowError(
                        Loc.Get("Unknown_Error") + ": " + args.Exception.Message);
                }
                catch (Exception) { /* best effort */ }
                // Marking the exception handled keeps WPF from terminating the app, even when
                // showing the error itself threw.
                args.Handled = true;
            };

            LauncherSettings settings = LauncherSettings.Load(LauncherEnvironment.BaseDirectory);
            if (ShellRegionPolicy.ShouldSeedUnityPlayerPrefs)
            {
                settings.SeedFromUnityPlayerPrefs("RO3 Recovery", "RO3 Launcher");
            }
            Loc.SetLanguage(settings.LanguageCode);
            LanguageFonts.Apply(Resources, Loc.Language);
            // Fonts are reapplied on every later language switch, not only once at startup.
            Loc.LanguageChanged += () => LanguageFonts.Apply(Resources, Loc.Language);

            MainWindow window;
            try
            {
                window = new MainWindow();
                MainWindow = window;
                window.ApplySettings(settings);
                window.Show();
            }
            catch (Exception windowException) { FailFastDuringStartup(windowException); return; }

            // --selftest <marker>: skip the engine start, write the time from
            // process start to the first window render to the marker file,
            // then exit.
            string[] args = Environment.GetCommandLineArgs();
            // Index 0 is the executable path. The loop stops one short of the end so args[i + 1]
            // always exists; a trailing --selftest with no marker is ignored, and the engine
            // starts normally.
            for (int i = 1; i < args.Length - 1; i++)
            {
                if (args[i] == "--selftest")
                {
                    string marker = args[i + 1];
                    window.ContentRendered += (_, _) =>
                    {
                        try
                        {
                            double ms = (DateTime.Now - System.Diagnostics.Process
                                .GetCurrentProcess().StartTime).TotalMilliseconds;
                            System.IO.File.WriteAllText(marker,
                                "cold_start_to_window_ms=" + ((long)ms));
                        }
                        catch { }
                        // Shutdown runs whether or not the marker file was written.
                        Shutdown(0);
                    };
                    // Returning here skips the engine start below.
                    return;
                }
            }
            window.StartEngineAsync();
        }

        private static void FailFastDuringStartup(Exception failure)
        {
            try
            {
                MessageBox.Show(
                    Loc.Get("Unknown_Error") + ":\n\n" + failure.Message,
                    ShellRegionPolicy.DialogCaption,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception)
            {
                // If the message cannot be shown, exit anyway.
            }

            // Environment.Exit ends the process at once with code 1, bypassing
            // Application.Shutdown.
            Environment.Exit(1);
        }
    }
}
