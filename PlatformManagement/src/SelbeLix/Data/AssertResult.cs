/*
 * Table entities for the results of asserts and of the actions they start. Every assert result
 * derives its partition key from the assert's Id and builds a row key that sorts newer results
 * first. The shared base holds the success flag, message and counts; subclasses add what their
 * checks measure. Each class keeps a parameterless constructor beside the one taking an assert.
 */
using System;
using System.Globalization;
using Microsoft.WindowsAzure.StorageClient;

namespace SelbeLix.Data
{
    /// <summary>
    /// One run of an assert, stored in the table named after its class. The partition key groups
    /// an assert's results; the row key orders them newest first.
    /// </summary>
    public abstract class AssertResult : TableServiceEntity
    {
        /// <summary>
        /// The table client needs a parameterless constructor to create instances when reading
        /// rows; keys then come from the stored row.
        /// </summary>
        protected AssertResult()
        {
        }

        /// <summary>
        /// Row key: MaxValue ticks minus now, padded to 19 digits so string order equals numeric
        /// order, e.g. 3155378975999999999 − 638000000000000000 = 2517378975999999999; later runs
        /// give smaller numbers and sort first. The "_" plus a 32-hex-digit Guid keeps two results
        /// in the same tick distinct. Partition key: e.g. Id 42 gives "42".
        /// </summary>
        protected AssertResult(AssertBase assert)
            : base(assert.Id.ToString(CultureInfo.InvariantCulture),
                   (DateTime.MaxValue.Ticks - DateTime.UtcNow.Ticks).ToString("D19") + "_" + Guid.NewGuid().ToString("N"))
        {
            // Also stored as its own int column, so a result can be filtered by AssertId without
            // parsing the partition key.
            AssertId = assert.Id;
        }

        public int AssertId { get; set; }

        public string AgentId { get; set; }

        public string AgentRegionId { get; set; }

        public bool IsSuccess { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// TotalCount and FailureCount are not set here; the code that runs the assert fills them.
        /// </summary>
        public int TotalCount { get; set; }

        public int FailureCount { get; set; }
    }

    public class SimpleRestAssertResult : AssertResult
    {
        public SimpleRestAssertResult()
        {
        }

        public SimpleRestAssertResult(AssertBase assert)
            : base(assert)
        {
        }
    }

    public class FailureDurationAggregateAssertResult : AssertResult
    {
        public FailureDurationAggregateAssertResult()
        {
        }

        public FailureDurationAggregateAssertResult(AssertBase assert)
            : base(assert)
        {
        }
    }

    public class HostedServiceRoleInstanceHealthAssertResult : AssertResult
    {
        public HostedServiceRoleInstanceHealthAssertResult()
        {
        }

        /// <summary>
        /// Each subclass constructor takes its own assert type, so a result can only be built from
        /// the matching assert.
        /// </summary>
        public HostedServiceRoleInstanceHealthAssertResult(HostedServiceRoleInstanceHealthAssert assert)
            : base(assert)
        {
        }
    }

    public class SqlAzureDbAssertResult : AssertResult
    {
        public SqlAzureDbAssertResult()
        {
        }

        public SqlAzureDbAssertResult(SqlAzureDbAssert assert)
            : base(assert)
        {
        }

        /// <summary>
        /// The SQL check fields below are not filled here; the code that runs the assert sets them.
        /// </summary>
        public DateTime EndTime { get; set; }

        public bool IsFreeSpaceSuccess { get; set; }

        public int FreeSpaceMB { get; set; }

        public double FreeSpacePercent { get; set; }

        public int MaxSizeMB { get; set; }

        public bool IsConnectivitySuccess { get; set; }

        /// <summary>
        /// Elapsed time of the connectivity query in ticks, stored as a long.
        /// </summary>
        public long ConnectivityQueryElapsedTicks { get; set; }

        public bool IsConnectionLimitSuccess { get; set; }

        public int ConnectionsCount { get; set; }
    }

    /// <summary>
    /// The query window of a diagnostics assert's run.
    /// </summary>
    public abstract class WADTableAssertResult : AssertResult
    {
        protected WADTableAssertResult()
        {
        }

        protected WADTableAssertResult(AssertBase assert)
            : base(assert)
        {
        }

        /// <summary>
        /// The bounds of the window queried for this run, kept with the result so the data read can
        /// be told apart.
        /// </summary>
        public DateTime QueryStartTimestamp { get; set; }

        public DateTime QueryEndTimestamp { get; set; }
    }

    public class WADPerformanceCountersTableAssertResult : WADTableAssertResult
    {
        public WADPerformanceCountersTableAssertResult()
        {
        }

        public WADPerformanceCountersTableAssertResult(WADPerformanceCountersTableAssert assert)
            : base(assert)
        {
        }

        /// <summary>
        /// The aggregate chosen by the assert's AggregateOption, kept with the raw maximum and
        /// minimum of the same window.
        /// </summary>
        public double CounterAggregatedValue { get; set; }

        public double CounterMaxValue { get; set; }

        public double CounterMinValue { get; set; }
    }

    public class WADWindowsEventLogsTableAssertResult : WADTableAssertResult
    {
        public WADWindowsEventLogsTableAssertResult()
        {
        }

        public WADWindowsEventLogsTableAssertResult(WADWindowsEventLogsTableAssert assert)
            : base(assert)
        {
        }
    }

    /// <summary>
    /// The result of an action that an assert's outcome started.
    /// </summary>
    public abstract class ActionResultBase : TableServiceEntity
    {
        /// <summary>
        /// Links the result to the action that produced it and to that action's assert, by their
        /// ids.
        /// </summary>
        public int SourceActionId { get; set; }

        public int SourceActionAssertId { get; set; }
    }

    public class GenericActionResult : ActionResultBase
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }
    }
}
