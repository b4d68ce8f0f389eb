using System.Web;
using System.Web.Http;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace WelveRio
{
    /// <summary>
    /// The System.Web application: builds the Web API configuration once, at application start.
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            App_Start.AutoMapperConfig.Register();
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
