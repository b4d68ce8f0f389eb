using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.Identity.Owin;
using WelveRio.Helpers;
using WelveRio.Models.IRepository;

namespace WelveRio.Controllers
{
    /// <summary>
    /// The members the other AccountController pieces use and no piece declares: the request's
    /// user manager, the audit logger and licence helper the container hands over, and the
    /// PostgreSQL account helper.
    /// </summary>
    public partial class AccountController : ApiController
    {
        private ApplicationUserManager _userManager;
        private AccountPostgreSQLHelper _accountPostgreSQL;

        public AccountController(IAuditLoggerService auditLoggerService, ILicenseHelperWrapper licenseHelperWrapper)
        {
            AuditLoggerService = auditLoggerService;
            LicenseHelperWrapper = licenseHelperWrapper;
        }

        /// <summary>
        /// The user manager the OWIN Startup creates for this request.
        /// </summary>
        public ApplicationUserManager UserManager
        {
            get { return _userManager ?? Request.GetOwinContext().GetUserManager<ApplicationUserManager>(); }
            private set { _userManager = value; }
        }

        public IAuditLoggerService AuditLoggerService { get; private set; }

        public ILicenseHelperWrapper LicenseHelperWrapper { get; private set; }

        public AccountPostgreSQLHelper AccountPostgreSQL
        {
            get { return _accountPostgreSQL ?? (_accountPostgreSQL = new AccountPostgreSQLHelper()); }
        }
    }
}
