// Stand-in for the old Azure storage SDK's error, which is not served: the HTTP status of a failed
// table call.
using System;
using System.Net;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class StorageClientException : Exception
    {
        public StorageClientException(HttpStatusCode statusCode, string message, Exception inner)
            : base(message, inner)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
