namespace Ralsalio.Plugin
{
    /// <summary>
    /// Template group ids with a fixed meaning.
    /// </summary>
    public static class TemplateGroupIds
    {
        /// <summary>
        /// The pseudo template group for style corrections that belong to no group; SupabaseService
        /// stores them with no template_group_id.
        /// </summary>
        public const string GlobalTemplateGroupId = "__global__";
    }
}
