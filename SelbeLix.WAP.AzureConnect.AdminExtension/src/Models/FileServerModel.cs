using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.WAP.AzureConnect.AdminExtension.Models
{
    /// <summary>
    /// A file server as the file servers page lists it.
    /// </summary>
    public class FileServerModel
    {
        public FileServerModel(FileServer fileServer)
        {
            FileServerId = fileServer.FileServerId;
            FileServerName = fileServer.FileServerName;
        }

        public int FileServerId { get; set; }

        public string FileServerName { get; set; }
    }
}
