using System;
using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The session's access token was refused and could not be refreshed: the user has to sign
    /// in again.
    /// </summary>
    public class TokenExpiredException : Exception
    {
        public TokenExpiredException()
            : base(Localizer.Get("Error_SessionExpired"))
        {
        }
    }
}
