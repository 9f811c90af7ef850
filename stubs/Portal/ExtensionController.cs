// Stand-in for the portal's extension controller base (Microsoft.WindowsAzurePack.Samples), not
// served: how an extension's actions answer the portal's pages.
using System.Web.Mvc;

namespace Microsoft.WindowsAzurePack.Samples
{
    public abstract class ExtensionController : Controller
    {
        /// <summary>
        /// Wraps the data as {"data": ...}, the shape the portal's grids read.
        /// </summary>
        protected JsonResult JsonDataSet(object data, bool includeContentTypeInResponse = false)
        {
            return Json(new { data = data }, includeContentTypeInResponse ? "application/json" : null, JsonRequestBehavior.AllowGet);
        }
    }

    /// <summary>
    /// Answers an action's exception as {"error": message} with status 500.
    /// </summary>
    public sealed class PortalExceptionHandlerAttribute : FilterAttribute, IExceptionFilter
    {
        public void OnException(ExceptionContext filterContext)
        {
            var exception = filterContext.Exception.GetBaseException();
            filterContext.Result = new JsonResult { Data = new { error = exception.Message }, JsonRequestBehavior = JsonRequestBehavior.AllowGet };
            filterContext.HttpContext.Response.StatusCode = 500;
            filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
            filterContext.ExceptionHandled = true;
        }
    }
}
