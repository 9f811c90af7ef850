/*
 * The definitions of the asserts and the objects they point at, stored as table entities. Each
 * assert has an integer Id, the link its results carry. The hosted-service health assert names a
 * service and slot; the SQL assert holds a connection string and switches for each check; the
 * diagnostics asserts share a storage account, a deployment id and a time window, and add counter
 * or event-log settings.
 */
using System;
using Microsoft.WindowsAzure.StorageClient;
using SelbeLix.WAP.AzureConnect.Api;

namespace SelbeLix.Data
{
    /// <summary>
    /// An assert's definition; its results carry its Id.
    /// </summary>
    public abstract class AssertBase : TableServiceEntity
    {
        /// <summary>
        /// AssertResult writes this Id, as an invariant-culture string, into the partition key of
        /// every result.
        /// </summary>
        public int Id { get; set; }
    }

    /// <summary>
    /// The hosted service an assert checks, in its subscription.
    /// </summary>
    public class AzureHostedService
    {
        /// <summary>
        /// AzureSubscriptionData comes from the AzureConnect API namespace.
        /// </summary>
        public AzureSubscriptionData AzureSubscription { get; set; }

        public string ServiceName { get; set; }
    }

    /// <summary>
    /// The storage account whose diagnostics tables an assert reads.
    /// </summary>
    public class AzureStorageAccount
    {
        public string AccountName { get; set; }

        /// <summary>
        /// Held as a plain string property, so it is stored with the entity.
        /// </summary>
        public string AccountKey { get; set; }
    }

    public class HostedServiceRoleInstanceHealthAssert : AssertBase
    {
        public AzureHostedService AzureHostedService { get; set; }

        public string DeploymentSlot { get; set; }

        /// <summary>
        /// Per-role percentage of instances expected to be healthy.
        /// </summary>
        public double ExpectedHealthyInstancesPercentPerRole { get; set; }
    }

    public class SqlAzureDbAssert : AssertBase
    {
        public string SqlConnectionId { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// Each check has its own Is flag paired with its threshold or query, so one assert can run
        /// any mix of the three checks.
        /// </summary>
        public bool IsTestDBFreeSpaceThreshold { get; set; }

        public double MinFreeSpaceThresholdPercent { get; set; }

        public bool IsTestDBConnectivity { get; set; }

        public string ConnectivityCheckSqlQuery { get; set; }

        public bool IsTestDBConnectionLimitThreshold { get; set; }

        public int MaxConnectionsThreshold { get; set; }

        /// <summary>
        /// Parses ConnectionString on each call, so a new builder is returned each time; a
        /// malformed string throws ArgumentException.
        /// </summary>
        public System.Data.SqlClient.SqlConnectionStringBuilder GetSqlConnectionBuilder()
        {
            return new System.Data.SqlClient.SqlConnectionStringBuilder(ConnectionString);
        }
    }

    /// <summary>
    /// What the diagnostics asserts share: the account, the deployment and the window, which ends
    /// DataDelay before now and spans Duration.
    /// </summary>
    public abstract class WADTableAssertBase : AssertBase
    {
        public AzureStorageAccount AzureStorageAccount { get; set; }

        public string DeploymentId { get; set; }

        /// <summary>
        /// E.g. with DataDelay 5 minutes and Duration 10 minutes, the window runs from 15 to 5
        /// minutes before now.
        /// </summary>
        public TimeSpan DataDelay { get; set; }

        public TimeSpan Duration { get; set; }
    }

    public class WADPerformanceCountersTableAssert : WADTableAssertBase
    {
        public string CounterName { get; set; }

        /// <summary>
        /// How the counter values in the window are combined before the thresholds are compared.
        /// </summary>
        public MetricAggregateOptions AggregateOption { get; set; }

        public double CounterValueMinThreshold { get; set; }

        public double CounterValueMaxThreshold { get; set; }

        /// <summary>
        /// Presumably inverts the threshold check; the code here only stores the flag.
        /// </summary>
        public bool IsThresholdNegative { get; set; }
    }

    public class WADWindowsEventLogsTableAssert : WADTableAssertBase
    {
        public string RoleName { get; set; }

        public string RoleInstanceName { get; set; }

        /// <summary>
        /// Nullable, so the event-level and event-id filters can each be left unset.
        /// </summary>
        public int? MaxEventLevelToMonitor { get; set; }

        public int? MinEventIdToMonitor { get; set; }

        public int? MaxEventIdToMonitor { get; set; }

        public bool IsMinOccurancePositive { get; set; }

        public int MinOccuranceCount { get; set; }
    }

    /// <summary>
    /// The ways a performance-counter assert can combine the values it reads.
    /// </summary>
    public enum MetricAggregateOptions
    {
        Average,
        Count,
        Sum,
        Min,
        Max
    }
}
