/*
 * Pages lazily through one storage table over its REST query URL and yields typed rows. Nothing is
 * sent until enumeration starts. Each GetEnumerator call builds a fresh data context and starts
 * again from the first page, so enumerating twice queries twice. Each page is requested and read
 * in full, then yielded row by row, and the continuation headers on its response decide whether
 * another request follows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using SelbeLix.Azure;

namespace TableSee
{
    /// <summary>
    /// Reads a table's rows that match a filter, a page of takeCount rows per request, following
    /// the continuation keys until the last page. Each row keeps its Atom entry in Data.
    /// </summary>
    public class TableReader<T> : IEnumerable<T> where T : TableEntity
    {
        private readonly CloudStorageAccount account;
        private readonly string tableName;
        private readonly string filter;
        private readonly string[] selectColumns;
        private readonly int takeCount;
        private readonly EventHandler<ReadingWritingEntityEventArgs> readingEntityDelegate;

        public TableReader(CloudStorageAccount account, string tableName, string filter, string[] selectColumns, int takeCount, EventHandler<ReadingWritingEntityEventArgs> readingEntityDelegate)
        {
            this.account = account;
            this.tableName = tableName;
            this.filter = filter;
            this.selectColumns = selectColumns;
            this.takeCount = takeCount;
            this.readingEntityDelegate = readingEntityDelegate;
        }

        public IEnumerator<T> GetEnumerator()
        {
            TableServiceContext context = account.CreateCloudTableClient().GetDataServiceContext();
            // NoTracking stops the context from holding every row it reads, so memory does not
            // grow page by page.
            context.MergeOption = MergeOption.NoTracking;
            // This handler is added before the caller's delegate, so the Atom entry is already in
            // Data when that delegate runs.
            context.ReadingEntity += (sender, e) => ((TableEntity)e.Entity).Data = e.Data;
            if (readingEntityDelegate != null)
                context.ReadingEntity += readingEntityDelegate;

            // Both keys are null on the first pass, so the first request carries no continuation.
            string nextPartitionKey = null, nextRowKey = null;
            do
            {
                var options = new List<string> { "$top=" + takeCount };
                if (!string.IsNullOrEmpty(filter))
                    options.Add("$filter=" + Uri.EscapeDataString(filter));
                if (selectColumns != null && selectColumns.Length > 0)
                    options.Add("$select=" + Uri.EscapeDataString(string.Join(",", new[] { "PartitionKey", "RowKey" }.Union(selectColumns))));
                if (nextPartitionKey != null)
                    options.Add("NextPartitionKey=" + Uri.EscapeDataString(nextPartitionKey));
                if (nextRowKey != null)
                    options.Add("NextRowKey=" + Uri.EscapeDataString(nextRowKey));

                var response = (QueryOperationResponse<T>)context.Execute<T>(new Uri(context.BaseUri + "/" + tableName + "()?" + string.Join("&", options)));
                // ToList reads the whole page before its first row is yielded.
                foreach (T row in response.ToList())
                {
                    yield return row;
                }
                // A missing header leaves the key null. Only NextPartitionKey decides whether the
                // loop goes on.
                response.Headers.TryGetValue("x-ms-continuation-NextPartitionKey", out nextPartitionKey);
                response.Headers.TryGetValue("x-ms-continuation-NextRowKey", out nextRowKey);
            }
            while (nextPartitionKey != null);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
