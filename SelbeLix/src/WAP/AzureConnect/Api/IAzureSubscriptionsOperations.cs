/*
 * Declares the add, delete, list and update operations on Azure subscriptions that FileDataStore
 * implements.
 */
using System.Collections.Generic;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.WAP.AzureConnect.Api
{
    interface IAzureSubscriptionsOperations
    {
        AzureSubscription AddAzureSubscription(AzureSubscription azureSubscription);

        void DeleteAzureSubscription(string azureSubscriptionId);

        List<AzureSubscription> GetAzureSubscriptions();

        AzureSubscription UpdateAzureSubscription(AzureSubscription azureSubscription);
    }
}
