/*
 * Data contracts for the reply of GetOperationStatus and for an error body: an Operation holds its
 * id, status and, when it failed, a ServiceManagementError, which can hold a list of configuration
 * warnings. Unmapped elements are kept in ExtensionData.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Microsoft.Samples.WindowsAzure.ServiceManagement
{
    /// <summary>
    /// Status of an asynchronous operation; Error is set only when it failed.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Operation : IExtensibleDataObject
    {
        /// <summary>
        /// Name = "ID" binds the XML element ID to this property, whose name differs.
        /// </summary>
        [DataMember(Name = "ID", Order = 1, EmitDefaultValue = false)]
        public string OperationTrackingId { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string Status { get; set; }

        /// <summary>
        /// Order 4 after Status's 2; an element between them has no member and lands in
        /// ExtensionData.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public ServiceManagementError Error { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// The body of an error reply: &lt;Error&gt;&lt;Code/&gt;&lt;Message/&gt;&lt;/Error&gt;.
    /// </summary>
    [DataContract(Name = "Error", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ServiceManagementError : IExtensibleDataObject
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string Code { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string Message { get; set; }

        /// <summary>
        /// Null unless the error body holds a ConfigurationWarnings element with
        /// ConfigurationWarning items.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public ConfigurationWarningsList ConfigurationWarnings { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Wrapper and item element names for the warnings list inside an error body.
    /// </summary>
    [CollectionDataContract(Name = "ConfigurationWarnings", ItemName = "ConfigurationWarning", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ConfigurationWarningsList : List<ConfigurationWarning>
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ConfigurationWarning : IExtensibleDataObject
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string WarningCode { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string WarningMessage { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
