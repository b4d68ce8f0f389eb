using Microsoft.AspNet.Identity;
using WelveRio.Models.DataControllerModels;
using System.Web;

namespace WelveRio.Helpers
{
    public class UpdateUserPostgreSQLResult
    {
        public IdentityResult PasswordResult { get; set; }
        /// <summary>
        /// A null PasswordResult counts as no failure in IsSuccess and gives a null Message, even
        /// when Result failed. A null Result always makes IsSuccess false.
        /// </summary>
        public BooleanViewModel Result { get; set; }

        /// <summary>
        /// The update was saved and no password check failed.
        /// </summary>
        public bool IsSuccess { get { return Result != null && Result.IsSuccess && (PasswordResult == null || PasswordResult.Succeeded); } }

        /// <summary>
        /// Why it failed: the password check's errors, else null.
        /// </summary>
        public string Message { get { return PasswordResult == null ? null : string.Join(" ", PasswordResult.Errors); } }
    }
}
