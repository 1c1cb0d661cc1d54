/*
 * Exercises sign-in, session start, token parsing and sign-out against TestBackend.Server. Each
 * test checks what ends up saved through ConfigManager and cached in the AuthService and
 * SupabaseService statics. Most tests call TestSettings.Reset or sign in first, because the token,
 * organization and plan are shared static state that would otherwise carry over from an earlier
 * test.
 */
using System.Threading.Tasks;
using Xunit;

namespace Ralsalio.Plugin.Tests
{
    public class SessionTests
    {
        [Fact]
        public async Task SignInSavesTheTokenAndAWrongPasswordSavesNothing()
        {
            TestSettings.Reset();
            var svc = new SupabaseService();
            // A wrong password must leave neither the service nor the saved settings holding a
            // token.
            Assert.False(await svc.LoginAsync(TestBackend.Server.UserEmail, "wrong password"));
            Assert.False(svc.IsLoggedIn);
            Assert.Null(ConfigManager.GetToken());

            svc = await TestBackend.SignInAsync();
            Assert.True(svc.IsLoggedIn);
            Assert.Equal(svc.AccessToken, ConfigManager.GetToken());
            // For this backend user, the organization id equals the user id.
            Assert.Equal(TestBackend.Server.UserId, await svc.GetOrganizationIdAsync());
        }

        [Fact]
        public async Task TheSessionStartsFromTheSavedTokenAndRefreshesThePrompts()
        {
            TestSettings.Reset();
            string token = (await TestBackend.SignInAsync()).AccessToken;

            // StartSession builds the service from the token that SignInAsync saved.
            var svc = RalsalioCommands.StartSession();
            Assert.Equal(token, svc.AccessToken);
            Assert.Equal(PromptStore.RefreshStatus.Success, await PromptStore.EnsureReadyAsync());
        }

        [Fact]
        public async Task AnExpiredSavedTokenIsForgottenAndNotHandedOut()
        {
            TestSettings.Reset();
            var lifetime = TestBackend.Server.AccessTokenLifetime;
            // A zero lifetime makes the saved token already expired. The finally restores the
            // lifetime so later sign-ins get usable tokens.
            TestBackend.Server.AccessTokenLifetime = System.TimeSpan.Zero;
            try { await TestBackend.SignInAsync(); }
            finally { TestBackend.Server.AccessTokenLifetime = lifetime; }

            // The sign-in window comes next; it can't open here, so the session stops where it would.
            Assert.ThrowsAny<System.Exception>(() => RalsalioCommands.StartSession());
            Assert.Null(ConfigManager.GetToken());
        }

        [Fact]
        public async Task TheUserAndOrganizationAreReadFromABase64UrlTokenPayload()
        {
            // Nine '~' always hold a whole 3-byte group, which base64url writes with a '-'.
            string payload = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"sub\":\"user-1\",\"note\":\"~~~~~~~~~\"}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Contains("-", payload);
            var svc = new SupabaseService();
            // The payload holds a sub and no organization, so both the organization id and
            // CurrentUserId come out as the sub.
            svc.SetToken("e30." + payload + ".signature");
            Assert.Equal("user-1", await svc.GetOrganizationIdAsync());
            Assert.Equal("user-1", AuthService.CurrentUserId);
        }

        [Fact]
        public async Task SignOutForgetsTheTokensAndTheCachedOrganizationAndPlan()
        {
            TestSettings.Reset();
            var svc = await TestBackend.SignInAsync();
            svc.SetToken(svc.AccessToken);
            // These lookups fill AuthService.CurrentOrgId and SupabaseService.cachedPlanName,
            // which logout must clear.
            await svc.GetOrganizationIdAsync();
            await svc.GetPlanAsync();
            Assert.NotNull(AuthService.CurrentOrgId);

            new RalsalioCommands().RalsalioLogout();
            Assert.Null(ConfigManager.GetToken());
            Assert.Null(AuthService.CurrentOrgId);
            Assert.Null(SupabaseService.cachedPlanName);
            // The settings file is read directly, so a refresh token left on disk fails the test
            // even when the getters return null.
            Assert.DoesNotContain("refresh_token", System.IO.File.ReadAllText(TestSettings.SettingsFile));
        }
    }
}
