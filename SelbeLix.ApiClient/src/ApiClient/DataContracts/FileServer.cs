using System.Runtime.Serialization;

namespace SelbeLix.ApiClient.DataContracts
{
    /// <summary>
    /// A file server that file shares are placed on; FileShare names it by FileServerName.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public sealed class FileServer
    {
        int fileServerId;
        string fileServerName;

        [DataMember(Order = 1)]
        public int FileServerId
        {
            get { return fileServerId; }
            set { fileServerId = value; }
        }

        [DataMember(Order = 2)]
        public string FileServerName
        {
            get { return fileServerName; }
            set { fileServerName = value; }
        }
    }
}
