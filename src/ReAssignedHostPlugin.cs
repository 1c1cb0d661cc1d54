namespace Ralsalio.Plugin
{
    /// <summary>
    /// Ids shared by the plug-in's hosts.
    /// </summary>
    public static class ReAssignedHostPlugin
    {
        /// <summary>
        /// The pseudo template group for style corrections that belong to no group; SupabaseService
        /// stores them with no template_group_id.
        /// </summary>
        public const string GlobalTemplateGroupId = "__global__";
    }
}
