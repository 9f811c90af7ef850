/*
 * Runs configurable health checks against one SQL database over a single opened connection: free
 * space against a minimum percentage, a connectivity query, and the number of open connections
 * against a limit. Assert opens the connection, calls each enabled check in a fixed order and
 * folds their flags into IsSuccess, so a failed check cannot be undone by a later one. Each check
 * catches its own errors, retries its query a few times, records its outcome on the shared result
 * and appends to its message. The outer catch in Assert handles failures in building or opening
 * the connection, and elapsed time is appended on both paths.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using SelbeLix.Data;

namespace AzureManagement.Asserts
{
    public class SqlAzureDbAssertExecutor : AssertExecutorBase
    {
        private SqlAzureDbAssert assert;
        public SqlAzureDbAssertExecutor(AssertBase assertData)
            : base(assertData)
        {
            this.assert = (SqlAzureDbAssert)assertData;
        }

        public override AssertResult Assert(object state)
        {
            SqlAzureDbAssertResult result = new SqlAzureDbAssertResult(assert);
            result.Message = string.Empty;
            // Starts as true, so with no checks enabled the assert passes.
            result.IsSuccess = true;
            var startTime = DateTime.UtcNow;
            try
            {
                // The using block closes the connection even when a check or the open call throws.
                using (var cnxn = new SqlConnection(assert.GetSqlConnectionBuilder().ConnectionString))
                {
                    cnxn.Open();
                    if (assert.IsTestDBFreeSpaceThreshold)
                    {
                        this.CheckFreeSpace(result, cnxn);
                        // The first enabled check sets the flag outright; later checks only keep
                        // it or lower it.
                        result.IsSuccess = result.IsFreeSpaceSuccess;
                    }
                    if (assert.IsTestDBConnectivity)
                    {
                        this.CheckConnectivity(result, cnxn);
                        // If IsSuccess is already false it stays false; otherwise it takes the
                        // connectivity outcome. For example, free space failing and connectivity
                        // passing still gives false.
                        result.IsSuccess = result.IsSuccess ? result.IsConnectivitySuccess : result.IsSuccess;
                    }
                    if (assert.IsTestDBConnectionLimitThreshold)
                    {
                        this.CheckConnectionLimit(result, cnxn);
                        result.IsSuccess = result.IsSuccess ? result.IsConnectionLimitSuccess : result.IsSuccess;
                    }
                }
                var diff = (DateTime.UtcNow - startTime);
                // The elapsed time covers opening the connection and every enabled check.
                result.Message += Environment.NewLine + "Total time: " + diff;
            }
            catch (Exception ex)
            {
                var diff = (DateTime.UtcNow - startTime);
                // Reached when building or opening the connection fails, since each check handles
                // its own exceptions.
                result.Message += Environment.NewLine + "Error getting db info: " + ex.Message;
                result.Message += Environment.NewLine + "Total time: " + diff;
                result.IsSuccess = false;                
            }
            // Set after the try, so it is recorded on both the success and the error path.
            result.EndTime = DateTime.UtcNow;
            return result;
        }

        /// <summary>
        /// Turns the raw sizes from the static overload into a percentage and a pass flag on the
        /// result. Any exception left after that overload's retries ends as a failed free-space
        /// check instead of reaching Assert.
        /// </summary>
        private void CheckFreeSpace(SqlAzureDbAssertResult result, SqlConnection sqlCnxn)
        {
            int maxMB = 0, freeMB = 0;
            try
            {
                CheckFreeSpace(sqlCnxn, out maxMB, out freeMB);
                // The double cast keeps integer division from truncating. Example: maxMB 1024 and
                // freeMB 768 give 768 / 1024 * 100 = 75, which passes a
                // MinFreeSpaceThresholdPercent of 75 or less because the comparison is inclusive.
                var freeSpacePercent = (double)freeMB / maxMB * 100;
                result.FreeSpaceMB = freeMB;
                result.FreeSpacePercent = freeSpacePercent;
                result.MaxSizeMB = maxMB;
                result.IsFreeSpaceSuccess = freeSpacePercent >= assert.MinFreeSpaceThresholdPercent;
                result.Message += string.Format(" Expected Free Size Percent: {0}, Actual Free Size Percent: {1:0.00} ({2} MB Free out of {3} MB)",
                    assert.MinFreeSpaceThresholdPercent, freeSpacePercent, freeMB, maxMB);
            }
            catch (Exception ex)
            {
                result.IsFreeSpaceSuccess = false;
                result.Message += string.Format(" Sql Free Space Testing Failed: {0}", ex.Message);
                Trace.TraceError("Sql Free Space Testing Failed: {0}. For SqlConnectionId: {1}", ex.Message, assert.SqlConnectionId);
            }
                    
        }

        /// <summary>
        /// Counts distinct connections that are joined to sessions on the server, and passes only
        /// while the count is strictly below MaxConnectionsThreshold.
        /// </summary>
        private void CheckConnectionLimit(SqlAzureDbAssertResult result, SqlConnection sqlCnxn)
        {
            try
            {
                // Up to four attempts: failures on the first three are swallowed, and a fourth
                // failure (i = 3) rethrows to the outer catch, which marks the check failed.
                for (int i = 0; i < 4; i++)
                {
                    try
                    {
                        var sql = "SELECT Count(distinct e.connection_id) FROM sys.dm_exec_sessions s INNER JOIN sys.dm_exec_connections e ON s.session_id = e.session_id";
                        var command = new SqlCommand(sql, sqlCnxn);
                        // The COUNT query returns an int, so the direct unboxing cast matches; any
                        // exception here leads to another attempt.
                        result.ConnectionsCount = (int)command.ExecuteScalar();
                        result.IsConnectionLimitSuccess = result.ConnectionsCount < assert.MaxConnectionsThreshold;
                        result.Message += Environment.NewLine +
                            string.Format("Max Connections Threshold: {0}, Actual Connections: {1}", assert.MaxConnectionsThreshold, result.ConnectionsCount);
                        break;
                    }
                    catch (Exception)
                    {
                        if (i > 2) throw;                        
                    }
                }
            }
            catch (Exception ex)
            {
                result.IsConnectionLimitSuccess = false;
                result.Message += Environment.NewLine + string.Format("Sql Connection Limit Testing Failed: {0}", ex.Message);
                Trace.TraceError("Sql Connection Limit Testing Failed: {0}. For SqlConnectionId: {1}", ex.Message, assert.SqlConnectionId);
            }

        }

        /// <summary>
        /// Runs the configured query, or select GETDATE() when none is set, and records success and
        /// elapsed time. Only HasRows of the reader is reported.
        /// </summary>
        private void CheckConnectivity(SqlAzureDbAssertResult result, SqlConnection sqlCnxn)
        {
            // Taken once before the retry loop, so the elapsed time includes any failed attempts
            // before the one that succeeds.
            DateTime startTime = DateTime.UtcNow;
            try
            {

                // Same four-attempt pattern as CheckConnectionLimit: only the fourth failure
                // reaches the outer catch.
                for (int i = 0; i < 4; i++)
                {
                    try
                    {
                        var sql = string.IsNullOrEmpty(assert.ConnectivityCheckSqlQuery) ? "select GETDATE()" : assert.ConnectivityCheckSqlQuery;
                        var command = new SqlCommand(sql, sqlCnxn);
                        var rdr = command.ExecuteReader();
                        // Elapsed time is in DateTime ticks of 100 nanoseconds, so 10,000 ticks is
                        // one millisecond.
                        result.ConnectivityQueryElapsedTicks = (DateTime.UtcNow - startTime).Ticks;
                        result.IsConnectivitySuccess = true;
                        result.Message += Environment.NewLine + string.Format("Sql Connectivity Succeeded. Query Result HasRows: {0}. Elapsed Time: {1}", rdr.HasRows, result.ConnectivityQueryElapsedTicks);
                        // The reader is closed before moving on because the connection is shared
                        // with the next check, and without multiple active result sets a
                        // connection allows only one open reader.
                        rdr.Close();
                        break;
                    }
                    catch (Exception)
                    {
                        if (i > 2) throw;
                    }
                }
            }
            catch (Exception ex)
            {
                result.IsConnectivitySuccess = false;
                result.ConnectivityQueryElapsedTicks = (DateTime.UtcNow - startTime).Ticks;
                result.Message += Environment.NewLine + string.Format("Sql Connectivity Failed: {0}.  Elapsed Time: {1}", ex.Message, result.ConnectivityQueryElapsedTicks);
            }

        }

        /// <summary>
        /// Reads used and maximum size in whole MB, with up to three attempts. A third failure (i =
        /// 2) rethrows to the caller.
        /// </summary>
        private static void CheckFreeSpace(SqlConnection sqlCnxn, out int maxMB, out int freeMB)
        {
            maxMB = 0;
            freeMB = 0;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // Reserved pages are 8 KB each, so the sum times 8.0 / 1024 gives megabytes;
                    // for example, 12,800 pages give 100 MB. The 8.0 literal makes the result a
                    // decimal, which the cast below expects.
                    var sql = "SELECT SUM(reserved_page_count) * 8.0/1024  AS [DBUsedSizeInMB] FROM sys.dm_db_partition_stats";
                    var command = new SqlCommand(sql, sqlCnxn);
                    var dbUsedSizeInMb = (decimal)command.ExecuteScalar();
                    // Rounded half away from zero, so 100.5 MB becomes 101.
                    int usedMB = (int)Math.Round(dbUsedSizeInMb, MidpointRounding.AwayFromZero);
                    // The byte size is cast to BigInt before dividing, so a maximum size of 2 GB or
                    // more fits; the size in MB comes back as a BigInt.
                    var sql2 = "SELECT CAST(DATABASEPROPERTYEX (@dbName , 'MaxSizeInBytes' ) AS BigInt) / 1024 / 1024  AS [DBCapacityInMB]";
                    var command2 = new SqlCommand(sql2, sqlCnxn);
                    // Asks about the database the connection is currently using.
                    command2.Parameters.AddWithValue("@dbName", sqlCnxn.Database);
                    // The scalar is a boxed long and must be unboxed as long before narrowing.
                    // Casting the boxed value straight to int would throw InvalidCastException.
                    maxMB = (int)(long)command2.ExecuteScalar();
                    freeMB = maxMB - usedMB;
                    break;
                }
                catch (Exception)
                {
                    if (i > 1) throw;
                }
            }
        }

    }
}
