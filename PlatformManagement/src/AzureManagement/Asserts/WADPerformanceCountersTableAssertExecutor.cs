/*
 * Checks a performance counter from the diagnostics performance-counter table over a recent time
 * window, and passes when an aggregate of its values falls inside a configured range. The window
 * ends DataDelay before now and spans Duration. The query provider built in the constructor from
 * the storage account and deployment id fetches the rows. ProcessAssert computes the configured
 * aggregate plus the minimum and maximum, and Assert wraps it with timing and turns any exception
 * into a failed result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using PlatformManagement.AzureManagement;
using SelbeLix.Data;
using PlatformManagement.AzureManagement.Storage;
using System.Data.Services.Client;

namespace AzureManagement.Asserts
{
    public class WADPerformanceCountersTableAssertExecutor : AssertExecutorBase
    {
        private WADPerformanceCountersTableAssert assert;
        private AzureEventLogQueryProvider qp;

        public WADPerformanceCountersTableAssertExecutor(AssertBase assertData) : base(assertData)
        {
            this.assert = (WADPerformanceCountersTableAssert)assertData;
            qp = new AzureEventLogQueryProvider(assert.AzureStorageAccount.AccountName, assert.AzureStorageAccount.AccountKey, assert.DeploymentId);
        }

        public override AssertResult Assert(object state)
        {
            WADPerformanceCountersTableAssertResult result = new WADPerformanceCountersTableAssertResult(assert);
            // Example: with DataDelay 5 minutes and Duration 10 minutes, rows are requested from
            // 15 minutes ago up to 5 minutes ago.
            var endTime = DateTime.UtcNow.Subtract(assert.DataDelay);
            var startTime = endTime.Subtract(assert.Duration);
            // Here QueryStartTimestamp records when the query began, not the start of the data
            // window.
            result.QueryStartTimestamp = DateTime.UtcNow;

            try
            {
                ProcessAssert(result, endTime, startTime);
                result.QueryEndTimestamp = DateTime.UtcNow;
                var ts = DateTime.UtcNow - result.QueryStartTimestamp;
                // The query time is placed first, ahead of the message set by ProcessAssert.
                result.Message = "Query Time: " + ts + Environment.NewLine + result.Message;
            }
            catch (Exception ex)
            {
                result.QueryEndTimestamp = DateTime.UtcNow;
                var ts = DateTime.UtcNow - result.QueryStartTimestamp;
                result.IsSuccess = false;
                result.Message = "Query Time: " + ts;
                result.Message += Environment.NewLine + " Error querying logs: '" + ex.Message;
            }

            return result;
        }

        private void ProcessAssert(WADPerformanceCountersTableAssertResult result, DateTime endTime, DateTime startTime)
        {
            var counters = this.qp.GetWADPerfCounters(startTime, endTime, assert.CounterName).ToList();
            // The list is materialized once, so the count and the three aggregations below reuse
            // the same rows rather than querying again.
            result.TotalCount = counters.Count();
            result.IsSuccess = true;
            // With no rows the assert passes and the counter values are left unset.
            if (result.TotalCount > 0)
            {
                result.CounterAggregatedValue = Aggregate(counters, assert.AggregateOption);
                result.CounterMaxValue = Aggregate(counters, SelbeLix.Data.MetricAggregateOptions.Max);
                result.CounterMinValue = Aggregate(counters, SelbeLix.Data.MetricAggregateOptions.Min);

                // Both bounds are inclusive: with min 10 and max 80, an aggregate of 80 passes and
                // 80.1 fails. IsThresholdNegative inverts the outcome, so the assert then passes
                // only when the value lies outside the range.
                var success = result.CounterAggregatedValue >= assert.CounterValueMinThreshold && result.CounterAggregatedValue <= assert.CounterValueMaxThreshold;
                result.IsSuccess = assert.IsThresholdNegative ? !success : success;
            }
        }

        /// <summary>
        /// Any option not listed, as well as Average, falls through to the mean. Callers reach here
        /// only with a non-empty list, since Min, Max and Average throw on an empty sequence.
        /// </summary>
        private double Aggregate(List<WADPerformanceCountersTableEntity> counters, SelbeLix.Data.MetricAggregateOptions metricAggregateOptions)
        {
            switch (metricAggregateOptions)
            {
                case SelbeLix.Data.MetricAggregateOptions.Count:
                    return counters.Count();                    
                case SelbeLix.Data.MetricAggregateOptions.Sum:
                    return counters.Sum(c => c.CounterValue);
                case SelbeLix.Data.MetricAggregateOptions.Min:
                    return counters.Min(c => c.CounterValue);
                case SelbeLix.Data.MetricAggregateOptions.Max:
                    return counters.Max(c => c.CounterValue);
                case SelbeLix.Data.MetricAggregateOptions.Average:
                default:
                    return counters.Average(c => c.CounterValue);
            }

        }

    }
}
