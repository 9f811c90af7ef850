/*
 * Describes a file share as a data contract: a name, the owning subscription id, a file server
 * name, an integer size and an integer id, each a property over a private field. Members serialize
 * in Order 1 through 5 under the Azure schema namespace. An ExtensionDataObject can be stored next
 * to them through ExtensionData.
 */
using System.Runtime.Serialization;

namespace SelbeLix.ApiClient.DataContracts
{
    [DataContractAttribute(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class FileShare
    {

        private string NameField;

        private string SubscriptionIdField;

        private string FileServerNameField;

        private int SizeField;

        private int IdField;

        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        /// <summary>
        /// Order starts at 1 here, but only relative order matters, so Name is still the first
        /// element written.
        /// </summary>
        [DataMemberAttribute(Order=1)]
        public string Name
        {
            get
            {
                return this.NameField;
            }
            set
            {
                this.NameField = value;
            }
        }

        [DataMemberAttribute(Order = 2)]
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

        [DataMemberAttribute(Order = 3)]
        public string FileServerName
        {
            get
            {
                return this.FileServerNameField;
            }
            set
            {
                this.FileServerNameField = value;
            }
        }

        /// <summary>
        /// No unit is stated for Size in this class. DataMember defaults to not required, so a
        /// missing element leaves it at 0.
        /// </summary>
        [DataMemberAttribute(Order = 4)]
        public int Size
        {
            get
            {
                return this.SizeField;
            }
            set
            {
                this.SizeField = value;
            }
        }

        [DataMemberAttribute(Order = 5)]
        public int Id
        {
            get
            {
                return this.IdField;
            }
            set
            {
                this.IdField = value;
            }
        }

        /// <summary>
        /// ExtensionData has no DataMember attribute, so it is not written as an element of its
        /// own.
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
