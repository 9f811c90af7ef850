/*
 * Reads and writes Azure table entities through one TableServiceContext. Each read filters on an
 * id and a timestamp window, then follows the service's continuation headers page by page until
 * the requested count is reached. Write queues entities on the context, and SaveChanges flushes
 * them after 100 adds or once the last save is 30 seconds old. Writing, saving and table creation
 * or deletion all share one lock. Both constructors set tableClient as a side effect of
 * GetTableServiceContext, and Write and DeleteTable depend on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Configuration;
using System.Data.Services.Client;
using SelbeLix.Data;
using System.Threading;

namespace SelbeLix.Azure
{
    /// <summary>
    /// Holds a single service context per instance. Writes are serialized by tableSaveLock, while
    /// reads take no lock.
    /// </summary>
    public class TableReaderWriter
    {
        /// <summary>
        /// Shared across all instances and filled on first use by ResolveType.
        /// </summary>
        private static Dictionary<string, Type> resolveTypes;
        CloudTableClient tableClient;
        TableServiceContext context;
        CloudStorageAccount _account;
        DateTime lastSavedTimestamp;
        int _addedCount = 0;

        /// <summary>
        /// Per-table flag that lets CreateTableIfNotExist call the service once per table name
        /// until DeleteTable resets it.
        /// </summary>
        Dictionary<string, bool> _isTableCreated = new Dictionary<string, bool>();
        private object tableSaveLock = new object();

        public TableReaderWriter(string storageConnectionString = "StorageConnectionString")
        {
            context = GetTableServiceContext(storageConnectionString);
        }

        public TableReaderWriter(CloudStorageAccount account)
        {
            _account = account;
            context = GetTableServiceContext(account);
        }

        /// <summary>
        /// Returns at most count results for one assert whose Timestamp is after
        /// lastProcessedResultTimestamp and up to toTimeStamp. For example, 10:00 to 10:05 skips a
        /// 10:00 entry and includes a 10:05 one. A lastKnownPartitionKey starts the read at that
        /// partition.
        /// </summary>
        public IEnumerable<T> ReadTable<T>(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : AssertResult
        {
            // Without a row key, only NextPartitionKey is sent, so the first page starts at the
            // beginning of that partition.
            ContinuationToken nextPageContinuationToken = string.IsNullOrEmpty(lastKnownPartitionKey) ? null : new ContinuationToken { PartitionKey = lastKnownPartitionKey };

            // The table name is the entity type's name, matching what Write uses. Take(count) caps
            // each page, not the whole result.
            DataServiceQuery<T> firstPageQuery = context.CreateQuery<T>(typeof(T).Name).Where(s => s.AssertId == assertId && s.Timestamp > lastProcessedResultTimestamp && s.Timestamp <= toTimeStamp).Take(count) as DataServiceQuery<T>;
            List<T> results = new List<T>();

            // Pages are read until count entries are in hand or the service sends no continuation.
            do
            {
                // AddQueryOption returns a new query, so starting again from the unmodified
                // first-page query each time keeps the paging options from piling up on one query.
                DataServiceQuery<T> query = firstPageQuery;
                if (nextPageContinuationToken != null)
                {
                    query = query.AddQueryOption("NextPartitionKey", nextPageContinuationToken.PartitionKey);
                    if (nextPageContinuationToken.RowKey != null)
                    {
                        query = query.AddQueryOption("NextRowKey", nextPageContinuationToken.RowKey);
                    }
                }

                IEnumerable<T> list = query.Execute();

                QueryOperationResponse response = list as QueryOperationResponse;
                results.AddRange(list);

                // The service sends a continuation header whenever more entities may follow. A
                // page can be empty yet still carry one, and the loop then goes on.
                if (response.Headers.ContainsKey("x-ms-continuation-NextPartitionKey"))
                {
                    nextPageContinuationToken = new ContinuationToken();

                    nextPageContinuationToken.PartitionKey = response.Headers["x-ms-continuation-NextPartitionKey"];

                    if (response.Headers.ContainsKey("x-ms-continuation-NextRowKey"))
                    {
                        nextPageContinuationToken.RowKey = response.Headers["x-ms-continuation-NextRowKey"];
                    }
                }
                else
                {
                    nextPageContinuationToken = null;
                }
            }
            while (nextPageContinuationToken != null && results.Count < count);

            return results.Take(count);
        }

        /// <summary>
        /// Filters on the source action and the timestamp window. Paging is handled by
        /// ReadTableEntities.
        /// </summary>
        public IEnumerable<T> ReadActionResults<T>(int sourceActionId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : ActionResultBase
        {
            ContinuationToken nextPageContinuationToken = null;

            DataServiceQuery<T> query = context.CreateQuery<T>(typeof(T).Name).Where(s => s.SourceActionId == sourceActionId && s.Timestamp > lastProcessedResultTimestamp && s.Timestamp <= toTimeStamp).Take(count) as DataServiceQuery<T>;
            
            // The token and the query are changed by the call, but neither is read again here.
            return ReadTableEntities<T>(ref nextPageContinuationToken, ref query, count);
        }

        /// <summary>
        /// Adds the source action assert id to the filter of the overload above.
        /// </summary>
        public IEnumerable<T> ReadActionResults<T>(int sourceActionId, int sourceActionAssertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : ActionResultBase
        {
            ContinuationToken nextPageContinuationToken = null;
            
            DataServiceQuery<T> query = context.CreateQuery<T>(typeof(T).Name).Where(s => s.SourceActionId == sourceActionId && s.SourceActionAssertId == sourceActionAssertId && s.Timestamp > lastProcessedResultTimestamp && s.Timestamp <= toTimeStamp).Take(count) as DataServiceQuery<T>;

            return ReadTableEntities<T>(ref nextPageContinuationToken, ref query, count);
        }

        /// <summary>
        /// Reads page after page until count entries are in hand or the service sends no
        /// continuation. Both arguments are by ref: the query is replaced by the last page's, which
        /// carries the paging options, and the token is refreshed from each response.
        /// </summary>
        static IEnumerable<T> ReadTableEntities<T>(ref ContinuationToken nextPageContinuationToken, ref DataServiceQuery<T> query, int count) where T : ActionResultBase
        {
            DataServiceQuery<T> firstPageQuery = query;
            List<T> results = new List<T>();
            do
            {
                // Rebuilt from the first-page query on every pass so that paging options from the
                // previous page are not carried over.
                query = firstPageQuery;
                if (nextPageContinuationToken != null)
                {
                    query = query.AddQueryOption("NextPartitionKey", nextPageContinuationToken.PartitionKey);
                    if (nextPageContinuationToken.RowKey != null)
                    {
                        query = query.AddQueryOption("NextRowKey", nextPageContinuationToken.RowKey);
                    }
                }

                IEnumerable<T> list = query.Execute();

                QueryOperationResponse response = list as QueryOperationResponse;
                // Appends the whole page before the count check, and the Take below trims any
                // overshoot.
                results.AddRange(list);

                if (response.Headers.ContainsKey("x-ms-continuation-NextPartitionKey"))
                {
                    nextPageContinuationToken = new ContinuationToken();

                    nextPageContinuationToken.PartitionKey = response.Headers["x-ms-continuation-NextPartitionKey"];

                    if (response.Headers.ContainsKey("x-ms-continuation-NextRowKey"))
                    {
                        nextPageContinuationToken.RowKey = response.Headers["x-ms-continuation-NextRowKey"];
                    }
                }
                else
                {
                    nextPageContinuationToken = null;
                }
            }
            while (nextPageContinuationToken != null && results.Count < count);

            return results.Take(count);
        }

        /// <summary>
        /// The table name comes from the runtime type of the object, so each entity class goes to
        /// its own table, and ResolveType can map it back on read.
        /// </summary>
        public void Write(object t)
        {
            string tableName = t.GetType().Name;

            lock (tableSaveLock)
            {
                // Checked under the lock, as DeleteTable clears the flag under it.
                CreateTableIfNotExist(tableName);
                context.AddObject(tableName, t);

                // lastSavedTimestamp starts at DateTime.MinValue, so the first Write saves at
                // once. After that, a save happens when 100 adds pile up or the last save is over
                // 30 seconds old. That is checked only when Write runs. SaveChanges takes the same
                // lock again, which Monitor allows on the same thread.
                if (++_addedCount >= 100 || lastSavedTimestamp + TimeSpan.FromSeconds(30) < DateTime.UtcNow)
                {
                    SaveChanges();
                }
            }
        }

        /// <summary>
        /// The caller must hold tableSaveLock. A missing key and a false flag both lead to the
        /// create call.
        /// </summary>
        void CreateTableIfNotExist(string tableName)
        {
            if(!_isTableCreated.ContainsKey(tableName) || !_isTableCreated[tableName])
            {
                // tableClient is set by GetTableServiceContext in either constructor.
                tableClient.CreateTableIfNotExist(tableName);
                _isTableCreated[tableName] = true;
            }
        }

        public void DeleteTable(string tableName)
        {
            lock (tableSaveLock)
            {
                tableClient.DeleteTableIfExist(tableName);
                // Clearing the flag makes the next Write to this table create it again.
                _isTableCreated[tableName] = false;
            }
        }

        public void SaveChanges()
        {
            lock (tableSaveLock)
            {
                // The loop runs up to four attempts: the check retryCount++ < 3 passes for 0, 1
                // and 2, so a fourth attempt fails the check and leaves retryCount at 4.
                int retryCount = 0;
                do
                {
                    try
                    {
                        // ContinueOnError makes the service go on with the remaining changes when
                        // one fails.
                        context.SaveChanges(SaveChangesOptions.ContinueOnError);
                        // These are reset only on success. After a failure the trigger condition
                        // in Write still holds, so the next Write tries to save again.
                        _addedCount = 0;
                        lastSavedTimestamp = DateTime.UtcNow;
                        return;
                    }
                    catch (System.Net.WebException ex)
                    {
                        System.Diagnostics.Trace.TraceError("Error saving results to table: {0}", ex);
                        // Network errors and timeouts wait 5 seconds and retry while holding the
                        // lock, which blocks other writers during the wait.
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                    catch (TimeoutException ex)
                    {
                        System.Diagnostics.Trace.TraceError("Error saving results to table: {0}", ex);
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError("Error saving results to table. Will not retry: {0}", ex);
                        // Any other exception ends the loop at once and falls through to the
                        // message below.
                        break;
                    }
                }
                while (retryCount++ < 3);

                // Also reached after a non-retried exception, with retryCount then showing how
                // many retries came before it.
                System.Diagnostics.Trace.TraceError("Error saving results to table. Gave up after {0} retries", retryCount);
            }
        }

        public TableServiceContext GetTableServiceContext(string storageConnectionString = "StorageConnectionString")
        {
            // The argument is an appSettings key whose value holds the connection string, not the
            // connection string itself.
            CloudStorageAccount account = CloudStorageAccount.Parse(ConfigurationManager.AppSettings[storageConnectionString]);

            return GetTableServiceContext(account);
        }

        public TableServiceContext GetTableServiceContext(CloudStorageAccount account)
        {
            // Replaces the shared tableClient field on each call, and Write and DeleteTable use
            // whichever client was set last.
            tableClient = new CloudTableClient(account.TableEndpoint.AbsoluteUri, account.Credentials);

            TableServiceContext svcContext = tableClient.GetDataServiceContext();
            
            // Disable object tracking
            svcContext.MergeOption = MergeOption.NoTracking;

            // Lets results read from the service map to the right entity class by name.
            svcContext.ResolveType = ResolveType;
            // Service requests through this context are retried up to 5 times with exponential
            // backoff, on top of the retry loop in SaveChanges.
            svcContext.RetryPolicy = RetryPolicies.RetryExponential(5, RetryPolicies.DefaultClientBackoff);

            return svcContext;
        }

        private static void OnReadingEntity(object sender, ReadingWritingEntityEventArgs args)
        {
        }

        static void context_WritingEntity(object sender, ReadingWritingEntityEventArgs e)
        {
        }

        public static Type ResolveType(string entityName)
        {
            // Takes the second dot-separated segment of the name, so "ns.SimpleRestAssertResult"
            // gives "SimpleRestAssertResult". A name with no dot throws IndexOutOfRangeException.
            string typeName = entityName.Split(new char[]{'.'}, StringSplitOptions.RemoveEmptyEntries)[1];

            // Built once and shared by all instances; only these four types resolve. The map is
            // filled before it is published, so a reader never sees it half built.
            if(resolveTypes == null)
            {
                var types = new Dictionary<string,Type>();
                types.Add(typeof(SimpleRestAssertResult).Name, typeof(SimpleRestAssertResult));
                types.Add(typeof(FailureDurationAggregateAssertResult).Name, typeof(FailureDurationAggregateAssertResult));
                types.Add(typeof(HostedServiceRoleInstanceHealthAssertResult).Name, typeof(HostedServiceRoleInstanceHealthAssertResult));
                types.Add(typeof(GenericActionResult).Name, typeof(GenericActionResult));
                resolveTypes = types;
            }

            // A name outside the four mapped types throws KeyNotFoundException.
            return resolveTypes[typeName];
        }
    }
}
