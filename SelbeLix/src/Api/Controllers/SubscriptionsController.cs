/*
 * Keeps subscriptions in a static in-memory list shared by all requests and offers read, add,
 * update and delete over it, matching entries by SubscriptionId. Adding a subscription also calls
 * FileShareController to populate file shares for that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.Api.Controllers
{
    public class SubscriptionsController : ApiController
    {
        /// <summary>
        /// Not synchronized; every action reads and changes this list directly.
        /// </summary>
        public static List<Subscription> subscriptions = new List<Subscription>();

        [HttpGet]
        public List<Subscription> GetSubscriptionList()
        {
            // Returns the shared list itself rather than a copy.
            return subscriptions;
        }

        [HttpPut]
        public void UpdateSubscription(Subscription subscription)
        {
            if (subscription == null)
            {
                throw new ArgumentNullException("subscription", "Subscription cannot be null");
            }

            // Only the first entry with a matching id is changed; an unknown id is ignored without
            // error.
            Subscription s = subscriptions.Where(x => (x.SubscriptionId == subscription.SubscriptionId)).FirstOrDefault();
            if (s != null)
            {
                s.AdminId = subscription.AdminId;
                s.SubscriptionName = subscription.SubscriptionName;
                s.CoAdminIds = subscription.CoAdminIds;
            }
        }

        [HttpPost]
        public void AddSubscription(Subscription subscription)
        {
            if (subscription == null)
            {
                throw new ArgumentNullException("subscription", "Subscription cannot be null");
            }

            // Stores a fresh object so that the entry kept is separate from the passed-in
            // instance; ids are not checked for duplicates.
            subscriptions.Add(
                new Subscription()
                {
                    SubscriptionId = subscription.SubscriptionId,
                    SubscriptionName = subscription.SubscriptionName,
                    AdminId = subscription.AdminId,
                    CoAdminIds = subscription.CoAdminIds
                }
            );

            // Runs after the entry is added, for the same id.
            FileShareController.PopulateFileShareForSubscription(subscription.SubscriptionId);
        }

        [HttpDelete]
        public void DeleteSubscription(Subscription subscription)
        {
            if (subscription == null)
            {
                throw new ArgumentNullException("subscription", "Subscription cannot be null");
            }

            Subscription s = subscriptions.FirstOrDefault(x => (x.SubscriptionId == subscription.SubscriptionId));
            if (s != null)
            {
                // Removes only the first match, so an id added twice leaves one entry behind.
                subscriptions.Remove(s);
            }
        }
    }
}
