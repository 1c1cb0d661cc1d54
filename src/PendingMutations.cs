/*
 * Keeps three kinds of deferred operations in separate lists, which the Add methods fill. Clear
 * discards them, ToSnapshot copies them into an Ai.MutationSnapshot, and FlushAsync sends them
 * through a SupabaseService. FlushAsync sends cache deletions first, then rejections, then
 * correction deletions, awaiting each call in turn. It counts false results and exceptions as
 * failures instead of throwing. It then empties every list whatever the outcome, so failed
 * operations are not kept for another try. PlotStyleInfo is a separate property bag with no
 * behavior.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Queue of the Supabase mutations that the user's edits defer (cache deletions, rejections,
    /// correction deletions) until they are flushed.
    /// </summary>
    public class PendingMutations
    {
        /// <summary>
        /// Each kind has its own list so FlushAsync can send the kinds in a fixed order while
        /// keeping insertion order within each kind.
        /// </summary>
        private readonly System.Collections.Generic.List<CacheDeletion> cacheDeletions = new System.Collections.Generic.List<CacheDeletion>();

        private readonly System.Collections.Generic.List<Rejection> rejections = new System.Collections.Generic.List<Rejection>();

        private readonly System.Collections.Generic.List<CorrectionDeletion> correctionDeletions = new System.Collections.Generic.List<CorrectionDeletion>();

        /// <summary>
        /// The Add methods do no checks: null values and exact duplicates are queued as given, and
        /// each duplicate copy is sent on flush.
        /// </summary>
        public void AddCacheDeletion(string originalLayer, string templateId, string templateGroupId)
        {
            cacheDeletions.Add(new CacheDeletion { OriginalLayer = originalLayer, TemplateId = templateId, TemplateGroupId = templateGroupId });
        }

        public void AddRejection(string rawLayer, string rejectedTarget, string templateId, string templateGroupId)
        {
            rejections.Add(new Rejection { RawLayer = rawLayer, RejectedTarget = rejectedTarget, TemplateId = templateId, TemplateGroupId = templateGroupId });
        }

        public void AddCorrectionDeletion(string originalLayer, string templateId, string templateGroupId)
        {
            correctionDeletions.Add(new CorrectionDeletion { OriginalLayer = originalLayer, TemplateId = templateId, TemplateGroupId = templateGroupId });
        }

        /// <summary>
        /// Number of pending ops.
        /// </summary>
        public int Count => cacheDeletions.Count + rejections.Count + correctionDeletions.Count;

        /// <summary>
        /// Per-bucket count breakdown.
        /// Returned as (cacheDeletions, rejections, correctionDeletions).
        /// </summary>
        public (int, int, int) GetSummary()
        {
            // For example, two cache deletions and one correction deletion give (2, 0, 1), while
            // Count gives 3.
            return (cacheDeletions.Count, rejections.Count, correctionDeletions.Count);
        }

        /// <summary>
        /// Drop every pending op without applying.
        /// </summary>
        public void Clear()
        {
            // Nothing reaches the service; the queued values are simply lost.
            cacheDeletions.Clear();
            rejections.Clear();
            correctionDeletions.Clear();
        }

        internal Ai.MutationSnapshot ToSnapshot()
        {
            Ai.MutationSnapshot snapshot = new Ai.MutationSnapshot();
            // Select plus ToList builds fresh lists, so a later Add or Clear on this queue leaves
            // the snapshot's lists unchanged.
            snapshot.CacheDeletions = cacheDeletions.Select(c => (c.OriginalLayer, c.TemplateId, c.TemplateGroupId)).ToList();
            snapshot.Rejections = rejections.Select(c => (c.RawLayer, c.RejectedTarget, c.TemplateId, c.TemplateGroupId)).ToList();
            snapshot.CorrectionDeletions = correctionDeletions.Select(c => (c.OriginalLayer, c.TemplateId, c.TemplateGroupId)).ToList();
            return snapshot;
        }

        /// <summary>
        /// Push every pending op against <paramref name="svc"/>, draining the
        /// three queues in turn. Exceptions per-op are swallowed and counted.
        /// The queue is cleared afterwards. Returns the number of failures
        /// (0 = all ops succeeded).
        /// </summary>
        public async Task<int> FlushAsync(SupabaseService svc)
        {
            // Each operation adds at most one failure; with three queued ops where one returns
            // false and one throws, the result is 2.
            int failures = 0;
            // No Add may run while this loop is suspended at an await, because the list enumerator
            // throws once its list changes, outside any try, and Clear is then skipped.
            foreach (CacheDeletion op in cacheDeletions)
            {
                try
                {
                    // A null svc makes this call throw, which the catch counts, so every queued op
                    // becomes a failure and the queue is still cleared.
                    if (!await svc.DeleteAICacheEntryAsync(op.OriginalLayer, op.TemplateId, op.TemplateGroupId))
                    {
                        failures++;
                    }
                }
                catch (Exception)
                {
                    // Swallowing the exception lets the remaining ops still run; its details are
                    // not kept or reported.
                    failures++;
                }
            }
            foreach (Rejection op in rejections)
            {
                try
                {
                    if (!await svc.SaveRejectedMappingAsync(op.RawLayer, op.RejectedTarget, op.TemplateId, op.TemplateGroupId))
                    {
                        failures++;
                    }
                }
                catch (Exception)
                {
                    failures++;
                }
            }
            foreach (CorrectionDeletion op in correctionDeletions)
            {
                try
                {
                    if (!await svc.DeleteCorrectionAsync(op.OriginalLayer, op.TemplateId, op.TemplateGroupId))
                    {
                        failures++;
                    }
                }
                catch (Exception)
                {
                    failures++;
                }
            }
            // Clearing after all loops drops failed ops along with sent ones; the returned count
            // is the only trace of them.
            Clear();
            // Zero means every op succeeded, which includes an empty queue.
            return failures;
        }

        /// <summary>
        /// One queued correction deletion.
        /// </summary>
        private class CorrectionDeletion
        {
            public string OriginalLayer { get; set; }

            public string TemplateId { get; set; }

            public string TemplateGroupId { get; set; }
        }

        /// <summary>
        /// Queued SaveRejectedMapping payload.
        /// </summary>
        private class Rejection
        {
            /// <summary>
            /// Unlike the two deletion kinds, a rejection also carries the target it rejects,
            /// passed as the second argument on flush.
            /// </summary>
            public string RawLayer { get; set; }

            public string RejectedTarget { get; set; }

            public string TemplateId { get; set; }

            public string TemplateGroupId { get; set; }
        }

        /// <summary>
        /// One queued cache deletion.
        /// </summary>
        private class CacheDeletion
        {
            public string OriginalLayer { get; set; }

            public string TemplateId { get; set; }

            public string TemplateGroupId { get; set; }
        }
    }

    /// <summary>
    /// Plot style metadata.
    /// </summary>
    public class PlotStyleInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public string Purpose { get; set; }

        public string FileName { get; set; }

        public long FileSizeBytes { get; set; }

        public string ContentSha256 { get; set; }

        public string StoragePath { get; set; }

        public bool IsDefault { get; set; }

        public string Notes { get; set; }

        public string UploadedByName { get; set; }

        /// <summary>
        /// Timestamps are held as plain strings; this class neither parses nor checks their format.
        /// </summary>
        public string CreatedAt { get; set; }

        public string UpdatedAt { get; set; }
    }
}
