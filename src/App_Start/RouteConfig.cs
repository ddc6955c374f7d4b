using System.Web.Mvc;
using System.Web.Routing;

namespace Brimero
{
    public class RouteConfig
    {
        /// <summary>
        /// The portal calls appURL + "/handler", appURL + "/CallCard" and /Install; the settings
        /// page is Home/Index.
        /// </summary>
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
