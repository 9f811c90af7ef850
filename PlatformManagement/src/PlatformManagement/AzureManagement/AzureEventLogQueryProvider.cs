/*
 * Queries the WAD diagnostics tables named in each method (event logs, trace logs, diagnostic
 * infrastructure logs and performance counters) for one deployment over a time window. Each public
 * query builds a list of TableStorageFilterCondition objects and passes it, with a fixed table
 * name, the time range and DeploymentId, to the shared AzureStorageHelper, which performs the
 * table read. The two event-log queries share their optional filters through GetEventIDFilters,
 * and the other two build their lists inline.
 */
using System;
using System.Collections.Generic;
using AzureManagement.Storage;
using PlatformManagement.AzureManagement.Storage;

namespace PlatformManagement.AzureManagement
{
    public class AzureEventLogQueryProvider
    {
        private readonly AzureStorageHelper _tableHelper;
        /// <summary>
        /// Read on every query, so changing it sends later queries to another deployment without
        /// building a new provider.
        /// </summary>
        public string DeploymentId { get; set; }

        public AzureEventLogQueryProvider(AzureStorageHelper tableHelper, string deploymentId)
        {
            _tableHelper = tableHelper;
            DeploymentId = deploymentId;
        }

        /// <summary>
        /// Builds its own AzureStorageHelper from the storage account name and key.
        /// </summary>
        public AzureEventLogQueryProvider(string accountName, string accountKey, string deploymentId)
            : this(new AzureStorageHelper(accountName, accountKey), deploymentId)
        {
        }

        public IEnumerable<WADWindowsEventLogEntity> GetWADWindowsEventLog(DateTime fromDateTime, DateTime toDateTime,
            string roleName = null, string roleInstanceName = null, int? eventLevel = null,
            int? minEventId = null, int? maxEventId = null)
        {
            // Optional arguments left null add no condition, so a call with only the time range is
            // limited by the range and DeploymentId alone.
            var filterConditions = GetEventIDFilters(roleName, roleInstanceName, eventLevel, minEventId, maxEventId);

            return _tableHelper
                .Get<WADWindowsEventLogEntity>("WADWindowsEventLogsTable", fromDateTime, toDateTime, DeploymentId, filterConditions);
        }

        public IEnumerable<WADLogsTableEntity> GetWADLogs(DateTime fromDateTime, DateTime toDateTime,
            string roleName = null, string roleInstanceName = null, int? eventLevel = null,
            int? minEventId = null, int? maxEventId = null)
        {
            var filterConditions = GetEventIDFilters(roleName, roleInstanceName, eventLevel, minEventId, maxEventId);

            return _tableHelper
                .Get<WADLogsTableEntity>("WADLogsTable", fromDateTime, toDateTime, DeploymentId, filterConditions);
        }

        public IEnumerable<WADDiagnosticInfrastructureLogsTableEntity> GetWADDiagInfraLog(DateTime fromDateTime, DateTime toDateTime)
        {
            // No extra conditions: an empty list is passed rather than null, so the helper gets
            // the time range and deployment only.
            var filterConditions = new List<TableStorageFilterCondition>();

            return _tableHelper
                .Get<WADDiagnosticInfrastructureLogsTableEntity>("WADDiagnosticInfrastructureLogsTable", fromDateTime, toDateTime, DeploymentId, filterConditions);
        }

        public IEnumerable<WADPerformanceCountersTableEntity> GetWADPerfCounters(DateTime fromDateTime, DateTime toDateTime, string counterName)
        {
            var filterConditions = new List<TableStorageFilterCondition>();
            // The condition is added even when counterName is null or empty.
            filterConditions.Add(new TableStorageFilterCondition("CounterName", counterName, "eq", TableQueryValueType.String, "and"));

            return _tableHelper
                .Get<WADPerformanceCountersTableEntity>("WADPerformanceCountersTable", fromDateTime, toDateTime, DeploymentId, filterConditions);
        }

        /// <summary>
        /// Adds conditions in a fixed order: Role, RoleInstance, Level, then EventId. Each one gets
        /// "and" as its last argument. Null or empty strings and null numbers add nothing.
        /// </summary>
        private static List<TableStorageFilterCondition> GetEventIDFilters(string roleName, string roleInstanceName,
            int? eventLevel, int? minEventId, int? maxEventId)
        {
            var filterConditions = new List<TableStorageFilterCondition>();

            if (!string.IsNullOrEmpty(roleName))
            {
                filterConditions.Add(new TableStorageFilterCondition("Role", roleName, "eq", TableQueryValueType.String, "and"));
            }

            if (!string.IsNullOrEmpty(roleInstanceName))
            {
                filterConditions.Add(new TableStorageFilterCondition("RoleInstance", roleInstanceName, "eq", TableQueryValueType.String, "and"));
            }

            if (eventLevel.HasValue)
            {
                // "le" keeps entries at or below the given level. For example, eventLevel 2
                // matches levels 1 and 2.
                filterConditions.Add(new TableStorageFilterCondition("Level", eventLevel.ToString(), "le", TableQueryValueType.Numeric, "and"));
            }

            // With both bounds set, the range is inclusive: min 100 and max 200 add EventId ge 100
            // and EventId le 200.
            if (minEventId.HasValue && maxEventId.HasValue)
            {
                filterConditions.Add(new TableStorageFilterCondition("EventId", minEventId.ToString(), "ge", TableQueryValueType.Numeric, "and"));
                filterConditions.Add(new TableStorageFilterCondition("EventId", maxEventId.ToString(), "le", TableQueryValueType.Numeric, "and"));
            }
            else if (minEventId.HasValue)
            {
                // A single bound is an exact match, not an open range: minEventId 100 alone gives
                // EventId eq 100, and the same holds for a lone maxEventId.
                filterConditions.Add(new TableStorageFilterCondition("EventId", minEventId.ToString(), "eq", TableQueryValueType.Numeric, "and"));
            }
            else if (maxEventId.HasValue)
            {
                filterConditions.Add(new TableStorageFilterCondition("EventId", maxEventId.ToString(), "eq", TableQueryValueType.Numeric, "and"));
            }

            return filterConditions;
        }
    }
}
