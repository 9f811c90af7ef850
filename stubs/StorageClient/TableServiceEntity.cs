// Stand-in for the old Azure storage SDK's table entity, which is not served: the keys and
// timestamp every table row has.
using System;
using System.Data.Services.Common;

namespace Microsoft.WindowsAzure.StorageClient
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableServiceEntity
    {
        protected TableServiceEntity()
        {
        }

        protected TableServiceEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
