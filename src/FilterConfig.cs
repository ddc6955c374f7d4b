/*
 * Registers one global MVC filter, HandleErrorAttribute, for every controller action.
 */
using System.Web;
using System.Web.Mvc;

namespace Brimero
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
