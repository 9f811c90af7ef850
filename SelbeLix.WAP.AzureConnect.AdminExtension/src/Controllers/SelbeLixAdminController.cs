/*
 * Admin-portal MVC controller that forwards each action to either the SelbeLix service client or
 * the admin management client and returns the outcome, mostly as JSON. Every action is POST except
 * the RDP download, which is a GET returning a file. Several read actions turn an
 * HttpRequestException into an empty JSON result, while the other reads let failures propagate.
 * The two settings writers share one sequence: look up the "selbelix" resource provider, update it
 * or build a new one, verify it, create or update it, and only then push the same endpoint and
 * credentials to the SelbeLix service.
 */
using SelbeLix.ApiClient.DataContracts;
using SelbeLix.Common;
using SelbeLix.WAP.AzureConnect.AdminExtension.Models;
using SelbeLix.WAP.AzureConnect.ApiClient.DataContracts;
using Microsoft.Azure.Portal.Configuration;
using Microsoft.WindowsAzurePack.Samples;
using Microsoft.WindowsAzurePack.Samples.DataContracts;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace SelbeLix.WAP.AzureConnect.AdminExtension.Controllers
{
    /// <summary>
    /// Responses are never cached at any location, and the controller requires HTTPS; DownloadRDP
    /// adds its own zero-duration cache attribute on top of this class-level setting.
    /// </summary>
    [OutputCache(Location = System.Web.UI.OutputCacheLocation.None)]
    [PortalExceptionHandler]
    [RequireHttps]
    public sealed class SelbeLixAdminController : ExtensionController
    {
        /// <summary>
        /// Only GetAdminSettings assigns this, right before serializing it; MVC builds a new
        /// controller for each request, so it carries nothing from one request to the next.
        /// </summary>
        public EndpointModel SelbeLixServiceEndPoint { get; set; }
        private static readonly string adminAPIUri = ConfigurationBase<OnPremPortalConfiguration>.Instance.RdfeAdminUri;
        #region AzureAccount

        /// <summary>
        /// Only HttpRequestException is swallowed; any other exception from the client leaves the
        /// action unchanged.
        /// </summary>
        [HttpPost]
        [ActionName("AzureSubscriptions")]
        public async Task<JsonResult> GetAzureSubscriptions()
        {
            try
            {
                return JsonDataSet(await ClientFactory.SelbeLixClient.GetAzureSubscriptionsAsync());
            }
            catch (HttpRequestException)
            {
                // A transport failure reaching the SelbeLix service yields an empty list instead
                // of an error, so the grid shows no rows.
                return JsonDataSet(new List<AzureSubscription>(), includeContentTypeInResponse: true);
            }
        }

        /// <summary>
        /// Processes every uploaded file in the request in turn, parsing each as publish-settings
        /// data and importing that file's subscriptions before moving to the next. A request with
        /// no files makes no import call and still answers "ok".
        /// </summary>
        [HttpPost]
        [ActionName("AzureSubscriptionsImport")]
        public async Task<string> ImportSubscriptionPublishFile()
        {
            // Enumerating Request.Files yields the form keys, not the files, which is why each key
            // is cast to string and used to index the collection.
            var requestedFiles = Request.Files.GetEnumerator();
            while (requestedFiles.MoveNext())
            {
                var requestFileKey = (string)requestedFiles.Current;
                var fileContentType = Request.Files[requestFileKey].ContentType;
                var inputStream = Request.Files[requestFileKey].InputStream;
                var fileName = Path.GetFileName(Request.Files[requestFileKey].FileName);
                var contentLength = Request.Files[requestFileKey].ContentLength;
                // An empty upload is rejected before any parsing, with the same message as a parse
                // failure.
                if (contentLength <= 0)
                {
                    throw new HttpException("Error Reading PublishSettings file data.");
                }

                PublishData result = null;
                // Any parser exception is replaced by one HttpException with a fixed message, so
                // the caller cannot tell an empty file from a malformed one.
                try
                {
                    result = PublishData.Load(inputStream);
                }
                catch(Exception)
                {
                    throw new HttpException("Error Reading PublishSettings file data.");
                }

                var subscriptions = new List<AzureSubscription>();
                // Flattens every subscription of every profile into one list; for example, two
                // profiles holding three and one subscriptions give four entries. Every imported
                // entry is marked as allowing management.
                foreach (var profile in result.Items)
                {
                    foreach (var sub in profile.Subscription)
                    {
                        subscriptions.Add(new AzureSubscription()
                        {
                            SubscriptionId = sub.Id,
                            FriendlyName = sub.Name,
                            CertBase64 = sub.ManagementCertificate,
                            IsAllowManagement = true,
                        });
                    }
                }
                // One import call per file; if a later file fails to read, the subscriptions from
                // earlier files have already been imported.
                await ClientFactory.SelbeLixClient.ImportAzureSubscriptionsAsync(subscriptions);
            }

            // Serializing a string produces a JSON string literal, so the body is the word ok
            // wrapped in double quotes.
            return new JavaScriptSerializer().Serialize("ok");
        }
        [HttpPost]
        [ActionName("AddAzureSubscription")]
        public async Task<JsonResult> AddAzureSubscription(AzureSubscription subscription)
        {
            // Throws ArgumentNullException naming the first missing field before the service is
            // contacted.
            ValidateInput(subscription);
            var res = await ClientFactory.SelbeLixClient.AddAzureSubscriptionsAsync(subscription);
            return JsonDataSet(res);
        }

        [HttpPost]
        [ActionName("UpdateAzureSubscription")]
        public async Task<JsonResult> UpdateAzureSubscription(AzureSubscription subscription)
        {
            // The subscription is forwarded exactly as bound from the request, with no local
            // checks.
            var res = await ClientFactory.SelbeLixClient.UpdateAzureSubscriptionsAsync(subscription);
            return JsonDataSet(res);
        }

        [HttpPost]
        [ActionName("DeleteAzureSubscription")]
        public async Task<JsonResult> DeleteAzureSubscription(AzureSubscription subscription)
        {
            // Every exception is caught here and returned as a JSON string beginning "Error: "
            // plus the full exception text, so the response still has a success status and the
            // caller has to inspect the payload.
            try
            {
                await ClientFactory.SelbeLixClient.DeleteAzureSubscriptionsAsync(subscription);
            }
            catch (Exception ex)
            {
                return Json("Error: " + ex.ToString());
            }
            // On success the submitted subscription is echoed back unchanged.
            return JsonDataSet(subscription);
        }
        #endregion

        #region AzureDashboard
        [HttpPost]
        [ActionName("DashboardSummary")]
        public async Task<JsonResult> GetAzureDashboardSummary()
        {
            try
            {
                return JsonDataSet(await ClientFactory.SelbeLixClient.GetAzureDashboardSummaryAsync());
            }
            catch (HttpRequestException)
            {
                // Same fallback as the subscription list: a transport failure yields an empty list
                // rather than an error.
                return JsonDataSet(new List<DashboardSummaryInfo>(), includeContentTypeInResponse: true);
            }
        }
        /// <summary>
        /// Unlike the summary action, this read and the other dashboard reads below have no catch,
        /// so any client failure leaves the action as an exception.
        /// </summary>
        [HttpPost]
        [ActionName("DashboardSqlDatabases")]
        public async Task<JsonResult> GetSqlDatabases()
        {
            return JsonDataSet(await ClientFactory.SelbeLixClient.GetAzureDashboardSqlDatabasesAsync());
        }
        [HttpPost]
        [ActionName("DashboardStorages")]
        public async Task<JsonResult> GetStorageAccounts()
        {
            return JsonDataSet(await ClientFactory.SelbeLixClient.GetAzureDashboardStoragesAsync());
        }
        [HttpPost]
        [ActionName("DashboardHostedServices")]
        public async Task<JsonResult> GetDashboardHostedServices()
        {
            return JsonDataSet(await ClientFactory.SelbeLixClient.GetAzureDashboardHostedServicesAsync());
        }
        [HttpPost]
        [ActionName("DashboardRoleInstances")]
        public async Task<JsonResult> GetDashboardRoleInstances()
        {
            return JsonDataSet(await ClientFactory.SelbeLixClient.GetAzureDashboardRoleInstancesAsync());
        }

        /// <summary>
        /// A GET, so the file can be fetched by a plain link. The four query values are copied
        /// straight into the request for the service.
        /// </summary>
        [HttpGet]
        [ActionName("DashboardDownloadRDP")]
        [OutputCache(Duration = 0)]
        public async Task<FileContentResult> DownloadRDP(string subscriptionId, string serviceName, string deploymentName, string roleInstanceName)
        {
            RoleInstanceInputDetails rdpDetails = new RoleInstanceInputDetails
            {
                DeploymentName = deploymentName,
                RoleInstanceName = roleInstanceName,
                ServiceName = serviceName,
                SubscriptionId = subscriptionId
            };
            var fileContents = await ClientFactory.SelbeLixClient.DownloadRDP(rdpDetails);
            // A null result from the service becomes an HttpException instead of an empty file.
            if (fileContents != null)
            {
                // ASCII encoding replaces any non-ASCII character with a question mark. The
                // download name is the role instance name plus ".rdp", e.g. "WebRole_IN_0.rdp".
                return File(System.Text.Encoding.ASCII.GetBytes(fileContents), "application/binary", roleInstanceName + ".rdp");
            }
            else 
            {
                throw new HttpException("Not able to retreive RDP");
            }
        }
        /// <summary>
        /// Returns no body; the action completes when the service call does, and failures
        /// propagate.
        /// </summary>
        [HttpPost]
        [ActionName("RebootRoleInstance")]
        public async Task RebootRoleInstance(RoleInstanceInputDetails roleInstanceDetails)
        {
            await ClientFactory.SelbeLixClient.RebootRoleInstance(roleInstanceDetails);
        }
        /// <summary>
        /// Same pattern as RebootRoleInstance, with a re-image call instead.
        /// </summary>
        [HttpPost]
        [ActionName("ReImageRoleInstance")]
        public async Task ReImageRoleInstance(RoleInstanceInputDetails roleInstanceDetails)
        {
            await ClientFactory.SelbeLixClient.ReImageRoleInstance(roleInstanceDetails);
        }
        [HttpPost]
        [ActionName("DashboardAuditLogs")]
        public async Task<JsonResult> GetAuditLogs()
        {
            return JsonDataSet(await ClientFactory.SelbeLixClient.GetAuditLogs());
        }
        [HttpPost]
        [ActionName("DashboardWebsites")]
        public async Task<JsonResult> GetWebsites()
        {
            return JsonDataSet(await ClientFactory.SelbeLixClient.GetAzureDashboardWebsitesAsync());
        }

        #endregion

        [HttpPost]
        [ActionName("Dashboard")]
        public async Task<JsonResult> GetAzureDashboard()
        {
            try
            {
                return JsonDataSet(await ClientFactory.SelbeLixClient.GetAzureDashboardAsync());
            }
            catch (HttpRequestException)
            {
                // On a transport failure an empty dashboard object is returned, not an empty list,
                // matching the single object this action otherwise yields.
                return JsonDataSet(new AzureDashboardInfo(), includeContentTypeInResponse: true);
            }
        }

        #region SelbeLix Server
        [HttpPost]
        [ActionName("HostedServices")]
        public async Task<JsonResult> GetHostedServices()
        {
            try{
                // ToList materializes the result so the list is serialized rather than a deferred
                // sequence.
                var hostedServices = await ClientFactory.SelbeLixClient.GetHostedServicesListAsync();
                return JsonDataSet(hostedServices.ToList()); 
            }
            catch (HttpRequestException)
            {
                // On a transport failure an empty list is returned.
                return JsonDataSet(new FileServerList(), includeContentTypeInResponse: true);
            }
        }

        [HttpPost]
        [ActionName("AdminSettings")]
        public async Task<JsonResult> GetAdminSettings()
        {
            try
            {
                // The provider is looked up by the fixed name "selbelix" with an all-zero instance
                // GUID string. The same lookup is used by both settings writers.
                var resourceProvider = await ClientFactory.AdminManagementClient.GetResourceProviderAsync("selbelix", Guid.Empty.ToString());
                // Only the provider's admin endpoint is read back; the tenant, notification and
                // usage endpoints are not consulted.
                SelbeLixServiceEndPoint = EndpointModel.FromResourceProviderEndpoint(resourceProvider.AdminEndpoint);
                return JsonDataSet(this.SelbeLixServiceEndPoint);
            }
            catch (ManagementClientException ex)
            {
                // A missing provider is treated as "not configured yet" and answered with a blank
                // model, so the settings form opens empty; any other status is rethrown unchanged.
                if(ex.StatusCode == HttpStatusCode.NotFound)
                {
                    return JsonDataSet(new EndpointModel());
                }
                throw;
            }
        }

        /// <summary>
        /// Follows the same lookup, verify, save and propagate sequence as UpdateAdminSettings, but
        /// with no ValidateInput call on the built defaults.
        /// </summary>
        [HttpPost]
        [ActionName("ApplyDefaultAdminSettings")]
        public async Task<JsonResult> ApplyDefaultAdminSettings()
        {
            ResourceProvider rp;
            // The default endpoint is this machine's name on port 31001 over plain HTTP, with the
            // credentials of the portal's settings SelbeLixDefaultUsername and
            // SelbeLixDefaultPassword. The same values are written to both the provider and the
            // SelbeLix service.
            EndpointModel setting = new EndpointModel(){
              EndpointAddress = "http://" + System.Environment.MachineName +":31001",
              Username = WebConfigurationManager.AppSettings["SelbeLixDefaultUsername"],
              Password = WebConfigurationManager.AppSettings["SelbeLixDefaultPassword"],
            };

            try{
                rp = await ClientFactory.AdminManagementClient.GetResourceProviderAsync("selbelix", Guid.Empty.ToString());
            }
            catch(ManagementClientException ex){
                // NotFound means no provider exists yet, so a new one is built below; any other
                // management error is rethrown.
                if (ex.StatusCode == HttpStatusCode.NotFound){
                    rp = null;
                }
                else{
                    throw;
                }
            }

            // An existing provider keeps its name, display names and flags; only its four
            // endpoints are replaced, all derived from the same endpoint model.
            if(rp != null){
                rp.AdminEndpoint = setting.ToAdminEndpoint();
                rp.TenantEndpoint = setting.ToTenantEndpoint();
                rp.NotificationEndpoint = setting.ToNotificationEndpoint();
                rp.UsageEndpoint = setting.ToUsageEndpoint();

            } else {
                // A new provider is created enabled, with pass-through on and anonymous access
                // off.
                rp = new ResourceProvider
                {
                    Name = "selbelix",
                    DisplayName = "SelbeLix",
                    InstanceDisplayName = "selbelix Instance",
                    Enabled = true,
                    PassThroughEnabled = true,
                    AllowAnonymousAccess = false,
                    AdminEndpoint = setting.ToAdminEndpoint(),
                    TenantEndpoint = setting.ToTenantEndpoint(),
                    NotificationEndpoint = setting.ToNotificationEndpoint(),
                    UsageEndpoint = setting.ToUsageEndpoint()
                };
            }

            // Verification runs against the portal's admin API settings route before anything is
            // saved, so a bad endpoint or credential is rejected without touching the stored
            // provider or the SelbeLix service.
            var testList = new ResourceProviderVerificationTestList();
            // A single admin test against the settings route makes up the whole verification.
            testList.Add(new ResourceProviderVerificationTest { TestUri = new Uri(adminAPIUri + "services/selbelix/settings"), IsAdmin = true });

            try
            {
                var verifyResult = await ClientFactory.AdminManagementClient.VerifyResourceProviderAsync(rp, testList);
                // This HttpException is not caught by the ManagementClientException handler below,
                // so it leaves the action with its own message.
                if (verifyResult.HasFailures)
                {
                    throw new HttpException("Invalid endpoint or bad username/password");
                }
            }
            catch (ManagementClientException ex)
            {
                throw new HttpException("Invalid endpoint or bad username/password " + ex.Message);
            }


            // Create is chosen when Name or InstanceId is null or empty, update only when both are
            // set. For example, Name "selbelix" with an empty InstanceId is created, while Name
            // "selbelix" with a non-empty InstanceId is updated. The call is started here and
            // awaited just below.
            var setResult = !(!string.IsNullOrEmpty(rp.Name) && !string.IsNullOrEmpty(rp.InstanceId)) ? ClientFactory.AdminManagementClient.CreateResourceProviderAsync(rp) : ClientFactory.AdminManagementClient.UpdateResourceProviderAsync(rp.Name, rp.InstanceId, rp);
            try
            {
                await setResult;
            }
            catch (ManagementClientException ex)
            {
                throw ex;
            }

            //Save new Selbelix setting to the SelbeLix service
            var adminSettings = new AdminSettings();
            // The same values written to the provider endpoints are copied into the service's own
            // settings object.
            adminSettings.EndpointAddress = setting.EndpointAddress;
            adminSettings.Username = setting.Username;
            adminSettings.Password = setting.Password;
            // The SelbeLix service is updated only after the resource provider save succeeds. If
            // this call fails, the provider already points at the new endpoint while the service
            // keeps its old settings.
            await ClientFactory.SelbeLixClient.UpdateAdminSettingsAsync(adminSettings);

            // Returns the JSON string "Success" rather than the applied settings.
            return Json("Success");
        }

        [HttpPost]
        [ActionName("UpdateAdminSettings")]
        public async Task<JsonResult> UpdateAdminSettings(EndpointModel newSettings)
        {
            // Rejects a missing model or an empty address, username or password before the
            // provider is touched.
            ValidateInput(newSettings);

            ResourceProvider rp;
            try
            {
                // Same fixed-name lookup as GetAdminSettings; NotFound leads to a new provider,
                // and other errors are rethrown.
                rp = await ClientFactory.AdminManagementClient.GetResourceProviderAsync("selbelix", Guid.Empty.ToString());
            }
            catch (ManagementClientException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    rp = null;
                }
                else
                {
                    throw;
                }
            }

            // Only the four endpoints of an existing provider change; its other properties stay as
            // stored.
            if (rp != null)
            {
                rp.AdminEndpoint = newSettings.ToAdminEndpoint();
                rp.TenantEndpoint = newSettings.ToTenantEndpoint();
                rp.NotificationEndpoint = newSettings.ToNotificationEndpoint();
                rp.UsageEndpoint = newSettings.ToUsageEndpoint();
            }
            else
            {
                rp = new ResourceProvider
                {
                    Name = "selbelix",
                    DisplayName = "SelbeLix",
                    InstanceDisplayName = "selbelix Instance",
                    Enabled = true,
                    PassThroughEnabled = true,
                    AllowAnonymousAccess = false,
                    AdminEndpoint = newSettings.ToAdminEndpoint(),
                    TenantEndpoint = newSettings.ToTenantEndpoint(),
                    NotificationEndpoint = newSettings.ToNotificationEndpoint(),
                    UsageEndpoint = newSettings.ToUsageEndpoint()
                };
            }

            // Verification happens before create or update; if it fails, neither the resource
            // provider nor the SelbeLix service settings change.
            var testList = new ResourceProviderVerificationTestList();
            testList.Add(new ResourceProviderVerificationTest { TestUri = new Uri(adminAPIUri + "services/selbelix/settings"), IsAdmin = true });

            try
            {
                // The provider object is verified with the new endpoints before it is stored
                // anywhere.
                var verifyResult = await ClientFactory.AdminManagementClient.VerifyResourceProviderAsync(rp, testList);
                if (verifyResult.HasFailures)
                {
                    throw new HttpException("Invalid endpoint or bad username/password");
                }
            }
            catch (ManagementClientException ex)
            {
                throw new HttpException("Invalid endpoint or bad username/password " + ex.Message);
            }


            // Same create-or-update rule as ApplyDefaultAdminSettings: create unless both Name and
            // InstanceId are non-empty.
            var setResult = !(!string.IsNullOrEmpty(rp.Name) && !string.IsNullOrEmpty(rp.InstanceId)) ? ClientFactory.AdminManagementClient.CreateResourceProviderAsync(rp) : ClientFactory.AdminManagementClient.UpdateResourceProviderAsync(rp.Name, rp.InstanceId, rp);
            try
            {
                await setResult;
            }
            catch (ManagementClientException ex)
            {
                throw ex;
            }

            //Also save new Selbelix setting to the SelbeLix service
            var adminSettings = new AdminSettings();
            adminSettings.EndpointAddress = newSettings.EndpointAddress;
            adminSettings.Username = newSettings.Username;
            adminSettings.Password = newSettings.Password;
            // Runs only after the provider save succeeds; if this call fails, the provider already
            // holds the new endpoints while the service keeps its old values.
            await ClientFactory.SelbeLixClient.UpdateAdminSettingsAsync(adminSettings);

            // Echoes the submitted model back as JSON.
            return Json(newSettings);
        }
        #endregion

        #region File Servers
        [HttpPost]
        [ActionName("FileServers")]
        public async Task<JsonResult> GetAllFileServers()
        {
            try
            {
                var lstFileServers = await ClientFactory.SelbeLixClient.GetFileServerListAsync();
                // Each service record is wrapped in a FileServerModel before serializing, so the
                // JSON carries that model's shape rather than the raw record.
                var transformedFileServers = lstFileServers.Select(d => new FileServerModel(d)).ToList();
                return JsonDataSet(transformedFileServers); 
            }
            catch (HttpRequestException)
            {
                // A transport failure yields an empty list instead of an error.
                return JsonDataSet(new FileServerList(), includeContentTypeInResponse: true);
            }
        }
        #endregion

        #region Product
        [HttpPost]
        [ActionName("Products")]
        public async Task<JsonResult> GetAllProducts()
        {
            try
            {
                var lstProducts = await ClientFactory.SelbeLixClient.GetProductListAsync();
                // Each product record is wrapped in a ProductModel before serializing.
                var transformedProducts = lstProducts.Select(d => new ProductModel(d)).ToList();
                return JsonDataSet(transformedProducts); 
            }
            catch (HttpRequestException)
            {
                // A transport failure yields an empty list instead of an error.
                return JsonDataSet(new ProductList(), includeContentTypeInResponse: true);
            }
        }
        #endregion

        #region private method
        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported; with both address
        /// and username empty, the exception names only "EndpointAddress". An empty string is
        /// treated the same as null.
        /// </summary>
        private void ValidateInput(EndpointModel newSettings)
        {
            if (newSettings == null)
            {
                throw new ArgumentNullException("newSettings");
            }

            if (string.IsNullOrEmpty(newSettings.EndpointAddress))
            {
                throw new ArgumentNullException("EndpointAddress");
            }

            if (string.IsNullOrEmpty(newSettings.Username))
            {
                throw new ArgumentNullException("Username");
            }

            if (string.IsNullOrEmpty(newSettings.Password))
            {
                throw new ArgumentNullException("Password");
            }
        }

        /// <summary>
        /// Checks run in order: the subscription itself, then FriendlyName, SubscriptionId and
        /// CertBase64, with a missing certificate reported under the name "Certificate" rather than
        /// the property name.
        /// </summary>
        private void ValidateInput(AzureSubscription subscription)
        {
            if (subscription == null)
            {
                throw new ArgumentNullException("subscription");
            }
            if (string.IsNullOrEmpty(subscription.FriendlyName))
            {
                throw new ArgumentNullException("FriendlyName");
            }
            if (string.IsNullOrEmpty(subscription.SubscriptionId))
            {
                throw new ArgumentNullException("SubscriptionId");
            }
            if (string.IsNullOrEmpty(subscription.CertBase64))
            {
                throw new ArgumentNullException("Certificate");
            }
        }
        #endregion
    }
}
