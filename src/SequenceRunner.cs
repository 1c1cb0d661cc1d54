/*
 * Runs a stored sequence of LISP routines in the active drawing, one step per AutoCAD Idle event.
 * Start opens an undo group and registers the first Idle handler. Each handler dequeues one step,
 * checks its cached file, id and command name, queues a load and the command, then registers the
 * next handler. A failed check either ends the run or moves on, depending on StopOnError. Cleanup
 * closes the undo group, prints a summary and writes an execution log through SupabaseService in
 * the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Executes a sequence of routines in order.
    /// Each step is dispatched one at a time via the AutoCAD Idle event.
    /// </summary>
    public class SequenceRunner
    {
        /// <summary>
        /// Filled in the order of sequence.Steps; the steps are not sorted by StepOrder.
        /// </summary>
        private readonly Queue<SequenceStepInfo> _pendingSteps;
        private readonly SequenceInfo _sequence;
        private readonly Document _doc;
        private readonly SupabaseService _supabase;
        /// <summary>
        /// Maps a routine package id to its local cached file path.
        /// </summary>
        private readonly Dictionary<string, string> _cachedPaths;
        private readonly DateTime _startedAt;
        /// <summary>
        /// Counts steps whose strings were queued, not steps that finished running.
        /// </summary>
        private int _executed;
        private string _lastError;
        /// <summary>
        /// Holds the most recent failure only; any value makes the final status "error", even when
        /// later steps ran.
        /// </summary>
        private int? _failedStepOrder;

        public SequenceRunner(Document doc, SequenceInfo sequence, SupabaseService svc, Dictionary<string, string> cachedPaths)
        {
            _doc = doc;
            _sequence = sequence;
            _supabase = svc;
            _cachedPaths = cachedPaths;
            _pendingSteps = new Queue<SequenceStepInfo>(sequence.Steps);
            _startedAt = DateTime.UtcNow;
            _executed = 0;
        }

        public void Start()
        {
            var editor = _doc.Editor;
            if (_pendingSteps.Count == 0)
            {
                editor?.WriteMessage($"\n[VeldaTor] Sequence '{_sequence.Name}' has no steps. Aborted.");
                // Returns before the undo group is opened, so no unmatched _UNDO _E is ever sent.
                return;
            }

            editor?.WriteMessage($"\n[VeldaTor] Running sequence '{_sequence.Name}' ({_sequence.Steps.Length} steps)...");
            // Begins an undo group that Cleanup closes, so the whole sequence can be undone as one
            // step.
            _doc.SendStringToExecute("_UNDO _BE\n", false, false, false);

            ExecuteNext();
        }

        // Runs a single step, then re-registers the handler (self-perpetuating loop)
        private void ExecuteNext()
        {
            void Handler(object sender, EventArgs e)
            {
                // Unsubscribing first makes each handler run only once. The loop continues only
                // because ExecuteNext or FailStep subscribes a new handler.
                Application.Idle -= Handler;

                if (_pendingSteps.Count == 0)
                {
                    // Reaching an empty queue on a later Idle event is the normal end of the run.
                    Cleanup();
                    return;
                }

                var nextStep = _pendingSteps.Dequeue();

                // Validate routine is cached locally
                string localPath;
                // The checks run in this order, and the first one to fail supplies the reason. A
                // missing map entry or an empty path fails before the id itself is checked.
                if (!_cachedPaths.TryGetValue(nextStep.RoutinePackageId, out localPath) ||
                    string.IsNullOrEmpty(localPath))
                {
                    FailStep(nextStep, $"Routine file not found: {nextStep.RoutineName}");
                    return;
                }

                // Reject unsafe routine ids, command names and paths
                if (!LispExecutor.IsSafePackageId(nextStep.RoutinePackageId))
                {
                    FailStep(nextStep, "invalid routine id");
                    return;
                }
                if (!LispExecutor.IsSafeCommandName(nextStep.CommandName))
                {
                    FailStep(nextStep, "invalid command name");
                    return;
                }
                if (!LispExecutor.IsWithinCacheDir(localPath))
                {
                    FailStep(nextStep, "routine path outside cache folder");
                    return;
                }

                if (!File.Exists(localPath))
                {
                    FailStep(nextStep, $"Cached file missing: {nextStep.RoutineName}");
                    return;
                }

                try
                {
                    // Load the LISP file into AutoCAD
                    var lispPath = localPath.Replace("\\", "/");
                    // SendStringToExecute only queues the text, so the load and the command run
                    // later, after this handler returns.
                    _doc.SendStringToExecute($"(load \"{lispPath}\")\n", false, false, false);

                    // Execute the command
                    if (!string.IsNullOrEmpty(nextStep.CommandName))
                    {
                        // Unlike the load string, this string is sent with the activate flag set.
                        _doc.SendStringToExecute($"{nextStep.CommandName}\n", true, false, false);
                    }

                    // Counted as soon as the strings are queued, so a routine that errors inside
                    // AutoCAD still counts as executed.
                    _executed++;
                    _doc.Editor?.WriteMessage(
                        $"\n   Step {nextStep.StepOrder}: {nextStep.RoutineName} - dispatched");

                    // Register next step
                    ExecuteNext();
                }
                catch (Exception ex)
                {
                    // Any exception raised while queuing the strings is handled the same way as a
                    // failed check.
                    FailStep(nextStep, ex.Message);
                }
            }

            Application.Idle += Handler;
        }

        private void FailStep(SequenceStepInfo step, string error)
        {
            _lastError = $"Step {step.StepOrder} ({step.RoutineName}): {error}";
            _failedStepOrder = step.StepOrder;

            _doc.Editor?.WriteMessage(
                $"\n   Step {step.StepOrder}: {step.RoutineName} - FAILED: {error}");

            // With StopOnError set, the steps still in the queue never run and are left out of the
            // executed count.
            if (_sequence.StopOnError)
            {
                _doc.Editor?.WriteMessage($"\n[VeldaTor] Sequence stopped on error at step {step.StepOrder}.");
                Cleanup();
            }
            else
            {
                // Subscribes a fresh Idle handler, so the next step starts on a later Idle event
                // rather than recursively here.
                ExecuteNext(); // Continue with next step
            }
        }

        private void Cleanup()
        {
            // Closes the undo group that Start opened.
            _doc.SendStringToExecute("_UNDO _E\n", false, false, false);

            var completedAt = DateTime.UtcNow;
            // Measured from construction, so it includes time spent waiting for Idle events; for
            // example, a start at 0 ms and a cleanup at 1250 ms gives 1250.
            var durationMs = (int)(completedAt - _startedAt).TotalMilliseconds;
            var status = _failedStepOrder.HasValue ? "error" : "success";

            _doc.Editor?.WriteMessage(
                $"\n[VeldaTor] Sequence '{_sequence.Name}' completed: {_executed}/{_sequence.Steps.Length} steps. Status: {status}");

            // Fire-and-forget log
            _ = Task.Run(async () =>
            {
                // Exceptions from the log call are swallowed so a logging failure never reaches
                // AutoCAD; the summary has already been printed by this point.
                try
                {
                    // Passes the values captured above, so the log records this run's counts,
                    // duration and last error message.
                    await _supabase.SaveExecutionLogAsync(
                        sourceType: "sequence",
                        sourceId: _sequence.Id,
                        sourceName: _sequence.Name,
                        triggerSource: "manual",
                        resolvedVersionId: null,
                        versionRef: 0,
                        status: status,
                        errorMessage: _lastError,
                        startedAt: _startedAt,
                        completedAt: completedAt,
                        durationMs: durationMs,
                        totalSteps: _sequence.Steps.Length,
                        completedSteps: _executed,
                        failedStep: _failedStepOrder);
                }
                catch { }
            });
        }
    }
}
