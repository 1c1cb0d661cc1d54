/*
 * Tests LispExecutor and the RALSALIOLISP and RALSALIOPLOTSTYLES commands. Run opens a new active
 * document and answers the command's console prompts from fixed lines. Each string the command
 * sends to the document is then read back from SentStrings. Application.RaiseIdle drives the work
 * that waits for idle time, and Logs polls the backend's act_execution_logs rows for a source id.
 * The plot style tests follow a file through install, upload, a new version and deletion, judging
 * its status by SHA-256 hashes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin.Tests
{
    /// <summary>LISP routines (auto-load, RALSALIOLISP) and plot styles (RALSALIOPLOTSTYLES).</summary>
    public class LispJobTests
    {
        /// <summary>
        /// Source ids under which the backend's routines and sequence are logged; the tests look
        /// rows up by these exact values.
        /// </summary>
        private const string CleanupId = "3c2b1a09-8f7e-4d6c-9b5a-000000000201";
        private const string ZoomId = "3c2b1a09-8f7e-4d6c-9b5a-000000000202";
        private const string SequenceId = "9d8e7f6a-5b4c-4d3e-8f2a-000000000301";

        /// <summary>
        /// The same load expression LispExecutor sends for a file in its cache folder, so sent
        /// strings can be compared directly.
        /// </summary>
        private static string Load(string fileName) => LispExecutor.LoadExpression(Path.Combine(LispExecutor.CacheDir, fileName));

        /// <summary>Runs a command in a new active drawing, its prompts answered from the given lines.</summary>
        private static Document Run(Action<RalsalioCommands> command, params string[] answers)
        {
            var doc = Application.DocumentManager.Add(null);
            var stdin = Console.In;
            // The answers are joined by newlines with a trailing one, so the last prompt also
            // receives a complete line. The original reader comes back in finally, even if the
            // command throws.
            Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
            try { command(new RalsalioCommands()); }
            finally { Console.SetIn(stdin); }
            return doc;
        }

        /// <summary>The execution log rows of a source, waited for until there are at least that many.</summary>
        private static JsonObject[] Logs(string sourceId, int atLeast = 0)
        {
            // Logging can finish after the command returns, so rows are read up to 101 times, 50
            // ms apart. The last read is returned whatever its count, and a count of 0 returns at
            // once.
            for (int i = 0; ; i++)
            {
                var rows = TestBackend.Server.Rows("act_execution_logs").Select(r => r.AsObject())
                    .Where(r => (string)r["source_id"] == sourceId).ToArray();
                if (rows.Length >= atLeast || i == 100) return rows;
                Thread.Sleep(50);
            }
        }

        [Fact]
        public async Task AutoLoadLoadsTheAutoLoadRoutinesOnTheFirstIdleOnly()
        {
            TestSettings.Reset();
            await TestBackend.SignInAsync();
            var doc = Application.DocumentManager.Add(null);
            // As RalsalioApp.TriggerAutoLoad does once the ribbon is built (no ribbon can be built without WPF).
            var svc = new SupabaseService();
            svc.SetToken(ConfigManager.GetToken());
            // AutoLoadAsync runs off the calling thread and sends nothing to the document by
            // itself; loading waits for an idle event.
            await Task.Run(() => LispExecutor.AutoLoadAsync(svc));
            Assert.Empty(doc.SentStrings);

            // Two idle events yet one load: only the first idle loads the auto-load routines.
            Application.RaiseIdle();
            Application.RaiseIdle();
            Assert.Equal(new[] { Load("ral_cleanup.lsp") }, doc.SentStrings);
            Assert.Contains("c:RALCLEAN", File.ReadAllText(Path.Combine(LispExecutor.CacheDir, "ral_cleanup.lsp")));
        }

        [Fact]
        public void UnsafeIdsCommandNamesAndPathsOutsideTheCacheAreRefused()
        {
            Assert.True(LispExecutor.IsSafePackageId(CleanupId));
            Assert.False(LispExecutor.IsSafePackageId("../" + CleanupId));
            Assert.False(LispExecutor.IsSafePackageId(null));
            Assert.True(LispExecutor.IsSafeCommandName(""));
            Assert.True(LispExecutor.IsSafeCommandName("RALCLEAN"));
            Assert.False(LispExecutor.IsSafeCommandName("RALZE\n(command \"_.ERASE\" \"_All\" \"\")"));
            Assert.False(LispExecutor.IsSafeCommandName("RAL ZE"));
            Assert.True(LispExecutor.IsWithinCacheDir(Path.Combine(LispExecutor.CacheDir, "a.lsp")));
            Assert.False(LispExecutor.IsWithinCacheDir(Path.Combine(LispExecutor.CacheDir, "..", "a.lsp")));
            Assert.False(LispExecutor.IsWithinCacheDir(Path.Combine(LispExecutor.CacheDir, "sub", "a.lsp")));
            Assert.False(LispExecutor.IsWithinCacheDir(LispExecutor.CacheDir + "-other" + Path.DirectorySeparatorChar + "a.lsp"));
        }

        [Fact]
        public async Task ARoutineIsLoadedItsCommandSentAndItsRunLogged()
        {
            TestSettings.Reset();
            await TestBackend.SignInAsync();
            int before = Logs(ZoomId).Length;

            // 1 Purge and Audit, 2 Zoom Extents, 3 the sequence Clean and Zoom.
            var doc = Run(c => c.RalsalioLisp(), "2");

            // Answer 2 picks Zoom Extents. Its cached file is loaded, then its command RALZE is
            // sent with a newline.
            Assert.Equal(new[] { Load("ral_zoomext.lsp"), "RALZE\n" }, doc.SentStrings);
            var logs = Logs(ZoomId);
            // Exactly one new log row per run, compared against the count taken before it.
            Assert.Equal(before + 1, logs.Length);
            var log = logs.Last();
            Assert.Equal("routine", (string)log["source_type"]);
            Assert.Equal("success", (string)log["status"]);
            Assert.Equal("3c2b1a09-8f7e-4d6c-9b5a-000000000212", (string)log["resolved_version_id"]);
        }

        [Fact]
        public async Task ASequenceRunsOneStepEachIdleInStepOrderAndIsLogged()
        {
            TestSettings.Reset();
            await TestBackend.SignInAsync();
            int before = Logs(SequenceId).Length;

            var doc = Run(c => c.RalsalioLisp(), "3");
            // The sequence first opens an undo group and sends nothing more until an idle event.
            Assert.Equal(new[] { "_UNDO _BE\n" }, doc.SentStrings);
            Application.RaiseIdle();
            // One idle runs one step, a load plus its command, bringing the count to three. The
            // third idle closes the undo group.
            Assert.Equal(3, doc.SentStrings.Count);
            Application.RaiseIdle();
            Application.RaiseIdle();

            Assert.Equal(new[] { "_UNDO _BE\n", Load("ral_cleanup.lsp"), "RALCLEAN\n", Load("ral_zoomext.lsp"), "RALZE\n", "_UNDO _E\n" }, doc.SentStrings);
            var logs = Logs(SequenceId, before + 1);
            Assert.Equal(before + 1, logs.Length);
            var log = logs.Last();
            Assert.Equal("success", (string)log["status"]);
            // Both steps of the two-step sequence completed.
            Assert.Equal(2, (int)log["completed_steps"]);
            Assert.Equal(2, (int)log["total_steps"]);
        }

        [Fact]
        public async Task AnInstalledPlotStyleIsInstalledUntilTheLocalFileChanges()
        {
            TestSettings.Reset();
            var svc = await TestBackend.SignInAsync();
            string folder = RalsalioCommands.PlotStylesFolder();
            string local = Path.Combine(folder, "ralsalio-mono.ctb");
            // With the local file removed, the status must start as Missing.
            File.Delete(local);
            var mono = (await svc.GetPlotStylesAsync()).Single(s => s.FileName == "ralsalio-mono.ctb");
            Assert.Equal(PlotStyleInstallStatus.Missing, RalsalioCommands.GetPlotStyleStatus(mono, folder));

            // The answers choose Install, pick entry 1 and leave the menu.
            Run(c => c.RalsalioPlotStyles(), "Install", "1", "Exit");

            // The installed file hashes to the server's ContentSha256, which makes it Installed.
            // Appending text changes the hash, so it becomes LocalDiffers.
            Assert.Equal(mono.ContentSha256, SupabaseService.ComputeFileSha256(local));
            Assert.Equal(PlotStyleInstallStatus.Installed, RalsalioCommands.GetPlotStyleStatus(mono, folder));
            File.AppendAllText(local, "edited");
            Assert.Equal(PlotStyleInstallStatus.LocalDiffers, RalsalioCommands.GetPlotStyleStatus(mono, folder));
        }

        [Fact]
        public async Task AnAdminUploadsACtbWhichIsListedANewVersionMakesTheInstalledOneOutdatedATxtIsRefused()
        {
            TestSettings.Reset();
            var svc = await TestBackend.SignInAsync();
            string folder = RalsalioCommands.PlotStylesFolder();
            string dir = Directory.CreateTempSubdirectory("ralsalio-plot").FullName;
            // A random part in the name keeps this upload apart from other plot styles on the
            // server.
            string ctb = Path.Combine(dir, "zz-office-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ctb");
            File.WriteAllText(ctb, "first version");
            try
            {
                Run(c => c.RalsalioPlotStyles(), "Upload", ctb, "Exit");
                var uploaded = (await svc.GetPlotStylesAsync()).Single(s => s.FileName == Path.GetFileName(ctb));
                Assert.Equal(SupabaseService.ComputeFileSha256(ctb), uploaded.ContentSha256);
                // Each upload is stored under a per-id versions folder.
                Assert.Contains("/" + uploaded.Id + "/versions/", uploaded.StoragePath);

                // InstallPlotStyle and UploadPlotStyle return null on success and an error message
                // otherwise, as the .txt case below shows.
                Assert.Null(RalsalioCommands.InstallPlotStyle(svc, uploaded, folder));
                File.WriteAllText(ctb, "second version");
                Assert.Null(RalsalioCommands.UploadPlotStyle(svc, ctb));
                var updated = (await svc.GetPlotStylesAsync()).Single(s => s.FileName == Path.GetFileName(ctb));
                // The server now holds a newer upload than the installed file, so the status is
                // Outdated.
                Assert.Equal(PlotStyleInstallStatus.Outdated, RalsalioCommands.GetPlotStyleStatus(updated, folder));

                string txt = Path.Combine(dir, "notes.txt");
                File.WriteAllText(txt, "not a plot style");
                Assert.Equal(Resources.Localizer.Get("PlotStyles_InvalidFile"), RalsalioCommands.UploadPlotStyle(svc, txt));
                Assert.DoesNotContain(await svc.GetPlotStylesAsync(), s => s.FileName == "notes.txt");

                // The menu numbers plot styles from 1 in list order, so the index is shifted by
                // one.
                int number = (await svc.GetPlotStylesAsync()).FindIndex(s => s.Id == updated.Id) + 1;
                Run(c => c.RalsalioPlotStyles(), "Delete", number.ToString(), "Yes", "Exit");
                Assert.DoesNotContain(await svc.GetPlotStylesAsync(), s => s.Id == updated.Id);
            }
            finally
            {
                // Every server entry with this file name is removed, including ones a failed
                // assertion left behind, and then the temporary folder is deleted.
                foreach (var s in (await svc.GetPlotStylesAsync()).Where(s => s.FileName == Path.GetFileName(ctb)))
                    await svc.DeletePlotStyleAsync(s.Id, s.StoragePath);
                Directory.Delete(dir, true);
            }
        }
    }
}
