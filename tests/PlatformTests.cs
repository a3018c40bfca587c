/*
 * Tests the platform pieces the shell relies on: settings saved in place, the single-instance gate
 * and shared lock, self-update gate outcomes, tray message routing, command-line quoting and
 * region profile loading. The assembly attribute applies to every test class here, so the notices
 * and play tests that use the shared base directory and cache run one after another too.
 */
using Ro3.Launcher.Platform;
using RO3.Recovery.Region;

// Several tests point the process-wide region or cache at their own files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ro3.Launcher.Tests;

public sealed class PlatformTests
{
    [Fact]
    public void SettingsSaveKeepsUnknownLinesAndMapsTheLanguageIndex()
    {
        using var dir = new TempDir();
        // Language=1 maps to "pt". On save the comment and unknown Volume line stay in order and
        // only Language changes to 0, and the accepted migration path makes HasNativeGameDir true
        // on reload. A folder without settings gives "en".
        File.WriteAllText(dir.File("settings.ini"), "# mine\nVolume=7\nLanguage=1\n");
        var settings = LauncherSettings.Load(dir.Path);
        Assert.Equal("pt", settings.LanguageCode);

        settings.LanguageIndex = 0;
        settings.AcceptMigrationCandidate(@"D:\Games\RO3");
        settings.Save(dir.Path);

        string saved = File.ReadAllText(dir.File("settings.ini"));
        Assert.StartsWith("# mine\nVolume=7\nLanguage=0\n", saved);
        var reloaded = LauncherSettings.Load(dir.Path);
        Assert.Equal("en", reloaded.LanguageCode);
        Assert.True(reloaded.HasNativeGameDir);
        Assert.Equal("en", LauncherSettings.Load(Path.Combine(dir.Path, "missing")).LanguageCode);
    }

    [Fact]
    public void ASecondGateForTheSameFolderDoesNotOwnItAndTheLockIsSeen()
    {
        string baseDir = LauncherEnvironment.BaseDirectory;
        using (var first = SingleInstanceGate.Acquire(baseDir, out bool firstOwns))
        using (var second = SingleInstanceGate.Acquire(baseDir + Path.DirectorySeparatorChar + ".", out bool secondOwns))
        {
            Assert.True(firstOwns);
            Assert.False(secondOwns);
            Assert.True(SharedInstanceLock.IsHeld());
            first.ReleaseMutex();
        }
        Assert.False(SharedInstanceLock.IsHeld());
    }

    [Fact]
    public void SelfUpdateGateHandlesACodeIgnoresNullAndTurnsAThrowIntoExitOne()
    {
        // A returned code is handled with that code, a null result leaves it unhandled, and a
        // thrown exception is handled as exit code 1.
        Assert.Equal(new SelfUpdateGateResult(true, 0), SelfUpdateGate.Evaluate([], (_, _) => 0, "x"));
        Assert.False(SelfUpdateGate.Evaluate([], (_, _) => null, "x").Handled);
        Assert.Equal(new SelfUpdateGateResult(true, 1), SelfUpdateGate.Evaluate([], (_, _) => throw new IOException(), "x"));
    }

    [Fact]
    public void TrayMessagesRouteToTheirActions()
    {
        // For 0x300 the third argument picks the action, for 0x111 the second argument's command
        // id, and for 0x112 the second argument, where only 0xF060 maps to close. The two None
        // cases show that other codes do nothing.
        Assert.Equal(TrayAction.Restore, TrayMessageRouter.Route(0x300, 0, 0x202));
        Assert.Equal(TrayAction.Restore, TrayMessageRouter.Route(0x300, 0, 0x203));
        Assert.Equal(TrayAction.Menu, TrayMessageRouter.Route(0x300, 0, 0x205));
        Assert.Equal(TrayAction.None, TrayMessageRouter.Route(0x300, 0, 0x200));
        Assert.Equal(TrayAction.ReShow, TrayMessageRouter.Route(0x111, 1537, 0));
        Assert.Equal(TrayAction.MinimizeRequest, TrayMessageRouter.Route(0x111, 1538, 0));
        Assert.Equal(TrayAction.Quit, TrayMessageRouter.Route(0x111, 1539, 0));
        Assert.Equal(TrayAction.CloseRequest, TrayMessageRouter.Route(0x112, 0xF060, 0));
        Assert.Equal(TrayAction.None, TrayMessageRouter.Route(0x112, 0xF020, 0));
    }

    [Fact]
    public void CommandLineQuotingQuotesSpacesQuotesAndTrailingBackslashes()
    {
        // Arguments with spaces, quotes or no text at all are quoted, and inner quotes are
        // backslash-escaped. A trailing backslash is doubled before the closing quote so it does
        // not escape it.
        Assert.Equal(
            @"plain ""a b"" ""say \""hi\"""" ""C:\dir x\\"" """"",
            CommandLineQuoting.Join(["plain", "a b", "say \"hi\"", @"C:\dir x\", ""]));
    }

    [Fact]
    public void RegionProfileIsReadFromAnAsiaConfig()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("config.ini"),
            "; comment\nRegion=Asia\nQueueStatusUrl=http://127.0.0.1:1/a\nQueueStatusUrl=http://127.0.0.1:1/b\n");
        var profile = RegionProfile.Load(dir.File("config.ini"));
        Assert.True(profile.IsAsia);
        Assert.Equal("RO3 Asia", profile.FreshInstallDirectoryName);
        Assert.Equal(["http://127.0.0.1:1/a", "http://127.0.0.1:1/b"], profile.QueueStatusUrls);
        Assert.False(RegionProfile.Load(dir.File("none.ini")).IsAsia);
    }
}
