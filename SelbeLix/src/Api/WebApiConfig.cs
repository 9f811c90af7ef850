/*
 * Maps each API path to its controller. Routes with no action pick one by the request's HTTP
 * method, so a PUT to services/selbelix/settings reaches the [HttpPut] UpdateAdminSettings.
 */
using System.Web.Http;

namespace SelbeLix.Api
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Every path SelbeLixClient calls, relative to the site root.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute("AzureSubscriptions", "services/selbelix/azureSubscriptions",
                new { controller = "AzureSubscriptions" });
            // Same controller as the route above, with the subscription id taken from the path.
            config.Routes.MapHttpRoute("AzureSubscription", "services/selbelix/azureSubscriptions/{azureSubscriptionId}",
                new { controller = "AzureSubscriptions" });
            // Import and the bare dashboard path are pinned to fixed actions. Any other segment
            // after dashboard/ is taken as the action name by the route that follows.
            config.Routes.MapHttpRoute("ImportAzureSubscription", "services/selbelix/importAzureSubscription",
                new { controller = "AzureDashboard", action = "ImportAzureSubscription" });
            config.Routes.MapHttpRoute("AzureDashboard", "services/selbelix/dashboard",
                new { controller = "AzureDashboard", action = "Get" });
            config.Routes.MapHttpRoute("AzureDashboardAction", "services/selbelix/dashboard/{action}",
                new { controller = "AzureDashboard" });
            config.Routes.MapHttpRoute("HostedServices", "services/selbelix/hostedservices",
                new { controller = "HostedServices" });
            config.Routes.MapHttpRoute("Subscriptions", "services/selbelix/subscriptions",
                new { controller = "Subscriptions" });
            config.Routes.MapHttpRoute("DefaultQuota", "services/selbelix/defaultquota",
                new { controller = "Quota" });
            config.Routes.MapHttpRoute("AdminSettings", "services/selbelix/settings",
                new { controller = "AdminSettings" });
            config.Routes.MapHttpRoute("Products", "services/selbelix/products",
                new { controller = "Products" });
            config.Routes.MapHttpRoute("FileServers", "services/selbelix/fileservers",
                new { controller = "FileServers" });
            // The tenant's subscription id comes first in the path and binds to
            // FileShareController's subscriptionId parameters. For example,
            // tenant-1/services/selbelix/fileshares lists tenant-1's shares.
            config.Routes.MapHttpRoute("FileShares", "{subscriptionId}/services/selbelix/fileshares",
                new { controller = "FileShare" });
        }
    }
}
