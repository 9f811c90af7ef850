/*
 * The REST calls sent through a WebChannelFactory, each mapped by WebGet (GET) or WebInvoke (POST)
 * onto a UriTemplate whose placeholders are filled from the parameters of the same name. Replies
 * are read into the data contracts of the same namespace, and void calls read no body. The
 * extension class adds overloads of the two by-slot calls that take DeploymentSlotType instead of
 * a string.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Microsoft.Samples.WindowsAzure.ServiceManagement
{
    /// <summary>
    /// The service-management REST calls this project makes, relative to the endpoint's address.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public interface IServiceManagement
    {
        [OperationContract]
        [WebGet(UriTemplate = @"{subscriptionId}/services/hostedservices")]
        HostedServiceList ListHostedServices(string subscriptionId);

        /// <summary>
        /// The bool is written into the query string as "true" or "false"; with true, the reply
        /// carries the Deployments list.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = @"{subscriptionId}/services/hostedservices/{serviceName}?embed-detail={embedDetail}")]
        HostedService GetHostedServiceWithDetails(string subscriptionId, string serviceName, bool embedDetail);

        /// <summary>
        /// deploymentSlot is a path segment taken as given, e.g. "Production";
        /// AzureEnvironmentContext.GetDeployment passes its string straight through.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = @"{subscriptionId}/services/hostedservices/{serviceName}/deploymentslots/{deploymentSlot}")]
        Deployment GetDeploymentBySlot(string subscriptionId, string serviceName, string deploymentSlot);

        [OperationContract]
        [WebGet(UriTemplate = @"{subscriptionId}/services/storageservices")]
        StorageServiceList ListStorageServices(string subscriptionId);

        /// <summary>
        /// contentview=generic is fixed in the template, so callers give only the server name.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = @"{subscriptionId}/services/sqlservers/servers/{serverName}/databases?contentview=generic")]
        ServiceResources ListDatabases(string subscriptionId, string serverName);

        /// <summary>
        /// Addresses the instance by deployment name; the by-slot variants below address it by slot
        /// instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = @"{subscriptionId}/services/hostedservices/{serviceName}/deployments/{deploymentName}/roleinstances/{roleInstanceName}?comp=reboot")]
        void RebootDeploymentRoleInstance(string subscriptionId, string serviceName, string deploymentName, string roleInstanceName);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = @"{subscriptionId}/services/hostedservices/{serviceName}/deployments/{deploymentName}/roleinstances/{roleInstanceName}?comp=reimage")]
        void ReimageDeploymentRoleInstance(string subscriptionId, string serviceName, string deploymentName, string roleInstanceName);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = @"{subscriptionId}/services/hostedservices/{serviceName}/deploymentslots/{deploymentSlot}/roleinstances/{roleInstanceName}?comp=reboot")]
        void RebootDeploymentRoleInstanceBySlot(string subscriptionId, string serviceName, string deploymentSlot, string roleInstanceName);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = @"{subscriptionId}/services/hostedservices/{serviceName}/deploymentslots/{deploymentSlot}/roleinstances/{roleInstanceName}?comp=reimage")]
        void ReimageDeploymentRoleInstanceBySlot(string subscriptionId, string serviceName, string deploymentSlot, string roleInstanceName);

        /// <summary>
        /// The only call in this contract returning a Stream, so the only one whose reply formatter
        /// StreamReplyBehavior replaces.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = @"{subscriptionId}/services/hostedservices/{serviceName}/deployments/{deploymentName}/roleinstances/{roleInstanceName}/ModelFile?FileType=RDP")]
        Stream DownloadRDPFile(string subscriptionId, string serviceName, string deploymentName, string roleInstanceName);

        /// <summary>
        /// Looks up an operation by its tracking id; the returned Operation carries Status, and
        /// Error when the operation failed.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = @"{subscriptionId}/operations/{operationTrackingId}")]
        Operation GetOperationStatus(string subscriptionId, string operationTrackingId);
    }

    /// <summary>
    /// The by-slot calls with the slot as its enum; a URI path takes only strings.
    /// </summary>
    public static class ServiceManagementExtensionMethods
    {
        /// <summary>
        /// A call with a string slot binds to the interface method, since instance methods win over
        /// extensions; only a DeploymentSlotType argument reaches this overload.
        /// </summary>
        public static void RebootDeploymentRoleInstanceBySlot(this IServiceManagement proxy, string subscriptionId, string serviceName, DeploymentSlotType deploymentSlot, string roleInstanceName)
        {
            // E.g. DeploymentSlotType.Staging becomes the segment "Staging".
            proxy.RebootDeploymentRoleInstanceBySlot(subscriptionId, serviceName, deploymentSlot.ToString(), roleInstanceName);
        }

        public static void ReimageDeploymentRoleInstanceBySlot(this IServiceManagement proxy, string subscriptionId, string serviceName, DeploymentSlotType deploymentSlot, string roleInstanceName)
        {
            proxy.ReimageDeploymentRoleInstanceBySlot(subscriptionId, serviceName, deploymentSlot.ToString(), roleInstanceName);
        }
    }
}
