// Stand-in for the portal admin API's data contracts (Microsoft.WindowsAzurePack.Samples.DataContracts),
// not served: a resource provider's registration and its verification.
using System;
using System.Collections.Generic;

namespace Microsoft.WindowsAzurePack.Samples.DataContracts
{
    public class ResourceProvider
    {
        public string Name { get; set; }
        public string InstanceId { get; set; }
        public string DisplayName { get; set; }
        public string InstanceDisplayName { get; set; }
        public bool Enabled { get; set; }
        public bool PassThroughEnabled { get; set; }
        public bool AllowAnonymousAccess { get; set; }
        public ResourceProviderEndpoint AdminEndpoint { get; set; }
        public ResourceProviderEndpoint TenantEndpoint { get; set; }
        public ResourceProviderEndpoint NotificationEndpoint { get; set; }
        public ResourceProviderEndpoint UsageEndpoint { get; set; }
    }

    /// <summary>
    /// Where the admin API forwards a provider's calls, and the credentials it sends.
    /// </summary>
    public class ResourceProviderEndpoint
    {
        public Uri ForwardingAddress { get; set; }
        public string AuthenticationMode { get; set; }
        public string AuthenticationUsername { get; set; }
        public string AuthenticationPassword { get; set; }
    }

    public class ResourceProviderVerificationTestList : List<ResourceProviderVerificationTest>
    {
    }

    /// <summary>
    /// A call the admin API makes to the provider's admin (or tenant) endpoint to verify it.
    /// </summary>
    public class ResourceProviderVerificationTest
    {
        public Uri TestUri { get; set; }
        public bool IsAdmin { get; set; }
    }

    public class ResourceProviderVerificationResult
    {
        public bool HasFailures { get; set; }
        public List<string> Failures { get; set; }
    }
}
