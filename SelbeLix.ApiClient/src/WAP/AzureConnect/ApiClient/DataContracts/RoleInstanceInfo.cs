/*
 * Extends BaseInfo with the hosted service, role, instance size and deployment name, slot and id
 * of one role instance.
 */
namespace SelbeLix.WAP.AzureConnect.ApiClient.DataContracts
{
    public class RoleInstanceInfo : BaseInfo
    {
        public string HostedServiceName { get; set; }
        public string RoleName { get; set; }
        public string InstanceSize { get; set; }
        public string DeploymentName { get; set; }
        public string DeploymentSlot { get; set; }
        public string DeploymentId { get; set; }

    }

}
