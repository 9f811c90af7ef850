/*
 * Wraps one HttpClient so callers can reach the selbelix resource provider's REST routes. These
 * cover Azure subscriptions, dashboard data, role-instance actions, admin settings, file servers,
 * products and file shares. Each public call resolves one of the relative route constants against
 * BaseEndpoint through CreateRequestUri and sends the request. It then calls
 * EnsureSuccessStatusCode, so a non-2xx status surfaces as an HttpRequestException before any body
 * is read. Typed results come from ReadAsAsync, which picks a formatter from the response content
 * type. A constructor must run first because it fixes the HttpClient, with its handler or bearer
 * header, that every later call shares.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using SelbeLix.WAP.AzureConnect.ApiClient.DataContracts;
using SelbeLix.ApiClient.DataContracts;
using System.Threading.Tasks;
using SelbeLix.ApiClient;
using System.Net.Http.Formatting;
using System.Net;
using System.Globalization;


namespace SelbeLix.ApiClient
{
    /// <summary>
    /// Contains definition for all the RESTful calls supported by 
    /// SelbeLix resource provider.
    /// </summary>
    public class SelbeLixClient
    {

        #region local constants

        public const string RegisteredServiceName = "selbelix";

        /// <summary>
        /// The route constants are relative paths with no leading slash, so CreateRequestUri
        /// appends them to the directory part of BaseEndpoint instead of replacing its whole path.
        /// </summary>
        public const string RegisteredPath = "services/selbelix";
        
        public const string AdminSettings = "services/selbelix/settings";

        public const string AdminProducts = "services/selbelix/products";

        public const string AzureSubscriptions = "services/selbelix/azureSubscriptions";

        public const string ImportAzureSubscriptions = "services/selbelix/importAzureSubscription";

        public const string AzureHostedServices = "services/selbelix/hostedservices";

        public const string AzureDashboard = "services/selbelix/dashboard";

        public const string AzureDashboardSummary = "services/selbelix/dashboard/Summary";

        public const string AzureDashboardSqlDatabases = "services/selbelix/dashboard/SqlDatabases";

        public const string AzureDashboardStorages = "services/selbelix/dashboard/StorageAccounts";

        public const string AzureDashboardHostedServices = "services/selbelix/dashboard/HostedServices";

        public const string AzureDashboardDownloadRDP = "services/selbelix/dashboard/DownloadRDP";

        public const string AzureDashboardRebootRoleInstance = "services/selbelix/dashboard/RebootRoleInstance";

        public const string AzureDashboardReImageRoleInstance = "services/selbelix/dashboard/ReImageRoleInstance";

        public const string AzureDashboardRoleInstances = "services/selbelix/dashboard/RoleInstances";

        public const string AzureDashboardGetAuditLogs = "services/selbelix/dashboard/GetAuditLogs";

        public const string AzureDashboardWebsites = "services/selbelix/dashboard/Websites";

        public const string AdminFileServers = "services/selbelix/fileservers";

        /// <summary>
        /// Unlike the other routes this is a composite format string. CreateUri fills {0} with a
        /// subscription id, which puts the id in front of the services segment.
        /// </summary>
        public const string FileShares = "{0}/services/selbelix/fileshares";

        #endregion
        
        #region Member variables

        /// <summary>
        /// Created once by a constructor and reused by every request method, so the default headers
        /// and timeout set there apply to every call.
        /// </summary>
        public HttpClient httpClient;

        #endregion

        #region public properties

        /// <summary>
        /// CreateRequestUri reads this on each call, so assigning a new Uri after construction
        /// redirects all later requests.
        /// </summary>
        public Uri BaseEndpoint { get; set; }
        #endregion

        #region constructor

        /// <summary>
        /// Constructor with base endpoint and MessageProcessingHandler as
        /// input parameters.
        /// </summary>
        /// <param name="baseEndpoint"></param>
        /// <param name="handler"></param>
        public SelbeLixClient(Uri baseEndpoint, MessageProcessingHandler handler)
        {

            // Checked first so a missing endpoint fails at construction rather than on the first
            // request.
            if (baseEndpoint == null)
            {
                throw new ArgumentNullException("baseEndpoint");
            }

            BaseEndpoint = baseEndpoint;

            // No authorization header is set here. Any authentication has to come from the
            // supplied handler, which the HttpClient uses to send every request.
            httpClient = new HttpClient(handler);
        }
        
        /// <summary>
        /// Constuctor using base endpoint and authorization bearer token as
        /// input parameters.
        /// </summary>
        /// <param name="baseEndpoint"></param>
        /// <param name="bearerToken"></param>
        public SelbeLixClient(Uri baseEndpoint, string bearerToken, TimeSpan? timeout = null)
        {

            if (baseEndpoint == null)
            {
                throw new ArgumentNullException("baseEndpoint");
            }

            BaseEndpoint = baseEndpoint;

            httpClient = new HttpClient();
            // Placed on DefaultRequestHeaders so every request from this client carries
            // "Authorization: Bearer <token>" without per-call code.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

            // With no timeout given, the HttpClient keeps its own default. A zero or negative
            // value, other than an infinite one, is rejected by HttpClient when assigned.
            if (timeout != null)
            {
                httpClient.Timeout = timeout.Value;
            }
        }
        
        #endregion

        #region public RESTful calls

        #region Azure Subscription

        public async Task<List<AzureSubscription>> GetAzureSubscriptionsAsync()
        {
            // The read methods share this shape: resolve the route, GET with ResponseContentRead
            // so the whole body is buffered before the call returns, throw on a failing status,
            // then deserialize the buffered body.
            var requestUrl = CreateRequestUri(AzureSubscriptions);

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<AzureSubscription>>();
        }

        public async Task ImportAzureSubscriptionsAsync(List<AzureSubscription> azureSubscriptions)
        {
            var requestUrl = CreateRequestUri(ImportAzureSubscriptions);

            // Sends the whole list as one JSON array body in a single request; nothing is read
            // back from the response.
            var response = await httpClient.PostAsJsonAsync(requestUrl.ToString(), azureSubscriptions);

            response.EnsureSuccessStatusCode();
        }

        public async Task DeleteAzureSubscriptionsAsync(AzureSubscription subscription)
        {
            var requestUrl = CreateRequestUri(AzureSubscriptions);

            // The id is appended as the last path segment, e.g. SubscriptionId "abc" gives
            // .../services/selbelix/azureSubscriptions/abc. A null subscription throws a
            // NullReferenceException before any request is sent.
            var response = await httpClient.DeleteAsync(requestUrl.ToString() + "/" + subscription.SubscriptionId);

            response.EnsureSuccessStatusCode();
        }

        public async Task<AzureSubscription> UpdateAzureSubscriptionsAsync(AzureSubscription subscription)
        {
            var requestUrl = CreateRequestUri(AzureSubscriptions);

            // The PUT goes to the collection route rather than an id route, so the id travels only
            // inside the JSON body. The result is the server's deserialized copy, not the argument
            // object.
            var response = await httpClient.PutAsJsonAsync(requestUrl.ToString(), subscription);

            response.EnsureSuccessStatusCode();
            
            return await response.Content.ReadAsAsync<AzureSubscription>();
        }

        public async Task<AzureSubscription> AddAzureSubscriptionsAsync(AzureSubscription subscription)
        {
            var requestUrl = CreateRequestUri(AzureSubscriptions);

            // Uses the same route as the list and update calls, differing only by the POST verb.
            // The response body is deserialized as the subscription the server returns.
            var response = await httpClient.PostAsJsonAsync(requestUrl.ToString(), subscription);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<AzureSubscription>();
        }

        #endregion

        #region Dashboard

        public async Task<List<DashboardSummaryInfo>> GetAzureDashboardSummaryAsync()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardSummary));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<DashboardSummaryInfo>>();
        }

        public async Task<List<SqlDBInfo>> GetAzureDashboardSqlDatabasesAsync()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardSqlDatabases));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<SqlDBInfo>>();
        }

        public async Task<List<StorageInfo>> GetAzureDashboardStoragesAsync()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardStorages));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<StorageInfo>>();
        }

        public async Task<List<HostedServiceInfo>> GetAzureDashboardHostedServicesAsync()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardHostedServices));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<HostedServiceInfo>>();
        }

        public async Task<List<RoleInstanceInfo>> GetAzureDashboardRoleInstancesAsync()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardRoleInstances));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<RoleInstanceInfo>>();
        }

        public async Task<IEnumerable<string>> GetAuditLogs()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardGetAuditLogs));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            // Deserialized as a sequence of strings; with a JSON body such as ["a","b"] the result
            // holds two items.
            return await response.Content.ReadAsAsync<IEnumerable<string>>();
        }

        public async Task<string> DownloadRDP(RoleInstanceInputDetails rdpDetails)
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardDownloadRDP));

            // The input details go as a JSON POST body, and the response body is read back as a
            // single string value.
            var response = await httpClient.PostAsJsonAsync(requestUrl.ToString(), rdpDetails);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<string>(); 
        }

        public async Task RebootRoleInstance(RoleInstanceInputDetails roleInstanceDetails)
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardRebootRoleInstance));

            // Reboot and reimage differ only in route. Both POST the same input type as JSON and
            // return nothing beyond the success check.
            var response = await httpClient.PostAsJsonAsync(requestUrl.ToString(), roleInstanceDetails);

            response.EnsureSuccessStatusCode();
        }

        public async Task ReImageRoleInstance(RoleInstanceInputDetails roleInstanceDetails)
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardReImageRoleInstance));

            var response = await httpClient.PostAsJsonAsync(requestUrl.ToString(), roleInstanceDetails);

            response.EnsureSuccessStatusCode();
        }

        public async Task<List<WebsitesInfo>> GetAzureDashboardWebsitesAsync()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboardWebsites));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<WebsitesInfo>>();
        }

        public async Task<AzureDashboardInfo> GetAzureDashboardAsync()
        {
            // The base dashboard route yields one AzureDashboardInfo object, whereas its
            // sub-routes each return a list.
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureDashboard));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<AzureDashboardInfo>(); 
        }

        public async Task<List<HostedServiceInfo>> GetHostedServicesListAsync()
        {
            // Targets the hostedservices route directly under the service, which is separate from
            // the dashboard's HostedServices route, though both deserialize to a list of
            // HostedServiceInfo.
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AzureHostedServices));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<HostedServiceInfo>>();
        }

        #endregion

        #region Admin

        public async Task<AdminSettings> GetAdminSettingsAsync()
        {
            var requestUrl = CreateRequestUri(AdminSettings);

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<AdminSettings>();
        }

        public async Task UpdateAdminSettingsAsync(AdminSettings newSettings)
        {
            // Settings are written back whole with a JSON PUT to the same route they are read
            // from, and no body is returned to the caller.
            var requestUrl = CreateRequestUri(AdminSettings);

            var response = await httpClient.PutAsJsonAsync(requestUrl.ToString(), newSettings);

            response.EnsureSuccessStatusCode();
        }

        public async Task<List<FileServer>> GetFileServerListAsync()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AdminFileServers));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<FileServer>>();
        }

        public async Task UpdateFileServerAsync(FileServer fileServer)
        {
            var requestUrl = CreateRequestUri(AdminFileServers);

            var response = await httpClient.PutAsJsonAsync(requestUrl.ToString(), fileServer);

            response.EnsureSuccessStatusCode();
        }

        public async Task AddFileServerAsync(FileServer fileServer)
        {
            var requestUrl = CreateRequestUri(AdminFileServers);

            // Issues a JSON PUT to the file servers route, the same request shape that
            // UpdateFileServerAsync sends.
            var response = await httpClient.PutAsJsonAsync(requestUrl.ToString(), fileServer);

            response.EnsureSuccessStatusCode();
        }

        public async Task<List<Product>> GetProductListAsync()
        {
            var requestUrl = CreateRequestUri(string.Format(CultureInfo.InvariantCulture, AdminProducts));

            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<Product>>();
        }

        public async Task UpdateProductAsync(Product product)
        {
            var requestUrl = CreateRequestUri(AdminProducts);

            var response = await httpClient.PutAsJsonAsync(requestUrl.ToString(), product);

            response.EnsureSuccessStatusCode();
        }

        public async Task AddProductAsync(Product product)
        {
            var requestUrl = CreateRequestUri(AdminProducts);

            // Serializes the product as XML, while UpdateProductAsync sends JSON to the same
            // route, so the server receives a different content type for each.
            var response = await httpClient.PostAsXmlAsync(requestUrl.ToString(), product);

            response.EnsureSuccessStatusCode();
        }

        #endregion

        #region FileShares

        public async Task<List<FileShare>> ListFileSharesAsync(string subscriptionId = null)
        {
            // A null subscriptionId, which is the default, still builds a URI; CreateUri explains
            // how an empty id changes resolution. The read goes through the GetAsync helper rather
            // than the inline pattern above.
            var requestUrl = CreateRequestUri(CreateUri(subscriptionId));
            return await GetAsync<List<FileShare>>(requestUrl);
        }

        public async Task CreateFileShareAsync(string subscriptionId, FileShare fileShare)
        {
            var requestUrl = CreateRequestUri(CreateUri(subscriptionId));
            // Goes through PostAsync, so the file share is sent as XML, whereas
            // UpdateFileShareAsync goes through PutAsync and sends JSON to the same route.
            await this.PostAsync(requestUrl, fileShare);
        }

        public async Task UpdateFileShareAsync(string subscriptionId, FileShare fileShare)
        {
            var requestUrl = CreateRequestUri(CreateUri(subscriptionId));
            await this.PutAsync(requestUrl, fileShare);
        }
        #endregion
        #endregion

        #region utility methods

        /// <summary>
        /// Utility method for performing RESTful calls in async manner
        /// which return operaion result of type T
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <returns></returns>
        private async Task<T> GetAsync<T>(Uri requestUrl)
        {
            // ResponseHeadersRead lets the call return once headers arrive, and the body is then
            // streamed as ReadAsAsync consumes it. The public GET methods instead buffer the body
            // first. The status check still runs before any body is read.
            var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsAsync<T>();
        }

        /// <summary>
        /// Utility method for performing RESTful calls in async manner
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <returns></returns>
        private async Task PostAsync<T>(Uri requestUrl, T content)
        {
            // Sends an XML body, unlike PutAsync below, which sends JSON.
            var response = await httpClient.PostAsXmlAsync(requestUrl.ToString(), content);

            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Utility method for performing RESTful calls in async manner
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <returns></returns>
        private async Task PutAsync<T>(Uri requestUrl,T content)
        {
            var response = await httpClient.PutAsJsonAsync(requestUrl.ToString(), content);

            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Create request uri
        /// </summary>
        /// <param name="relativePath"></param>
        /// <param name="queryString"></param>
        /// <returns></returns>
        private Uri CreateRequestUri(string relativePath, string queryString = "")
        {
            var path = new Uri(this.BaseEndpoint, relativePath);
            var uriBuilder = new UriBuilder(path);
            // Assigning the query, which is empty by default, replaces any query string carried by
            // BaseEndpoint. Every caller here uses the default, so requests go out with no query.
            uriBuilder.Query = queryString;

            return uriBuilder.Uri;
        }

        #endregion

        // Used to create Items URI
        private static string CreateUri(string subscriptionId)
        {
            // A null or empty subscriptionId formats to "/services/selbelix/fileshares". That
            // leading slash makes CreateRequestUri resolve from the host root and drop any path on
            // BaseEndpoint. With "abc", the path is "abc/services/selbelix/fileshares", resolved
            // relative like the other constants.
            return string.Format(CultureInfo.InvariantCulture, FileShares, subscriptionId);
        }
    }
}
