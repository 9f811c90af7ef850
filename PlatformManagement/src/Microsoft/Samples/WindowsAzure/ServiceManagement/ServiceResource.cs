/*
 * Data contracts for resource records in Windows Azure management XML, read and written with the
 * DataContractSerializer. ServiceResources is a list whose root element is ServiceResources, with
 * one ServiceResource element per item. ServiceResource maps each child element to a property. Its
 * Order values set the element sequence the serializer expects, and members that share an Order go
 * in alphabetical order of name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Microsoft.Samples.WindowsAzure.ServiceManagement
{
    /// <summary>
    /// Collection contract: items serialize as ServiceResource elements under a ServiceResources
    /// root, all in the Windows Azure schema namespace.
    /// </summary>
    [CollectionDataContract(Name = "ServiceResources", ItemName = "ServiceResource", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ServiceResources : List<ServiceResource>
    {
        public ServiceResources()
            : base()
        {
        }

        /// <summary>
        /// Copies the given resources into the new list, which keeps their enumeration order.
        /// </summary>
        public ServiceResources(IEnumerable<ServiceResource> resources)
            : base(resources)
        {
        }
    }

    /// <summary>
    /// Element order follows the Order values. With the ties at Order 9, the sequence runs Edition
    /// (6), MaxSizeGB (8), then CollationName, CreationDate and IsFederationRoot (9, sorted by
    /// name), then IsSystemObject (10).
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ServiceResource : IExtensibleDataObject
    {
        [DataMember(Order = 0)]
        public string Name { get; set; }

        [DataMember(Order = 1)]
        public string Type { get; set; }

        [DataMember(Order = 2)]
        public string State { get; set; }

        [DataMember(Order = 3)]
        public string SelfLink { get; set; }

        [DataMember(Order = 4)]
        public string ParentLink { get; set; }

        [DataMember(Order = 5)]
        public string Id { get; set; }

        [DataMember(Order = 6)]
        public string Edition { get; set; }

        [DataMember(Order = 9)]
        public string CollationName { get; set; }

        /// <summary>
        /// Non-nullable, so an element missing from the XML leaves this at 0 rather than null.
        /// </summary>
        [DataMember(Order = 8)]
        public int MaxSizeGB { get; set; }

        [DataMember(Order = 9)]
        public DateTime? CreationDate { get; set; }

        [DataMember(Order = 9)]
        public string IsFederationRoot { get; set; }

        [DataMember(Order = 10)]
        public string IsSystemObject { get; set; }

        /// <summary>
        /// Nullable, so an absent size element stays null, unlike the int and long size fields.
        /// </summary>
        [DataMember(Order = 11)]
        public double? SizeMB { get; set; }

        [DataMember(Order = 12)]
        public long MaxSizeBytes { get; set; }

        [DataMember(Order = 13)]
        public Guid? ServiceObjectiveId { get; set; }

        [DataMember(Order = 14)]
        public Guid? AssignedServiceObjectiveId { get; set; }

        [DataMember(Order = 15)]
        public string ServiceObjectiveAssignmentState { get; set; }

        [DataMember(Order = 16)]
        public string ServiceObjectiveAssignmentStateDescription { get; set; }

        [DataMember(Order = 17)]
        public string ServiceObjectiveAssignmentErrorCode { get; set; }

        [DataMember(Order = 18)]
        public string ServiceObjectiveAssignmentErrorDescription { get; set; }

        [DataMember(Order = 19)]
        public DateTime? ServiceObjectiveAssignmentSuccessDate { get; set; }

        [DataMember(Order = 21)]
        public DateTime? RecoveryPeriodStartDate { get; set; }

        /// <summary>
        /// Holds elements this contract does not declare, so that writing a deserialized resource
        /// back keeps them.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

    }
}
