using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using AzureManagement.Storage;
using SelbeLix.Data;
using TableSee;
using TableEntity = SelbeLix.Azure.TableEntity;

namespace PlatformManagement.AzureManagement.Storage
{
    using Microsoft.WindowsAzure;
    using Microsoft.WindowsAzure.StorageClient;
    using System.Data.Services.Client;

    /// <summary>
    /// A utility class that enables common operations on Azure storage such as create, update, delete, get and set on the table.
    /// </summary>
    public class AzureStorageHelper
    {
        /// <summary>
        /// Reads the connection string from appSettings; a missing key passes null to Parse, which
        /// throws.
        /// </summary>
        public AzureStorageHelper(string configurationSettingName = "StorageConnectionString")
            : this(CloudStorageAccount.Parse(ConfigurationManager.AppSettings[configurationSettingName]))
        {

        }
        public AzureStorageHelper(string accountName, string accountKey)
            : this(new CloudStorageAccount(new StorageCredentialsAccountAndKey(accountName, accountKey), false))
        {
        }

        public AzureStorageHelper(CloudStorageAccount storageAccount)
        {
            this.StorageAccount = storageAccount;
            this.Client = StorageAccount.CreateCloudTableClient();
            // Failed storage calls are retried up to 4 times, 2 seconds apart, before an exception
            // reaches the callers below.
            this.Client.RetryPolicy = RetryPolicies.Retry(4, TimeSpan.FromSeconds(2));
        }
        /// <summary>
        /// Gets the storage account
        /// </summary>
        public CloudStorageAccount StorageAccount { get; set; }
        /// <summary>
        /// Gets the storage account name
        /// </summary>
        public string AccountName { get { return StorageAccount.Credentials.AccountName; } }
        /// <summary>
        /// The table client to use when using the Table Storage
        /// </summary>
        private CloudTableClient Client { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to use the ticks as is.
        /// </summary>
        /// <value>
        /// <c>true</c> if use ticks as is; otherwise, <c>false</c>.
        /// </value>
        public bool IsTicksAsIs { get; set; }
        /// <summary>
        /// Tries to create the specified table name.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <returns>True if the table was created, otherwise false</returns>
        public bool TryCreateTable(string tableName)
        {
            try
            {
                this.Client.CreateTable(tableName);
                return true;
            }
            catch (StorageClientException ex)
            {
                // Conflict means the table already exists, which is reported as false; any other
                // failure is rethrown.
                if (ex.StatusCode == HttpStatusCode.Conflict)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Tries to return the tables list.
        /// </summary>
        /// <param name="tableList">IEnumerable of strings that contains the list of table names</param>
        /// <returns>True of the table list was returned successfully, otherwise false</returns>
        public bool TryListTables(out List<string> tableList)
        {
            tableList = new List<string>();
            try
            {
                var results = this.Client.ListTables();
                if (results != null) tableList.AddRange(results);
                return true;
            }
            catch (StorageClientException ex)
            {
                // Only NotFound turns into false; on that path tableList stays empty but not null.
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }
        }


        /// <summary>
        /// Tries to delete the specified table.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <returns>True of the file was deleted, otherwise false</returns>
        public bool TryDeleteTable(string tableName)
        {
            try
            {
                this.Client.DeleteTable(tableName);
                return true;
            }
            catch (StorageClientException ex)
            {
                // A table that is already gone reports false instead of throwing.
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Tries to insert the specified entity.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="obj">The instance of the entity that is to be inserted</param>
        /// <returns>True of the entity was inserted, otherwise false</returns>
        public bool TryInsert(string tableName, object obj)
        {
            try
            {
                var context = this.Client.GetDataServiceContext();
                context.AddObject(tableName, obj);
                context.SaveChanges();
                return true;
            }
            catch (DataServiceRequestException)
            {
                return false;
            }
            catch (StorageClientException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Tries to get the specified entity.
        /// </summary>
        /// <typeparam name="T">The type of the entity</typeparam>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="partitionKey">The partition key of the entity</param>
        /// <param name="rowKey">The row key of the entity</param>
        /// <param name="entity">When the method returns, contains the entity if found, otherwise null</param> 
        /// <returns>True if the entity was found, otherwise false</returns>
        public bool TryGet<T>(string tableName, string partitionKey, string rowKey, out T entity) where T : TableServiceEntity
        {
            try
            {
                var context = this.Client.GetDataServiceContext();
                var gets = from e in context.CreateQuery<T>(tableName)
                           where e.PartitionKey == partitionKey
                              && e.RowKey == rowKey
                           select e;

                // A missing entity still returns true with entity null, so callers must check
                // entity as well as the result.
                entity = gets.FirstOrDefault();
                return true;
            }
            catch (DataServiceRequestException)
            {
                entity = null;
                return false;
            }
            catch (StorageClientException ex)
            {
                entity = null;
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }

        }

        /// <summary>
        /// Tries to get the specified entities.
        /// </summary>
        /// <typeparam name="T">The type of the entities</typeparam>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="partitionKey">The partition key of the entity (optional)</param>
        /// <param name="rowKey">The row key of the entity (optional)</param>
        /// <returns>An IQueryable of the entity that was found</returns>
        public IQueryable<T> Get<T>(string tableName, string partitionKey, string rowKey) where T : TableServiceEntity
        {
            var context = this.Client.GetDataServiceContext();

            IQueryable<T> query = null;

            //return the one element
            if (!String.IsNullOrEmpty(partitionKey) && !String.IsNullOrEmpty(rowKey))
            {
                query = (from e in context.CreateQuery<T>(tableName)
                         where e.PartitionKey == partitionKey
                             && e.RowKey == rowKey
                         select e);
            }
            else if (!String.IsNullOrEmpty(partitionKey))
            {
                query = from e in context.CreateQuery<T>(tableName)
                        where e.PartitionKey == partitionKey
                        select e;
            }

            else if (!String.IsNullOrEmpty(rowKey))
            {
                query = from e in context.CreateQuery<T>(tableName)
                        where e.RowKey == rowKey
                        select e;
            }

            else
            {
                query = from e in context.CreateQuery<T>(tableName)
                        select e;
            }

            return query;
        }

        /// <summary>
        /// Gets the specified entities from the table in the specified date interval.
        /// </summary>
        /// <typeparam name="T">The type of the entities</typeparam>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="fromDateTime">From date and time.</param>
        /// <param name="toDateTime">To date and time.</param>
        /// <param name="deploymentId">The (short) deployment id to filter by.</param>
        /// <param name="additionalFilters">Additional filter conditions to use (other than date)</param>
        /// <returns>IQueryable of the entities that were found</returns>
        public IQueryable<T> Get<T>(string tableName, DateTime fromDateTime, DateTime toDateTime, string deploymentId = null, IEnumerable<TableStorageFilterCondition> additionalFilters = null)
        {
            // Passes the empty static handler, so the context's ReadingEntity event always has a
            // subscriber on this path even though the handler does nothing.
            return this.Get<T>(tableName, fromDateTime, toDateTime, TableServiceContextReadingEntity, deploymentId, additionalFilters);
        }

        /// <summary>
        /// Gets the specified entities from the table in the specified date interval.
        /// </summary>
        /// <typeparam name="T">The type of the entities</typeparam>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="fromDateTime">From date and time.</param>
        /// <param name="toDateTime">To date and time.</param>
        /// <param name="readingEntityDelegate">Handler attached to the context's ReadingEntity event (optional)</param>
        /// <param name="deploymentId">The (short) deployment id to filter by.</param>
        /// <param name="additionalFilters">Additional filter conditions to use (other than date)</param>
        /// <returns>IQueryable results of entities that were found</returns>
        public IQueryable<T> Get<T>(string tableName, DateTime fromDateTime, DateTime toDateTime, EventHandler<ReadingWritingEntityEventArgs> readingEntityDelegate, string deploymentId = null, IEnumerable<TableStorageFilterCondition> additionalFilters = null)
        {
            var context = this.Client.GetDataServiceContext();

            var query = context.CreateQuery<T>(tableName);
            // The handler is attached to this query's own context only, and only when one is
            // supplied; each call gets a fresh context, so handlers do not build up across calls.
            if (readingEntityDelegate != null)
                context.ReadingEntity += readingEntityDelegate;

            var queryFilterString = GetQueryFilterString(fromDateTime, toDateTime, deploymentId, additionalFilters);

            // The filter goes in as a raw $filter option rather than through a LINQ Where, so the
            // string-based range and extra conditions pass to the service unchanged.
            query = query.AddQueryOption("$filter", queryFilterString) as DataServiceQuery<T>;
           
            return query;
        }

        public TableReader<T> GetTableReader<T>(string tableName, DateTime fromDateTime, DateTime toDateTime, string deploymentId = null, IEnumerable<TableStorageFilterCondition> additionalFilters = null, params string[] selectColumns) where T : TableEntity
        {
            return GetTableReader<T>(tableName, fromDateTime, toDateTime, null, deploymentId, additionalFilters, selectColumns);
        }

        public TableReader<T> GetTableReader<T>(string tableName, DateTime fromDateTime, DateTime toDateTime, EventHandler<ReadingWritingEntityEventArgs> readingEntityDelegate, string deploymentId = null, IEnumerable<TableStorageFilterCondition> additionalFilters = null, params string[] selectColumns) where T : TableEntity
        {
            var queryFilterString = GetQueryFilterString(fromDateTime, toDateTime, deploymentId, additionalFilters);
            // Reads are paged at TakeCountPerRequest, 1000 rows per request, using the same filter
            // string as the queryable overloads.
            return new TableReader<T>(StorageAccount, tableName, queryFilterString, selectColumns, TakeCountPerRequest, readingEntityDelegate);
        }

        public string GetQueryFilterString(DateTime fromDateTime, DateTime toDateTime, string deploymentId, IEnumerable<TableStorageFilterCondition> additionalFilters)
        {
            // The range is exclusive at the start and inclusive at the end: a record keyed exactly
            // at fromDateTime is left out, one keyed exactly at toDateTime is kept. The comparison
            // is between strings, so both bounds must use the same padding as the stored
            // PartitionKeys.
            var queryFilterString = string.Format("PartitionKey gt '{0}' and PartitionKey le '{1}'",
                GetUtcTimeTicksString(fromDateTime), GetUtcTimeTicksString(toDateTime));
            if (!string.IsNullOrEmpty(deploymentId))
            {
                // Single quotes are doubled so a quote inside the id stays inside the OData string
                // literal instead of ending it; for example "a'b" becomes 'a''b'.
                queryFilterString += string.Format(" and DeploymentId eq '{0}'", deploymentId.Replace("'", "''"));
            }

            if (additionalFilters != null)
            {
                foreach (var tableStorageFilterCondition in additionalFilters)
                {
                    // Each condition's string is appended directly, so it has to carry its own
                    // leading " and " and be valid OData filter syntax; nothing here checks or
                    // escapes it.
                    queryFilterString += tableStorageFilterCondition.ToString(); // begins with ' and ...'
                }
            }
            return queryFilterString;
        }

        public static void TableServiceContextReadingEntity(object sender, ReadingWritingEntityEventArgs e)
        {
        }
        /// <summary>
        /// Gets the query table that can be used for typed queries.
        /// </summary>
        /// <typeparam name="T">The type of the entities in the query (the type of the table)</typeparam>
        /// <param name="tableName">Name of the table.</param>
        /// <returns>A query that can be used for linq queries</returns>
        public DataServiceQuery<T> Query<T>(string tableName) where T : TableServiceEntity
        {
            var context = this.Client.GetDataServiceContext();
            return context.CreateQuery<T>(tableName);
        }

        /// <summary>
        /// Tries to replace the specified entity (the entity will be completely overwritten).
        /// </summary>
        /// <typeparam name="T">The type of the entity</typeparam>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="partitionKey">The partition key.</param>
        /// <param name="rowKey">The row key.</param>
        /// <param name="obj">The new entity to be replaced.</param>
        /// <returns>True of the entity was replaced, otherwise false</returns>
        public bool TryReplace<T>(string tableName, string partitionKey, string rowKey, T obj) where T : TableServiceEntity
        {
            try
            {
                var context = this.Client.GetDataServiceContext();
                var getUpdateQuery = from e in context.CreateQuery<T>(tableName)
                                     where e.PartitionKey == partitionKey
                                        && e.RowKey == rowKey
                                     select e;

                // The stored entity is loaded first and then overwritten in place, because the
                // context can only update an object it is tracking. A missing entity gives false
                // with no request sent.
                var dbEntity = getUpdateQuery.FirstOrDefault();
                if (dbEntity == null)
                {
                    return false;
                }

                var objType = obj.GetType();
                var properties = objType.GetProperties();
                // Every public property is copied, including PartitionKey, RowKey and Timestamp,
                // so the keys and timestamp in obj end up on the tracked entity.
                foreach (var propertyInfo in properties)
                {
                    propertyInfo.SetValue(dbEntity, propertyInfo.GetValue(obj, null), null);
                }
                context.UpdateObject(dbEntity);
                // ReplaceOnUpdate writes the whole entity, so stored properties that obj's type
                // lacks are removed.
                context.SaveChanges(SaveChangesOptions.ReplaceOnUpdate);
                return true;
            }
            catch (DataServiceRequestException)
            {
                return false;
            }
            catch (StorageClientException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Tries to update the specified entity.
        /// </summary>
        /// <typeparam name="T">The type of the entity</typeparam>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="partitionKey">The partition key.</param>
        /// <param name="rowKey">The row key.</param>
        /// <param name="obj">The object indicating the updates</param>
        /// <returns>True of the entity was updated, otherwise</returns>
        public bool TryUpdate<T>(string tableName, string partitionKey, string rowKey, T obj) where T : TableServiceEntity
        {
            try
            {
                var context = this.Client.GetDataServiceContext();
                var getUpdateQuery = from e in context.CreateQuery<T>(tableName)
                                     where e.PartitionKey == partitionKey
                                        && e.RowKey == rowKey
                                     select e;

                var dbEntity = getUpdateQuery.FirstOrDefault();
                // A missing entity cannot be updated, so false is returned with no request sent.
                if (dbEntity == null)
                {
                    return false;
                }

                var objType = obj.GetType();
                var properties = objType.GetProperties();
                foreach (var propertyInfo in properties)
                {
                    propertyInfo.SetValue(dbEntity, propertyInfo.GetValue(obj, null), null);
                }
                context.UpdateObject(dbEntity);
                // Without ReplaceOnUpdate the save merges, so stored properties that obj's type
                // lacks are kept.
                context.SaveChanges();
                return true;
            }
            catch (DataServiceRequestException)
            {
                return false;
            }
            catch (StorageClientException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Tries to delete the specified entity
        /// </summary>
        /// <typeparam name="T">The type of the entity</typeparam>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="partitionKey">The partition key.</param>
        /// <param name="rowKey">The row key.</param>
        /// <returns>True of the entity was deleted, otherwise false</returns>
        public bool TryDelete<T>(string tableName, string partitionKey, string rowKey) where T : TableServiceEntity
        {
            try
            {
                var context = this.Client.GetDataServiceContext();
                var getDeleteQuery = from e in context.CreateQuery<T>(tableName)
                                     where e.PartitionKey == partitionKey
                                        && e.RowKey == rowKey
                                     select e;

                var entityToDelete = getDeleteQuery.FirstOrDefault();
                // Deletion needs a tracked entity; when the lookup finds nothing, false is
                // returned with no request sent.
                if (entityToDelete != null)
                {
                    context.DeleteObject(entityToDelete);
                    context.SaveChanges();
                    return true;
                }
                return false;
            }
            catch (DataServiceRequestException)
            {
                return false;
            }
            catch (StorageClientException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }

        }

        #region helper methods

        private static readonly String DateTimeFormatString = GetDateTimeFormatString();

        public static String IndexKeySeperator { get { return "___"; } }

        public static String PaddedZero { get { return FixedLengthString(0); } }

        public static String PaddedMax { get { return FixedLengthString(long.MaxValue); } }

        public static String GetPartitionKey(int i, DateTime to)
        {
            // Builds a key such as "0000000000000000003___" followed by the 19-digit UTC ticks of
            // the time, so keys group by index first and then sort by time within each index.
            return FixedLengthString(i) + IndexKeySeperator + FixedLengthString(to.ToUniversalTime().Ticks);
        }

        public static string GetDateTimeFormatString()
        {
            // Format specifier is "D" plus the digit count of DateTime.MaxValue.Ticks, so every
            // tick string zero-pads to the same width; fixed-width keys compare as strings in the
            // same order as the ticks they hold, which the PartitionKey range filter relies on.
            return "D" + DateTime.MaxValue.Ticks.ToString().Length;
        }

        public string GetUtcTimeTicksString(DateTime t)
        {
            // With IsTicksAsIs set, ticks are written without padding; string comparison then only
            // orders correctly between values of the same digit count, so this must match how the
            // stored keys were written.
            if (IsTicksAsIs)
            {
                return t.ToUniversalTime().Ticks.ToString();
            }
            return t.ToUniversalTime().Ticks.ToString(DateTimeFormatString);
        }

        public static DateTime GetDateTimeValueFromUtcString(string ticksString)
        {
            // The string is parsed as raw ticks and marked UTC; it must hold digits only, since
            // Int64.Parse throws on the separator or other text.
            return new DateTime(Int64.Parse(ticksString), DateTimeKind.Utc);
        }

        public static string RemoveUnsafeCharacters(string counterName)
        {
            // These characters are stripped because table storage does not allow them in
            // PartitionKey or RowKey values.
            var removeFromCounterName = new[] { "/", "\\", "#", "?" };
            foreach (var s in removeFromCounterName)
            {
                counterName = counterName.Replace(s, string.Empty);
            }
            return counterName;
        }

        public static string FixedLengthString(long input)
        {
            // Pads to 19 digits, the length of long.MaxValue, so any non-negative long fits with
            // no truncation; negative values get a leading minus sign and will not sort with the
            // rest.
            return input.ToString("D19", System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion
        private const int TakeCountPerRequest = 1000;
    }


}
