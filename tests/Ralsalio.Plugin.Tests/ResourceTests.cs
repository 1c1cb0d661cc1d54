/*
 * Checks Localizer resource lookup and the theme toggle command. TestSettings.Reset runs first and
 * last because the toggle saves the theme through ConfigManager.
 */
using Ralsalio.Plugin.Resources;
using Xunit;

namespace Ralsalio.Plugin.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void AFormatKeyGivesItsTextWithTheArgumentsFilled()
        {
            // Carriage returns are stripped so the comparison holds whatever line endings the
            // resource text uses.
            Assert.Equal("The layer analysis failed:\n\nno answer", Localizer.Format("Mapping_PipelineError", "no answer").Replace("\r", ""));
            Assert.Equal("No_Such_Key", Localizer.Get("No_Such_Key"));
        }

        [Fact]
        public void TheThemeCommandFlipsTheSavedThemeAndTheIcons()
        {
            TestSettings.Reset();
            // Reset starts from the dark theme, so the two toggles go to light and then back to
            // dark.
            Assert.False(ThemeManager.IsLight);

            new RalsalioCommands().RalsalioTheme();
            Assert.Equal("light", ConfigManager.GetTheme());
            Assert.False(Ai.ThemeIcons.IsDark);

            new RalsalioCommands().RalsalioTheme();
            Assert.Equal("dark", ConfigManager.GetTheme());
            Assert.True(Ai.ThemeIcons.IsDark);
            TestSettings.Reset();
        }
    }
}
