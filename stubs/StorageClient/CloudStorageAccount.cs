// Stand-in for the old Azure storage SDK's account (Microsoft.WindowsAzure), which is not served:
// parses a connection string or takes a name and key, and names the table endpoint.
using System;
using System.Configuration;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        /// <summary>
        /// Without an explicit endpoint, the appSetting TableStorageEndpoint (a format taking the
        /// account name, e.g. "http://127.0.0.1:10002/{0}") names it, else Azure's own host.
        /// </summary>
        public CloudStorageAccount(StorageCredentialsAccountAndKey credentials, bool useHttps)
            : this(credentials, new Uri(string.Format(ConfigurationManager.AppSettings["TableStorageEndpoint"]
                ?? ((useHttps ? "https" : "http") + "://{0}.table.core.windows.net"), credentials.AccountName)))
        {
        }

        public CloudStorageAccount(StorageCredentialsAccountAndKey credentials, Uri tableEndpoint)
        {
            Credentials = credentials;
            TableEndpoint = tableEndpoint;
        }

        public StorageCredentialsAccountAndKey Credentials { get; private set; }

        public Uri TableEndpoint { get; private set; }

        /// <summary>
        /// Reads "AccountName=..;AccountKey=..[;DefaultEndpointsProtocol=..][;TableEndpoint=..]".
        /// </summary>
        public static CloudStorageAccount Parse(string connectionString)
        {
            if (connectionString == null)
            {
                throw new ArgumentNullException("connectionString");
            }
            var parts = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : "", StringComparer.OrdinalIgnoreCase);
            string name, key, endpoint, protocol;
            if (!parts.TryGetValue("AccountName", out name) || !parts.TryGetValue("AccountKey", out key))
            {
                throw new FormatException("AccountName and AccountKey are required");
            }
            var credentials = new StorageCredentialsAccountAndKey(name, key);
            if (parts.TryGetValue("TableEndpoint", out endpoint))
            {
                return new CloudStorageAccount(credentials, new Uri(endpoint));
            }
            return new CloudStorageAccount(credentials, !parts.TryGetValue("DefaultEndpointsProtocol", out protocol) || protocol != "http");
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(TableEndpoint.AbsoluteUri, Credentials);
        }
    }
}
