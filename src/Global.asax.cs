/*
 * At start-up registers the routes and replaces every view engine with the case-insensitive Razor
 * engine alone.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace bratalix
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new CaseInsensitiveRazorViewEngine());
        }
    }
}
