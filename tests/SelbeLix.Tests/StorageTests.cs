/*
 * Integration tests for the table-storage helper, the executors that read diagnostics counter and
 * event-log tables, and assert-result storage, all run against the StorageFixture service. xUnit
 * builds a new instance per test, so each test gets its own GUID as deployment id and row-key
 * prefix. Rows written by one test therefore drop out of another's deployment-filtered queries,
 * even though all tests share the same tables. Rows are stamped with partition keys from recent
 * UTC times, and asserts then read a window expected to cover them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AzureManagement.Asserts;
using AzureManagement.Storage;
using Microsoft.WindowsAzure.StorageClient;
using PlatformManagement.AzureManagement.Storage;
using SelbeLix.Azure;
using SelbeLix.Data;
using Xunit;

namespace SelbeLix.Tests
{
    [Collection("storage")]
    public class StorageTests
    {
        /// <summary>
        /// Entity with one extra property, used to round-trip values through the helper.
        /// </summary>
        public class Sample : TableServiceEntity
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// Empty assert subclass that supplies only an Id for the results written in the
        /// storage-results test.
        /// </summary>
        private class TestAssert : AssertBase
        {
        }

        private readonly AzureStorageHelper helper = new AzureStorageHelper(StorageFixture.Account, StorageFixture.Key);
        /// <summary>
        /// Used as the DeploymentId filter and as the row-key prefix, so keys never collide across
        /// tests.
        /// </summary>
        private readonly string deployment = Guid.NewGuid().ToString("N");
        private readonly AzureStorageAccount storage = new AzureStorageAccount { AccountName = StorageFixture.Account, AccountKey = StorageFixture.Key };

        public StorageTests()
        {
            // TryCreateTable returns false for an existing table, which happens after the first
            // test, so the results are ignored.
            foreach (var table in new[] { "WADPerformanceCountersTable", "WADWindowsEventLogsTable" })
                helper.TryCreateTable(table);
        }

        /// <summary>
        /// Row i is stamped 10+i minutes ago; for values 10, 20, 60 that gives -10, -11 and -12
        /// minutes. An extra "memory" row, whose insert is not asserted, checks that cpu filtering
        /// excludes it.
        /// </summary>
        private void Counters(params double[] values)
        {
            for (int i = 0; i < values.Length; i++)
                Assert.True(helper.TryInsert("WADPerformanceCountersTable", new WADPerformanceCountersTableEntity { PartitionKey = helper.GetUtcTimeTicksString(DateTime.UtcNow.AddMinutes(-10 - i)), RowKey = deployment + i, DeploymentId = deployment, CounterName = "cpu", CounterValue = values[i] }));
            helper.TryInsert("WADPerformanceCountersTable", new WADPerformanceCountersTableEntity { PartitionKey = helper.GetUtcTimeTicksString(DateTime.UtcNow.AddMinutes(-10)), RowKey = deployment + "mem", DeploymentId = deployment, CounterName = "memory", CounterValue = 1000 });
        }

        /// <summary>
        /// The window uses a 5-minute DataDelay and a 15-minute Duration, and the rows from
        /// Counters are expected to fall inside it. Setting negative flips the verdict for a value
        /// inside the band.
        /// </summary>
        private WADPerformanceCountersTableAssertResult CounterAssert(MetricAggregateOptions option, double min, double max, bool negative = false)
        {
            var assert = new WADPerformanceCountersTableAssert { Id = 1, AzureStorageAccount = storage, DeploymentId = deployment, DataDelay = TimeSpan.FromMinutes(5), Duration = TimeSpan.FromMinutes(15), CounterName = "cpu", AggregateOption = option, CounterValueMinThreshold = min, CounterValueMaxThreshold = max, IsThresholdNegative = negative };
            return (WADPerformanceCountersTableAssertResult)new WADPerformanceCountersTableAssertExecutor(assert).Assert(null);
        }

        [Fact]
        public void CounterAssertAggregatesTheWindowAndJudgesTheBand()
        {
            // Before any rows exist, the average assert already succeeds.
            Assert.True(CounterAssert(MetricAggregateOptions.Average, 0, 80).IsSuccess);
            Counters(10, 20, 60);
            var average = CounterAssert(MetricAggregateOptions.Average, 0, 30);
            Assert.True(average.IsSuccess);
            // For 10, 20 and 60: count 3, average 30, min 10, max 60. The average 30 sits on the
            // upper bound and still passes, so the bound is inclusive.
            Assert.Equal(new[] { 3, 30, 10, 60 }, new[] { average.TotalCount, average.CounterAggregatedValue, average.CounterMinValue, average.CounterMaxValue }.Select(Convert.ToInt32).ToArray());
            Assert.False(CounterAssert(MetricAggregateOptions.Average, 0, 30, negative: true).IsSuccess);
            // The max of 60 exceeds 59, so the assert fails.
            Assert.False(CounterAssert(MetricAggregateOptions.Max, 0, 59).IsSuccess);
            // Sum is 10+20+60 = 90; the memory row's 1000 is excluded by the counter name.
            Assert.Equal(90, CounterAssert(MetricAggregateOptions.Sum, 0, 100).CounterAggregatedValue);
            // Count 3 meets a band of exactly 3 to 3.
            Assert.Equal(3, CounterAssert(MetricAggregateOptions.Count, 3, 3).CounterAggregatedValue);
        }

        /// <summary>
        /// Level defaults to 2, and the role is fixed to Web. With positive true, reaching minCount
        /// matches is success; with positive false, reaching it is failure.
        /// </summary>
        private AssertResult EventAssert(bool positive, int minCount, int? level = 2, int? minId = null, int? maxId = null)
        {
            var assert = new WADWindowsEventLogsTableAssert { Id = 2, AzureStorageAccount = storage, DeploymentId = deployment, DataDelay = TimeSpan.FromMinutes(5), Duration = TimeSpan.FromMinutes(15), RoleName = "Web", MaxEventLevelToMonitor = level, MinEventIdToMonitor = minId, MaxEventIdToMonitor = maxId, IsMinOccurancePositive = positive, MinOccuranceCount = minCount };
            return new WADWindowsEventLogsTableAssertExecutor(assert).Assert(null);
        }

        [Fact]
        public void EventLogAssertCountsMatchingEntries()
        {
            int row = 0;
            // Four events: two Web at level 2, one Web at level 4 and one Worker at level 1, all 8
            // minutes old and sharing provider, channel and description.
            foreach (var e in new[] { Tuple.Create("Web", 2, 7031), Tuple.Create("Web", 2, 7034), Tuple.Create("Web", 4, 7031), Tuple.Create("Worker", 1, 7031) })
                helper.TryInsert("WADWindowsEventLogsTable", new WADWindowsEventLogEntity { PartitionKey = helper.GetUtcTimeTicksString(DateTime.UtcNow.AddMinutes(-8)), RowKey = deployment + row++, DeploymentId = deployment, Role = e.Item1, Level = e.Item2, EventId = e.Item3, ProviderName = "SCM", Channel = "System", Description = "stopped" });

            // Role Web and level 2 or lower leave the 7031 and 7034 rows, which meets the minimum
            // of 2.
            var positive = EventAssert(true, 2);
            Assert.True(positive.IsSuccess);
            Assert.Equal(2, positive.TotalCount);
            Assert.Contains("Provider: SCM Channel: System Desc: stopped", positive.Message);
            // With minId alone, 1 of the two matching rows is expected. The 7000 to 7100 range
            // matches both.
            Assert.Equal(1, EventAssert(true, 1, minId: 7031).TotalCount);
            Assert.Equal(2, EventAssert(true, 1, minId: 7000, maxId: 7100).TotalCount);

            // In negative mode the two matches make the assert fail, while FailureCount stays 0.
            var negative = EventAssert(false, 2);
            Assert.False(negative.IsSuccess);
            Assert.Equal(0, negative.FailureCount);
            // With no level limit, three Web rows match, still short of the required 5.
            var tooFew = EventAssert(true, 5, level: null);
            Assert.False(tooFew.IsSuccess);
            Assert.Equal(2, tooFew.FailureCount);
        }

        [Fact]
        public void AssertResultsAreStoredAndReadBackByType()
        {
            // A random id keeps this test's results apart from other result rows when queried by
            // assert id.
            var assert = new TestAssert { Id = new Random().Next(1000, 1000000) };
            // The one-minute margin on each side brackets every write made below.
            var from = DateTime.UtcNow.AddMinutes(-1);
            // The provider stamps its agent and region ids onto results it writes, as checked
            // after the read.
            var provider = new StorageAssertResultProvider("agent", "region");
            provider.Write(new SimpleRestAssertResult(assert) { IsSuccess = true, Message = "simple" });
            // Rows written through this writer are committed by the SaveChanges call below.
            var writer = new TableReaderWriter();
            writer.Write(new FailureDurationAggregateAssertResult(assert) { Message = "duration", FailureCount = 3 });
            writer.Write(new GenericActionResult { PartitionKey = "a", RowKey = Guid.NewGuid().ToString("N"), SourceActionId = assert.Id, SourceActionAssertId = 9, Message = "action" });
            writer.Write(new HostedServiceRoleInstanceHealthAssertResult(new HostedServiceRoleInstanceHealthAssert { Id = assert.Id }) { Message = "health" });
            // The stand-in serves pages of 5 rows: seven results span two pages.
            for (int i = 0; i < 6; i++)
            {
                writer.Write(new SimpleRestAssertResult(assert) { Message = "more" });
                writer.Write(new GenericActionResult { PartitionKey = "a", RowKey = Guid.NewGuid().ToString("N"), SourceActionId = assert.Id, SourceActionAssertId = 10, Message = "more" });
            }
            writer.SaveChanges();
            var to = DateTime.UtcNow.AddMinutes(1);

            // Limit 10 returns the first simple result plus the six "more" ones, so the
            // provider-written row is picked by its message.
            var simple = provider.Get<SimpleRestAssertResult>(assert.Id, null, from, to, 10).Single(r => r.Message == "simple");
            Assert.Equal(new[] { "simple", "agent", "region" }, new[] { simple.Message, simple.AgentId, simple.AgentRegionId });
            // OfType narrows the typed query to the aggregate result type.
            Assert.Equal("duration", provider.Get<FailureDurationAggregateAssertResult>(assert.Id, null, from, to, 10).OfType<FailureDurationAggregateAssertResult>().Single().Message);
            Assert.Equal("health", provider.Get<HostedServiceRoleInstanceHealthAssertResult>(assert.Id, null, from, to, 10).Single().Message);
            Assert.Equal(3, provider.GetFDAAssertResults(assert.Id, null, from, to, 10).Single().FailureCount);
            // The 1 + 6 simple results total 7 and need two pages of 5 to read in full. Limit 6
            // caps the read at 6.
            Assert.Equal(7, provider.GetSimpleRestAssertResults(assert.Id, null, from, to, 10).Count());
            Assert.Equal(6, provider.GetSimpleRestAssertResults(assert.Id, null, from, to, 6).Count());
            // A range starting at `to` begins after every write, so it returns nothing.
            Assert.Empty(provider.GetSimpleRestAssertResults(assert.Id, null, to, to.AddMinutes(1), 10));
            // Action-assert id 9 selects only the "action" row. A null id returns all 7 rows (one
            // with id 9, six with id 10), and id 8 matches none.
            Assert.Equal("action", ((GenericActionResult)provider.GetActionResults<GenericActionResult>(assert.Id, 9, null, from, to, 10).Single()).Message);
            Assert.Equal(7, provider.GetActionResults<GenericActionResult>(assert.Id, null, from, to, 10).Count());
            Assert.Empty(provider.GetActionResults<GenericActionResult>(assert.Id, 8, null, from, to, 10));

            // For SQL results, Get throws NotSupportedException while GetResults returns an empty
            // sequence for the same type.
            Assert.Throws<NotSupportedException>(() => provider.Get<SqlAzureDbAssertResult>(assert.Id, null, from, to, 10));
            Assert.Empty(provider.GetResults<SqlAzureDbAssertResult>(assert.Id, null, from, to, 10));
        }

        [Fact]
        public void HelperOperationsAndTheirMissingCases()
        {
            // The letter prefix keeps the name valid, since table names must begin with a letter;
            // the GUID keeps it unique.
            string table = "T" + deployment;
            Assert.True(helper.TryCreateTable(table));
            Assert.False(helper.TryCreateTable(table));
            List<string> tables;
            Assert.True(helper.TryListTables(out tables) && tables.Contains(table));
            Assert.True(helper.TryInsert(table, new Sample { PartitionKey = "p", RowKey = "1", Name = "one" }));
            // Inserting a key that already exists fails.
            Assert.False(helper.TryInsert(table, new Sample { PartitionKey = "p", RowKey = "1", Name = "again" }));
            Assert.True(helper.TryReplace(table, "p", "1", new Sample { PartitionKey = "p", RowKey = "1", Name = "uno" }));
            // Replace and then Update both succeed on the existing row, leaving the name "eins".
            Assert.True(helper.TryUpdate(table, "p", "1", new Sample { PartitionKey = "p", RowKey = "1", Name = "eins" }));
            Sample sample;
            Assert.True(helper.TryGet(table, "p", "1", out sample));
            Assert.Equal("eins", sample.Name);
            Assert.Equal("eins", helper.Get<Sample>(table, "p", null).ToList().Single().Name);

            Assert.True(helper.TryDelete<Sample>(table, "p", "1"));
            // Once the row is deleted, a second delete, Replace and Update all report false.
            Assert.False(helper.TryDelete<Sample>(table, "p", "1"));
            Assert.False(helper.TryReplace(table, "p", "1", new Sample { PartitionKey = "p", RowKey = "1", Name = "uno" }));
            Assert.False(helper.TryUpdate(table, "p", "1", new Sample { PartitionKey = "p", RowKey = "1", Name = "eins" }));
            // Unlike the other operations, TryGet reports success for a missing row and returns a
            // null entity.
            Assert.True(helper.TryGet(table, "p", "1", out sample));
            Assert.Null(sample);
            Assert.True(helper.TryDeleteTable(table));
            Assert.False(helper.TryDeleteTable(table));
            // Inserting into a deleted table fails.
            Assert.False(helper.TryInsert(table, new Sample { PartitionKey = "p", RowKey = "1" }));
        }

        [Fact]
        public void FilterStringQuotesStringsAndLeavesNumbersBare()
        {
            var from = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The window becomes PartitionKey gt from and le to, each the tick count as a 19-digit
            // zero-padded string; one tick apart, they differ only in the last digit. The
            // deployment id and the String condition are single-quoted with embedded quotes
            // doubled ('a''b', 'O''Brien'). The Numeric condition is left bare, and each condition
            // is joined with its own "and".
            string filter = helper.GetQueryFilterString(from, from.AddTicks(1), "a'b", new[]
            {
                new TableStorageFilterCondition("Role", "O'Brien", "eq", TableQueryValueType.String, "and"),
                new TableStorageFilterCondition("Level", "3", "le", TableQueryValueType.Numeric, "and")
            });
            Assert.Equal("PartitionKey gt '0637134336000000000' and PartitionKey le '0637134336000000001' and DeploymentId eq 'a''b' and Role eq 'O''Brien' and Level le 3", filter);
        }

        [Fact]
        public void TableReaderPagesThroughContinuationsWithSelectedColumns()
        {
            // Adds 12 cpu rows at -10 to -21 minutes plus one memory row, more than two pages of
            // 5, so the reader must follow continuations.
            Counters(Enumerable.Range(1, 12).Select(i => (double)i).ToArray());
            // Filtering on CounterName cpu drops the memory row. "CounterValue" names the only
            // column selected besides the keys.
            var rows = helper.GetTableReader<TableEntity>("WADPerformanceCountersTable", DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, deployment, new[] { new TableStorageFilterCondition("CounterName", "cpu", "eq", TableQueryValueType.String, "and") }, "CounterValue").ToList();
            Assert.Equal(12, rows.Count);
            Assert.Equal(12, rows.Select(r => r.RowKey).Distinct().Count());
            // The header lists the selected column and then the two keys, each followed by a
            // comma. Each CSV line ends with its row key in the same way.
            Assert.Equal("CounterValue,PartitionKey,RowKey,", rows[0].CsvHeader);
            Assert.EndsWith("," + rows[0].RowKey + ",", rows[0].Csv);
        }
    }
}
