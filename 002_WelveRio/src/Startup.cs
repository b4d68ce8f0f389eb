using Microsoft.Owin;
using Owin;

[assembly: OwinStartup(typeof(WelveRio.Startup))]

namespace WelveRio
{
    /// <summary>
    /// OWIN start-up, run once by the OWIN module registered in Web.config. Web API itself is
    /// started by Global.asax (WebApiConfig.Register); this class adds the sign-in part in front
    /// of it (App_Start/Startup.Auth.cs).
    /// </summary>
    public partial class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            ConfigureAuth(app);
        }
    }
}
