/*
 * Counts Windows event log entries from the diagnostics table that match a role, an instance, an
 * event level and an event-id range within a recent window, and compares the count against a
 * minimum occurrence count. The window and the query provider are set up the same way as in the
 * performance counter assert. ProcessAssert decides success, records the window bounds and adds
 * one sample entry to the message. Assert adds the query time and turns exceptions into a failed
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelbeLix.Data;
using PlatformManagement.AzureManagement;
using PlatformManagement.AzureManagement.Storage;

namespace AzureManagement.Asserts
{
    public class WADWindowsEventLogsTableAssertExecutor : AssertExecutorBase
    {
        private WADWindowsEventLogsTableAssert assert;
        private AzureEventLogQueryProvider qp;

        public WADWindowsEventLogsTableAssertExecutor(AssertBase assertData) : base(assertData)
        {
            this.assert = (WADWindowsEventLogsTableAssert)assertData;
            qp = new AzureEventLogQueryProvider(assert.AzureStorageAccount.AccountName, assert.AzureStorageAccount.AccountKey, assert.DeploymentId);
        }

        public override AssertResult Assert(object state)
        {
            WADWindowsEventLogsTableAssertResult result = new WADWindowsEventLogsTableAssertResult(assert);
            var endTime = DateTime.UtcNow.Subtract(assert.DataDelay);
            var startTime = endTime.Subtract(assert.Duration);
            // ProcessAssert overwrites QueryStartTimestamp, so the query time is measured from
            // this local.
            var queryStartTime = DateTime.UtcNow;
            result.QueryStartTimestamp = queryStartTime;

            try
            {
                ProcessAssert(result, endTime, startTime);
                result.QueryEndTimestamp = DateTime.UtcNow;
                var ts = DateTime.UtcNow - queryStartTime;
                result.Message = "Query Time: " + ts + Environment.NewLine + result.Message;
            }
            catch (Exception ex)
            {
                result.QueryEndTimestamp = DateTime.UtcNow;
                var ts = DateTime.UtcNow - queryStartTime;
                result.IsSuccess = false;
                result.Message = "Query Time: " + ts;
                result.Message += Environment.NewLine + " Error querying logs: '" + ex.Message;
            }
            
            return result;
        }

        private void ProcessAssert(WADWindowsEventLogsTableAssertResult result, DateTime endTime, DateTime startTime)
        {
            var windowsLogs = GetLogs(endTime, startTime);
            result.TotalCount = windowsLogs.Count;
            // With IsMinOccurancePositive true, the assert passes when at least MinOccuranceCount
            // entries were found; with it false, it passes only when fewer were found. Example
            // with a count of 5: positive mode and 3 entries fails, with FailureCount 5 - 3 = 2.
            result.IsSuccess = assert.IsMinOccurancePositive ? result.TotalCount >= assert.MinOccuranceCount : result.TotalCount < assert.MinOccuranceCount;
            if (!result.IsSuccess)
            {
                result.FailureCount = assert.MinOccuranceCount - result.TotalCount;
            }

            // The timestamps now describe the data window. On success, Assert then replaces
            // QueryEndTimestamp with the wall-clock finish time.
            result.QueryStartTimestamp = startTime;
            result.QueryEndTimestamp = endTime;
            if (result.TotalCount > 0)
            {
                // Only the first entry returned by the provider is shown as a sample.
                var anyLog = windowsLogs.First();
                var logStr = string.Format("Provider: {0} Channel: {1} Desc: {2}", anyLog.ProviderName, anyLog.Channel, anyLog.Description);
                result.Message += Environment.NewLine + " Sample Log: " + logStr;
            }

        }

        /// <summary>
        /// Takes endTime first but passes the bounds to the provider in start-then-end order.
        /// </summary>
        private List<WADWindowsEventLogEntity> GetLogs(DateTime endTime, DateTime startTime)
        {
            return this.qp.GetWADWindowsEventLog(startTime, endTime, assert.RoleName, assert.RoleInstanceName,
                assert.MaxEventLevelToMonitor, assert.MinEventIdToMonitor, assert.MaxEventIdToMonitor).ToList();
        }

    }
}
