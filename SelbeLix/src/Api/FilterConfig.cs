/*
 * Adds HandleErrorAttribute to the global MVC filter collection that the caller passes in.
 */
using System.Web.Mvc;

namespace SelbeLix.Api
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
