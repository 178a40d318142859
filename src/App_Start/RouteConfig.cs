/*
 * Maps the site root and "/apply" to Home.Apply and "/verifyemail" to Home.VerifyEmail. Other URLs
 * fall to the controller/action/id pattern. Routes are tried in the order added, so the fixed ones
 * win over Default.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace bratalix
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute("home", "", new { controller = "Home", action = "Apply" });
            routes.MapRoute("apply", "apply", new { controller = "Home", action = "Apply" });
            routes.MapRoute("verifyemail", "verifyemail", new { controller = "Home", action = "VerifyEmail" });
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
