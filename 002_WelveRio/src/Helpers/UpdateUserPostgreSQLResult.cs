using Microsoft.AspNet.Identity;
using WelveRio.Models.DataControllerModels;
using System.Web;

namespace WelveRio.Helpers
{
    public class UpdateUserPostgreSQLResult
    {
        public IdentityResult PasswordResult { get; set; }
        public BooleanViewModel Result { get; set; }
    }
}
