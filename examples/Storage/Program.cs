/*
 * Main takes a storage account name and a base64 key, and first drops every table the run writes
 * to, so rows from earlier runs don't mix in. It seeds performance-counter and event-log rows at
 * times relative to one captured `now`, some under the Deployment id and some under "other", and
 * runs the two WAD asserts over them. It then writes assert and action results through the result
 * provider and a TableReaderWriter, and reads them back within a window of one minute either side.
 * Finally it exercises the table helper's create, insert, get, replace, update, delete and
 * filtered reads on a Samples table.
 */
using System;
using System.Linq;
using AzureManagement.Asserts;
using AzureManagement.Storage;
using Microsoft.WindowsAzure.StorageClient;
using PlatformManagement.AzureManagement.Storage;
using SelbeLix.Azure;
using SelbeLix.Data;

// Runs the storage jobs against the table-storage stand-in named in App.config, on rows it writes
// first:   Storage.Example.exe ACCOUNT BASE64KEY
class Program
{
    /// <summary>
    /// The row shape used for the Samples table's insert, get, replace, update and delete calls.
    /// </summary>
    public class Sample : TableServiceEntity
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }

    /// <summary>
    /// Stamped on the seeded rows and given to both asserts and to the filtered reads; rows under
    /// "other" exist only to be told apart from these.
    /// </summary>
    const string Deployment = "a1b2c3";

    static void Main(string[] args)
    {
        string account = args[0], key = args[1];
        var helper = new AzureStorageHelper(account, key);
        foreach (var table in new[] { "WADPerformanceCountersTable", "WADWindowsEventLogsTable", "Samples", "SimpleRestAssertResult", "FailureDurationAggregateAssertResult", "GenericActionResult" })
            helper.TryDeleteTable(table);

        Console.WriteLine("== Diagnostics rows");
        helper.TryCreateTable("WADPerformanceCountersTable");
        helper.TryCreateTable("WADWindowsEventLogsTable");
        var now = DateTime.UtcNow;
        // Counts minute from 20 down to 6, so there are 15 timestamps with two rows each. This
        // deployment's values run 50 down to 36 (mean 43, inside 0 to 80), while every "other" row
        // is 99, above the assert's maximum of 80.
        for (int minute = 20; minute > 5; minute--)
        {
            var time = now.AddMinutes(-minute);
            foreach (var deployment in new[] { Deployment, "other" })
                helper.TryInsert("WADPerformanceCountersTable", new WADPerformanceCountersTableEntity { PartitionKey = helper.GetUtcTimeTicksString(time), RowKey = deployment + "_cpu", DeploymentId = deployment, Role = "WebRole", RoleInstance = "WebRole_IN_0", CounterName = @"\Processor(_Total)\% Processor Time", CounterValue = deployment == Deployment ? 30 + minute : 99 });
        }
        helper.TryInsert("WADWindowsEventLogsTable", new WADWindowsEventLogEntity { PartitionKey = helper.GetUtcTimeTicksString(now.AddMinutes(-10)), RowKey = "1", DeploymentId = Deployment, Role = "WebRole", RoleInstance = "WebRole_IN_0", ProviderName = "Service Control Manager", Channel = "System", Level = 2, EventId = 7031, Description = "The service terminated unexpectedly." });
        helper.TryInsert("WADWindowsEventLogsTable", new WADWindowsEventLogEntity { PartitionKey = helper.GetUtcTimeTicksString(now.AddMinutes(-9)), RowKey = "2", DeploymentId = Deployment, Role = "WebRole", RoleInstance = "WebRole_IN_0", ProviderName = "Application", Channel = "Application", Level = 4, EventId = 1000, Description = "Started." });
        Console.WriteLine("Tables: {0}", string.Join(", ", ListTables(helper)));

        Console.WriteLine("== WAD asserts");
        var storage = new AzureStorageAccount { AccountName = account, AccountKey = key };
        var counterAssert = new WADPerformanceCountersTableAssert { Id = 10, AzureStorageAccount = storage, DeploymentId = Deployment, DataDelay = TimeSpan.FromMinutes(5), Duration = TimeSpan.FromMinutes(15), CounterName = @"\Processor(_Total)\% Processor Time", AggregateOption = MetricAggregateOptions.Average, CounterValueMinThreshold = 0, CounterValueMaxThreshold = 80 };
        var counters = (WADPerformanceCountersTableAssertResult)new WADPerformanceCountersTableAssertExecutor(counterAssert).Assert(null);
        Console.WriteLine("Counter assert: success {0}, {1} rows, average {2}, min {3}, max {4}", counters.IsSuccess, counters.TotalCount, counters.CounterAggregatedValue, counters.CounterMinValue, counters.CounterMaxValue);
        var eventAssert = new WADWindowsEventLogsTableAssert { Id = 11, AzureStorageAccount = storage, DeploymentId = Deployment, DataDelay = TimeSpan.FromMinutes(5), Duration = TimeSpan.FromMinutes(15), RoleName = "WebRole", MaxEventLevelToMonitor = 2, MinEventIdToMonitor = 7000, MaxEventIdToMonitor = 7100, IsMinOccurancePositive = false, MinOccuranceCount = 1 };
        var events = new WADWindowsEventLogsTableAssertExecutor(eventAssert).Assert(null);
        // This drops the message's first line. If Message had no newline, IndexOf would return -1
        // and Substring would throw ArgumentOutOfRangeException.
        Console.WriteLine("Event-log assert (no service errors allowed): success {0}, {1} found, failure count {2}{3}", events.IsSuccess, events.TotalCount, events.FailureCount, events.Message.Substring(events.Message.IndexOf(Environment.NewLine)));

        Console.WriteLine("== Assert results");
        var provider = new StorageAssertResultProvider("agent-1", "west-europe");
        // The reads below use from and to, one minute either side of the writes, so the rows just
        // written fall inside the window.
        var from = DateTime.UtcNow.AddMinutes(-1);
        // Id 5 on both results matches the assert id passed to every read below.
        provider.Write(new SimpleRestAssertResult(new SimpleRestAssertBase { Id = 5 }) { IsSuccess = true, Message = "200 OK", TotalCount = 1 });
        var writer = new TableReaderWriter();
        writer.Write(new FailureDurationAggregateAssertResult(new SimpleRestAssertBase { Id = 5 }) { IsSuccess = false, Message = "down for 2 minutes", FailureCount = 2 });
        writer.Write(new GenericActionResult { PartitionKey = "7", RowKey = Guid.NewGuid().ToString("N"), SourceActionId = 7, SourceActionAssertId = 5, IsSuccess = true, Message = "restarted" });
        // Runs before any read, so the two rows written by the writer are in storage before the
        // provider queries for them.
        writer.SaveChanges();
        var to = DateTime.UtcNow.AddMinutes(1);
        foreach (var r in provider.Get<SimpleRestAssertResult>(5, null, from, to, 10).Concat(provider.Get<FailureDurationAggregateAssertResult>(5, null, from, to, 10)))
            Console.WriteLine("{0}: assert {1} agent {2}/{3} success {4} '{5}'", r.GetType().Name, r.AssertId, r.AgentId, r.AgentRegionId, r.IsSuccess, r.Message);
        Console.WriteLine("Typed: {0} simple, {1} failure-duration", provider.GetSimpleRestAssertResults(5, null, from, to, 10).Count(), provider.GetFDAAssertResults(5, null, from, to, 10).Count());
        foreach (GenericActionResult a in provider.GetActionResults<GenericActionResult>(7, 5, null, from, to, 10))
            Console.WriteLine("Action {0} for assert {1}: {2}", a.SourceActionId, a.SourceActionAssertId, a.Message);

        Console.WriteLine("== Table helper");
        helper.TryCreateTable("Samples");
        Console.WriteLine("Create again: {0}", helper.TryCreateTable("Samples"));
        Console.WriteLine("Insert: {0}", helper.TryInsert("Samples", new Sample { PartitionKey = "p", RowKey = "1", Name = "one", Value = 1 }));
        Sample sample;
        // Arguments are evaluated left to right, so TryGet fills sample before sample.Name is
        // read.
        Console.WriteLine("Get: {0} {1}", helper.TryGet("Samples", "p", "1", out sample), sample.Name);
        Console.WriteLine("Replace: {0}", helper.TryReplace("Samples", "p", "1", new Sample { PartitionKey = "p", RowKey = "1", Name = "uno", Value = 10 }));
        Console.WriteLine("Update: {0}", helper.TryUpdate("Samples", "p", "1", new Sample { PartitionKey = "p", RowKey = "1", Name = "eins", Value = 11 }));
        Console.WriteLine("By partition: {0}", string.Join(", ", helper.Get<Sample>("Samples", "p", null).ToList().Select(s => s.Name + "=" + s.Value)));
        // Both deletes run in order; the second one targets the row the first just removed.
        Console.WriteLine("Delete: {0}, again: {1}", helper.TryDelete<Sample>("Samples", "p", "1"), helper.TryDelete<Sample>("Samples", "p", "1"));
        Console.WriteLine("Get missing: {0} {1}", helper.TryGet("Samples", "p", "1", out sample), sample == null ? "null" : sample.Name);
        Console.WriteLine("Insert into missing table: {0}", helper.TryInsert("NoSuchTable", new Sample { PartitionKey = "p", RowKey = "1" }));
        // The condition is Level le 2 (OData "less than or equal"), compared as a number. Of the
        // two seeded events, both within the 30-minute window, only the level 2 event 7031
        // satisfies it.
        var errors = helper.Get<WADWindowsEventLogEntity>("WADWindowsEventLogsTable", now.AddMinutes(-30), now, Deployment, new[] { new TableStorageFilterCondition("Level", "2", "le", TableQueryValueType.Numeric, "and") }).ToList();
        Console.WriteLine("Errors in the last 30 minutes: {0}", string.Join(", ", errors.Select(e => e.EventId + " " + e.Description)));
        // Only the CounterName and CounterValue columns are named for the reader's rows.
        var reader = helper.GetTableReader<TableEntity>("WADPerformanceCountersTable", now.AddMinutes(-30), now, Deployment, null, "CounterName", "CounterValue");
        var rows = reader.ToList();
        // rows[0] throws if the reader returned nothing.
        Console.WriteLine("Table reader: {0} rows\n{1}\n{2}", rows.Count, rows[0].CsvHeader, rows[0].Csv);
        Console.WriteLine("Delete table: {0}, again: {1}", helper.TryDeleteTable("Samples"), helper.TryDeleteTable("Samples"));
    }

    class SimpleRestAssertBase : AssertBase
    {
    }

    /// <summary>
    /// The bool returned by TryListTables is ignored, and the out list is returned as it is.
    /// </summary>
    static System.Collections.Generic.List<string> ListTables(AzureStorageHelper helper)
    {
        System.Collections.Generic.List<string> tables;
        helper.TryListTables(out tables);
        return tables;
    }
}
