// Stand-in for the old Azure storage SDK's table client, which is not served: creates, lists and
// deletes tables over the table service's REST calls and hands out signed contexts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudTableClient
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Meta = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private static readonly XNamespace Data = "http://schemas.microsoft.com/ado/2007/08/dataservices";

        private readonly string baseAddress;
        private readonly StorageCredentialsAccountAndKey credentials;

        public CloudTableClient(string baseAddress, StorageCredentialsAccountAndKey credentials)
        {
            this.baseAddress = baseAddress.TrimEnd('/');
            this.credentials = credentials;
            // This stub does not retry by default, unlike the SDK client, whose default policy
            // retries with exponential backoff.
            RetryPolicy = RetryPolicies.Retry(0, TimeSpan.Zero);
        }

        public RetryPolicy RetryPolicy { get; set; }

        public TableServiceContext GetDataServiceContext()
        {
            return new TableServiceContext(baseAddress, credentials);
        }

        public void CreateTable(string tableName)
        {
            var entry = new XElement(Atom + "entry",
                new XAttribute(XNamespace.Xmlns + "m", Meta), new XAttribute(XNamespace.Xmlns + "d", Data),
                new XElement(Atom + "title"), new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                new XElement(Atom + "author", new XElement(Atom + "name")), new XElement(Atom + "id"),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"),
                    new XElement(Meta + "properties", new XElement(Data + "TableName", tableName))));
            Send("POST", "/Tables", entry.ToString());
        }

        /// <summary>
        /// Creates the table; false when it was there already.
        /// </summary>
        public bool CreateTableIfNotExist(string tableName)
        {
            try
            {
                CreateTable(tableName);
                return true;
            }
            catch (StorageClientException ex)
            {
                if (ex.StatusCode == HttpStatusCode.Conflict)
                    return false;
                throw;
            }
        }

        public IEnumerable<string> ListTables()
        {
            // Only the first reply is read; the SDK client follows continuation tokens until it
            // has listed every table.
            var feed = XDocument.Parse(Send("GET", "/Tables", null));
            return feed.Descendants(Data + "TableName").Select(e => e.Value).ToList();
        }

        public void DeleteTable(string tableName)
        {
            Send("DELETE", "/Tables('" + tableName + "')", null);
        }

        /// <summary>
        /// Deletes the table; false when there was none.
        /// </summary>
        public bool DeleteTableIfExist(string tableName)
        {
            try
            {
                DeleteTable(tableName);
                return true;
            }
            catch (StorageClientException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }
        }

        private string Send(string method, string path, string body)
        {
            return RetryPolicy.Execute(() =>
            {
                var request = (HttpWebRequest)WebRequest.Create(baseAddress + path);
                request.Method = method;
                request.Headers["x-ms-version"] = "2009-09-19";
                credentials.SignRequestLite(request);
                try
                {
                    if (body != null)
                    {
                        request.ContentType = "application/atom+xml";
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        using (var stream = request.GetRequestStream())
                        {
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response == null)
                        throw;
                    throw new StorageClientException(response.StatusCode, ex.Message, ex);
                }
            });
        }
    }
}
