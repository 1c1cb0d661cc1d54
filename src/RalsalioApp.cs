/*
 * On plugin load, applies the saved UI language, then waits on AutoCAD idle events until the
 * ribbon exists. At that point it builds the ribbon once and, when a token is stored, starts a
 * background auto-load.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace Ralsalio.Plugin
{
    // Initialisierung beim Laden des Plugins
    public class RalsalioApp : IExtensionApplication
    {
        /// <summary>
        /// Static, so the ribbon is built at most once per process even if another idle event
        /// arrives.
        /// </summary>
        private static bool ribbonLoaded = false;

        public void Initialize()
        {
            string savedLang = ConfigManager.GetLanguage();
            if (!string.IsNullOrEmpty(savedLang))
            {
                try
                {
                    // An unknown culture name throws here; the empty catch keeps loading with the
                    // default UI culture.
                    var culture = new System.Globalization.CultureInfo(savedLang);
                    System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
                }
                catch { }
            }

            Application.Idle += OnApplicationIdle;
        }

        private void OnApplicationIdle(object sender, EventArgs e)
        {
            if (ribbonLoaded) return;
            // Early idle events can fire before the ribbon exists, so the handler stays subscribed
            // and retries on the next one.
            if (ComponentManager.Ribbon == null) return;

            new RalsalioCommands().InitRibbon();
            ribbonLoaded = true;
            Application.Idle -= OnApplicationIdle;
            
            TriggerAutoLoad();
        }

        private static void TriggerAutoLoad()
        {
            string token = ConfigManager.GetToken();
            // With no stored token the auto-load is skipped entirely.
            if (string.IsNullOrEmpty(token)) return;
            var supaService = new SupabaseService();
            supaService.SetToken(token);

            // Runs on the thread pool so idle handling is not blocked, and any exception from the
            // auto-load is swallowed without a report.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await LispExecutor.AutoLoadAsync(supaService);
                }
                catch (System.Exception)
                {
                }
            });
        }

        public void Terminate()
        {
            // Wird beim Entladen ausgeführt
        }
    }
}
