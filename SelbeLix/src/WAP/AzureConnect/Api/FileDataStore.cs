/*
 * Keeps the list of Azure subscriptions in memory and saves it to one file under bin\app_data,
 * encrypted through DataProtector with the purpose "FDS". It also keeps an append-only CSV audit
 * log. One shared instance, reached through Data, loads the file when it is created. Each
 * successful add, import, update or delete then changes the list under _cacheLock and rewrites the
 * whole file through SaveData, which then clears the dashboard controller's cache. The audit
 * methods are static and use their own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.WAP.AzureConnect.Api
{
    public class FileDataStore : IAzureSubscriptionsOperations
    {
        const String dataStoreFileName = @"bin\app_data\FileDataStore.xml";
        const String auditLogFileName = @"bin\app_data\AuditLogs.csv";

        private String filePath;

        static FileDataStore _singletonData = null;

        /// <summary>
        /// The store is created on the first read and then reused; the constructor is private, so
        /// this property is the only way to get a store.
        /// </summary>
        public static FileDataStore Data
        {
            get
            {
                if (_singletonData == null)
                {
                    _singletonData = new FileDataStore();
                }
                return _singletonData;
            }
        }

        /// <summary>
        /// The in-memory copy of the file; the load, import, add, delete, get and update methods
        /// only touch it while holding the static _cacheLock.
        /// </summary>
        List<AzureSubscription> _cache = new List<AzureSubscription>();
        static object _cacheLock = new object();


        private FileDataStore()
        {
            // The path is resolved against the application base directory, so the file sits in
            // bin\app_data under the site root.
            this.filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataStoreFileName);
            try
            {
                this.LoadData();
            }
            catch (Exception)
            {
                //ignore - load data will fail for the first time
            }
        }

        public void LoadData()
        {
            lock (_cacheLock)
            {
                // With no file yet, the cache stays as it is, which is empty on a first start.
                if (File.Exists(filePath))
                {
                    try
                    {
                        // Read the file
                        var encryptedData = File.ReadAllBytes(filePath);
                        // Unprotect (decrypt) bytes
                        var decryptedData = DataProtector.UnprotectBytes(encryptedData, "FDS");

                        // The decrypted bytes are the DataContractSerializer XML written by
                        // SaveData, so both methods must use the same list type and the same "FDS"
                        // purpose.
                        using (var memoryStream = new MemoryStream(decryptedData))
                        {
                            var serializer = new DataContractSerializer(typeof(List<AzureSubscription>));
                            var data = serializer.ReadObject(memoryStream) as List<AzureSubscription>;
                            this._cache = data;
                        }
                    }
                    catch(Exception)
                    {
                        // Any read, decrypt or deserialize failure moves the file aside, kept under
                        // a dated name, so the next save starts from whatever is in the cache.
                        File.Move(filePath, filePath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".unreadable");
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the whole cache, encrypts it and overwrites the file in one write. It takes
        /// no lock itself, so the methods that change the cache call it while they hold _cacheLock.
        /// </summary>
        public void SaveData()
        {
            using (var memoryStream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof(List<AzureSubscription>));
                serializer.WriteObject(memoryStream, _cache);
                memoryStream.Flush();
                memoryStream.Position = 0;
                
                // Protect (encrypt) bytes before writing to disk
                File.WriteAllBytes(filePath, 
                    DataProtector.ProtectBytes(memoryStream.ToArray(), "FDS"));
            }
            // The dashboard cache is cleared only after the file is written; if serializing or
            // writing throws, this call does not run.
            SelbeLix.Api.Controllers.AzureDashboardController.ResetCache();
        }

        /// <summary>
        /// Subscriptions whose SubscriptionId is already cached are skipped without an error, and
        /// the file is saved even when nothing was added. Each accepted item joins the cache before
        /// the next one is checked, so if the incoming list holds id A twice, only the first A is
        /// kept.
        /// </summary>
        public void ImportAzureSubscription(List<AzureSubscription> azureSubscriptions)
        {
            lock (_cacheLock)
            {
                foreach (var azureSubscription in azureSubscriptions)
                {
                    // We currently don't support 2 subscriptions with same Azure subscription Id in the cache.
                    if (!_cache.Exists(a => a.SubscriptionId == azureSubscription.SubscriptionId))
                    {
                        _cache.Add(azureSubscription);
                    }
                }
                SaveData();
            }
        }

        /// <summary>
        /// Adds the azure subscription.
        /// </summary>
        ///  <exception cref="HttpException">This method throws HttpException for following scenarios. 
        ///  1. Subscription already exists. 
        /// </exception>
        /// <param name="azureSubscription">The azure subscription.</param>
        /// <returns></returns>
        public AzureSubscription AddAzureSubscription(AzureSubscription azureSubscription)
        {
            // A duplicate id raises HttpException 409 before anything is added, so neither the
            // cache nor the file changes.
            lock (_cacheLock)
            {
                // We currently don't support 2 subscriptions with same Azure subscription Id in the cache.
                if (_cache.Exists(a => a.SubscriptionId == azureSubscription.SubscriptionId))
                {
                    throw new HttpException(409, "Subscription already exists");
                }
 
                _cache.Add(azureSubscription);
                SaveData();
            }
            return azureSubscription;
        }

        /// <summary>
        /// Ids are compared with ordinal string equality, so case must match. The first match is
        /// removed; with no match, HttpException 404 is thrown and nothing is saved.
        /// </summary>
        public void DeleteAzureSubscription(String azureSubscriptionId)
        {
            lock (_cacheLock)
            {
                var azureSubscription = _cache.FirstOrDefault(a => a.SubscriptionId == azureSubscriptionId);
                if (azureSubscription == null)
                {
                    throw new HttpException(404, "Subscription Not Found");
                }
                _cache.Remove(azureSubscription);

                SaveData();
                
            }
        }

        public List<AzureSubscription> GetAzureSubscriptions()
        {
            lock (_cacheLock)
            {
                // Returns a copy, so callers can enumerate it while other requests change the cache.
                return this._cache.ToList();
            }
        }

        
        public AzureSubscription UpdateAzureSubscription(AzureSubscription azureSubscription)
        {
            lock (_cacheLock)
            {
                var azureSubscriptionFromCache = _cache.FirstOrDefault(a => a.SubscriptionId == azureSubscription.SubscriptionId);
                if (azureSubscriptionFromCache == null)
                {
                    throw new HttpException(404, "Subscription Not Found");
                }

                // Only FriendlyName, IsAllowManagement and a non-empty CertBase64 are copied onto
                // the cached entry; a null or empty CertBase64 keeps the stored certificate.
                azureSubscriptionFromCache.FriendlyName = azureSubscription.FriendlyName;
                if (!string.IsNullOrEmpty(azureSubscription.CertBase64))
                {
                    azureSubscriptionFromCache.CertBase64 = azureSubscription.CertBase64;
                }

                azureSubscriptionFromCache.IsAllowManagement = azureSubscription.IsAllowManagement;

                SaveData();
            }
            // This returns the caller's object, not the cached entry, so any other fields are
            // whatever the caller sent.
            return azureSubscription;
        }


        /// <summary>
        /// The audit log has its own lock, so logging never waits on subscription changes. The path
        /// is fixed once per AppDomain.
        /// </summary>
        static Object _logFileLock = new Object();
        static readonly String auditLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, auditLogFileName);
        /// <summary>
        /// Both helpers take the user name from HttpContext.Current, which the authentication step
        /// sets, so they must run during a request.
        /// </summary>
        public static void WriteSuccessAuditLog(string operationName, string message = "")
        {
            WriteAuditLog(HttpContext.Current.User.Identity.Name, operationName, message, true, DateTime.UtcNow);
        }

        public static void WriteFailureAuditLog(string operationName, string message = "")
        {
            WriteAuditLog(HttpContext.Current.User.Identity.Name, operationName, message, false, DateTime.UtcNow);
        }

        /// <summary>
        /// Appends one CSV line: time (UTC, ISO 8601), user, operation, Success or Failure, message
        /// (its line breaks as spaces).
        /// </summary>
        public static void WriteAuditLog(String userName, String operationName, String message, Boolean isSuccess, DateTime timeStamp)
        {
            lock (_logFileLock)
            {
                var fields = new[] { timeStamp.ToString("o"), userName, operationName, isSuccess ? "Success" : "Failure", message };
                // Each field is quoted and its inner quotes are doubled, so He said "hi" is
                // written as "He said ""hi""", and a null field becomes "".
                File.AppendAllText(auditLogPath, String.Join(",", fields.Select(f => "\"" + (f ?? "").Replace("\"", "\"\"").Replace("\r", "").Replace("\n", " ") + "\"")) + Environment.NewLine);
            }
        }

        /// <summary>
        /// Returns the raw CSV lines, read in one pass under the log lock, or an empty array when
        /// nothing has been logged yet.
        /// </summary>
        public static IEnumerable<String> GetAuditLogs()
        {
            lock (_logFileLock)
            {
                return File.Exists(auditLogPath) ? File.ReadAllLines(auditLogPath) : new String[] { };
            }
        }
    }
}
