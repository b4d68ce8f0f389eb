/*
 * Carries a password-reset outcome as the Identity result together with a separate boolean flag.
 */
using Microsoft.AspNet.Identity;
using System.Web;

namespace WelveRio.Helpers
{
    public class ResetPasswordByEmailPostgreSQLResult
    {
        public IdentityResult PasswordResult { get; set; }
        public bool Result { get; set; }
    }
}
