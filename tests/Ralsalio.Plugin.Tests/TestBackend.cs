using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Ralsalio.Backend.Stub;

namespace Ralsalio.Plugin.Tests
{
    /// <summary>
    /// The backend stand-in, started in-process once for the test run. The plug-in's two base
    /// URLs read their settings when first used, so they are pointed at it before any test runs.
    /// </summary>
    internal static class TestBackend
    {
        public static BackendServer Server { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            Server = BackendServer.Start();
            Environment.SetEnvironmentVariable("RALSALIO_SUPABASE_URL", Server.BaseUrl);
            Environment.SetEnvironmentVariable("RALSALIO_AI_PROXY_URL", Server.ProxyUrl);
        }

        /// <summary>Signs the seeded user in as the login window does, and saves the tokens.</summary>
        public static async Task<SupabaseService> SignInAsync()
        {
            var svc = new SupabaseService();
            if (!await svc.LoginAsync(Server.UserEmail, Server.UserPassword))
                throw new InvalidOperationException("sign-in refused");
            ConfigManager.SaveToken(svc.AccessToken);
            ConfigManager.SaveRefreshToken(svc.RefreshToken);
            return svc;
        }
    }
}
