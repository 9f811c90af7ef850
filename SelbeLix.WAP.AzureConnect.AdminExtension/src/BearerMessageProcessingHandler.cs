/*
 * Adds the current principal's bearer token to each outgoing HTTP request as an Authorization
 * header and passes responses back unchanged.
 */
using Microsoft.WindowsAzure.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace SelbeLix.WAP.AzureConnect.AdminExtension
{
    public class BearerMessageProcessingHandler : MessageProcessingHandler
    {
        public BearerMessageProcessingHandler(HttpMessageHandler innerHandler) : base(innerHandler) { }

        protected override HttpRequestMessage ProcessRequest(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string token = AuthenticationHelper.GetPrincipalBearerToken();
            // With a null, empty or whitespace token the request goes out without a new
            // Authorization header, and any header already on it stays as it was.
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return request;
        }

        protected override HttpResponseMessage ProcessResponse(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            // Responses need no changes, so the override only returns them.
            return response;
        }
    }
}
