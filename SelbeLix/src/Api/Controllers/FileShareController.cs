/*
 * Keeps tenants' file shares in a static in-memory dictionary keyed by subscription id, shared by
 * every request and kept only while the process runs. Every method takes the dictionary's lock.
 * Reads hand out copies, create assigns the id, and update edits the stored share in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.Api.Controllers
{
    public class FileShareController : ApiController
    {
        /// <summary>
        /// Held in memory and shared by all requests, one list per tenant subscription.
        /// </summary>
        public static Dictionary<string, List<FileShare>> fileShares = new Dictionary<string, List<FileShare>>();

        /// <summary>
        /// Gives a new tenant subscription its (empty) list of file shares.
        /// </summary>
        public static void PopulateFileShareForSubscription(string subscriptionId)
        {
            lock (fileShares)
            {
                if (!fileShares.ContainsKey(subscriptionId))
                {
                    fileShares[subscriptionId] = new List<FileShare>();
                }
            }
        }

        [HttpGet]
        public List<FileShare> ListFileShares(string subscriptionId)
        {
            lock (fileShares)
            {
                List<FileShare> shares;
                // An unknown subscription gets a new empty list that is not stored. A null
                // subscriptionId makes the dictionary throw ArgumentNullException.
                return fileShares.TryGetValue(subscriptionId, out shares) ? shares.ToList() : new List<FileShare>();
            }
        }

        [HttpPost]
        public void CreateFileShare(string subscriptionId, FileShare fileShare)
        {
            if (fileShare == null)
            {
                throw new ArgumentNullException("fileShare", "FileShare cannot be null");
            }

            lock (fileShares)
            {
                // This runs while the lock is already held. C# locks are reentrant, so the nested
                // lock inside PopulateFileShareForSubscription does not block.
                PopulateFileShareForSubscription(subscriptionId);
                var shares = fileShares[subscriptionId];
                // The route's subscription id overrides whatever the body carried.
                fileShare.SubscriptionId = subscriptionId;
                // The next id is the highest plus one, so ids 1, 2 and 5 give 6; an empty list
                // gives 1.
                fileShare.Id = shares.Count == 0 ? 1 : shares.Max(f => f.Id) + 1;
                shares.Add(fileShare);
            }
        }

        [HttpPut]
        public void UpdateFileShare(string subscriptionId, FileShare fileShare)
        {
            if (fileShare == null)
            {
                throw new ArgumentNullException("fileShare", "FileShare cannot be null");
            }

            lock (fileShares)
            {
                List<FileShare> shares;
                // Matched by Id within the subscription; an unknown share is refused.
                var existing = fileShares.TryGetValue(subscriptionId, out shares) ? shares.FirstOrDefault(f => f.Id == fileShare.Id) : null;
                if (existing == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }
                // Only these three fields are copied; the stored Id and SubscriptionId stay as
                // they were.
                existing.Name = fileShare.Name;
                existing.FileServerName = fileShare.FileServerName;
                existing.Size = fileShare.Size;
            }
        }
    }
}
