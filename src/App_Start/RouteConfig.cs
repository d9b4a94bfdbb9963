/*
 * Registers the MVC routes at start-up. Requests for .axd handlers bypass MVC. Every other path
 * maps to a controller, an action and up to two optional ids, and defaults to Home/Index.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace WVDStarter
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // Two optional ids, since VdiSessionHostSetPowerState(id, id2) takes both.
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}/{id2}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional, id2 = UrlParameter.Optional }
            );
        }
    }
}
