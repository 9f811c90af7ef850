/*
 * Maps a portal ResourceProviderEndpoint to three editable strings and back. Each of the four
 * To... methods returns a fresh endpoint built the same way, with Basic authentication.
 */
using System;
using Microsoft.WindowsAzurePack.Samples.DataContracts;

namespace SelbeLix.WAP.AzureConnect.AdminExtension.Models
{
    /// <summary>
    /// The SelbeLix API's address and Basic credentials as the settings page shows them. The API
    /// serves its admin, tenant, notification and usage calls at that one address.
    /// </summary>
    public class EndpointModel
    {
        public string EndpointAddress { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public static EndpointModel FromResourceProviderEndpoint(ResourceProviderEndpoint endpoint)
        {
            // A null ForwardingAddress leaves EndpointAddress null instead of failing.
            return new EndpointModel
            {
                EndpointAddress = endpoint.ForwardingAddress == null ? null : endpoint.ForwardingAddress.ToString(),
                Username = endpoint.AuthenticationUsername,
                Password = endpoint.AuthenticationPassword
            };
        }

        public ResourceProviderEndpoint ToAdminEndpoint()
        {
            return ToEndpoint();
        }

        public ResourceProviderEndpoint ToTenantEndpoint()
        {
            return ToEndpoint();
        }

        public ResourceProviderEndpoint ToNotificationEndpoint()
        {
            return ToEndpoint();
        }

        public ResourceProviderEndpoint ToUsageEndpoint()
        {
            return ToEndpoint();
        }

        /// <summary>
        /// new Uri throws when EndpointAddress is null or not an absolute URI, so a model read from
        /// an endpoint with no address needs one before any To... call. AuthenticationMode is
        /// always "Basic", whatever the source endpoint used.
        /// </summary>
        private ResourceProviderEndpoint ToEndpoint()
        {
            return new ResourceProviderEndpoint
            {
                ForwardingAddress = new Uri(EndpointAddress),
                AuthenticationMode = "Basic",
                AuthenticationUsername = Username,
                AuthenticationPassword = Password
            };
        }
    }
}
