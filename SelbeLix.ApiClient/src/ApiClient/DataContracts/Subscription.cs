/*
 * Carries one subscription record through the data contract serializer. Its four string members
 * are read and written in a fixed order. Any elements the contract does not know are kept in
 * ExtensionData, so reading and then writing the record preserves them.
 */
namespace SelbeLix.ApiClient.DataContracts
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Subscription : object, System.Runtime.Serialization.IExtensibleDataObject
    {

        private string SubscriptionIdField;

        private string AdminIdField;

        private string SubscriptionNameField;

        private string CoAdminIdsField;

        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        /// <summary>
        /// The Order values fix the element sequence as SubscriptionId, AdminId, SubscriptionName,
        /// CoAdminIds. The serializer expects incoming elements in that sequence, so renumbering
        /// changes which elements bind to which property.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 1)]
        public string SubscriptionId
        {
            get
            {
                return this.SubscriptionIdField;
            }
            set
            {
                this.SubscriptionIdField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 2)]
        public string AdminId
        {
            get
            {
                return this.AdminIdField;
            }
            set
            {
                this.AdminIdField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 3)]
        public string SubscriptionName
        {
            get
            {
                return this.SubscriptionNameField;
            }
            set
            {
                this.SubscriptionNameField = value;
            }
        }

        /// <summary>
        /// CoAdminIds is held as a single string, and this code does no splitting or format
        /// checking on it.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 4)]
        public string CoAdminIds
        {
            get
            {
                return this.CoAdminIdsField;
            }
            set
            {
                this.CoAdminIdsField = value;
            }
        }

        /// <summary>
        /// The serializer fills this on read with elements it does not recognize and emits them
        /// again on write; it is not itself a data member.
        /// </summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
    }
}
