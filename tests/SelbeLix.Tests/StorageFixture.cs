/*
 * Test fixture that launches the Python table-storage service on port 31103. The account name and
 * key are passed joined by a colon, with a page size of 5. It waits until the port accepts
 * connections, and Dispose kills the process if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SelbeLix.Tests
{
    /// <summary>
    /// Starts the table-storage stand-in at the address App.config names, with pages of 5 rows so
    /// that reads cross continuations.
    /// </summary>
    public class StorageFixture : IDisposable
    {
        /// <summary>
        /// StorageTests passes these same two values to AzureStorageHelper and AzureStorageAccount,
        /// so they must match what the service was started with.
        /// </summary>
        public const string Account = "selbelix";
        public const string Key = "c2VsYmVsaXgtdGFibGUta2V5";
        private readonly Process process;

        public StorageFixture()
        {
            var root = ManagementFixture.FindRoot();
            var info = new ProcessStartInfo("python3", Path.Combine(root, "stubs", "TableStorage", "table_storage.py") + " 31103 " + Account + ":" + Key + " --page 5") { UseShellExecute = false, RedirectStandardOutput = true };
            process = Process.Start(info);
            // Only standard output is redirected, and it is drained so the child cannot block on a
            // full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            ManagementFixture.WaitFor("http://127.0.0.1:31103/");
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
        }
    }

    [CollectionDefinition("storage")]
    public class StorageCollection : ICollectionFixture<StorageFixture>
    {
    }
}
