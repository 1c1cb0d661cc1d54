/*
 * Runs two command-line tools: a picker that runs one routine or sequence from the organization's
 * LISP library in the active drawing, and a plot style manager that installs, updates, uploads and
 * deletes .ctb/.stb files. Both block on the service calls through Wait and prompt through the
 * editor. Routines and sequences share one numbering, routines first. The plot style status
 * compares three SHA-256 values: the local file's, the organization's, and the one ConfigManager
 * recorded at the last install. InstallPlotStyle records that hash, so a later listing can tell
 * Outdated from LocalDiffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Ralsalio.Plugin.Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin
{
    public partial class RalsalioCommands
    {
        /// <summary>
        /// The organization's LISP library: its routines and sequences, listed on the command line;
        /// the one picked by number runs in the active drawing.
        /// </summary>
        [CommandMethod("RALSALIOLISP")]
        public void RalsalioLisp()
        {
            // With no drawing open there is nothing to run in, so the command ends without a
            // message.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var svc = StartSession();
            if (svc == null) return;

            // Both lists are fetched before anything is printed, because the sequence numbers
            // depend on the routine count.
            List<RoutineInfo> routines = Wait(() => svc.GetRoutinesAsync());
            List<SequenceInfo> sequences = Wait(() => svc.GetSequencesAsync());
            // One numbering covers both lists: with 3 routines and 2 sequences, count is 5,
            // routines are 1-3 and sequences 4-5.
            int count = routines.Count + sequences.Count;
            // Returning here also keeps the prompt below from getting an upper limit of 0 under a
            // lower limit of 1.
            if (count == 0)
            {
                ed.WriteMessage("\n[Ralsalio] No routines or sequences found.");
                return;
            }
            ed.WriteMessage("\n[Ralsalio] Routines:");
            if (routines.Count == 0) ed.WriteMessage("\n  (none)");
            for (int i = 0; i < routines.Count; i++)
                ed.WriteMessage($"\n  {i + 1}. {routines[i].Name} ({routines[i].CommandName}, v{routines[i].Version}, risk {routines[i].RiskLevel})");
            ed.WriteMessage("\n[Ralsalio] Sequences:");
            if (sequences.Count == 0) ed.WriteMessage("\n  (none)");
            for (int i = 0; i < sequences.Count; i++)
                ed.WriteMessage($"\n  {routines.Count + i + 1}. {sequences[i].Name} ({sequences[i].Steps.Length} steps)");

            // The limits make the editor reject numbers outside 1..count, so the index arithmetic
            // below stays in range.
            var result = ed.GetInteger(new PromptIntegerOptions($"\nNumber to run [1-{count}]: ")
            {
                LowerLimit = 1,
                UpperLimit = count
            });
            if (result.Status != PromptStatus.OK) return;
            // Example with 3 routines: 3 picks routines[2]; 5 picks sequences[5 - 3 - 1], the
            // second sequence. The routine list is passed on so sequence steps can be resolved
            // against it.
            if (result.Value <= routines.Count)
                RunRoutine(doc, svc, routines[result.Value - 1]);
            else
                RunSequence(doc, svc, sequences[result.Value - routines.Count - 1], routines);
        }

        /// <summary>
        /// Downloads the routine, loads it and sends its command to the drawing, after the checks the
        /// sequence runner makes; the run is logged either way.
        /// </summary>
        private static void RunRoutine(Document doc, SupabaseService svc, RoutineInfo routine)
        {
            // Taken before the checks and the download, so the logged duration includes them.
            var startedAt = DateTime.UtcNow;
            // A null error means success. Each check below runs only while error is still null, so
            // the first failure is the one reported and logged.
            string error = null;
            // The id and command name are checked before anything is downloaded.
            if (!LispExecutor.IsSafePackageId(routine.Id)) error = "invalid routine id";
            else if (!LispExecutor.IsSafeCommandName(routine.CommandName)) error = "invalid command name";
            else
            {
                string path = null;
                // A download exception becomes the error text instead of escaping, so the message
                // and the log below still run.
                try { path = Wait(() => svc.DownloadRoutineAsync(routine)); }
                catch (System.Exception ex) { error = ex.Message; }
                // A null or empty path counts as a failed download. A path is only passed to the
                // load expression once it lies within the cache folder.
                if (error == null && string.IsNullOrEmpty(path)) error = "download failed";
                else if (error == null && !LispExecutor.IsWithinCacheDir(path)) error = "routine path outside cache folder";
                else if (error == null)
                {
                    // SendStringToExecute queues the string on the document's command line, so the
                    // load and the command run after this command returns. The load is queued
                    // before the command name so the command is defined when it runs.
                    doc.SendStringToExecute(LispExecutor.LoadExpression(path), false, false, false);
                    // An empty command name means the routine is only loaded.
                    if (!string.IsNullOrEmpty(routine.CommandName))
                        doc.SendStringToExecute($"{routine.CommandName}\n", true, false, false);
                }
            }
            // "Loaded" means queued. A failure inside the routine itself is not seen here.
            doc.Editor.WriteMessage(error == null
                ? $"\n[Ralsalio] Routine '{routine.Name}' loaded."
                : $"\n[Ralsalio] Routine '{routine.Name}' not run: {error}.");

            // The duration covers the checks, the download and the queuing, not the routine's own
            // run.
            var completedAt = DateTime.UtcNow;
            Wait(async () =>
            {
                // The log row is written for both outcomes, and its status follows error. The
                // millisecond duration is cast to int.
                await svc.SaveExecutionLogAsync(
                    sourceType: "routine",
                    sourceId: routine.Id,
                    sourceName: routine.Name,
                    triggerSource: "manual",
                    resolvedVersionId: routine.CurrentVersionId,
                    versionRef: routine.Version,
                    status: error == null ? "success" : "error",
                    errorMessage: error,
                    startedAt: startedAt,
                    completedAt: completedAt,
                    durationMs: (int)(completedAt - startedAt).TotalMilliseconds);
                // The lambda returns true only so that Wait has a value to return.
                return true;
            });
        }

        /// <summary>
        /// Downloads the routines of the sequence's steps, then starts the runner, which runs one step
        /// each Idle and logs the run. A step whose routine is not in the library or did not download
        /// stays uncached, and the runner fails it.
        /// </summary>
        private static void RunSequence(Document doc, SupabaseService svc, SequenceInfo sequence, List<RoutineInfo> routines)
        {
            // Maps a routine id to its downloaded path and is handed to SequenceRunner. A step
            // with no entry is one the runner fails.
            var cachedPaths = new Dictionary<string, string>();
            foreach (var step in sequence.Steps)
            {
                // Steps are matched to library routines by id. A step whose id is not in the list
                // gets no entry.
                var routine = routines.FirstOrDefault(r => r.Id == step.RoutinePackageId);
                // Each routine is downloaded once even if several steps use it. A routine whose
                // download threw has no entry, so a later step using it tries again.
                if (routine == null || cachedPaths.ContainsKey(routine.Id)) continue;
                // Download errors are swallowed here. The missing entry is what reports them,
                // through the runner.
                try { cachedPaths[routine.Id] = Wait(() => svc.DownloadRoutineAsync(routine)); }
                catch (System.Exception) { }
            }
            new SequenceRunner(doc, sequence, svc, cachedPaths).Start();
        }

        /// <summary>
        /// The organization's plot styles, each with its state against AutoCAD's Plot Styles folder:
        /// install or update one; admins also upload a .ctb/.stb file and delete one.
        /// </summary>
        [CommandMethod("RALSALIOPLOTSTYLES")]
        public void RalsalioPlotStyles()
        {
            // A null document leaves the editor null, which ends the command.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            var svc = StartSession();
            if (svc == null) return;
            // The folder and the admin flag are read once per command, not once per pass of the
            // loop.
            string folder = PlotStylesFolder();
            bool admin = Wait(() => svc.IsAdminAsync());

            // Each pass re-fetches the list, so an upload or delete shows on the next listing.
            // Only Exit, Esc or a cancelled prompt leave the loop.
            while (true)
            {
                List<PlotStyleInfo> styles = Wait(() => svc.GetPlotStylesAsync());
                ed.WriteMessage($"\n[Ralsalio] Plot styles (installed in {folder}):");
                if (styles.Count == 0) ed.WriteMessage("\n  (none)");
                for (int i = 0; i < styles.Count; i++)
                    ed.WriteMessage($"\n  {i + 1}. {styles[i].Name} ({styles[i].FileName}) - {GetPlotStyleStatus(styles[i], folder)}");

                var options = new PromptKeywordOptions("\nPlot styles");
                // Install and Delete are only offered for a non-empty list, so the number prompt
                // below never gets an upper limit of 0.
                if (styles.Count > 0) options.Keywords.Add("Install");
                if (admin)
                {
                    options.Keywords.Add("Upload");
                    if (styles.Count > 0) options.Keywords.Add("Delete");
                }
                options.Keywords.Add("Exit");
                // Exit is the default, so pressing Enter ends the command.
                options.Keywords.Default = "Exit";
                var action = ed.GetKeywords(options);
                if (action.Status != PromptStatus.OK || action.StringResult == "Exit") return;

                if (action.StringResult == "Upload")
                {
                    var file = ed.GetString(new PromptStringOptions("\nPlot style file (.ctb/.stb): ") { AllowSpaces = true });
                    if (file.Status != PromptStatus.OK) return;
                    // Surrounding spaces and double quotes are stripped, so a path pasted in
                    // quotes still opens.
                    string path = file.StringResult.Trim().Trim('"');
                    string error = UploadPlotStyle(svc, path);
                    ed.WriteMessage(error == null
                        ? $"\n[Ralsalio] Uploaded {Path.GetFileName(path)}."
                        : $"\n[Ralsalio] Upload refused: {error}");
                    continue;
                }

                // Only Install and Delete reach this prompt, because Upload continues above.
                var pick = ed.GetInteger(new PromptIntegerOptions($"\nPlot style number [1-{styles.Count}]: ")
                {
                    LowerLimit = 1,
                    UpperLimit = styles.Count
                });
                if (pick.Status != PromptStatus.OK) return;
                var style = styles[pick.Value - 1];

                if (action.StringResult == "Delete")
                {
                    // Confirm defaults to No, so Enter or Esc keeps the style.
                    if (!Confirm(ed, $"\nDelete '{style.Name}' for the whole organization?")) continue;
                    bool deleted = Wait(() => svc.DeletePlotStyleAsync(style.Id, style.StoragePath));
                    ed.WriteMessage(deleted ? $"\n[Ralsalio] Deleted '{style.Name}'." : $"\n[Ralsalio] '{style.Name}' could not be deleted.");
                    continue;
                }

                // The status is recomputed from the picked style, not taken from the listing.
                var status = GetPlotStyleStatus(style, folder);
                if (status == PlotStyleInstallStatus.Installed)
                {
                    ed.WriteMessage($"\n[Ralsalio] {style.FileName} is already installed.");
                    continue;
                }
                // Only a local file that differs from both the organization's and the last
                // installed one needs consent. Missing and Outdated files are installed without
                // asking.
                if (status == PlotStyleInstallStatus.LocalDiffers
                    && !Confirm(ed, $"\n{style.FileName} was changed in the Plot Styles folder. Replace it?")) continue;
                string installError = InstallPlotStyle(svc, style, folder);
                ed.WriteMessage(installError == null
                    ? $"\n[Ralsalio] Installed {style.FileName}."
                    : $"\n[Ralsalio] {style.FileName} not installed: {installError}.");
            }
        }

        /// <summary>
        /// Enter picks the default No, and Esc gives a non-OK status. Both return false.
        /// </summary>
        private static bool Confirm(Editor ed, string message)
        {
            var options = new PromptKeywordOptions(message);
            options.Keywords.Add("Yes");
            options.Keywords.Add("No");
            options.Keywords.Default = "No";
            var answer = ed.GetKeywords(options);
            return answer.Status == PromptStatus.OK && answer.StringResult == "Yes";
        }

        /// <summary>AutoCAD's Plot Styles folder: Plotters\Plot Styles under the roamable support folder.</summary>
        internal static string PlotStylesFolder() =>
            Path.Combine((string)Application.GetSystemVariable("ROAMABLEROOTPREFIX"), "Plotters", "Plot Styles");

        /// <summary>
        /// The local file against the organization's: Installed when their SHA-256 match; Outdated
        /// when the local file is the one installed before and the organization has a newer one;
        /// LocalDiffers when the local file is another (changed or not installed from here).
        /// </summary>
        internal static PlotStyleInstallStatus GetPlotStyleStatus(PlotStyleInfo style, string folder)
        {
            // Only the file-name part of FileName is used, so the path always resolves directly
            // inside folder.
            string path = Path.Combine(folder, Path.GetFileName(style.FileName));
            if (!File.Exists(path)) return PlotStyleInstallStatus.Missing;
            string sha = SupabaseService.ComputeFileSha256(path);
            // Hex digests are compared ignoring case, so upper- and lower-case forms of the same
            // hash match.
            if (string.Equals(sha, style.ContentSha256, StringComparison.OrdinalIgnoreCase)) return PlotStyleInstallStatus.Installed;
            // A local hash equal to the one saved at the last install means the file is untouched
            // since then, so the organization's differing copy is newer. Any other hash is
            // LocalDiffers.
            return sha == ConfigManager.GetInstalledPlotStyleSha(style.FileName)
                ? PlotStyleInstallStatus.Outdated
                : PlotStyleInstallStatus.LocalDiffers;
        }

        /// <summary>
        /// Downloads the plot style and writes it to the folder when its SHA-256 is the one listed;
        /// null on success, else the reason.
        /// </summary>
        internal static string InstallPlotStyle(SupabaseService svc, PlotStyleInfo style, string folder)
        {
            byte[] bytes = Wait(() => svc.DownloadPlotStyleBytesAsync(style.StoragePath));
            // A null result is reported as a failed download, and nothing is written.
            if (bytes == null) return "download failed";
            string sha = SupabaseService.ComputeSha256(bytes);
            // The downloaded bytes must hash to the listed value. Otherwise the folder is left
            // untouched.
            if (!string.Equals(sha, style.ContentSha256, StringComparison.OrdinalIgnoreCase)) return "checksum mismatch";
            Directory.CreateDirectory(folder);
            // An existing file of that name is overwritten.
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(style.FileName)), bytes);
            // The hash is recorded only after the write succeeded. GetPlotStyleStatus compares
            // against it to detect Outdated files.
            ConfigManager.SaveInstalledPlotStyleSha(style.FileName, sha);
            return null;
        }

        /// <summary>
        /// Uploads a .ctb/.stb file to a new versioned storage path: a new version of the
        /// organization's plot style of that file name, else a new plot style. Null on success, else
        /// the reason.
        /// </summary>
        internal static string UploadPlotStyle(SupabaseService svc, string filePath)
        {
            // The file is validated before it is read. The returned key is turned into a localized
            // message.
            if (!SupabaseService.ValidatePlotStyleFile(filePath, out string errorKey)) return Localizer.Get(errorKey);
            string fileName = Path.GetFileName(filePath);
            byte[] bytes = File.ReadAllBytes(filePath);
            string sha = SupabaseService.ComputeSha256(bytes);
            string orgId = Wait(() => svc.GetOrganizationIdAsync());
            // The file name decides whether this becomes a new version of an existing style or a
            // new style.
            PlotStyleInfo existing = Wait(() => svc.GetPlotStyleByFileNameAsync(fileName));
            // For a new style, the generated Guid is used both in the storage path and as the
            // record's Id, so the two agree.
            string styleId = existing?.Id ?? Guid.NewGuid().ToString();
            string storagePath = SupabaseService.BuildVersionedPlotStylePath(orgId, styleId, fileName);
            // The bytes are stored first. If that fails, no record is created or updated.
            if (!Wait(() => svc.UploadPlotStyleFileAsync(storagePath, bytes))) return "the file could not be stored";

            if (existing != null)
                return Wait(() => svc.UpdatePlotStyleFileAsync(existing.Id, storagePath, bytes.Length, sha)) ? null : "the plot style could not be updated";
            // Name and Type come from the file name: "Office.CTB" gives Name "Office" and Type
            // "ctb".
            string id = Wait(() => svc.CreatePlotStyleAsync(new PlotStyleInfo
            {
                Id = styleId,
                Name = Path.GetFileNameWithoutExtension(fileName),
                Type = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant(),
                FileName = fileName,
                FileSizeBytes = bytes.Length,
                ContentSha256 = sha,
                StoragePath = storagePath,
            }));
            return id != null ? null : "the plot style could not be created";
        }
    }
}
