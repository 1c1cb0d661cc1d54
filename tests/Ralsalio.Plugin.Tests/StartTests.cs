/*
 * Checks that RalsalioApp.Initialize applies the saved language to the UI culture and ignores a
 * name that is no culture. The finally restores the process default UI culture and the settings,
 * since Initialize changes shared state.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace Ralsalio.Plugin.Tests
{
    public class StartTests
    {
        [Fact]
        public void InitializeSetsTheSavedLanguageAndKeepsTheDefaultForAnInvalidOne()
        {
            var before = CultureInfo.DefaultThreadCurrentUICulture;
            try
            {
                TestSettings.Reset("{\"language\":\"de-DE\"}");
                new RalsalioApp().Initialize();
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);

                // The culture is set to invariant first, so the second assertion shows that
                // Initialize left it untouched.
                CultureInfo.DefaultThreadCurrentUICulture = before;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                TestSettings.Reset("{\"language\":\"no such culture!\"}");
                new RalsalioApp().Initialize();
                Assert.Equal(CultureInfo.InvariantCulture, Thread.CurrentThread.CurrentUICulture);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentUICulture = before;
                TestSettings.Reset();
            }
        }
    }
}
