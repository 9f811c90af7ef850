using System.Collections.Generic;

namespace SelbeLix.WAP.AzureConnect.ApiClient.DataContracts
{
    /// <summary>
    /// One hosted service with its instance counts per slot and the instances that are not
    /// healthy, keyed "slot: instance name".
    /// </summary>
    public class HostedServiceInfo : BaseInfo
    {
        public HostedServiceInfo()
        {
            UnHealthyInstancesStatus = new Dictionary<string, string>();
            RoleInstances = new List<RoleInstanceInfo>();
        }

        public string StageStatus { get; set; }
        public int TotalProdInstances { get; set; }
        public int TotalStageInstances { get; set; }
        public int TotalHealthyProdInstances { get; set; }
        public int TotalHealthyStageInstances { get; set; }
        public int TotalInstances { get; set; }
        public int TotalCores { get; set; }
        public Dictionary<string, string> UnHealthyInstancesStatus { get; set; }
        public List<RoleInstanceInfo> RoleInstances { get; set; }
    }

}
