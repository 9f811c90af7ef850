/*
 * Collection data contract for a list of FileServer, serialized as one FileServers element holding
 * a FileServer element per item. ExtensionData is a plain stored property.
 */
namespace SelbeLix.ApiClient.DataContracts
{
    [System.Runtime.Serialization.CollectionDataContractAttribute(Name = "FileServers", ItemName = "FileServer", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class FileServerList : System.Collections.Generic.List<FileServer>
    {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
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
