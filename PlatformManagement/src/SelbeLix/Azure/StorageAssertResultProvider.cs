/*
 * Stores and reads assert and action results in table storage through one TableReaderWriter. That
 * reader-writer is built from the "StorageConnectionString" setting. Write stamps results that
 * have no agent with this provider's agent and region before storing them. Reads go through typed
 * ReadTable or ReadActionResults calls. Get<T> lets read errors pass to the caller. The other read
 * methods catch every exception and return an empty list, so a failed read looks the same as no
 * results. TableEntity wraps a raw Atom entry and turns its properties into a dictionary, XML or
 * CSV text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Services.Client;
using System.Collections;
using System.Xml.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Xml;
using System.Data.Services.Common;
using SelbeLix.Data;

namespace SelbeLix.Azure
{
    // This class gives us the ability to give storage information to the TableReaderWriter
    public class StorageAssertResultProvider : IAssertResultProvider
    {
        /// <summary>
        /// Each provider instance creates its own reader-writer, keyed by the connection setting
        /// name.
        /// </summary>
        TableReaderWriter tableReaderWriter = new TableReaderWriter("StorageConnectionString");

        public StorageAssertResultProvider(string agentId, string agentRegionId)
        {
            AgentId = agentId;
            AgentRegionId = agentRegionId;
        }

        #region IAssertResultProvider Members
        public void Write(AssertResult result)
        {
            // Agent and region are filled together, and only when AgentId is null or empty. A
            // result that already has an AgentId keeps its own region, even an empty one.
            if(string.IsNullOrEmpty(result.AgentId))
            {
                result.AgentId = AgentId;
                result.AgentRegionId = AgentRegionId;
            }

            tableReaderWriter.Write(result);
        }

        /// <summary>
        /// Dispatches on the exact type of T. Only SimpleRestAssertResult,
        /// FailureDurationAggregateAssertResult and HostedServiceRoleInstanceHealthAssertResult are
        /// supported, and any other type, including a subclass of these, throws
        /// NotSupportedException. Read failures are not caught here.
        /// </summary>
        public IEnumerable<AssertResult> Get<T>(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : AssertResult
        {
            if (typeof(T) == typeof(SimpleRestAssertResult))
            {
                return tableReaderWriter.ReadTable<SimpleRestAssertResult>(assertId, lastKnownPartitionKey, lastProcessedResultTimestamp, toTimeStamp, count);
            }
            else if (typeof(T) == typeof(FailureDurationAggregateAssertResult))
            {
                return tableReaderWriter.ReadTable<FailureDurationAggregateAssertResult>(assertId, lastKnownPartitionKey, lastProcessedResultTimestamp, toTimeStamp, count);
            }
            else if (typeof(T) == typeof(HostedServiceRoleInstanceHealthAssertResult))
            {
                return tableReaderWriter.ReadTable<HostedServiceRoleInstanceHealthAssertResult>(assertId, lastKnownPartitionKey, lastProcessedResultTimestamp, toTimeStamp, count);
            }
            else
                throw new NotSupportedException(string.Format("Result Type: {0} not supported", typeof(T).FullName));
        }

        /// <summary>
        /// Any exception from the read gives an empty list, with no sign of the error.
        /// </summary>
        public IEnumerable<T> GetResults<T>(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : AssertResult
        {
            try
            {
                return tableReaderWriter.ReadTable<T>(assertId, lastKnownPartitionKey, lastProcessedResultTimestamp, toTimeStamp, count);
            }
            catch (Exception)
            {
                return new List<T>();
            }
        }

        public IEnumerable<SimpleRestAssertResult> GetSimpleRestAssertResults(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count)
        {
            try
            {
                return tableReaderWriter.ReadTable<SimpleRestAssertResult>(assertId, lastKnownPartitionKey, lastProcessedResultTimestamp, toTimeStamp, count);
            }
            catch (Exception)
            {
                return new List<SimpleRestAssertResult>();
            }
        }

        public IEnumerable<FailureDurationAggregateAssertResult> GetFDAAssertResults(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count)
        {
            try
            {
                return tableReaderWriter.ReadTable<FailureDurationAggregateAssertResult>(assertId, lastKnownPartitionKey, lastProcessedResultTimestamp, toTimeStamp, count);
            }
            catch (Exception)
            {
                return new List<FailureDurationAggregateAssertResult>();
            }
        }

        public string AgentId { get; set; }

        public string AgentRegionId { get; set; }


        /// <summary>
        /// Reads action results by source action id. Any failure gives an empty list.
        /// </summary>
        public IEnumerable<ActionResultBase> GetActionResults<T>(int sourceActionId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : ActionResultBase
        {
            try
            {
                return tableReaderWriter.ReadActionResults<T>(sourceActionId, lastKnownPartitionKey, lastProcessedResultTimestamp, toTimeStamp, count);
            }
            catch (Exception)
            {
                return new List<ActionResultBase>();
            }
        }

        /// <summary>
        /// Same as the overload above, also filtered by the source action assert id.
        /// </summary>
        public IEnumerable<ActionResultBase> GetActionResults<T>(int sourceActionId, int sourceActionAssertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : ActionResultBase
        {
            try
            {
                return tableReaderWriter.ReadActionResults<T>(sourceActionId, sourceActionAssertId, lastKnownPartitionKey, lastProcessedResultTimestamp, toTimeStamp, count);
            }
            catch (Exception)
            {
                return new List<ActionResultBase>();
            }
        }

        #endregion
    }

    /// <summary>
    /// The pair PartitionKey plus RowKey is the entity key for the data services client.
    /// </summary>
    [DataServiceKey("PartitionKey", "RowKey")]
    public class TableEntity
    {
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }

        internal XElement Data { get; set; }
        /// <summary>
        /// Parses Data on every access. It takes the children of atom:content/m:properties, keyed
        /// by local name. Data must be set, or this throws NullReferenceException. Two properties
        /// with the same local name make ToDictionary throw ArgumentException.
        /// </summary>
        internal IDictionary<string, string> Properties
        {
            get
            {
                var x = from el in Data
                                           .Descendants(Constants.atom + "content")
                                           .Elements(Constants.meta + "properties")
                                           .Elements()
                        select new KeyValuePair<string, string>(el.Name.LocalName, el.Value);
                return x.ToDictionary(kv => kv.Key, kv => kv.Value);
            }
        }

        internal string Xml
        {
            get
            {
                return Data.ToString();
            }
        }

        /// <summary>
        /// Joins the property values with a comma after each one, so values "a" and "b" give
        /// "a,b,". Values are appended as is.
        /// </summary>
        internal string Csv
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in Properties.Values)
                {
                    sb.Append(item + ",");
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Same format as Csv but over property names. It reparses Data separately, so each call
        /// rebuilds the dictionary.
        /// </summary>
        internal string CsvHeader
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (var column in Properties.Keys)
                {
                    sb.Append(column + ",");
                }

                return sb.ToString();
            }
        }
    }    
}
