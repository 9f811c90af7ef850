/*
 * Binds one subscription id to an IServiceManagement channel and turns its hosted services into
 * TargetService nodes, which get this context as their own. Each call to GetServices or
 * GetDeployment sends a fresh request; nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using PlatformManagement.Common.Platform;

namespace PlatformManagement.AzureManagement
{
    /// <summary>
    /// One subscription and its service-management channel, from which the tree is built.
    /// </summary>
    public class AzureEnvironmentContext : ITargetPlatformContext
    {
        private readonly IServiceManagement _serviceManagement;

        public AzureEnvironmentContext(string subscriptionId, IServiceManagement serviceManagement)
        {
            SubscriptionId = subscriptionId;
            _serviceManagement = serviceManagement;
        }

        public string SubscriptionId { get; private set; }

        public IServiceManagement GetServiceManagement()
        {
            return _serviceManagement;
        }

        /// <summary>
        /// ToList runs the request and the mapping once per call, so callers can enumerate the
        /// result again without new requests.
        /// </summary>
        public IEnumerable<TargetService> GetServices()
        {
            return _serviceManagement.ListHostedServices(SubscriptionId)
                .Select(hs => new AzureHostedService(this, SubscriptionId, hs))
                .ToList();
        }

        public TargetService GetService(string serviceName)
        {
            // Lists every service again on each call and matches names case-insensitively; returns
            // null when none matches.
            return GetServices().FirstOrDefault(s => s.Name.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase));
        }

        public Deployment GetDeployment(string serviceName, string deploymentSlot)
        {
            // deploymentSlot is sent as given, e.g. "Staging".
            return _serviceManagement.GetDeploymentBySlot(SubscriptionId, serviceName, deploymentSlot);
        }
    }
}
