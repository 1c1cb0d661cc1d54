using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Per-user settings that outlast a restart, kept as JSON in %APPDATA%\Ralsalio\settings.json.
    /// Reads and writes are locked, since the token is read from background threads.
    /// </summary>
    public static class ConfigManager
    {
        private static readonly object Sync = new object();

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Ralsalio", "settings.json");

        public static string GetLanguage() => Get("language");

        public static string GetToken() => Get("token");

        public static void SaveToken(string token) => Set("token", token);

        public static void SaveRefreshToken(string refreshToken) => Set("refresh_token", refreshToken);

        /// <summary>"dark" until a theme has been saved.</summary>
        public static string GetTheme() => Get("theme") ?? "dark";

        public static void SaveTheme(string theme) => Set("theme", theme);

        public static bool IsOnboardingDone() => Get("onboarding_done") == "true";

        public static void MarkOnboardingDone() => Set("onboarding_done", "true");

        /// <summary>SHA-256 of the plot style file last installed under this file name; null when none was.</summary>
        public static string GetInstalledPlotStyleSha(string fileName) => Get("plot_style_sha256:" + fileName.ToLowerInvariant());

        public static void SaveInstalledPlotStyleSha(string fileName, string sha256) => Set("plot_style_sha256:" + fileName.ToLowerInvariant(), sha256);

        private static JObject Load()
        {
            // A missing or unreadable file counts as no settings.
            try { return File.Exists(SettingsPath) ? JObject.Parse(File.ReadAllText(SettingsPath)) : new JObject(); }
            catch (Exception) { return new JObject(); }
        }

        private static string Get(string key)
        {
            lock (Sync)
            {
                var value = Load()[key];
                return value == null || value.Type == JTokenType.Null ? null : value.ToString();
            }
        }

        /// <summary>A null value removes the key.</summary>
        private static void Set(string key, string value)
        {
            lock (Sync)
            {
                var settings = Load();
                if (value == null) settings.Remove(key);
                else settings[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllText(SettingsPath, settings.ToString());
            }
        }
    }
}
