using System;
using System.Linq;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// A routine entry in the shape the server sends. Version is an integer, while CurrentVersionId
    /// identifies a specific version record.
    /// </summary>
    public class RoutineInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Status { get; set; }
        public bool AutoLoad { get; set; }
        public string[] Tags { get; set; }
        public string CurrentVersionId { get; set; }
        public int Version { get; set; }
        public string StoragePath { get; set; }
        public string FileName { get; set; }
        public string CommandName { get; set; }
        public string RiskLevel { get; set; }
        public string UploadedByName { get; set; }
        public string VersionStatus { get; set; }

        // Column names of the RPC rows (list_my_autoload_routines); they read and write the
        // properties above, so a row deserializes straight into them.
        public string name { get => Name; set => Name = value; }
        public string file_name { get => FileName; set => FileName = value; }
        public string storage_path { get => StoragePath; set => StoragePath = value; }
        /// <summary>"lisp" or "scr".</summary>
        public string file_type { get; set; }

        /// <summary>Fills the defaults a row may leave out, as GetRoutinesAsync does.</summary>
        public void Init()
        {
            Category ??= "other";
            Status ??= "active";
            Tags ??= Array.Empty<string>();
            RiskLevel ??= "low";
        }
    }

    /// <summary>
    /// When StopOnError is set, the sequence is meant to halt at the first step that fails. Steps
    /// may be null.
    /// </summary>
    public class SequenceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool StopOnError { get; set; }
        public string Status { get; set; }
        public SequenceStepInfo[] Steps { get; set; }

        /// <summary>
        /// Puts the steps in StepOrder (a missing list becomes empty), so that they run in that
        /// order, and fills a missing status.
        /// </summary>
        public void Init()
        {
            Steps = (Steps ?? Array.Empty<SequenceStepInfo>()).OrderBy(s => s.StepOrder).ToArray();
            Status ??= "active";
        }
    }

    public class SequenceStepInfo
    {
        /// <summary>
        /// Steps carry an explicit position, so execution order comes from StepOrder rather than
        /// from their place in the array.
        /// </summary>
        public int StepOrder { get; set; }
        public string RoutinePackageId { get; set; }
        public string RoutineName { get; set; }
        public string CommandName { get; set; }
        public string StoragePath { get; set; }
        public string RiskLevel { get; set; }
    }
}
