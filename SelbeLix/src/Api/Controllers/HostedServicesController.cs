/*
 * Serves a list of hosted services across every Azure subscription held in the application's
 * FileDataStore, with their deployment status, instance counts and core totals. GetHostedServices
 * walks the subscriptions and opens a service-management channel per account through GetChannel.
 * For each account it lists the services, fetches each one with details, and folds every
 * deployment into a HostedServiceInfo, with CountHealthyInstances tallying healthy instances and
 * cores. The results replace entries in a static cache that outlives each request, and a copy of
 * that cache is returned.
 */
using System.Web;
using System.Web.Http;
using SelbeLix.WAP.AzureConnect.Api;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography.X509Certificates;
using SelbeLix.WAP.AzureConnect.ApiClient.DataContracts;
using SelbeLix.ApiClient.DataContracts;
using System;

namespace SelbeLix.Api.Controllers
{
    /// <summary>
    /// Keeps one entry per subscription and service name across all requests. Per-account refresh
    /// times sit in _lastUpdated, so each account is fetched at most every 30 seconds. One static
    /// lock guards both across requests.
    /// </summary>
    public class HostedServicesController : ApiController
    {
        /// <summary>
        /// Static, so it outlives each controller instance; the replace step below keeps at most
        /// one entry per SubscriptionId and Name pair.
        /// </summary>
        public static List<HostedServiceInfo> hostedServices;
        /// <summary>
        /// Maps SubscriptionId to the local time of the last fetch attempt for that account,
        /// whether it succeeded or not.
        /// </summary>
        private static Dictionary<string, DateTime> _lastUpdated;
        static HostedServicesController()
        {
            _lastUpdated = new Dictionary<string, DateTime>();
            hostedServices = new List<HostedServiceInfo>();
        }

        static bool isUpdateInProgress = false;
        static object updateLock = new object();

