using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Loads the organization's LISP routines into AutoCAD and checks what is sent to the command
    /// line: package ids, command names and the routine cache folder.
    /// </summary>
    public static class LispExecutor
    {
        private static readonly Regex SafeId = new Regex("^[A-Za-z0-9_-]+$");
        private static readonly Regex SafeCommand = new Regex("^[A-Za-z0-9_.-]+$");

        /// <summary>The folder that SupabaseService.DownloadRoutineAsync writes routines to.</summary>
        public static string CacheDir => Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ralsalio_routines"));

        /// <summary>
        /// Downloads the auto-load routines and loads them into the active drawing on the main
        /// thread, through a one-shot Idle handler. Unsafe routines are skipped.
        /// </summary>
        public static async Task AutoLoadAsync(SupabaseService svc)
        {
            var paths = new List<string>();
            foreach (var routine in await svc.GetAutoLoadRoutinesAsync())
            {
                if (!IsSafePackageId(routine.Id) || !IsSafeCommandName(routine.CommandName)) continue;
                var path = await svc.DownloadRoutineAsync(routine);
                if (!string.IsNullOrEmpty(path) && IsWithinCacheDir(path)) paths.Add(path);
            }
            if (paths.Count == 0) return;

            void Handler(object sender, EventArgs e)
            {
                Application.Idle -= Handler;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                foreach (var path in paths)
                    doc.SendStringToExecute(LoadExpression(path), false, false, false);
            }
            Application.Idle += Handler;
        }

        /// <summary>The LISP expression that loads a file; forward slashes keep the path free of escapes.</summary>
        public static string LoadExpression(string path) => $"(load \"{path.Replace("\\", "/")}\")\n";

        public static bool IsSafePackageId(string id) => !string.IsNullOrEmpty(id) && SafeId.IsMatch(id);

        /// <summary>An empty name is safe: the routine is only loaded.</summary>
        public static bool IsSafeCommandName(string name) => string.IsNullOrEmpty(name) || SafeCommand.IsMatch(name);

        public static bool IsWithinCacheDir(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            return string.Equals(dir, CacheDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
