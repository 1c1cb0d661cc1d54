using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The signed-in user as SupabaseService's session knows it: the token last given to
    /// SetToken (or obtained by sign-in/refresh), its `sub` claim and the role loaded for it.
    /// There is no login of its own; SetToken(null) signs out.
    /// </summary>
    public static class AuthService
    {
        public static bool IsLoggedIn() => SupabaseService.SessionToken != null;

        /// <summary>The user id (`sub` of the session token), or null.</summary>
        public static string CurrentUserId => SupabaseService.SessionSubjectId;

        /// <summary>The organization id; the backend keys an organization by its user id.</summary>
        public static string CurrentOrgId => SupabaseService.SessionOrganizationId;

        /// <summary>The role last loaded by LoadUserRoleAsync for this session, or null.</summary>
        public static string CurrentUserRole => SupabaseService.SessionUserRole;

        /// <summary>
        /// Reloads the user's role from the backend with the headers the caller builds. Returns
        /// false when it could not be read.
        /// </summary>
        public static Task<bool> LoadUserRoleAsync(Func<Dictionary<string, string>> buildHeaders)
            => SupabaseService.LoadSessionRoleAsync(buildHeaders());
    }
}
