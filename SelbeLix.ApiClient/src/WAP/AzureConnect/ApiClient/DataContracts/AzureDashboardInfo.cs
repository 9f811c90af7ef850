/*
 * Dashboard payload whose five totals are stored on their own and are not computed from the
 * lengths of the five lists.
 */
using System.Collections.Generic;

namespace SelbeLix.WAP.AzureConnect.ApiClient.DataContracts
{
    /// <summary>
    /// The whole dashboard: the summary totals and the lists behind them.
    /// </summary>
    public class AzureDashboardInfo
    {
        /// <summary>
        /// All five lists start empty, so callers can add to them or read Count without a null
        /// check, as PrintDashboard does with RoleInstances. A setter can still replace a list with
        /// null.
        /// </summary>
        public AzureDashboardInfo()
        {
            SqlDatabases = new List<SqlDBInfo>();
            Storages = new List<StorageInfo>();
            HostedServices = new List<HostedServiceInfo>();
            RoleInstances = new List<RoleInstanceInfo>();
            Websites = new List<WebsitesInfo>();
        }

        public int TotalCores { get; set; }
        public int TotalHostedServices { get; set; }
        public int TotalSqlDatabases { get; set; }
        public int TotalStorageAccounts { get; set; }
        public int TotalVirtualMachines { get; set; }
        public List<SqlDBInfo> SqlDatabases { get; set; }
        public List<StorageInfo> Storages { get; set; }
        public List<HostedServiceInfo> HostedServices { get; set; }
        public List<RoleInstanceInfo> RoleInstances { get; set; }
        public List<WebsitesInfo> Websites { get; set; }
    }

}
