using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralsalio.Plugin.Tests
{
    /// <summary>
    /// Points the per-user settings folder (ApplicationData) at a fresh temporary folder, so that
    /// tests never touch the user's own settings.
    /// </summary>
    internal static class TestSettings
    {
        public static string ConfigHome { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            ConfigHome = Path.Combine(Path.GetTempPath(), "ralsalio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        }

        public static string SettingsFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ralsalio", "settings.json");

        /// <summary>Starts from no saved settings, or from the given JSON.</summary>
        public static void Reset(string json = null)
        {
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
            if (json == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, json);
        }
    }
}
