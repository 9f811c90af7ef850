/*
 * Plain property bags with no serialization attributes. BaseInfo holds the fields that resource
 * summaries share, and SqlDBInfo adds database edition, size limits, current size, server and free
 * space.
 */
using System;

namespace SelbeLix.WAP.AzureConnect.ApiClient.DataContracts
{

    public class BaseInfo
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string SubscriptionId { get; set; }
        public string SubscriptionName { get; set; }
        public string Region { get; set; }
        public string Url { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class SqlDBInfo : BaseInfo
    {
        public string Edition { get; set; }
        public int MaxSizeGB { get; set; }
        public double MaxSizeMB { get; set; }
        public double SizeMB { get; set; }
        public string Server { get; set; }
        /// <summary>
        /// FreePercent is stored as given. Nothing here derives it from SizeMB and MaxSizeMB.
        /// </summary>
        public double FreePercent { get; set; }


    }
}