        [HttpGet]
        public List<HostedServiceInfo> GetHostedServices()
        {
            // If an update is running, a copy of the cached list is returned as it stands instead
            // of waiting.
            lock (updateLock)
            {
                if (isUpdateInProgress)
                {
                    return hostedServices.ToList();
                }
            }
            lock (updateLock)
            {
                isUpdateInProgress = true;
                try
                {
                    foreach (var s in Store().GetAzureSubscriptions())
                    {
                        // Refreshes an account that was never fetched or was fetched over 30
                        // seconds ago; an account last fetched at time t is skipped by every
                        // request before t plus 30 seconds.
                        if (!_lastUpdated.ContainsKey(s.SubscriptionId) ||
                            _lastUpdated[s.SubscriptionId] < DateTime.Now - TimeSpan.FromSeconds(30))
                        {
                            try
                            {
                                // The using block disposes the channel, and the scope makes it the
                                // current operation context for the calls made inside.
                                var channel = GetChannel(s);
                                using ((IClientChannel)channel)
                                using (new OperationContextScope((IClientChannel)channel))
                                {
                                    List<HostedService> listHostedServices = channel.ListHostedServices(s.SubscriptionId);
                                    foreach (HostedService hs in listHostedServices)
                                    {
                                        var addedHs = new HostedServiceInfo { SubscriptionId = s.SubscriptionId, Name = hs.ServiceName };
                                        // A second call per service, asking for details so that
                                        // Deployments and each RoleInstanceList are filled in.
                                        HostedService serviceDetails = channel.GetHostedServiceWithDetails(s.SubscriptionId,
                                                                                                addedHs.Name, true);

                                        foreach (Deployment dep in serviceDetails.Deployments)
                                        {
                                            // Any slot other than Production counts as staging. If
                                            // several deployments share a slot, Status and Url
                                            // keep the last one while the counts add up.
                                            if (dep.DeploymentSlot == "Production")
                                            {
                                                addedHs.Status = dep.Status;
                                                addedHs.Url = dep.Url.AbsoluteUri;
                                                addedHs.TotalProdInstances += dep.RoleInstanceList.Count;
                                                addedHs.TotalHealthyProdInstances +=
                                                    CountHealthyInstances(addedHs, dep);
                                            }
                                            else
                                            {
                                                addedHs.StageStatus = dep.Status;
                                                addedHs.TotalStageInstances += dep.RoleInstanceList.Count;
                                                addedHs.TotalHealthyStageInstances +=
                                                    CountHealthyInstances(addedHs, dep);
                                            }
                                            // Counts every instance in both slots, so
                                            // TotalInstances equals TotalProdInstances plus
                                            // TotalStageInstances; 3 production and 2 staging
                                            // instances give 5.
                                            addedHs.TotalInstances += dep.RoleInstanceList.Count;
                                        }

                                        // The newly built object replaces any entry for the same
                                        // subscription and name, so objects handed out in earlier
                                        // copies are not changed.
                                        if (!hostedServices.Exists(
                                                h =>
                                                h.SubscriptionId == s.SubscriptionId && h.Name == hs.ServiceName))
                                        {
                                            hostedServices.Add(addedHs);
                                        }
                                        else
                                        {
                                            var oldhs =
                                                hostedServices.First(
                                                    h =>
                                                    h.SubscriptionId ==
                                                    s.SubscriptionId &&
                                                    h.Name == hs.ServiceName);
                                            hostedServices.Remove(oldhs);
                                            hostedServices.Add(addedHs);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // Stamped even after the catch swallows a failure, so a failing
                            // account is retried only after another 30 seconds and its cached
                            // entries stay as they were.
                            _lastUpdated[s.SubscriptionId] = DateTime.Now;
                        }
                    }
                }
                finally
                {
                    // Cleared in finally so that an exception from Store() or from reading the
                    // subscriptions cannot leave the flag set.
                    isUpdateInProgress = false;
                }
                // Returns a copy, so serializing the response does not race with requests that
                // update the shared list.
                return hostedServices.ToList();
            }
        }

        /// <summary>
        /// Returns how many instances of the deployment are healthy. Along the way it adds each
        /// instance's core count to TotalCores and records each unhealthy instance under a key made
        /// of the slot, a colon and the instance name. Ready, Busy and Stopped instances give 2,
        /// plus one recorded entry with status Stopped.
        /// </summary>
        private static int CountHealthyInstances(HostedServiceInfo addedHs, Deployment dep)
        {
            int healthycount = 0;
            foreach (RoleInstance inst in dep.RoleInstanceList)
            {
                addedHs.TotalCores += ServiceManagementHelper.GetCoreCount(inst.InstanceSize);
                // Ready, ReadyRole and Busy count as healthy; any other status string, null
                // included, does not.
                bool isInstanceHealthy = inst.InstanceStatus == "Ready" ||
                                         inst.InstanceStatus == "ReadyRole" ||
                                         inst.InstanceStatus == "Busy";
                if (isInstanceHealthy)
                {
                    healthycount++;
                }
                else
                {
                    addedHs.UnHealthyInstancesStatus.Add((dep.DeploymentSlot + ": " + inst.InstanceName),
                                                         inst.InstanceStatus);
                }
            }
            return healthycount;
        }

        /// <summary>
        /// Builds a management channel from the subscription's base64 certificate and the endpoint
        /// configuration named WindowsAzureEndPoint.
        /// </summary>
        private IServiceManagement GetChannel(AzureSubscription azureSub)
        {
            X509Certificate2 cert =
                new X509Certificate2(Convert.FromBase64String(azureSub.CertBase64));
            return ServiceManagementHelper.CreateServiceManagementChannel(
                "WindowsAzureEndPoint",
                cert);
        }

        private FileDataStore Store()
        {
            // Reads the store placed in application state under FileDataStore; the as cast yields
            // null if the entry is absent or of another type.
            return System.Web.HttpContext.Current.Application["FileDataStore"] as FileDataStore;
        }
    }
}
