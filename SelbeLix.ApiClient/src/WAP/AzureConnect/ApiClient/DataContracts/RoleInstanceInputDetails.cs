/*
 * Groups subscription id, service name, role instance name and deployment name as four plain
 * string properties.
 */
namespace SelbeLix.WAP.AzureConnect.ApiClient.DataContracts
{
    public class RoleInstanceInputDetails
    {
        public string SubscriptionId { get; set; }
        public string ServiceName { get; set; }
        public string RoleInstanceName { get; set; }
        public string DeploymentName { get; set; }

    }

}
