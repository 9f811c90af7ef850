/*
 * Serves a cached snapshot of Azure subscription resources through Web API actions, and runs
 * audited reboot and reimage operations on role instances. The snapshot lives in the static
 * _dashboardInfo. UpdateAll rebuilds it at most once per 180 seconds, unless ResetCache has
 * cleared the timestamp. A rebuild queries each stored subscription over channels that
 * authenticate with that subscription's certificate. It fills a new AzureDashboardInfo and then
 * swaps the reference. Summary and RoleInstances start a background refresh and return whatever
 * snapshot is current, while Get refreshes synchronously. Reboot and reimage read the
 * subscription's IsAllowManagement flag from the file data store before calling the management
 * API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using SelbeLix.ApiClient.DataContracts;
using SelbeLix.WAP.AzureConnect.Api;
using SelbeLix.WAP.AzureConnect.ApiClient.DataContracts;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using PlatformManagement.AzureManagement.DatabaseManagement;

namespace SelbeLix.Api.Controllers
{
    /// <summary>
    /// All dashboard state is static, so every controller instance and every background refresh
    /// task shares one snapshot and one set of refresh flags.
    /// </summary>
    public class AzureDashboardController : ApiController
    {
        #region Fields

        /// <summary>
        /// Current snapshot; UpdateAll replaces the whole object at the end of a pass rather than
        /// editing it, so the read actions return lists from one completed pass.
        /// </summary>
        public static  AzureDashboardInfo _dashboardInfo;
        /// <summary>
        /// Per-subscription time of the last refresh attempt, written after each subscription is
        /// processed, whether or not its queries threw.
        /// </summary>
        static Dictionary<string, DateTime> _lastUpdated;
        /// <summary>
        /// Time the last refresh pass finished; DateTime.MinValue marks the snapshot as due for
        /// rebuilding on the next UpdateAll.
        /// </summary>
        static DateTime _allUpdated;
        /// <summary>
        /// Serializes refresh passes so only one pass queries Azure and swaps the snapshot at a
        /// time.
        /// </summary>
        static object allUpdateLock;
        /// <summary>
        /// Checked before the lock is taken, so a caller arriving during a refresh returns at once
        /// instead of blocking behind it.
        /// </summary>
        static bool isUpdating;
        /// <summary>
        /// Incremented by ResetCache; UpdateAll compares it with the value it captured at the start
        /// of a pass to tell whether a reset happened meanwhile.
        /// </summary>
        static int _resetCount;
        #endregion

        #region Constructor
        /// <summary>
        /// Runs once before first use: the snapshot starts empty and the timestamp starts at
        /// MinValue, so the first UpdateAll always queries Azure.
        /// </summary>
        static AzureDashboardController()
        {
            _lastUpdated = new Dictionary<string, DateTime>();
            _allUpdated = DateTime.MinValue;
            allUpdateLock = new object();
            isUpdating = false;
            _dashboardInfo = new AzureDashboardInfo();
        }
        #endregion

        #region Public Methods - Api
        /// <summary>
        /// Only clears the timestamp, so the next UpdateAll rebuilds the snapshot.
        /// </summary>
        public static void ResetCache()
        {
            _allUpdated = DateTime.MinValue;
            // Bumping the counter lets a pass already in progress notice the reset, so that pass
            // does not stamp its results as fresh.
            _resetCount++;
        }

        /// <summary>
        /// Queues UpdateAll on the thread pool and returns without waiting; if a refresh is already
        /// running, the queued call returns immediately.
        /// </summary>
        public static void TriggerUpdate()
        {
            Task.Run(() => UpdateAll());
        }


        [HttpPost]
        [ActionName("ImportAzureSubscription")]
        public void ImportAzureSubscription(List<AzureSubscription> azureSubscriptions)
        {
            // Persists the posted subscriptions in the file data store; this method itself does
            // not change the cached snapshot.
            Store().ImportAzureSubscription(azureSubscriptions);
        }

        [HttpGet]
        [ActionName("Summary")]
        public List<DashboardSummaryInfo> GetDashboardSummary()
        {
            // The refresh runs in the background, so this response is built from the snapshot that
            // exists now, which is empty before the first pass completes.
            TriggerUpdate();
            return GetSummaryList();
        }

        /// <summary>
        /// Turns the snapshot's five totals into name/count pairs, using the property names as the
        /// Name strings.
        /// </summary>
        List<DashboardSummaryInfo> GetSummaryList()
        {
            return new List<DashboardSummaryInfo>
            {
                new DashboardSummaryInfo{Name = "TotalCores", Count = _dashboardInfo.TotalCores},
                new DashboardSummaryInfo{Name = "TotalHostedServices", Count = _dashboardInfo.TotalHostedServices},
                new DashboardSummaryInfo{Name = "TotalSqlDatabases", Count = _dashboardInfo.TotalSqlDatabases},
                new DashboardSummaryInfo{Name = "TotalStorageAccounts", Count = _dashboardInfo.TotalStorageAccounts},
                new DashboardSummaryInfo{Name = "TotalVirtualMachines", Count = _dashboardInfo.TotalVirtualMachines}
            };
        }

        [HttpGet]
        public List<SqlDBInfo> SqlDatabases()
        {
            // Returns the snapshot's list as is, without triggering a refresh.
            return _dashboardInfo.SqlDatabases;
        }

        [HttpGet]
        public List<StorageInfo> StorageAccounts()
        {
            return _dashboardInfo.Storages;
        }

        [HttpGet]
        public List<HostedServiceInfo> HostedServices()
        {
            return _dashboardInfo.HostedServices;
        }

        [HttpGet]
        public List<RoleInstanceInfo> RoleInstances()
        {
            // As with Summary, the refresh is started but not awaited, so this call returns the
            // previous pass's instances.
            TriggerUpdate();
            return _dashboardInfo.RoleInstances;
        }

        [HttpPost]
        public string DownloadRDP(RoleInstanceInputDetails rdpDetails)
        {
            // Looks the service up in the cached snapshot by subscription and service name, so a
            // service created since the last pass is not found.
            var hs = _dashboardInfo.HostedServices.FirstOrDefault(
                    x => x.SubscriptionId == rdpDetails.SubscriptionId && x.Name == rdpDetails.ServiceName);
            if (hs != null)
            {
                Uri uri = new Uri(hs.Url);
                return CreateRdp(uri.Host, hs.Name, rdpDetails.RoleInstanceName);
            }

            // Reached when the snapshot holds no service with that subscription and name.
            throw new HttpException("hosted service not found");
        }

        [HttpPost]
        public void RebootRoleInstance(RoleInstanceInputDetails roleInstanceDetails)
        {
            // The subscription is read from the store, not the snapshot, so a change to
            // IsAllowManagement applies to the next call.
            AzureSubscription azureSubscription = Store().GetAzureSubscriptions().FirstOrDefault(s=>s.SubscriptionId == roleInstanceDetails.SubscriptionId);
            if (azureSubscription != null && azureSubscription.IsAllowManagement)
            {
                // A failed reboot is audited and rethrown, so the caller sees the failure.
                try
                {
                    // The certificate is rebuilt from its base64 text on every call and used to
                    // obtain the management helper.
                    var mgmtHelper = AzureManagementHelper.GetInstance(new X509Certificate2(Convert.FromBase64String(azureSubscription.CertBase64)));
                    mgmtHelper.Channel.RebootDeploymentRoleInstance(roleInstanceDetails.SubscriptionId, roleInstanceDetails.ServiceName,
                        roleInstanceDetails.DeploymentName, roleInstanceDetails.RoleInstanceName);
                    // Audit detail has the form "subscriptionId:serviceName:instanceName", with "
                    // Error: " and the message appended on failure.
                    FileDataStore.WriteSuccessAuditLog("RebootRoleInstance", roleInstanceDetails.SubscriptionId + ":" +
                                                                             roleInstanceDetails.ServiceName + ":" +
                                                                             roleInstanceDetails.RoleInstanceName);
                }
                catch (Exception ex)
                {
                    FileDataStore.WriteFailureAuditLog("RebootRoleInstance", roleInstanceDetails.SubscriptionId + ":" +
                                                                            roleInstanceDetails.ServiceName + ":" +
                                                                            roleInstanceDetails.RoleInstanceName + " Error: " +ex.Message);
                    throw;
                }
            }
            else
            {
                // An unknown subscription and a subscription without management rights produce the
                // same audit entry and exception.
                FileDataStore.WriteFailureAuditLog("RebootRoleInstance", roleInstanceDetails.SubscriptionId + ":" + roleInstanceDetails.ServiceName + ":" + roleInstanceDetails.RoleInstanceName + " Error: Management operations not allowed");
                throw new HttpException("Management operations not allowed");
            }
        }

        [HttpPost]
        public void ReImageRoleInstance(RoleInstanceInputDetails roleInstanceDetails)
        {
            AzureSubscription azureSubscription = Store().GetAzureSubscriptions().FirstOrDefault(s => s.SubscriptionId == roleInstanceDetails.SubscriptionId);
            if (azureSubscription != null && azureSubscription.IsAllowManagement)
            {
                // As with reboot, failures are written to the audit log and rethrown to the caller.
                try
                {
                    // Same certificate and helper setup as RebootRoleInstance; only the channel
                    // call and audit action name differ.
                    var mgmtHelper = AzureManagementHelper.GetInstance(new X509Certificate2(Convert.FromBase64String(azureSubscription.CertBase64)));                    
                    mgmtHelper.Channel.ReimageDeploymentRoleInstance(roleInstanceDetails.SubscriptionId, roleInstanceDetails.ServiceName,
                        roleInstanceDetails.DeploymentName, roleInstanceDetails.RoleInstanceName);
                    FileDataStore.WriteSuccessAuditLog("ReImageRoleInstance", roleInstanceDetails.SubscriptionId + ":" +
                                                                              roleInstanceDetails.ServiceName + ":" +
                                                                              roleInstanceDetails.RoleInstanceName);
                }
                catch (Exception ex)
                {
                    FileDataStore.WriteFailureAuditLog("ReImageRoleInstance", roleInstanceDetails.SubscriptionId + ":" +
                                                     roleInstanceDetails.ServiceName + ":" +
                                                     roleInstanceDetails.RoleInstanceName + " Error: " + ex.Message);
                    throw;
                }
            }
            else
            {
                FileDataStore.WriteFailureAuditLog("ReImageRoleInstance", roleInstanceDetails.SubscriptionId + ":" + roleInstanceDetails.ServiceName + ":" + roleInstanceDetails.RoleInstanceName + " Error: Management operations not allowed");
                throw new HttpException("Management operations not allowed");
            }
        }

        [HttpGet]
        public IEnumerable<string> GetAuditLogs()
        {
            // Returns the entries written by the success and failure audit calls above.
            return FileDataStore.GetAuditLogs();
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Produces a two-line RDP file; the LoadBalanceInfo cookie routes the connection to the
        /// named instance behind the service's public host. For host h.cloudapp.net and instance
        /// Web_IN_0 of role Web the lines are "full address:s:h.cloudapp.net" and
        /// "LoadBalanceInfo:s:Cookie: mstshash=Web#Web_IN_0". The role name is read from the
        /// cached snapshot.
        /// </summary>
        public string CreateRdp(string publicHost, string hostedServiceName, string roleInstanceName)
        {
            // Matches on service name and instance name only, taking the first hit; First throws
            // if the snapshot has no such instance.
            string roleName = _dashboardInfo.RoleInstances.First(r => r.HostedServiceName == hostedServiceName && r.Name == roleInstanceName).RoleName;
            using (StringWriter sw = new StringWriter())
            {
                sw.WriteLine("full address:s:{0}", publicHost);
                // Write rather than WriteLine, so the result has no trailing line break after the
                // cookie line.
                sw.Write("LoadBalanceInfo:s:Cookie: mstshash={0}#{1}", roleName, roleInstanceName);
                sw.Flush();

                return sw.ToString();
            }
        }

        [HttpGet]
        public List<WebsitesInfo> Websites()
        {
            // Returns the snapshot's Websites list as is, without triggering a refresh.
            return _dashboardInfo.Websites;
        }

        [ActionName("Get")]
        [HttpGet]
        public AzureDashboardInfo Get()
        {
            // Blocks while a due refresh runs, but returns the current snapshot immediately if
            // another refresh is already in progress.
            UpdateAll();
            return _dashboardInfo;
        }

        /// <summary>
        /// Rebuilds the snapshot when it is due; concurrent callers either skip via isUpdating or
        /// wait on the lock and then find the timestamp fresh.
        /// </summary>
        public static void UpdateAll()
        {
            if(isUpdating)
                return;

            lock (allUpdateLock)
            {
                // Set inside the lock, so the early return above only applies while a pass holds
                // the lock.
                isUpdating = true;
                try
                {
                    // The snapshot is due when no pass has finished, a reset occurred, or the last
                    // pass is over 180 seconds old; a pass finished at 10:00:00 is reused at
                    // 10:02:59 and rebuilt at 10:03:01.
                    if (_allUpdated == DateTime.MinValue ||
                        _allUpdated < DateTime.Now - TimeSpan.FromSeconds(180.00))
                    {
                        // Each pass fills a fresh object, so totals and lists describe the
                        // subscriptions as they are now.
                        var currentDashboardInfo = new AzureDashboardInfo();
                        // Captured before any query, so a ResetCache call during the slow Azure
                        // calls below is detectable at the end.
                        int resetCount = _resetCount;

                        foreach (AzureSubscription s in Store().GetAzureSubscriptions())
                        {
                            try
                            {
                                // One channel per subscription; an exception in an update skips
                                // the remaining updates for that subscription but keeps what
                                // earlier ones added. Hosted services run first, so a failed
                                // service listing also skips SQL and storage.
                                var c = GetChannel(s);
                                UpdateHostedServices(currentDashboardInfo, s, c);

                                UpdateSqlDatabases(currentDashboardInfo, s, c);

                                UpdateStorages(currentDashboardInfo, s, c);
                            }
                            catch (Exception)
                            {
                            }
                            // Stamped even when the updates threw, because the catch above
                            // swallows the exception.
                            _lastUpdated[s.SubscriptionId] = DateTime.Now;
                        }
                        // A reset during the pass leaves the snapshot due for the next refresh.
                        _allUpdated = resetCount == _resetCount ? DateTime.Now : DateTime.MinValue;
                        // The swap happens after every subscription is processed, so the read
                        // actions never return a half-filled object.
                        _dashboardInfo = currentDashboardInfo;
                    }
                }
                finally
                {
                    // Clears the flag even if reading the subscriptions from the store throws.
                    isUpdating = false;
                }

            }
        }

        /// <summary>
        /// Adds one StorageInfo per storage service listed for the subscription; an exception on
        /// one entry skips only that entry.
        /// </summary>
        private static void UpdateStorages(AzureDashboardInfo dashboardInfo, AzureSubscription s, IServiceManagement c)
        {
            var storages = c.ListStorageServices(s.SubscriptionId);
            foreach (var storage in storages)
            {
                
                try
                {
                    var addedStorage = new StorageInfo
                    {
                        LastUpdated = DateTime.Now,
                        Name = storage.ServiceName,
                        SubscriptionId = s.SubscriptionId,
                        SubscriptionName = s.FriendlyName,
                        Url = storage.Url.AbsoluteUri
                    };

                    // Replaces any entry with the same name and subscription; the total below is
                    // incremented on both add and replace.
                    var st = dashboardInfo.Storages.FirstOrDefault(
                        h =>
                        h.Name == storage.ServiceName &&
                        h.SubscriptionId == s.SubscriptionId);
                    if (st != null)
                    {
                        dashboardInfo.Storages.Remove(st);
                    }

                    dashboardInfo.TotalStorageAccounts += 1;
                    dashboardInfo.Storages.Add(addedStorage);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void UpdateSqlDatabases(AzureDashboardInfo dashboardInfo, AzureSubscription s, IServiceManagement c)
        {
            // Servers come from the database management client, while their databases are listed
            // through the service management channel.
            var dbclient = GetDbChannel(s);
            var servers = dbclient.GetServers(s.SubscriptionId);
            foreach (var server in servers)
            { 
                var sql = c.ListDatabases(s.SubscriptionId, server.Name);
                foreach (var sqldb in sql)
                {
                    try
                    {
                        // The master database is skipped and not counted in TotalSqlDatabases.
                        if (sqldb.Name == "master")
                        {
                            continue;
                        }

                        var sqlDbInfo = new SqlDBInfo
                        {
                            SizeMB = sqldb.SizeMB ?? 0,
                            Edition = sqldb.Edition,
                            LastUpdated = DateTime.Now,
                            MaxSizeGB = sqldb.MaxSizeGB,
                            MaxSizeMB = sqldb.MaxSizeGB*1024,
                            Name = sqldb.Name,
                            Region = server.Location,
                            Server = server.Name,
                            Status = sqldb.State,
                            SubscriptionId = s.SubscriptionId,
                            SubscriptionName = s.FriendlyName,
                            Url = server.FullyQualifiedDomainName
                        };

                        // Free space as a percentage of the maximum size, where MaxSizeMB is
                        // MaxSizeGB times 1024 (5 GB gives 5120 MB) and a missing size counts as
                        // 0.
                        sqlDbInfo.FreePercent = ((sqlDbInfo.MaxSizeMB - sqlDbInfo.SizeMB)/sqlDbInfo.MaxSizeMB)*100;

                        // Identity of a database is subscription, name and server together, so
                        // equal names on different servers are kept apart.
                        var existing = dashboardInfo.SqlDatabases.FirstOrDefault(
                            d =>
                            d.SubscriptionId == s.SubscriptionId &&
                            d.Name == sqlDbInfo.Name &&
                            d.Server == server.Name);
                        if (existing != null)
                        {
                            dashboardInfo.SqlDatabases.Remove(existing);
                        }

                        dashboardInfo.TotalSqlDatabases += 1;

                        dashboardInfo.SqlDatabases.Add(sqlDbInfo);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Builds one HostedServiceInfo per service, with instance counts, health, cores and role
        /// instances taken from its deployments.
        /// </summary>
        private static void UpdateHostedServices(AzureDashboardInfo dashboardInfo, AzureSubscription s, IServiceManagement c)
        {
            var serviceList = c.ListHostedServices(s.SubscriptionId);
            foreach (var hs in serviceList)
            {
                try
                {

                    HostedServiceInfo addedHs = new HostedServiceInfo()
                    {
                        SubscriptionId = s.SubscriptionId,
                        SubscriptionName = s.FriendlyName,
                        Name = hs.ServiceName,
                        LastUpdated = DateTime.Now
                    };

                    // embedDetail asks for deployment details, which supply the role instance
                    // lists read below.
                    var service = c.GetHostedServiceWithDetails(s.SubscriptionId, addedHs.Name,
                                                                embedDetail: true);
                    foreach (var d in service.Deployments)
                    {
                        // Only the Production slot sets Status and Url; any other slot is counted
                        // as staging, and with several such deployments the last one's status
                        // wins.
                        if (d.DeploymentSlot == "Production")
                        {
                            addedHs.Status = d.Status;
                            addedHs.Url = d.Url.AbsoluteUri;
                            addedHs.TotalProdInstances += d.RoleInstanceList.Count;
                            // Besides counting, CountHealthyInstances appends the deployment's
                            // instances and cores to addedHs, so it runs exactly once per
                            // deployment.
                            addedHs.TotalHealthyProdInstances += CountHealthyInstances(addedHs, d);
                        }
                        else
                        {
                            addedHs.StageStatus = d.Status;
                            addedHs.TotalStageInstances += d.RoleInstanceList.Count;
                            addedHs.TotalHealthyStageInstances += CountHealthyInstances(addedHs, d);
                        }
                        // Sums both slots; two production instances plus one staging instance give
                        // TotalInstances 3.
                        addedHs.TotalInstances += d.RoleInstanceList.Count;
                    }

                    // Adds the service, or replaces an entry with the same subscription and name.
                    if (!dashboardInfo.HostedServices.Exists(h => h.SubscriptionId == s.SubscriptionId && h.Name == hs.ServiceName))
                    {
                        dashboardInfo.HostedServices.Add(addedHs);
                    }
                    else
                    {
                        var existing = dashboardInfo.HostedServices.First(
                                h => h.SubscriptionId == s.SubscriptionId && h.Name == hs.ServiceName);
                        dashboardInfo.HostedServices.Remove(existing);
                        dashboardInfo.HostedServices.Add(addedHs);
                    }

                    dashboardInfo.TotalHostedServices += 1;
                    // Cores come from the per-instance sizes summed in CountHealthyInstances;
                    // TotalVirtualMachines counts role instances from both slots.
                    dashboardInfo.TotalCores += addedHs.TotalCores;

                    dashboardInfo.TotalVirtualMachines += addedHs.TotalInstances;
                    // Appends to the flat instance list that RoleInstances returns and CreateRdp
                    // searches.
                    dashboardInfo.RoleInstances.AddRange(addedHs.RoleInstances);
                }
                catch (Exception)
                {
                }
            }            
        }

        /// <summary>
        /// For each instance in the deployment, this records a RoleInstanceInfo and adds its core
        /// count to addedHs. It returns how many instances are healthy.
        /// </summary>
        private static int CountHealthyInstances(HostedServiceInfo addedHs, Deployment dep)
        {
            int count = 0;
            foreach (RoleInstance r in dep.RoleInstanceList)
            {
                RoleInstanceInfo role = new RoleInstanceInfo()
                {
                    LastUpdated = addedHs.LastUpdated,
                    Name = r.InstanceName,
                    HostedServiceName = addedHs.Name,
                    RoleName = r.RoleName,
                    InstanceSize = r.InstanceSize,
                    Status = r.InstanceStatus,
                    SubscriptionId = addedHs.SubscriptionId,
                    SubscriptionName = addedHs.SubscriptionName,
                    DeploymentName = dep.Name,
                    DeploymentId = dep.PrivateID,
                    DeploymentSlot = dep.DeploymentSlot
                };

                addedHs.RoleInstances.Add(role);

                addedHs.TotalCores += ServiceManagementHelper.GetCoreCount(r.InstanceSize);
                // Ready, ReadyRole and Busy count as healthy; any other status is recorded as
                // unhealthy.
                var isHealthy = (r.InstanceStatus == "Ready" || r.InstanceStatus == "ReadyRole") ||
                                r.InstanceStatus == "Busy";

                if (isHealthy)
                {
                    count++;
                }
                else
                {
                    // Key combines slot and instance name, such as "Production: Web_IN_0", mapped
                    // to the instance's status text.
                    addedHs.UnHealthyInstancesStatus.Add(dep.DeploymentSlot + ": " + r.InstanceName, r.InstanceStatus);
                }
            }
            return count;
        }

        /// <summary>
        /// Creates a service management channel from the subscription's base64 certificate, using
        /// the "WindowsAzureEndPoint" endpoint configuration name.
        /// </summary>
        private static IServiceManagement GetChannel(AzureSubscription azureSub)
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(azureSub.CertBase64));                        
            return ServiceManagementHelper.CreateServiceManagementChannel("WindowsAzureEndPoint", cert);
        }

        private  static DatabaseManagementClientProxy GetDbChannel(AzureSubscription azureSub)
        {
            // Same base64 certificate decoding as GetChannel, here for the SQL database management
            // client.
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(azureSub.CertBase64));
            return new DatabaseManagementClientProxy(cert, true, "SQLEndPoint", null);
        }

        private static FileDataStore Store()
        {
            // All data access in this controller goes through the shared FileDataStore.Data
            // instance.
            return FileDataStore.Data;
        }


        #endregion
    }
}
