using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.Api.Controllers
{
    public class FileServersController : ApiController
    {
        /// <summary>
        /// Held in memory and shared by all requests.
        /// </summary>
        public static List<FileServer> fileServers = new List<FileServer>();

        [HttpGet]
        public List<FileServer> GetFileServers()
        {
            lock (fileServers)
            {
                return fileServers.ToList();
            }
        }

        /// <summary>
        /// The client sends both add and update as this PUT: a known FileServerId is updated, any
        /// other is added.
        /// </summary>
        [HttpPut]
        public void AddOrUpdateFileServer(FileServer fileServer)
        {
            if (fileServer == null)
            {
                throw new ArgumentNullException("fileServer", "FileServer cannot be null");
            }

            lock (fileServers)
            {
                fileServers.RemoveAll(f => f.FileServerId == fileServer.FileServerId);
                fileServers.Add(fileServer);
            }
        }
    }
}
