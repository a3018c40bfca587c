/*
 * Tests the shell's localization switching and the notices baked into the assembly. Loc is static,
 * so the counting handler is removed in finally and does not leak into other tests.
 */
using Ro3.Launcher.Platform.Notices;
using Ro3.Launcher.Services;

namespace Ro3.Launcher.Tests;

public sealed class ShellTests
{
    [Fact]
    public void SwitchingLanguageLoadsEachEmbeddedTableAndRaisesTheChange()
    {
        int changes = 0;
        Action counted = () => changes++;
        Loc.LanguageChanged += counted;
        try
        {
            // Each known code switches the language, gives its own home label and raises one
            // change. The unknown code then falls back to "en", which is already current, so no
            // change is raised.
            foreach (var (code, home) in new[] { ("zh", "首页"), ("pt", "Início"), ("en", "Home") })
            {
                Loc.SetLanguage(code);
                Assert.Equal(code, Loc.Language);
                Assert.Equal(home, Loc.Get("Ui_NavHome"));
            }
            Assert.Equal(3, changes);

            Loc.SetLanguage("xx");
            Assert.Equal("en", Loc.Language);
            Assert.Equal(3, changes);
        }
        finally
        {
            Loc.LanguageChanged -= counted;
        }
    }

    [Fact]
    public void TheBakedNoticesGiveCardsInEachLanguage()
    {
        var feed = NoticesProvider.Load(NoticesProvider.ReadBaked(typeof(ShellTests).Assembly));
        var titles = new[] { "en", "pt", "zh" }.Select(code => feed.Resolve(code)).ToList();

        Assert.All(titles, notices => Assert.NotEmpty(notices));
        // Three distinct first titles show that each language resolves its own text rather than
        // falling back to English.
        Assert.Equal(3, titles.Select(notices => notices[0].Title).Distinct().Count());
    }
}
