using System.Data.Entity;
using System.Web.Http;
using System.Web;
using System.Net.Http;
using System.Data.SqlClient;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using WelveRio.Models;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.DataControllerModels;
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Services;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Filters;
using Newtonsoft.Json.Linq;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
    }
}
