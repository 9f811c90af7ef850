using Microsoft.WindowsAzure.StorageClient;

namespace PlatformManagement.AzureManagement.Storage
{
    /// <summary>
    /// Columns every diagnostics table has; its PartitionKey holds the UTC ticks of the event.
    /// </summary>
    public abstract class WADTableEntity : TableServiceEntity
    {
        public string DeploymentId { get; set; }

        public string Role { get; set; }

        public string RoleInstance { get; set; }
    }

    /// <summary>
    /// A row of WADPerformanceCountersTable.
    /// </summary>
    public class WADPerformanceCountersTableEntity : WADTableEntity
    {
        public string CounterName { get; set; }

        public double CounterValue { get; set; }
    }

    /// <summary>
    /// A row of WADWindowsEventLogsTable.
    /// </summary>
    public class WADWindowsEventLogEntity : WADTableEntity
    {
        public string ProviderName { get; set; }

        public string Channel { get; set; }

        public int Level { get; set; }

        public int EventId { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A row of WADLogsTable.
    /// </summary>
    public class WADLogsTableEntity : WADTableEntity
    {
    }

    /// <summary>
    /// A row of WADDiagnosticInfrastructureLogsTable.
    /// </summary>
    public class WADDiagnosticInfrastructureLogsTableEntity : WADTableEntity
    {
    }
}
