/*
 * Gives the process one shared client for each of two APIs, both using the admin API address from
 * portal configuration. Both clients share a single bearer-token handler over a WebRequestHandler,
 * so their calls carry the current principal's token.
 */
using SelbeLix.ApiClient;
using Microsoft.Azure.Portal.Configuration;
using Microsoft.WindowsAzurePack.Samples;
using System;
using System.Net.Http;

namespace SelbeLix.WAP.AzureConnect.AdminExtension
{
    public static class ClientFactory
    {
        private static Uri adminApiUri;
        private static BearerMessageProcessingHandler messageHandler;
        static ClientFactory()
        {
            // The static field initializers below run before this body, but the lazy factories
            // read these fields only on first access, when they are already set.
            adminApiUri = new Uri(OnPremPortalConfiguration.Instance.RdfeAdminUri);
            messageHandler = new BearerMessageProcessingHandler(new WebRequestHandler());
        }

        /// <summary>
        /// ExecutionAndPublication makes concurrent first callers wait for one instance, which they
        /// all receive.
        /// </summary>
        private static Lazy<SelbeLixClient> selbeLixRestClient = new Lazy<SelbeLixClient>(() => new SelbeLixClient(adminApiUri, messageHandler), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        public static SelbeLixClient SelbeLixClient
        {
            get
            {
                return selbeLixRestClient.Value;
            }
        }

        private static Lazy<AdminManagementClient> adminApiRestClient = new Lazy<AdminManagementClient>(() => new AdminManagementClient(adminApiUri, messageHandler), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        public static AdminManagementClient AdminManagementClient
        {
            get
            {
                return adminApiRestClient.Value;
            }
        }
    }
}
