/*
 * Starts the application by registering the Web API configuration first and then the routes of
 * RouteTable.Routes.
 */
using System.Web;
using System.Web.Http;
using System.Web.Routing;

namespace velvoVel
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }
}
