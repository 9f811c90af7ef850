// Stand-in for the portal admin API's client (Microsoft.WindowsAzurePack.Samples), not served:
// reads, verifies, creates and updates resource-provider registrations over the admin API.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.WindowsAzurePack.Samples.DataContracts;

namespace Microsoft.WindowsAzurePack.Samples
{
    public class AdminManagementClient
    {
        private readonly HttpClient httpClient;
        private readonly Uri baseEndpoint;

        public AdminManagementClient(Uri baseEndpoint, MessageProcessingHandler handler)
        {
            this.baseEndpoint = baseEndpoint;
            httpClient = new HttpClient(handler, false);
        }

        public Task<ResourceProvider> GetResourceProviderAsync(string name, string instanceId)
        {
            return Send<ResourceProvider>(HttpMethod.Get, "resourceproviders/" + name + "/" + instanceId, null);
        }

        public Task<ResourceProviderVerificationResult> VerifyResourceProviderAsync(ResourceProvider resourceProvider, ResourceProviderVerificationTestList tests)
        {
            return Send<ResourceProviderVerificationResult>(HttpMethod.Post, "resourceproviders/verify", new { ResourceProvider = resourceProvider, Tests = tests });
        }

        public Task<ResourceProvider> CreateResourceProviderAsync(ResourceProvider resourceProvider)
        {
            return Send<ResourceProvider>(HttpMethod.Post, "resourceproviders", resourceProvider);
        }

        public Task<ResourceProvider> UpdateResourceProviderAsync(string name, string instanceId, ResourceProvider resourceProvider)
        {
            return Send<ResourceProvider>(HttpMethod.Put, "resourceproviders/" + name + "/" + instanceId, resourceProvider);
        }

        private async Task<T> Send<T>(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, new Uri(baseEndpoint, path));
            if (body != null)
            {
                request.Content = new ObjectContent(body.GetType(), body, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new ManagementClientException(response.StatusCode, await response.Content.ReadAsStringAsync());
            }
            return await response.Content.ReadAsAsync<T>();
        }
    }

    public class ManagementClientException : Exception
    {
        public ManagementClientException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
