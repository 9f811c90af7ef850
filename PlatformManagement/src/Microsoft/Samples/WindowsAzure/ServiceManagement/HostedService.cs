/*
 * Data contracts that DataContractSerializer uses to read the service-management XML replies for
 * hosted services, deployments, roles, role instances and storage services. Each list type names
 * its wrapper element and item element, so one reply element maps onto one List subclass. The
 * Order values fix the relative sequence in which elements are read, and EmitDefaultValue = false
 * leaves null members out when writing. Every class implements IExtensibleDataObject, so reply
 * elements with no matching member are kept in ExtensionData rather than lost.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Microsoft.Samples.WindowsAzure.ServiceManagement
{
    /// <summary>
    /// ToString of a value gives its name, "Staging" or "Production", which the by-slot extension
    /// methods put into the URI path.
    /// </summary>
    public enum DeploymentSlotType
    {
        Staging,
        Production
    }

    /// <summary>
    /// The body of a ListHostedServices reply: a HostedServices element holding one HostedService
    /// element per service.
    /// </summary>
    [CollectionDataContract(Name = "HostedServices", ItemName = "HostedService", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class HostedServiceList : List<HostedService>
    {
    }

    /// <summary>
    /// Members are read in the service's element order; Deployments is filled only with
    /// embed-detail.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class HostedService : IExtensibleDataObject
    {
        /// <summary>
        /// Only relative order matters to the serializer, so the gaps in the numbering are allowed;
        /// any element between mapped ones goes to ExtensionData.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string ServiceName { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public DeploymentList Deployments { get; set; }

        /// <summary>
        /// Holds the reply elements that no member maps, so serializing the object again writes
        /// them back.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [CollectionDataContract(Name = "Deployments", ItemName = "Deployment", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class DeploymentList : List<Deployment>
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Deployment : IExtensibleDataObject
    {
        /// <summary>
        /// Order 1 to 4 must match the element sequence of the reply; an element found out of place
        /// is not bound to its member.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string DeploymentSlot { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string PrivateID { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public Uri Url { get; set; }

        /// <summary>
        /// RoleInstanceList (Order 8) is read before RoleList (Order 11), so the XML must carry the
        /// instances first.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        public RoleInstanceList RoleInstanceList { get; set; }

        [DataMember(Order = 11, EmitDefaultValue = false)]
        public RoleList RoleList { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [CollectionDataContract(Name = "RoleList", ItemName = "Role", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class RoleList : List<Role>
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Role : IExtensibleDataObject
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string RoleName { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [CollectionDataContract(Name = "RoleInstanceList", ItemName = "RoleInstance", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class RoleInstanceList : List<RoleInstance>
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class RoleInstance : IExtensibleDataObject
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string RoleName { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string InstanceName { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string InstanceStatus { get; set; }

        /// <summary>
        /// Unlike the string members, this has no EmitDefaultValue = false, so a 0 is always
        /// written; on read, a missing element also leaves 0.
        /// </summary>
        [DataMember(Order = 4)]
        public int InstanceUpgradeDomain { get; set; }

        [DataMember(Order = 5)]
        public int InstanceFaultDomain { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public string InstanceSize { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// The body of a ListStorageServices reply, built in the same way as HostedServiceList.
    /// </summary>
    [CollectionDataContract(Name = "StorageServices", ItemName = "StorageService", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class StorageServiceList : List<StorageService>
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class StorageService : IExtensibleDataObject
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public Uri Url { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string ServiceName { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
